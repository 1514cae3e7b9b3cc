/*
 * Tests that drive the HammerThrow plugin through a simulated game, checking health, stamina,
 * animations, the config file and Harmony patch counts. The constructor captures console output,
 * deletes the cfg file so defaults are written again, loads the plugin onto a loader object and
 * steps one second. Each test then steps frames with Engine.Frame, pressing keys only on a frame's
 * first step. Launch and FlyHome are used in pairs: Launch returns once the projectile exists, and
 * FlyHome steps until it is gone, so a test ends with the hammer back in hand. Dispose destroys
 * the loader and the world and restores the console.
 */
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
        /// <summary>
        /// Relative to the working directory. The constructor deletes it so that a value written by
        /// one test's Set does not carry into the next.
        /// </summary>
        private const string CfgPath = "BepInEx/config/obsavan.valheim.hammerthrow.cfg";
        /// <summary>
        /// Looked up by name so PrefixCount can read Harmony's patch info. A count of 1 means the
        /// plugin's patch is installed, and 0 means it has been removed.
        /// </summary>
        private static readonly MethodInfo AttackInput = AccessTools.Method(typeof(Player), "PlayerAttackInput");
        private static readonly MethodInfo AttackTrigger = AccessTools.Method(typeof(Humanoid), "OnAttackTrigger");
        /// <summary>
        /// Kept so Dispose can put the real console back after the redirect.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// Collects everything written to the console, including the plugin's log lines that J1, J8
        /// and J9 search.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly World _world;
        private GameObject _loader;
        private HammerThrowPlugin _plugin;

        public PluginTests()
        {
            // Redirected before Load so that the load message is already captured.
            Console.SetOut(_log);
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            _world = new World();
            Load();
            // The clock only moves forward, so this lets the last test's cooldown run out.
            Run(1f);
        }

        public void Dispose()
        {
            // Destroying the loader removes the plugin. J1 and J10 show that this unpatches both
            // methods and returns a flying hammer to the hand.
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
            // The key is used as a regex pattern on whole lines. For example, Set("MaxRange",
            // "60") turns "MaxRange = 25" into "MaxRange = 60". If no line matches, the file is
            // left unchanged.
            File.WriteAllText(CfgPath, Regex.Replace(File.ReadAllText(CfgPath), $"(?m)^{key} = .*$", $"{key} = {value}"));
            // The plugin only sees the new file text after this reload.
            _plugin.Config.Reload();
        }

        /// <summary>Steps frames of 1/50 s for the given time, pressing the keys in the first.</summary>
        private static void Run(float seconds, params KeyCode[] keys)
        {
            Engine.Frame(0.02f, keys);
            // Steps round(seconds / 0.02) frames in all, including the first. So Run(1f) steps 50
            // frames and Run(0.02f) steps one.
            for (int frame = 1; frame < Math.Round(seconds / 0.02f); frame++) Engine.Frame(0.02f);
        }

        /// <summary>
        /// A method without patch info counts as 0.
        /// </summary>
        private static int PrefixCount(MethodInfo method) => Harmony.GetPatchInfo(method)?.Prefixes.Count ?? 0;

        /// <summary>
        /// Searched again on every read, so it returns null once the clone has been destroyed or
        /// caught.
        /// </summary>
        private static GameObject Thrown =>
            UnityEngine.Object.FindObjectsOfType<Renderer>().FirstOrDefault(r => r.name == "HammerThrow_Projectile")?.gameObject;

        /// <summary>Presses middle mouse and steps until the hammer leaves the hand; returns the seconds between.</summary>
        private static float Launch()
        {
            Engine.Frame(0.02f, KeyCode.Mouse2);
            // Read after the press frame, so the returned delay counts from the end of that frame.
            float pressed = Time.time;
            while (Thrown == null && Time.time - pressed < 5f) Engine.Frame(0.02f);
            Assert.NotNull(Thrown);
            return Time.time - pressed;
        }

        /// <summary>Steps until the hammer is back; returns the farthest it flew along +Z.</summary>
        private static float FlyHome()
        {
            float farthest = 0f;
            // Capped at 500 frames (10 s). The loop stops on the first frame with no projectile.
            for (int frame = 0; frame < 500 && Thrown != null; frame++)
            {
                // The position is read before stepping, so the last frame's position before the
                // catch is included.
                farthest = Math.Max(farthest, Thrown.transform.position.z);
                Engine.Frame(0.02f);
            }
            return farthest;
        }

        [Fact]
        public void J1_Load_WritesEverySettingClampsAndPatches()
        {
            string cfg = File.ReadAllText(CfgPath);
            // Section headers are compared in the order they are written.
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
            // Both sides are sorted, so only the set of key lines matters, not their order.
            Assert.Equal(defaults.OrderBy(s => s), Regex.Matches(cfg, @"(?m)^\w+ = .*$").Select(m => m.Value).OrderBy(s => s));
            Assert.Contains("## How far the hammer flies before turning back (meters).\n# Acceptable value range: From 3 to 60\nMaxRange = 25", cfg);
            Assert.Contains("HammerThrow 1.11.0 loaded.", _log.ToString());
            Assert.Equal(1, PrefixCount(AttackInput));
            Assert.Equal(1, PrefixCount(AttackTrigger));

            // 500 is written while the plugin is still loaded, so it is read by the fresh Load
            // below.
            File.WriteAllText(CfgPath, cfg.Replace("MaxRange = 25", "MaxRange = 500"));
            UnityEngine.Object.Destroy(_loader);
            Assert.Equal(0, PrefixCount(AttackInput));
            Assert.Equal(0, PrefixCount(AttackTrigger));
            Load();
            // 500 lies above the 3 to 60 range, so the reload saves it as 60.
            Assert.Contains("MaxRange = 60", File.ReadAllText(CfgPath));
        }

        [Fact]
        public void J6_ThrowLandsNoMeleeSwingWhileOthersStillHit()
        {
            // Places the creature 1.5 m ahead, inside the path of the throw.
            _world.Creature.transform.position = new Vector3(0f, 0f, 1.5f);
            Run(1f, KeyCode.Mouse2);
            // The creature's own attack goes through the patched OnAttackTrigger and still lands
            // 12 damage, so the block applies only to the thrower's swing.
            _world.Creature.OnAttackTrigger();
            Assert.Equal(100f - 12f, _world.Player.m_health);
            Run(3f);
            // Only the thrown hammer's two passes, 80 blunt x 0.75 each, and no swing of 80.
            Assert.Equal(300f - 2 * 60f, _world.Creature.m_health);
        }

        [Fact]
        public void J2_Throw_PlaysTheTriggerSpendsStaminaAndLaunchesAClone()
        {
            // The launch comes about 1.3 s after the press, within 0.03 s.
            Assert.Equal(1.3f, Launch(), 0.03f);
            Assert.Equal("MaceAltAttack", _world.Player.m_zanim.m_playing.name);
            // The throw costs 20 of 100 stamina.
            Assert.Equal(80f, _world.Player.m_stamina);
            // The held model is hidden while the clone flies.
            Assert.False(_world.HammerInstance.activeSelf);
            Vector3 start = Thrown.transform.position;
            Assert.Equal(0f, (start - _world.Player.m_visEquipment.m_rightHand.position).magnitude, 0.01f);
            Engine.Frame(0.02f);
            Vector3 moved = Thrown.transform.position - start;
            // At OutSpeed 26, one 0.02 s frame moves the clone 0.52 m along +Z, with no sideways
            // or vertical drift (next assert).
            Assert.Equal(26f * 0.02f, Vector3.Dot(moved, Vector3.forward), 0.01f);
            Assert.Equal(0f, moved.x * moved.x + moved.y * moved.y, 0.0001f);
            FlyHome();
        }

        [Fact]
        public void J3_LeavesHeadFirstSpinsTurnsAtMaxRangeAndIsCaught()
        {
            Launch();
            Renderer model = Thrown.GetComponent<Renderer>();
            // The head direction is taken from the renderer's bounds center relative to the
            // clone's origin.
            Vector3 head = (model.bounds.center - Thrown.transform.position).normalized;
            Assert.Equal(1f, Vector3.Dot(head, Vector3.forward), 0.001f);
            Engine.Frame(0.02f);
            // Tumble: about the right-hand axis, 720 deg/s x -1 for one frame tips the head up 14.4 deg.
            head = (model.bounds.center - Thrown.transform.position).normalized;
            // Tumbling about the right-hand axis leaves the head with no sideways component.
            Assert.Equal(0f, head.x, 0.001f);
            Assert.Equal(MathF.Sin(14.4f * MathF.PI / 180f), head.y, 0.001f);
            // The farthest +Z point lies just past MaxRange 25, not at it.
            Assert.InRange(FlyHome(), 25.3f, 26f);
            Assert.Null(Thrown);
            // The catch removes the clone and shows the held model again.
            Assert.True(_world.HammerInstance.activeSelf);
        }

        [Fact]
        public void J4_HitsEachTargetOnceAPassWithTheThrowersHit()
        {
            // Baseline count, so the assert at the end counts only the effects the throw spawned.
            int effects = UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>().Length;
            Launch();
            FlyHome();
            // Each target is hit once on the way out and once on the way back, at 80 × 0.75 = 60
            // each time.
            Assert.Equal(300f - 2 * 60f, _world.Creature.m_health);
            Assert.Equal(150f - 2 * 60f, _world.Bird.m_health);
            HitData hit = _world.Creature.m_lastHit;
            Assert.Equal(_world.Player.GetZDOID(), hit.m_attacker);
            Assert.Equal(25f, hit.m_skillLevel);
            Assert.Equal(3, hit.m_itemLevel);
            // Four new effects, one for each hit: two targets times two passes.
            Assert.Equal(effects + 4, UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>().Length);
        }

        [Fact]
        public void J5_NoAttackWhileTheHammerIsAway_UnlessTheSettingIsOff()
        {
            Launch();
            // 0.4 s into the flight, a left click plays nothing and spends nothing.
            Run(0.4f);
            Run(0.02f, KeyCode.Mouse0);
            Assert.Null(_world.Player.m_zanim.m_playing);
            Assert.Equal(80f, _world.Player.m_stamina);
            FlyHome();
            // Lets the 0.6 s cooldown from the catch run out before the second throw.
            Run(1f);

            Set("BlockAttackWhileFlying", "False");
            Launch();
            Run(0.4f);
            Run(0.02f, KeyCode.Mouse0);
            // With the setting off, the swing plays during the flight and costs 40 more stamina,
            // taking it from 80 to 40.
            Assert.Equal("Sledge_Attack", _world.Player.m_zanim.m_playing.name);
            Assert.Equal(40f, _world.Player.m_stamina);
            FlyHome();
        }

        [Fact]
        public void J7_LaunchAtPeak_LaunchesLaunchDelaySecondsAfterTheTopOfTheThrow()
        {
            Set("LaunchAtPeak", "True");
            Set("LaunchDelaySeconds", "0.2");
            // The hand tops out 0.8 s into the 1.6 s clip and is 0.08 m below that at about 1.07 s.
            Assert.InRange(Launch(), 1.24f, 1.32f);
            FlyHome();
        }

        [Fact]
        public void J8_ReloadKey_ReadsTheFileAgain()
        {
            // The file is edited without calling Reload, so only the F10 key (the ReloadConfigKey
            // default) can apply the change.
            File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("SpinAxis = Tumble", "SpinAxis = Yaw").Replace("MaxRange = 25", "MaxRange = 10"));
            Run(0.02f, KeyCode.F10);
            Assert.Contains("config reloaded: SpinAxis=Yaw SpinDirection=-1 ModelRoll=90 ModelYaw=0 LaunchAtPeak=False", _log.ToString());
            Launch();
            // With MaxRange 10, the peak lands just past 10 m.
            Assert.InRange(FlyHome(), 10.3f, 11f);
        }

        [Fact]
        public void J9_Verbose_LogsTheAnimatorAndItemsOnceAndEachLaunchsGeometry()
        {
            Set("Verbose", "True");
            Launch();
            string log = _log.ToString();
            // One launch produces a single animator and item dump, while the geometry line is
            // written for each launch.
            Assert.Single(Regex.Matches(log, "animation clips"));
            Assert.Contains("animation clips (3): Sledge_Attack, MaceAltAttack, Throw_Spear", log);
            Assert.Contains("animator parameters (4): forward_speed:Float, blocking:Bool, swing_sledge:Trigger, mace_secondary:Trigger", log);
            Assert.Contains("club items (2): SledgeHammer[TwoHandedWeapon] primary='swing_sledge' secondary='sledge_secondary' | Club[OneHandedWeapon]", log);
            Assert.Contains("geometry: renderer='HammerThrow_Projectile' size=(0.30,0.50,0.30) headLocal=(-0.00,0.80,0.00) dir=(0.00,0.00,1.00)", log);
            FlyHome();
        }

        [Fact]
        public void J10_DestroyingThePluginMidFlightRestoresTheHandAndUnpatches()
        {
            Launch();
            // Destroyed while the hammer is in the air.
            UnityEngine.Object.Destroy(_loader);
            Assert.Null(Thrown);
            Assert.True(_world.HammerInstance.activeSelf);
            Assert.Equal(0, PrefixCount(AttackInput));
        }

        [Fact]
        public void Refusals_SpendNothingAndPlayNothing()
        {
            Player player = _world.Player;
            // G does nothing while ExtraKey is None.
            Run(0.02f, KeyCode.G);
            Assert.Null(player.m_zanim.m_playing);

            // A sword is not a club, so pressing the throw key plays nothing.
            player.m_rightItem = _world.Sword;
            Run(0.02f, KeyCode.Mouse2);
            Assert.Null(player.m_zanim.m_playing);
            player.m_rightItem = _world.GreatHammer;

            // 10 stamina is below the 20 cost, so the throw is refused and charges nothing.
            player.m_stamina = 10f;
            Run(0.02f, KeyCode.Mouse2);
            Assert.Null(player.m_zanim.m_playing);
            Assert.Equal(10f, player.m_stamina);
            player.m_stamina = 100f;

            Run(0.02f, KeyCode.Mouse0);
            // A throw pressed right after a swing begins is refused, and no clone appears in the
            // next 2 s.
            Run(2f, KeyCode.Mouse2);
            Assert.Equal(80f, player.m_stamina);
            Assert.Null(Thrown);

            Set("ExtraKey", "G");
            // Once ExtraKey is G, G throws and costs 20, taking stamina from 80 to 60.
            Run(0.02f, KeyCode.G);
            Assert.Equal(60f, player.m_stamina);
            Launch();
            // A second press while the hammer is away neither charges stamina nor replaces the
            // clone.
            Run(0.02f, KeyCode.Mouse2);
            Assert.Equal(60f, player.m_stamina);
            Assert.NotNull(Thrown);
            FlyHome();
        }

        [Fact]
        public void StaminaCost_IsSwingCostTimesEquipmentModifierTimesMultiplier_AndAModifierOfZeroIsIgnored()
        {
            Set("StaminaMultiplier", "1.5");
            _world.Player.m_equipmentAttackStaminaModifier = 0.8f;
            Launch();
            // 20 × 0.8 × 1.5 = 24, so stamina goes from 100 to 76.
            Assert.Equal(100f - 20f * 0.8f * 1.5f, _world.Player.m_stamina, 0.001f);
            FlyHome();
            Run(1f);
            _world.Player.m_equipmentAttackStaminaModifier = 0f;
            Launch();
            // A modifier of 0 is treated as no modifier: 20 × 1.5 = 30, so stamina goes from 76 to
            // 46.
            Assert.Equal(76f - 20f * 1.5f, _world.Player.m_stamina, 0.001f);
            FlyHome();
        }

        [Fact]
        public void TurnsAtASolidObstacleBeforeMaxRange_AndTheCatchStartsTheCooldown()
        {
            // Sets the range past the rock, so only the obstacle can turn the hammer.
            Set("MaxRange", "60");
            Launch();
            // The rock's face lies about 38 m out along the flight line.
            Assert.InRange(FlyHome(), 37f, 38f);
            Assert.True(_world.HammerInstance.activeSelf);
            // The throw was 3 s ago, but Cooldown (0.6 s) counts from the catch.
            Run(0.6f, KeyCode.Mouse2);
            // A press 0.6 s inside the cooldown is refused, so stamina stays at 80.
            Assert.Equal(80f, _world.Player.m_stamina);
            Launch();
            Assert.Equal(60f, _world.Player.m_stamina);
            FlyHome();
        }

        [Fact]
        public void Hits_PassOverTheThrowerTheDeadAndPlayersWithoutPvp_AndFallBackToTotalDamage()
        {
            // Placed on the "character" layer with its collider raised 1 m, 5 m along the flight
            // line.
            var body = new GameObject("OtherPlayer") { layer = LayerMask.NameToLayer("character") };
            body.transform.position = new Vector3(0f, 0f, 5f);
            Player other = body.AddComponent<Player>();
            body.AddComponent<SphereCollider>().center = Vector3.up;
            _world.Creature.m_health = 0f;
            // With no blunt damage set, hits fall back to total damage: 40 slash × 0.75 = 30 a
            // pass.
            _world.GreatHammer.m_shared.m_damages = new HitData.DamageTypes { m_slash = 40f };
            Launch();
            FlyHome();
            // The other player takes no damage while the thrower has PvP off.
            Assert.Equal(100f, other.m_health);
            // The creature's health starts at 0, so it is passed over and takes no hit.
            Assert.Equal(0f, _world.Creature.m_health);
            Assert.Equal(150f - 2 * 30f, _world.Bird.m_health);

            Run(1f);
            _world.Player.m_pvp = true;
            Launch();
            FlyHome();
            // With PvP on, the other player takes both passes, but the thrower is never hit by
            // their own hammer.
            Assert.Equal(100f - 2 * 30f, other.m_health);
            Assert.Equal(100f, _world.Player.m_health);
            UnityEngine.Object.Destroy(body);
        }

        [Fact]
        public void LaunchAtPeak_FallsBackToTheClipLengthTimesFraction_OrLaunchDelayWithoutTheClip()
        {
            Set("LaunchAtPeak", "True");
            Set("LaunchAtAnimationFraction", "0.25");
            // Fraction 0.25 of the 1.6 s clip gives a launch at 0.4 s.
            Assert.Equal(1.6f * 0.25f, Launch(), 0.03f);
            FlyHome();
            Run(1f);
            RuntimeAnimatorController controller = _world.Player.m_animator.runtimeAnimatorController;
            // With MaceAltAttack removed from the controller, the launch falls back to
            // LaunchDelay, 0.45 s.
            controller.animationClips = controller.animationClips.Where(c => c.name != "MaceAltAttack").ToArray();
            Assert.Equal(0.45f, Launch(), 0.03f);
            FlyHome();
        }

        [Fact]
        public void Abort_WhenDisabledThePlayerDiesOrTheCloneIsDestroyed_RestoresTheHand()
        {
            Launch();
            Set("Enabled", "False");
            // Within one frame of being disabled, the clone is removed and the hand restored.
            Run(0.02f);
            Assert.Null(Thrown);
            Assert.True(_world.HammerInstance.activeSelf);
            Set("Enabled", "True");
            Run(0.4f);

            Launch();
            // The clone is destroyed from outside the plugin, and the hand is still restored
            // within one frame.
            UnityEngine.Object.Destroy(Thrown);
            Run(0.02f);
            Assert.True(_world.HammerInstance.activeSelf);
            Run(0.4f);

            Launch();
            // When the player dies, the clone is removed and the hand restored within one frame.
            _world.Player.m_health = 0f;
            Run(0.02f);
            Assert.Null(Thrown);
            Assert.True(_world.HammerInstance.activeSelf);
        }
    }
}
