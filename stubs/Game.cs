// Stand-in for the game's own classes that HammerThrow calls: characters and the player, their
// equipment and animation, items, skills, hits and effects. Only what the plugin and the world
// use, behaving plainly: a triggered motion swings the right hand, an attack hits what stands in
// front, damage takes health.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models the game objects that the plugin touches, with plain behaviour: Player.Update reads
/// Mouse0 for the local player, spends the attack's stamina and calls ZSyncAnimation.SetTrigger,
/// which looks up the trigger's clip on the sibling Humanoid's animator. ZSyncAnimation.Update then
/// lifts the right hand by 0.6·sin(πt) over the clip length, peaking at t = 0.5, and calls
/// OnAttackTrigger once at that point. That hit damages each distinct living Character whose
/// collider lies within 1.5 m of a point 1.5 m ahead. State is shared through statics: the first
/// Player to wake becomes m_localPlayer, ObjectDB.instance is set on Awake, and ZDOIDs come from
/// one counter.
/// </summary>
public struct ZDOID
{
    public long m_id;
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;

        public float GetTotalDamage() => m_blunt + m_slash;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount;
    public float m_skillLevel;
    public short m_itemLevel;
    public float m_pushForce;
    public float m_backstabBonus;
    public float m_staggerMultiplier;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Skills
{
    public enum SkillType { None, Swords, Clubs }

    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;
}

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();

    public bool HasEffects() => m_effectPrefabs.Length > 0;

    /// <summary>Instantiates each effect prefab at the point; the plugin passes no parent.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID source) =>
        m_effectPrefabs.Select(prefab => UnityEngine.Object.Instantiate(prefab, basePos, baseRot)).ToArray();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon }

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public GameObject m_rightItemInstance;
}

/// <summary>
/// Plays a triggered motion on the humanoid beside it: over the length of the trigger's clip the
/// right hand rises and falls, and at the top the attack's hit event runs.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>The clip that each trigger plays.</summary>
    public readonly Dictionary<string, string> m_triggerClips = new Dictionary<string, string>();
    /// <summary>The clip playing now, or null.</summary>
    public AnimationClip m_playing;
    private float m_start;
    private bool m_hitDone;
    private Vector3 m_handRest;

    public void SetTrigger(string name)
    {
        Humanoid humanoid = GetComponent<Humanoid>();
        AnimationClip[] clips = humanoid.m_animator.runtimeAnimatorController.animationClips;
        AnimationClip clip = m_triggerClips.TryGetValue(name, out string clipName) ? clips.FirstOrDefault(c => c.name == clipName) : null;
        if (clip == null) return;
        if (m_playing == null) m_handRest = humanoid.m_visEquipment.m_rightHand.localPosition;
        m_playing = clip;
        m_start = Time.time;
        m_hitDone = false;
    }

    private void Update()
    {
        if (m_playing == null) return;
        Humanoid humanoid = GetComponent<Humanoid>();
        float t = Math.Min((Time.time - m_start) / m_playing.length, 1f);
        humanoid.m_visEquipment.m_rightHand.localPosition = m_handRest + Vector3.up * (0.6f * MathF.Sin(MathF.PI * t));
        if (t >= 0.5f && !m_hitDone)
        {
            m_hitDone = true;
            humanoid.OnAttackTrigger();
        }
        if (t >= 1f) m_playing = null;
    }
}

public class Character : MonoBehaviour
{
    private static long s_lastId;
    private readonly ZDOID m_zdoid = new ZDOID { m_id = ++s_lastId };

    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public float m_health = 100f;
    public HitData m_lastHit;

    public bool IsDead() => m_health <= 0f;
    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => m_zdoid;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void Damage(HitData hit)
    {
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public VisEquipment m_visEquipment;

    public bool InAttack() => m_zanim != null && m_zanim.m_playing != null;

    /// <summary>The melee hit of an attack: each character in reach in front takes the right item's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_rightItem == null) return;
        var struck = new HashSet<Character>();
        Vector3 reach = transform.position + Vector3.up + transform.forward * 1.5f;
        foreach (Collider col in Physics.OverlapSphere(reach, 1.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            Character target = col.GetComponentInParent<Character>();
            if (target == null || target == this || target.IsDead() || !struck.Add(target)) continue;
            target.Damage(new HitData { m_damage = m_rightItem.GetDamage(), m_attacker = GetZDOID(), m_point = target.GetCenterPoint(), m_dir = transform.forward });
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Skills m_skills = new Skills();
    public float m_stamina = 100f;
    public float m_equipmentAttackStaminaModifier = 1f;
    public bool m_pvp;

    /// <summary>The first player to wake is the local one, until it is destroyed.</summary>
    private void Awake()
    {
        if (m_localPlayer == null) m_localPlayer = this;
    }

    private void Update()
    {
        if (this == m_localPlayer) PlayerAttackInput();
    }

    /// <summary>Mouse0 starts the wielded weapon's primary attack: spends its stamina and plays its animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput()
    {
        Attack attack = m_rightItem?.m_shared.m_attack;
        if (!Input.GetMouseButtonDown(0) || attack == null || InAttack() || !HaveStamina(attack.m_attackStamina)) return;
        UseStamina(attack.m_attackStamina);
        m_zanim.SetTrigger(attack.m_attackAnimation);
    }

    public override bool IsPlayer() => true;
    public bool IsPVPEnabled() => m_pvp;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public float GetEquipmentAttackStaminaModifier() => m_equipmentAttackStaminaModifier;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetAimDir(Vector3 fromPoint) => transform.forward;
}

public class RandomFlyingBird : MonoBehaviour { }

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}
