/*
 * Adds a throw-and-return heavy attack for two-handed club weapons. Update polls input each frame.
 * TryStartThrow checks cooldown, weapon, visual and stamina, plays a throw animation and records a
 * PendingThrow; once its launch time passes, StartFlight clones the equipped weapon visual, hides
 * the original and creates a ThrowState. Advance then moves the clone out to the maximum range or
 * an obstacle and back to the hand, with DamageAlong hitting things on the way, until Catch or
 * Abort destroys the clone and shows the original again. Two Harmony prefixes block attack input
 * while a throw is in progress and drop the local player's attack-trigger events for a short
 * window. All of this state is static, so there is at most one pending throw and one flight at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HammerThrow
{
    /// <summary>
    /// Guid also serves as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only the
    /// patches made under that id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class HammerThrowPlugin : BaseUnityPlugin
    {
        public const string Guid = "obsavan.valheim.hammerthrow";
        public const string Name = "HammerThrow";
        public const string Version = "1.11.0";

        /// <summary>
        /// Assigned in Awake; every static helper logs through it, so those helpers assume Awake
        /// has already run.
        /// </summary>
        private static ManualLogSource _log;

        // General
        private static ConfigEntry<bool>  _enabled;
        /// <summary>
        /// The config entries are static and read through .Value every time they are used, so a
        /// reload through ReloadConfigKey takes effect on the next frame.
        /// </summary>
        private static ConfigEntry<KeyCode> _reloadKey;
        private static ConfigEntry<float> _maxRange;
        private static ConfigEntry<float> _outSpeed;
        private static ConfigEntry<float> _returnSpeed;
        // Combat
        private static ConfigEntry<float> _damageMultiplier;
        private static ConfigEntry<float> _hitRadius;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<bool>  _blockAttack;
        // Animation
        private static ConfigEntry<string>  _overrideAnimation;
        private static ConfigEntry<KeyCode> _extraKey;
        private static ConfigEntry<float> _spinSpeed;
        /// <summary>
        /// Multiplied into the spin rate in Advance, so the sign picks the direction and a fraction
        /// such as 0.5 also halves the speed.
        /// </summary>
        private static ConfigEntry<float> _spinDirection;
        /// <summary>
        /// Read only by ComputeLaunchDelay, where it scales the length of the throw clip.
        /// </summary>
        private static ConfigEntry<float> _launchFraction;
        /// <summary>
        /// When true, TryStartThrow sets the launch time from ComputeLaunchDelay, and Update
        /// replaces it once when the hand's peak is detected.
        /// </summary>
        private static ConfigEntry<bool> _launchAtPeak;
        /// <summary>
        /// Serves as the whole wind-up delay when LaunchAtPeak is off, and as the extra delay after
        /// the detected peak when it is on.
        /// </summary>
        private static ConfigEntry<float> _launchDelaySeconds;
        /// <summary>
        /// Advance maps Roll to the flight direction, Yaw to world up, and any other value to a
        /// horizontal axis perpendicular to the flight.
        /// </summary>
        private static ConfigEntry<SpinAxisMode> _spinAxis;
        private static ConfigEntry<float> _modelRoll;
        // Debug
        private static ConfigEntry<bool> _verbose;

        /// <summary>
        /// Fallback delay used by ComputeLaunchDelay when the throw clip cannot be found or is
        /// shorter than 0.05 s.
        /// </summary>
        private static ConfigEntry<float> _launchDelay;
        /// <summary>
        /// Applied as a rotation around the model's own up axis before the head alignment and roll,
        /// in StartFlight.
        /// </summary>
        private static ConfigEntry<float> _modelYaw;
        /// <summary>
        /// Scales the cost in GetThrowStaminaCost; 0 makes the cost zero, so the stamina check and
        /// the deduction are both skipped.
        /// </summary>
        private static ConfigEntry<float> _staminaMultiplier;

        private static HammerThrowPlugin _instance;
        private static Harmony _harmony;

        /// <summary>
        /// These read private game fields by name, so the named fields must exist on the game types
        /// for the plugin to work.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Vis =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<ObjectDB, List<GameObject>> ItemsRef =
            AccessTools.FieldRefAccess<ObjectDB, List<GameObject>>("m_items");
        private static readonly AccessTools.FieldRef<ItemDrop, ItemDrop.ItemData> ItemDataRef =
            AccessTools.FieldRefAccess<ItemDrop, ItemDrop.ItemData>("m_itemData");
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Player, Skills> PlayerSkills =
            AccessTools.FieldRefAccess<Player, Skills>("m_skills");


        /// <summary>
        /// Starts far in the past so the first throw always passes the cooldown check. It is set
        /// when a throw starts and again when the hammer is caught.
        /// </summary>
        private static float _lastThrowTime = -999f;
        /// <summary>
        /// A Time.time threshold: AttackEventPatch drops the local player's attack triggers until
        /// this time. PlayThrowAnimation sets it 3 s ahead.
        /// </summary>
        private static float _suppressAttackUntil;
        /// <summary>
        /// Holds clip names that HasClip has found. Only hits are stored, so a name that is missing
        /// is searched for again on every call.
        /// </summary>
        private static readonly HashSet<string> ClipNames = new HashSet<string>();
        /// <summary>
        /// One-shot guards for the verbose dumps. Each is set before its dump runs, so a dump that
        /// fails is not retried.
        /// </summary>
        private static bool _animsLogged;
        /// <summary>
        /// Null means the lookup has not run yet, and empty means it ran and found nothing; both
        /// non-null results are cached.
        /// </summary>
        private static string _oneHandedAnim;
        private static bool _attacksDumped;
        /// <summary>
        /// Trigger that PlayThrowAnimation uses whenever the ThrowAnimation setting is empty.
        /// </summary>
        private const string MaceHeavyAnimation = "mace_secondary";

        /// <summary>
        /// State of the one hammer in flight. Position is tracked separately and copied onto the
        /// visual each frame, so the spin never moves it.
        /// </summary>
        private sealed class ThrowState
        {
            public Player Owner;
            public ItemDrop.ItemData Weapon;
            public GameObject Visual;
            /// <summary>
            /// The equipped instance that is deactivated during flight; both Catch and Abort
            /// reactivate it.
            /// </summary>
            public GameObject HiddenOriginal;
            public Vector3 Direction;
            public Vector3 Position;
            /// <summary>
            /// Adds up outbound distance only and is compared against MaxRange; the return leg does
            /// not change it.
            /// </summary>
            public float Travelled;
            public bool Returning;
            /// <summary>
            /// Worked out once at launch, so later changes to the weapon or to the config do not
            /// affect a throw already in the air.
            /// </summary>
            public float Damage;
            /// <summary>
            /// The outbound and return passes use separate hit sets, so one target can be hit once
            /// on the way out and once on the way back. Birds are keyed by root instance id because
            /// they are damaged through IDestructible and not as Characters.
            /// </summary>
            public readonly HashSet<ZDOID> HitOut = new HashSet<ZDOID>();
            public readonly HashSet<ZDOID> HitBack = new HashSet<ZDOID>();
            public readonly HashSet<int> BirdHitsOut = new HashSet<int>();
            public readonly HashSet<int> BirdHitsBack = new HashSet<int>();
        }

        /// <summary>
        /// Update handles the pending wind-up and then returns, and it only calls TryStartThrow
        /// when both fields are null, so the two never hold values at the same time.
        /// </summary>
        private static ThrowState _throw;
        private static PendingThrow _pending;

        /// <summary>
        /// True from the throw press through the wind-up and the flight until the catch;
        /// AttackBlockPatch relies on it.
        /// </summary>
        internal static bool IsFlying => _throw != null || _pending != null;

        /// <summary>
        /// The wind-up between the press and the moment the hammer leaves the hand.
        /// </summary>
        private sealed class PendingThrow
        {
            public Player Owner;
            public ItemDrop.ItemData Weapon;
            public float StartTime;
            public float LaunchTime;
            /// <summary>
            /// Starts at float.MinValue so the first hand sample always counts as rising.
            /// </summary>
            public float PeakY;
            /// <summary>
            /// Makes sure the launch time is reset from the peak only once per throw.
            /// </summary>
            public bool PeakHandled;
        }

        /// <summary>
        /// Binds every config entry before patching, because the prefixes read _blockAttack and
        /// Update reads the others.
        /// </summary>
        private void Awake()
        {
            _log = Logger;
            _instance = this;

            _enabled        = Config.Bind("1 - General", "Enabled",          true, "Enable the throwing heavy attack.");
            _reloadKey      = Config.Bind("1 - General", "ReloadConfigKey",  KeyCode.F10, "Press to reload this file without restarting the game.");
            // The AcceptableValueRange bounds clamp values entered in the config file, so MaxRange
            // stays between 3 and 60 m.
            _maxRange       = Config.Bind("1 - General", "MaxRange",         25f, new ConfigDescription("How far the hammer flies before turning back (meters).", new AcceptableValueRange<float>(3f, 60f)));
            _outSpeed       = Config.Bind("1 - General", "OutSpeed",         26f, new ConfigDescription("Outbound speed (m/s).", new AcceptableValueRange<float>(5f, 80f)));
            _returnSpeed    = Config.Bind("1 - General", "ReturnSpeed",      34f, new ConfigDescription("Return speed (m/s).", new AcceptableValueRange<float>(5f, 80f)));

            _damageMultiplier = Config.Bind("2 - Combat", "DamageMultiplier",      0.75f, new ConfigDescription("Fraction of the weapon's blunt damage dealt on each pass.", new AcceptableValueRange<float>(0.05f, 2f)));
            _hitRadius        = Config.Bind("2 - Combat", "HitRadius",            1.2f,  new ConfigDescription("Radius used to hit characters along the flight path.", new AcceptableValueRange<float>(0.2f, 4f)));
            _cooldown         = Config.Bind("2 - Combat", "Cooldown",             0.6f,  new ConfigDescription("Seconds after catching before it can be thrown again.", new AcceptableValueRange<float>(0f, 10f)));
            _blockAttack      = Config.Bind("2 - Combat", "BlockAttackWhileFlying", true, "Prevent attacking until the hammer is back in hand.");

            // When empty, PlayThrowAnimation uses MaceHeavyAnimation.
            _overrideAnimation = Config.Bind("3 - Animation", "ThrowAnimation", "",     "Animator trigger for the throw. Empty = use the weapon's own secondary attack.");
            _launchAtPeak = Config.Bind("1 - General", "LaunchAtPeak", false, "Throw when the hand reaches the top of the motion (off = use LaunchDelaySeconds).");

            _launchDelaySeconds = Config.Bind("1 - General", "LaunchDelaySeconds", 1.3f,
                new ConfigDescription("Seconds after the throw animation starts before the hammer leaves the hand.",
                    new AcceptableValueRange<float>(0f, 4f)));
            _spinAxis = Config.Bind("1 - General", "SpinAxis", SpinAxisMode.Tumble, "Which axis the thrown hammer spins around.");
            _modelRoll = Config.Bind("1 - General", "ModelRoll", 90f,
                new ConfigDescription("Extra roll around the flight direction, use 0/90/180/270 to fix the facing.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            _spinDirection = Config.Bind("1 - General", "SpinDirection", -1f,
                new ConfigDescription("1 or -1: which way the hammer tumbles.", new AcceptableValueRange<float>(-1f, 1f)));
            // The launch delay is the clip length times this value. For example, a 1.2 s clip at
            // 0.5 gives 0.6 s, and values above 1 launch after the clip ends.
            _launchFraction = Config.Bind("1 - General", "LaunchAtAnimationFraction", 1f,
                new ConfigDescription("How much of the throw animation plays before the hammer leaves the hand (1 = whole animation).",
                    new AcceptableValueRange<float>(0f, 2f)));
            _launchDelay = Config.Bind("1 - General", "LaunchDelay", 0.45f,
                new ConfigDescription("Seconds into the throw animation before the hammer leaves the hand.",
                    new AcceptableValueRange<float>(0f, 2f)));
            _modelYaw  = Config.Bind("1 - General", "ModelYaw", 0f,
                new ConfigDescription("Yaw applied to the thrown model so the head faces along the flight path.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            _spinSpeed = Config.Bind("1 - General", "SpinSpeed", 720f, new ConfigDescription("Degrees per second the thrown hammer spins.", new AcceptableValueRange<float>(0f, 2160f)));
            _verbose   = Config.Bind("4 - Debug", "Verbose", false, "Log animation and item dumps (diagnostics).");

            _staminaMultiplier = Config.Bind("2 - Combat", "StaminaMultiplier", 1f, new ConfigDescription("Multiplier for the normal-swing stamina cost of the throw.", new AcceptableValueRange<float>(0f, 3f)));

            _extraKey  = Config.Bind("3 - Animation", "ExtraKey", KeyCode.None, "Optional keyboard key that also triggers the throw (middle mouse always works).");

            _harmony = new Harmony(Guid);
            // The attack block and the attack-event filter are both patched with Harmony.
            _harmony.PatchAll(typeof(AttackBlockPatch));
            // PatchAll with a type applies only the patch attributes on that nested class.
            _harmony.PatchAll(typeof(AttackEventPatch));

            Logger.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// A prefix that returns false skips PlayerAttackInput. The check reads global state rather
        /// than the patched instance, so while a throw is in progress it blocks that call for every
        /// Player, unless BlockAttackWhileFlying is off.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        private static class AttackBlockPatch
        {
            private static bool Prefix() => !IsFlying || _blockAttack == null || !_blockAttack.Value;
        }

        /// <summary>
        /// Drops OnAttackTrigger for the local player only, and only until _suppressAttackUntil.
        /// Other characters always run it normally.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        private static class AttackEventPatch
        {
            private static bool Prefix(Humanoid __instance)
            {
                if (__instance != Player.m_localPlayer) return true;
                // The window is counted from when the animation was triggered, not from the launch
                // or the catch.
                if (Time.time >= _suppressAttackUntil) return true;
                return false;
            }
        }

        /// <summary>
        /// Abort runs before unpatching so that a hammer still in the air is destroyed and the
        /// equipped model is shown again.
        /// </summary>
        private void OnDestroy()
        {
            Abort("plugin destroyed");
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // When disabled, a flight is aborted but a pending wind-up is left in place, and it
            // resumes when the plugin is enabled again.
            if (!_enabled.Value) { if (_throw != null) Abort("disabled"); return; }

            Player player = Player.m_localPlayer;
            // With no player or a dead player, the wind-up is dropped and any flight is aborted.
            if (player == null || player.IsDead()) { _pending = null; if (_throw != null) Abort("player gone"); return; }

            // Checked before the throw logic, so the config can be reloaded while a throw is
            // pending or in flight.
            if (Input.GetKeyDown(_reloadKey.Value))
            {
                Config.Reload();
                _log.LogInfo($"[HammerThrow] config reloaded: SpinAxis={_spinAxis.Value} SpinDirection={_spinDirection.Value} ModelRoll={_modelRoll.Value} ModelYaw={_modelYaw.Value} LaunchAtPeak={_launchAtPeak.Value}");
            }

            if (_verbose.Value) LogAnimationsOnce(player);
            if (_verbose.Value) DumpClubAttacks(player);

            // While a throw is pending, nothing else runs: no new throw and no flight step. In
            // peak mode, the first detected peak replaces the launch time with now plus
            // LaunchDelaySeconds. If the earlier launch time passes first, the hammer fires then.
            // For example, with a 1.0 s clip and fraction 1, the launch is at 1.0 s; a peak found
            // at 0.4 s with a 1.3 s delay moves it to 1.7 s.
            if (_pending != null)
            {
                if (_launchAtPeak.Value && !_pending.PeakHandled && HandReachedPeak(_pending, player))
                {
                    _pending.PeakHandled = true;
                    _pending.LaunchTime = Time.time + Mathf.Max(0f, _launchDelaySeconds.Value);
                }
                if (Time.time >= _pending.LaunchTime)
                {
                    // _pending is cleared before StartFlight, so a StartFlight that bails out
                    // leaves no leftover wind-up.
                    PendingThrow fire = _pending;
                    _pending = null;
                    if (fire.Owner != null && fire.Weapon != null) StartFlight(fire.Owner, fire.Weapon);
                }
                return;
            }
            // When idle, only the throw input is polled.
            if (_throw == null)
            {
                if (ThrowPressed()) TryStartThrow(player);
                return;
            }

            // Uses the frame delta, so the speeds in the config are in meters per second.
            Advance(player, Time.deltaTime);
        }

        /// <summary>
        /// Lists the animator's clip names that contain any of the keywords. The match is a
        /// case-insensitive substring test.
        /// </summary>
        private static void LogAnimationsOnce(Player player)
        {
            if (_animsLogged) return;
            _animsLogged = true;
            try
            {
                Animator animator = AnimatorRef.Invoke(player);
                RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
                AnimationClip[] clips = controller != null ? controller.animationClips : null;
                if (clips == null) { _log.LogInfo("[HammerThrow] animator clips unavailable."); return; }

                var interesting = new List<string>();
                foreach (AnimationClip clip in clips)
                {
                    if (clip == null) continue;
                    string name = clip.name ?? string.Empty;
                    if (name.IndexOf("throw", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("swing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("cast", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("sledge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        interesting.Add(name);
                    }
                }
                _log.LogInfo($"[HammerThrow] animation clips ({interesting.Count}): {string.Join(", ", interesting)}");
            }
            catch (Exception ex)
            {
                _log.LogDebug("[HammerThrow] clip dump failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ input

        private bool ThrowPressed()
        {
            // Mouse button 2 is the middle button, which always triggers a throw.
            if (Input.GetMouseButtonDown(2)) return true;
            // KeyCode.None turns the extra key off.
            return _extraKey.Value != KeyCode.None && Input.GetKeyDown(_extraKey.Value);
        }

        /// <summary>
        /// Counts as a great hammer only when the item type is TwoHandedWeapon and the skill is
        /// Clubs; null item or shared data returns false.
        /// </summary>
        private static bool IsGreatHammer(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                  && shared.m_skillType == Skills.SkillType.Clubs;
        }

        private void TryStartThrow(Player player)
        {
            // Cooldown is measured from the last throw start or catch. For example, with a 0.6 s
            // cooldown and a catch at 10.0 s, the next throw is allowed at 10.6 s.
            if (Time.time - _lastThrowTime < _cooldown.Value) return;
            if (player.InAttack()) return; // can't throw while mid-swing
            if (_pending != null) return;
            ItemDrop.ItemData wielded = RightItem.Invoke(player);
            if (!IsGreatHammer(wielded)) return;

            VisEquipment vis = Vis.Invoke(player);
            if (vis == null) return;
            // An equipped visual instance is needed, because StartFlight clones it rather than
            // building a projectile.
            GameObject original = RightInstance.Invoke(vis);
            if (original == null) return;

            float throwCost = GetThrowStaminaCost(player, wielded);
            // Stamina is checked before any side effects, so a failed check leaves no animation,
            // cost or cooldown behind.
            if (throwCost > 0f && !player.HaveStamina(throwCost)) return;

            // The animation plays first, then the stamina is spent and the cooldown starts, all at
            // the press and not at the launch.
            PlayThrowAnimation(player, wielded);
            if (throwCost > 0f) player.UseStamina(throwCost);
            _lastThrowTime = Time.time;
            _pending = new PendingThrow
            {
                Owner     = player,
                Weapon    = wielded,
                StartTime = Time.time,
                LaunchTime = Time.time + (_launchAtPeak.Value ? ComputeLaunchDelay(player, wielded)
                                                              : Mathf.Max(0f, _launchDelaySeconds.Value)),
                PeakY     = float.MinValue,
            };
        }

        /// <summary>
        /// Tracks the highest hand height sampled so far, once per frame. It reports the peak once
        /// the hand has dropped more than 0.08 m below that height and more than 0.15 s have passed
        /// since the wind-up began. For example, a peak of 1.90 and a current 1.81 gives a drop of
        /// 0.09, which counts.
        /// </summary>
        private static bool HandReachedPeak(PendingThrow pending, Player player)
        {
            VisEquipment vis = Vis.Invoke(player);
            Transform hand = vis != null ? vis.m_rightHand : null;
            if (hand == null) return false;
            float y = hand.position.y;
            if (y > pending.PeakY) { pending.PeakY = y; return false; }            // still rising
            return (pending.PeakY - y) > 0.08f &&
                   (Time.time - pending.StartTime) > 0.15f;                        // settling after the peak
        }

        private void StartFlight(Player player, ItemDrop.ItemData weapon)
        {
            // A weapon switched during the wind-up is not thrown in the hammer's place.
            if (RightItem.Invoke(player) != weapon) return;
            // The visual is checked again, because it may have changed during the wind-up.
            VisEquipment vis = Vis.Invoke(player);
            if (vis == null) return;
            GameObject original = RightInstance.Invoke(vis);
            if (original == null) return;

            // Aims from the eye point; a near-zero aim vector falls back to the player's facing
            // before it is normalized.
            Vector3 eye = player.GetEyePoint();
            Vector3 direction = player.GetAimDir(eye);
            if (direction.sqrMagnitude < 0.01f) direction = player.transform.forward;
            direction.Normalize();

            // Clone the equipped world item instead of rebuilding it.
            GameObject visual;
            // The clone copies the equipped instance and its children, including its current world
            // rotation, which AlignHeadWithFlight uses.
            try { visual = UnityEngine.Object.Instantiate(original); }
            catch (Exception e) { _log.LogWarning($"[HammerThrow] could not clone the weapon visual: {e.Message}"); return; }
            visual.name = "HammerThrow_Projectile";
            // Detaching with worldPositionStays keeps the clone where it is but stops it from
            // following the hand.
            visual.transform.SetParent(null, true);
            visual.transform.position = original.transform.position;
            // The order matters. ModelYaw turns the model around its own up axis first, then the
            // head is aligned with the flight direction, and last ModelRoll turns it around the
            // flight direction in world space.
            visual.transform.rotation =
                Quaternion.AngleAxis(_modelRoll.Value, direction) *
                (AlignHeadWithFlight(visual, original, direction) * Quaternion.Euler(0f, _modelYaw.Value, 0f));
            if (_verbose.Value) LogLaunchGeometry(visual, original, direction);

            // Blunt damage times DamageMultiplier, for example 100 × 0.75 = 75 on each pass. A
            // weapon with no blunt damage uses its total damage instead.
            float damage = weapon.GetDamage().m_blunt * _damageMultiplier.Value;
            if (damage <= 0f) damage = weapon.GetDamage().GetTotalDamage() * _damageMultiplier.Value;

            original.SetActive(false); // it is still equipped; stow it while it is away
            // The notification goes out after the original is hidden and with the clone, which is
            // what moves from here on.
            NotifyRainbowGear(visual);

            // ThrowState is created last, so every early return above leaves the original visible
            // and no flight running.
            _throw = new ThrowState
            {
                Owner = player,
                Weapon = weapon,
                Visual = visual,
                HiddenOriginal = original,
                Direction = direction,
                Position = visual.transform.position,
                Damage = damage,
            };
            _log.LogDebug($"[HammerThrow] launched, damage {damage:F1}");
        }

        // ---------------------------------------------------------- geometry debug

        private static void LogLaunchGeometry(GameObject clone, GameObject original, Vector3 dir)
        {
            try
            {
                Renderer r = LargestRenderer(clone);
                if (r == null) { _log.LogInfo("[HammerThrow] geometry: no renderer found"); return; }
                // The head offset is the centre of the largest renderer's world bounds, expressed
                // in the clone's local space.
                Vector3 head = clone.transform.InverseTransformPoint(r.bounds.center);
                Vector3 size = r.bounds.size;
                Vector3 e = clone.transform.rotation.eulerAngles;
                _log.LogInfo($"[HammerThrow] geometry: renderer='{r.name}' size=({size.x:F2},{size.y:F2},{size.z:F2}) " +
                    $"headLocal=({head.x:F2},{head.y:F2},{head.z:F2}) " +
                    $"dir=({dir.x:F2},{dir.y:F2},{dir.z:F2}) resultEuler=({e.x:F1},{e.y:F1},{e.z:F1}) " +
                    $"localEuler=({r.transform.localEulerAngles.x:F1},{r.transform.localEulerAngles.y:F1},{r.transform.localEulerAngles.z:F1})");
            }
            catch (Exception ex) { _log.LogInfo("[HammerThrow] geometry log failed: " + ex.Message); }
        }

        // The head is wherever the largest renderer sits relative to the pivot. Solve the
        // rotation that turns that offset toward the flight direction: rotation * headLocal == direction.
        // ModelRoll and ModelYaw then only adjust it.
        private static Quaternion AlignHeadWithFlight(GameObject clone, GameObject original, Vector3 dir)
        {
            try
            {
                Renderer r = LargestRenderer(clone);
                if (r != null)
                {
                    Vector3 head = clone.transform.InverseTransformPoint(r.bounds.center);
                    // 0.0004 is 0.02 squared, so a head closer than 2 cm to the pivot is treated
                    // as centred and the plain LookRotation fallback is used.
                    if (head.sqrMagnitude > 0.0004f)
                    {
                        Vector3 headLocalDir = head.normalized;
                        // When the head direction is nearly vertical, with |dot| above 0.9, a
                        // forward up-hint is used, because LookRotation needs an up vector that is
                        // not parallel to forward.
                        Vector3 worldUp = Mathf.Abs(Vector3.Dot(headLocalDir, Vector3.up)) > 0.9f
                            ? Vector3.forward : Vector3.up;
                        Quaternion headFrame = Quaternion.LookRotation(headLocalDir, worldUp);
                        Quaternion flightFrame = Quaternion.LookRotation(dir, Vector3.up);
                        // Inverse(headFrame) turns headLocalDir onto forward, and flightFrame
                        // turns forward onto dir, so together they map the head offset onto the
                        // flight direction.
                        return flightFrame * Quaternion.Inverse(headFrame);
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug("[HammerThrow] head alignment failed: " + ex.Message); }
            // Reached when no renderer is found, the head is centred, or an exception occurs; the
            // model's own forward then points along the flight.
            return Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Chooses by bounding-box volume, including inactive children and skipping particle and
        /// trail renderers. A renderer with zero volume is never chosen, because the comparison is
        /// strict, so null can come back.
        /// </summary>
        private static Renderer LargestRenderer(GameObject item)
        {
            Renderer best = null;
            float bestVol = 0f;
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                Vector3 s = r.bounds.size;
                float v = s.x * s.y * s.z;
                if (v > bestVol) { bestVol = v; best = r; }
            }
            return best;
        }

        /// <summary>
        /// Scales the length of the "MaceAltAttack" clip by LaunchAtAnimationFraction.
        /// GetClipLength returns -1 when the clip is missing, so both that case and clips of 0.05 s
        /// or less fall back to LaunchDelay.
        /// </summary>
        private static float ComputeLaunchDelay(Player player, ItemDrop.ItemData weapon)
        {
            float fraction = Mathf.Max(0f, _launchFraction.Value);
            float animationLength = GetClipLength(player, "MaceAltAttack");
            if (animationLength <= 0.05f) return Mathf.Max(0f, _launchDelay.Value);
            return animationLength * fraction;
        }

        // ---- animation ------------------------------------------------------

        private static float GetClipLength(Player player, string clipName)
        {
            try
            {
                Animator animator = AnimatorRef.Invoke(player);
                RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
                AnimationClip[] clips = controller != null ? controller.animationClips : null;
                if (clips == null) return -1f;
                foreach (AnimationClip clip in clips)
                {
                    if (clip != null && clip.name == clipName) return clip.length;
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug("[HammerThrow] clip length lookup failed: " + ex.Message);
            }
            return -1f;
        }


        /// <summary>
        /// Takes the weapon's primary attack stamina, scales it by the equipment modifier only when
        /// that modifier is positive, and then by StaminaMultiplier. For example, 20 × 0.9 × 1 =
        /// 18.
        /// </summary>
        private static float GetThrowStaminaCost(Player player, ItemDrop.ItemData weapon)
        {
            // Use the weapon's own normal-swing cost.
            Attack attack = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_attack : null;
            float cost = attack != null ? attack.m_attackStamina : 0f;
            // A zero or negative base cost makes the throw free, and TryStartThrow then skips both
            // the check and the deduction.
            if (cost <= 0f) return 0f;

            float equipmentModifier = player.GetEquipmentAttackStaminaModifier();
            if (equipmentModifier > 0f) cost *= equipmentModifier;
            return cost * _staminaMultiplier.Value;
        }

        /// <summary>
        /// Walks the listed prefab names in order and keeps the first non-empty secondary-attack
        /// animation found. The result is cached, including an empty one.
        /// </summary>
        private static string OneHandedClubThrowAnimation()
        {
            if (_oneHandedAnim != null) return _oneHandedAnim;
            // Look up a one-handed mace's own secondary-attack animation from the game data.
            foreach (string prefabName in new[] { "Club", "IronMace", "BronzeMace", "Frostner", "Porcupine" })
            {
                try
                {
                    // If ObjectDB is not available yet, every name is skipped and the empty result
                    // is still cached, so later calls do not search again.
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                    if (prefab == null) continue;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    ItemDrop.ItemData data = ItemDataRef.Invoke(drop);
                    Attack attack = data != null && data.m_shared != null ? data.m_shared.m_secondaryAttack : null;
                    string anim = attack != null ? attack.m_attackAnimation : null;
                    if (!string.IsNullOrEmpty(anim)) { _oneHandedAnim = anim; _log.LogInfo($"[HammerThrow] throw animation from '{prefabName}': {anim}"); return _oneHandedAnim; }
                }
                catch (Exception ex) { _log.LogDebug("[HammerThrow] prefab lookup failed for '" + prefabName + "': " + ex.Message); }
            }
            _oneHandedAnim = string.Empty;
            return _oneHandedAnim;
        }

        /// <summary>
        /// Logs the animator parameters and the primary and secondary animations of every Clubs
        /// item in ObjectDB, once.
        /// </summary>
        private static void DumpClubAttacks(Player player)
        {
            if (_attacksDumped) return;
            _attacksDumped = true;
            try
            {
                Animator animator = AnimatorRef.Invoke(player);
                if (animator != null)
                {
                    var pnames = new List<string>();
                    foreach (AnimatorControllerParameter p in animator.parameters)
                        pnames.Add($"{p.name}:{p.type}");
                    _log.LogInfo($"[HammerThrow] animator parameters ({pnames.Count}): {string.Join(", ", pnames)}");
                }

                ObjectDB db = ObjectDB.instance;
                if (db == null) { _log.LogInfo("[HammerThrow] ObjectDB.instance is null."); return; }
                List<GameObject> items = ItemsRef.Invoke(db);
                if (items == null) { _log.LogInfo("[HammerThrow] ObjectDB item list unavailable."); return; }

                var lines = new List<string>();
                foreach (GameObject item in items)
                {
                    if (item == null) continue;
                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    ItemDrop.ItemData data = ItemDataRef.Invoke(drop);
                    ItemDrop.ItemData.SharedData shared = data != null ? data.m_shared : null;
                    if (shared == null || shared.m_skillType != Skills.SkillType.Clubs) continue;
                    string primary = shared.m_attack != null ? shared.m_attack.m_attackAnimation : "";
                    string secondary = shared.m_secondaryAttack != null ? shared.m_secondaryAttack.m_attackAnimation : "";
                    lines.Add($"{item.name}[{shared.m_itemType}] primary='{primary}' secondary='{secondary}'");
                }
                _log.LogInfo($"[HammerThrow] club items ({lines.Count}): {string.Join(" | ", lines)}");
            }
            catch (Exception ex)
            {
                _log.LogInfo("[HammerThrow] club dump failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the cache first, then scans the controller's clips by exact name and caches a
        /// hit.
        /// </summary>
        private static bool HasClip(Player player, string clipName)
        {
            if (ClipNames.Contains(clipName)) return true;
            try
            {
                Animator animator = AnimatorRef.Invoke(player);
                RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
                AnimationClip[] clips = controller != null ? controller.animationClips : null;
                if (clips == null) return false;
                foreach (AnimationClip clip in clips)
                {
                    if (clip != null && clip.name == clipName) { ClipNames.Add(clipName); return true; }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug("[HammerThrow] clip check failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Uses the ThrowAnimation setting, or MaceHeavyAnimation when that is empty. An empty
        /// final name skips the trigger and the suppression window.
        /// </summary>
        private static void PlayThrowAnimation(Player player, ItemDrop.ItemData weapon)
        {
            string anim = _overrideAnimation.Value;
            if (string.IsNullOrEmpty(anim)) anim = MaceHeavyAnimation;
            if (string.IsNullOrEmpty(anim)) anim = OneHandedClubThrowAnimation();
            if (string.IsNullOrEmpty(anim))
            {
                Attack secondary = weapon != null ? weapon.m_shared?.m_secondaryAttack : null;
                if (secondary != null) anim = secondary.m_attackAnimation;
                if (string.IsNullOrEmpty(anim))
                {
                    Attack attack = weapon != null ? weapon.m_shared?.m_attack : null;
                    if (attack != null) anim = attack.m_attackAnimation;
                }
            }
            if (string.IsNullOrEmpty(anim)) return;

            // The trigger is set through the character's ZSyncAnimation.
            ZSyncAnimation zanim = Zanim.Invoke(player);
            if (zanim != null) zanim.SetTrigger(anim);

            // The attack-event suppression window is set even when no ZSyncAnimation was found.
            _suppressAttackUntil = Time.time + 3f;
        }


        /// <summary>
        /// Tell RainbowGear (if installed) to leave the launched hammer alone. Reflection, so
        /// there is no assembly reference.
        /// </summary>
        private static void NotifyRainbowGear(GameObject visual)
        {
            try
            {
                // Type.GetType with an assembly-qualified name returns null when that assembly is
                // not loaded, so t?. ends the lookup quietly.
                Type t = Type.GetType("RainbowGear.RainbowGearPlugin, RainbowGear");
                MethodInfo m = t?.GetMethod("RegisterExtra", BindingFlags.Public | BindingFlags.Static);
                if (m == null) return; // RainbowGear not installed
                m.Invoke(null, new object[] { visual });
            }
            catch (Exception ex)
            {
                _log.LogDebug("[HammerThrow] RainbowGear not notified: " + ex.Message);
            }
        }

        // ------------------------------------------------------------- flight logic

        private void Advance(Player player, float dt)
        {
            // Works on a local copy so that a Catch or Abort during this step, which clears
            // _throw, does not affect the rest of the step.
            ThrowState state = _throw;
            if (state == null) return;

            // Unity's null check also catches a destroyed clone or owner.
            if (state.Visual == null || state.Owner == null)
            {
                Abort("visual lost");
                return;
            }

            VisEquipment vis = Vis.Invoke(player);
            // Falls back to the player's root transform when the hand bone is unavailable.
            Transform hand = vis != null && vis.m_rightHand != null ? vis.m_rightHand : player.transform;

            if (state.Returning)
            {
                Vector3 toHand = hand.position - state.Position;
                float step = _returnSpeed.Value * dt;
                // The catch radius is the larger of one step and 1.1 m, so a fast frame cannot
                // overshoot the hand. For example, at 34 m/s and dt 0.02 the step is 0.68 m, so
                // the radius is 1.1 m; at dt 0.05 the step is 1.7 m.
                if (toHand.magnitude <= Mathf.Max(step, 1.1f))
                {
                    Catch("returned");
                    return;
                }
                // Homes on the hand's current position each frame, so the return follows a moving
                // player.
                state.Position += toHand.normalized * step;
            }
            else
            {
                float step = _outSpeed.Value * dt;
                // A wall, rock or building piece in the path turns it straight around.
                if (HitObstacle(state.Position, state.Direction, step + 0.4f))
                {
                    // The position does not advance on the frame an obstacle is hit, and Travelled
                    // is unchanged. The ray reaches 0.4 m past the step.
                    state.Returning = true;
                }
                else
                {
                    state.Position += state.Direction * step;
                    state.Travelled += step;
                    // The range check comes after the step, so the turn can overshoot by up to one
                    // step. For example, at 26 m/s and dt 0.02 that is 0.52 m.
                    if (state.Travelled >= _maxRange.Value) state.Returning = true;
                }
            }

            state.Visual.transform.position = state.Position;
            Vector3 axis;
            switch (_spinAxis.Value)
            {
                case SpinAxisMode.Roll: axis = state.Direction; break;
                case SpinAxisMode.Yaw:  axis = Vector3.up; break;
                // Tumble spins around cross(up, direction), which is zero for a straight-up or
                // straight-down throw and is then replaced by world right.
                default:                axis = Vector3.Cross(Vector3.up, state.Direction); break;
            }
            if (axis.sqrMagnitude < 0.001f) axis = Vector3.right;
            axis.Normalize();
            // An incremental world-space spin. For example, -1 × 720 × 0.02 gives -14.4 degrees
            // this frame.
            state.Visual.transform.Rotate(axis, _spinDirection.Value * _spinSpeed.Value * dt, Space.World);

            // Damage is checked every frame, including the frame the hammer turns around, which
            // already counts as the return pass.
            DamageAlong(state);
        }

        /// <summary>
        /// Uses only the named layers that exist. If none exist, it falls back to Unity's default
        /// raycast layers, and trigger colliders are ignored.
        /// </summary>
        private static bool HitObstacle(Vector3 from, Vector3 dir, float distance)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "piece_nonsolid");
            if (mask == 0) mask = Physics.DefaultRaycastLayers;
            return Physics.Raycast(from, dir, distance, mask, QueryTriggerInteraction.Ignore);
        }

        private static void DamageAlong(ThrowState state)
        {
            Player owner = state.Owner;
            if (owner == null) return;

            // ~0 checks every layer; trigger colliders are skipped.
            Collider[] colliders = Physics.OverlapSphere(state.Position, _hitRadius.Value, ~0, QueryTriggerInteraction.Ignore);
            // The current leg decides which hit sets are used.
            HashSet<ZDOID> done = state.Returning ? state.HitBack : state.HitOut;
            HashSet<int> birdDone = state.Returning ? state.BirdHitsBack : state.BirdHitsOut;

            foreach (Collider col in colliders)
            {
                if (col == null) continue;

                Character character = col.GetComponentInParent<Character>();
                if (character != null)
                {
                    if (character == owner || character.IsDead()) continue;
                    // Other players are hit only when the thrower has PvP enabled.
                    if (character.IsPlayer() && !owner.IsPVPEnabled()) continue;
                    ZDOID id = character.GetZDOID();
                    // HashSet.Add returns false for a repeat, so a character with several
                    // colliders is damaged only once per pass.
                    if (!done.Add(id)) continue;
                    HitData hit = BuildHit(owner, state, character.GetCenterPoint());
                    character.Damage(hit);
                    SpawnHitEffect(state, character.GetCenterPoint());
                    continue;
                }

                // Colliders without a Character count only when they belong to a RandomFlyingBird
                // that also has an IDestructible.
                RandomFlyingBird bird = col.GetComponentInParent<RandomFlyingBird>();
                if (bird == null) continue;
                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;
                // Keyed by the root's instance id, so all of one bird's colliders share a single
                // entry.
                int instanceId = bird.transform.root.GetInstanceID();
                if (!birdDone.Add(instanceId)) continue;
                HitData birdHit = BuildHit(owner, state, bird.transform.position);
                destructible.Damage(birdHit);
                SpawnHitEffect(state, bird.transform.position);
            }
        }

        /// <summary>
        /// Prefers the secondary attack's effects, and within that the terrain-hit effect, falling
        /// back to the hit effect; nothing spawns if neither has effects.
        /// </summary>
        private static void SpawnHitEffect(ThrowState state, Vector3 point)
        {
            ItemDrop.ItemData.SharedData shared = state.Weapon != null ? state.Weapon.m_shared : null;
            if (shared == null) return;
            Attack attack = shared.m_secondaryAttack ?? shared.m_attack;
            if (attack == null) return;

            EffectList effects = attack.m_hitTerrainEffect;
            if (effects == null || !effects.HasEffects()) effects = attack.m_hitEffect;
            if (effects == null || !effects.HasEffects()) return;

            // The effect faces along the flight direction.
            effects.Create(point, Quaternion.LookRotation(state.Direction), null, 1f, -1, default(ZDOID));
        }

        /// <summary>
        /// The hit is pure blunt damage from the thrower: ranged, blockable, dodgeable and with no
        /// push force. It trains Clubs by 1 on each hit.
        /// </summary>
        private static HitData BuildHit(Player player, ThrowState state, Vector3 point)
        {
            HitData hit = new HitData();
            hit.m_damage = new HitData.DamageTypes { m_blunt = state.Damage };
            hit.m_attacker = player.GetZDOID();
            hit.m_point = point;
            hit.m_dir = state.Direction;
            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_skillRaiseAmount = 1f;
            hit.m_itemLevel = (short)state.Weapon.m_quality;
            hit.m_pushForce = 0f;
            hit.m_backstabBonus = 1f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_ranged = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_staggerMultiplier = 1f;

            // The skill level is set only when the player's Skills can be read.
            Skills skills = PlayerSkills.Invoke(player);
            if (skills != null) hit.m_skillLevel = skills.GetSkillLevel(Skills.SkillType.Clubs);

            return hit;
        }

        /// <summary>
        /// Clears _throw before cleaning up, so a second call does nothing. Setting _lastThrowTime
        /// here starts the cooldown from the catch.
        /// </summary>
        private void Catch(string reason)
        {
            ThrowState state = _throw;
            _throw = null;
            if (state == null) return;

            if (state.Visual != null) Destroy(state.Visual);
            if (state.HiddenOriginal != null) state.HiddenOriginal.SetActive(true);
            _lastThrowTime = Time.time;
            _log.LogDebug("[HammerThrow] caught (" + reason + ")");
        }

        /// <summary>
        /// Cleans up the same way as Catch but leaves _lastThrowTime alone, so the cooldown stays
        /// counted from the throw start. It does not touch a pending wind-up.
        /// </summary>
        private void Abort(string reason)
        {
            ThrowState state = _throw;
            _throw = null;
            if (state == null) return;

            if (state.Visual != null) Destroy(state.Visual);
            if (state.HiddenOriginal != null) state.HiddenOriginal.SetActive(true);
            _log.LogDebug("[HammerThrow] aborted (" + reason + ")");
        }
    }
}
