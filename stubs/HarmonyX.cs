// Stand-in for the two HarmonyX calls that Lib.Harmony lacks; both hand on to the real
// Lib.Harmony, which does all the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Applies the patches that one annotated class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch that this instance's Id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
