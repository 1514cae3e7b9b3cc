// Stand-in for the small world the game would hold, shared by the example and the tests: an
// ObjectDB with a great hammer, a one-handed club and a sword; the local player at the origin
// facing +Z with the great hammer in the right hand; and on the flight line a creature about 8 m
// ahead, a bird about 14 m ahead and a rock on a solid layer about 40 m ahead.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class World
{
    public readonly ItemDrop.ItemData GreatHammer;
    public readonly ItemDrop.ItemData Sword;
    public readonly Player Player;
    public readonly GameObject HammerInstance;
    public readonly Humanoid Creature;
    public readonly Destructible Bird;
    private readonly ObjectDB _objectDB;
    private readonly List<GameObject> _roots = new List<GameObject>();

    public World()
    {
        _objectDB = Root("ObjectDB", Vector3.zero, "Default").AddComponent<ObjectDB>();
        GameObject hitEffect = Root("vfx_clubhit", Vector3.zero, "Default");
        hitEffect.AddComponent<ParticleSystemRenderer>();

        GreatHammer = Item("SledgeHammer", ItemType.TwoHandedWeapon, SkillType.Clubs, new HitData.DamageTypes { m_blunt = 80f }, "swing_sledge", "sledge_secondary");
        GreatHammer.m_shared.m_attack.m_attackStamina = 20f;
        GreatHammer.m_shared.m_secondaryAttack.m_hitEffect.m_effectPrefabs = new[] { hitEffect };
        GreatHammer.m_quality = 3;
        ItemDrop.ItemData club = Item("Club", ItemType.OneHandedWeapon, SkillType.Clubs, new HitData.DamageTypes { m_blunt = 12f }, "swing_club", "mace_secondary");
        Sword = Item("Sword", ItemType.OneHandedWeapon, SkillType.Swords, new HitData.DamageTypes { m_slash = 30f }, "sword_slash", "sword_secondary");

        GameObject body = Root("Player", Vector3.zero, "character");
        Player = body.AddComponent<Player>();
        Player.m_rightItem = GreatHammer;
        Player.m_skills.m_levels[SkillType.Clubs] = 25f;
        Collide(body, 0.5f);
        Player.m_zanim = body.AddComponent<ZSyncAnimation>();
        Player.m_zanim.m_triggerClips["swing_sledge"] = "Sledge_Attack";
        Player.m_zanim.m_triggerClips["mace_secondary"] = "MaceAltAttack";
        Player.m_animator = body.AddComponent<Animator>();
        Player.m_animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = new[] { Clip("Idle", 2f), Clip("Run", 0.8f), Clip("Sledge_Attack", 1.2f), Clip("MaceAltAttack", 1.6f), Clip("Throw_Spear", 1f) },
        };
        Player.m_animator.parameters = new[]
        {
            new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "blocking", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "swing_sledge", type = AnimatorControllerParameterType.Trigger },
            new AnimatorControllerParameter { name = "mace_secondary", type = AnimatorControllerParameterType.Trigger },
        };
        Player.m_visEquipment = body.AddComponent<VisEquipment>();
        Player.m_visEquipment.m_rightHand = new GameObject("RightHand").transform;
        Player.m_visEquipment.m_rightHand.SetParent(body.transform, false);
        Player.m_visEquipment.m_rightHand.localPosition = new Vector3(0.3f, 1.3f, 0.3f);
        // The handle runs along the item's local up, so its head sits 0.8 m up from the grip.
        HammerInstance = new GameObject("SledgeHammer") { layer = LayerMask.NameToLayer("item") };
        HammerInstance.transform.SetParent(Player.m_visEquipment.m_rightHand, false);
        HammerInstance.AddComponent<Renderer>().localBounds = new Bounds(new Vector3(0f, 0.8f, 0f), new Vector3(0.5f, 0.3f, 0.3f));
        Player.m_visEquipment.m_rightItemInstance = HammerInstance;

        GameObject creature = Root("Creature", new Vector3(0f, 0f, 8f), "character");
        creature.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Creature = creature.AddComponent<Humanoid>();
        Creature.m_health = 300f;
        Creature.m_rightItem = club;
        Collide(creature, 0.6f);

        GameObject bird = Root("Bird", new Vector3(0f, 1.5f, 14f), "character");
        bird.AddComponent<RandomFlyingBird>();
        Bird = bird.AddComponent<Destructible>();
        Bird.m_health = 150f;
        Collide(bird, 0.3f).center = Vector3.zero;

        Collide(Root("Rock", new Vector3(0f, 1f, 40f), "static_solid"), 2f).center = Vector3.zero;
    }

    /// <summary>Destroys everything the world holds.</summary>
    public void Destroy()
    {
        foreach (GameObject root in _roots) Object.Destroy(root);
    }

    private GameObject Root(string name, Vector3 position, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = position;
        _roots.Add(go);
        return go;
    }

    private static SphereCollider Collide(GameObject go, float radius)
    {
        SphereCollider sphere = go.AddComponent<SphereCollider>();
        sphere.center = Vector3.up;
        sphere.radius = radius;
        return sphere;
    }

    private static AnimationClip Clip(string name, float length) => new AnimationClip { name = name, length = length };

    private ItemDrop.ItemData Item(string name, ItemType type, SkillType skill, HitData.DamageTypes damages, string primary, string secondary)
    {
        GameObject prefab = Root(name, Vector3.zero, "item");
        _objectDB.m_items.Add(prefab);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_shared.m_itemType = type;
        data.m_shared.m_skillType = skill;
        data.m_shared.m_damages = damages;
        data.m_shared.m_attack.m_attackAnimation = primary;
        data.m_shared.m_secondaryAttack.m_attackAnimation = secondary;
        return data;
    }
}
