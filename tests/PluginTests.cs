using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HammerThrow.Tests
{
    /// <summary>
    /// Each test loads the plugin as the loader does, in a new world, and steps frames and presses
    /// keys as the game does. The plugin keeps static state, so the tests run one at a time.
    /// </summary>
    public class PluginTests : IDisposable
    {
        private const string CfgPath = "BepInEx/config/obsavan.valheim.hammerthrow.cfg";
        private static readonly MethodInfo AttackInput = AccessTools.Method(typeof(Player), "PlayerAttackInput");
        private static readonly MethodInfo AttackTrigger = AccessTools.Method(typeof(Humanoid), "OnAttackTrigger");
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly World _world;
        private GameObject _loader;
        private HammerThrowPlugin _plugin;

        public PluginTests()
        {
            Console.SetOut(_log);
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            _world = new World();
            Load();
            // The clock only moves forward, so this lets the last test's cooldown run out.
            Run(1f);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_loader);
            _world.Destroy();
            Console.SetOut(_console);
        }

        private void Load()
        {
            _loader = new GameObject("BepInEx_Manager");
            _plugin = _loader.AddComponent<HammerThrowPlugin>();
        }

        /// <summary>Writes a value into the cfg file and reloads it.</summary>
        private void Set(string key, string value)
        {
            File.WriteAllText(CfgPath, Regex.Replace(File.ReadAllText(CfgPath), $"(?m)^{key} = .*$", $"{key} = {value}"));
            _plugin.Config.Reload();
        }

        /// <summary>Steps frames of 1/50 s for the given time, pressing the keys in the first.</summary>
        private static void Run(float seconds, params KeyCode[] keys)
        {
            Engine.Frame(0.02f, keys);
            for (int frame = 1; frame < Math.Round(seconds / 0.02f); frame++) Engine.Frame(0.02f);
        }

        private static int PrefixCount(MethodInfo method) => Harmony.GetPatchInfo(method)?.Prefixes.Count ?? 0;

        [Fact]
        public void J1_Load_WritesEverySettingClampsAndPatches()
        {
            string cfg = File.ReadAllText(CfgPath);
            Assert.Equal(new[] { "[1 - General]", "[2 - Combat]", "[3 - Animation]", "[4 - Debug]" },
                Regex.Matches(cfg, @"(?m)^\[.*\]").Select(m => m.Value));
            string[] defaults =
            {
                "Enabled = True", "ReloadConfigKey = F10", "MaxRange = 25", "OutSpeed = 26", "ReturnSpeed = 34",
                "LaunchAtPeak = False", "LaunchDelaySeconds = 1.3", "SpinAxis = Tumble", "ModelRoll = 90",
                "SpinDirection = -1", "LaunchAtAnimationFraction = 1", "LaunchDelay = 0.45", "ModelYaw = 0",
                "SpinSpeed = 720", "DamageMultiplier = 0.75", "HitRadius = 1.2", "Cooldown = 0.6",
                "BlockAttackWhileFlying = True", "StaminaMultiplier = 1", "ThrowAnimation = ", "ExtraKey = None",
                "Verbose = False",
            };
            Assert.Equal(defaults.OrderBy(s => s), Regex.Matches(cfg, @"(?m)^\w+ = .*$").Select(m => m.Value).OrderBy(s => s));
            Assert.Contains("## How far the hammer flies before turning back (meters).\n# Acceptable value range: From 3 to 60\nMaxRange = 25", cfg);
            Assert.Contains("HammerThrow 1.11.0 loaded.", _log.ToString());
            Assert.Equal(1, PrefixCount(AttackInput));
            Assert.Equal(1, PrefixCount(AttackTrigger));

            File.WriteAllText(CfgPath, cfg.Replace("MaxRange = 25", "MaxRange = 500"));
            UnityEngine.Object.Destroy(_loader);
            Assert.Equal(0, PrefixCount(AttackInput));
            Assert.Equal(0, PrefixCount(AttackTrigger));
            Load();
            Assert.Contains("MaxRange = 60", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void J6_ThrowLandsNoMeleeSwingWhileOthersStillHit()
        {
            _world.Creature.transform.position = new Vector3(0f, 0f, 1.5f);
            Run(1f, KeyCode.Mouse2);
            _world.Creature.OnAttackTrigger();
            Assert.Equal(100f - 12f, _world.Player.m_health);
            Run(3f);
            // Only the thrown hammer's two passes, 80 blunt x 0.75 each, and no swing of 80.
            Assert.Equal(300f - 2 * 60f, _world.Creature.m_health);
        }
    }
}
