// Stand-in for the game's characters: creatures, humanoids, players, skills and status effects,
// with the state a host sets and the getters the plugin reads.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        PlainsMonsters,
        Boss
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_tamed;
    public bool m_boss;
    public bool m_crouching;
    public bool m_inInterior;
    private readonly SEMan m_seman = new SEMan();

    protected virtual void Awake()
    {
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public Faction GetFaction() => m_faction;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;
    public bool InInterior() => m_inInterior;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsCrouching() => m_crouching;
    public SEMan GetSEMan() => m_seman;
    public Skills GetSkills() => GetComponent<Skills>();

    public string GetHoverText()
    {
        return Utils.GetPrefabName(gameObject);
    }

    /// <summary>
    /// Takes the summed damage straight off health with no armor or resistances, which the game
    /// applies, then alerts the AI. A zero-damage hit only alerts.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
        OnDamaged(hit);
    }

    public void OnDamaged(HitData hit)
    {
        GetComponent<BaseAI>()?.SetAlerted(true);
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory("Inventory");

    public Inventory GetInventory() => m_inventory;

    public void EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        SetupEquipment();
    }

    /// <summary>
    /// Empty here; the game rebuilds the visible equipment.
    /// </summary>
    public void SetupEquipment()
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public bool m_ghostMode;
    public bool m_crownMode;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        gameObject.AddComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public bool InGhostMode() => m_ghostMode;
    public bool InCrownMode() => m_crownMode;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in GetInventory().GetEquippedItems())
        {
            armor += item.m_shared.m_armor;
        }
        return armor;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        Blocking,
        Dodge,
        Run,
        Jump
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType)
    {
        return m_levels.TryGetValue(skillType, out float level) ? level : 0f;
    }

    /// <summary>
    /// Adds the factor straight to the level here, while the game treats it as a multiplier on the
    /// experience gained toward the next level.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor)
    {
        m_levels[skillType] = GetSkillLevel(skillType) + factor;
    }
}

public class SEMan
{
    private readonly HashSet<int> m_effects = new HashSet<int>();

    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
    public void AddStatusEffect(string name) => m_effects.Add(name.GetStableHashCode());
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same string in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)");
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}
