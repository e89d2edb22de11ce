// Stand-in for the game's items, inventories, hits and attacks.
using System.Collections.Generic;

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_gridX;
        public int m_gridY;
        public bool m_equipped;

        public class SharedData
        {
            public string m_name;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public float m_armor;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(string name)
    {
        m_name = name;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_items;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_items.FindAll(i => i.m_equipped);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_items.Find(i => i.m_gridX == x && i.m_gridY == y);

    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridX = x;
        item.m_gridY = y;
        m_items.Add(item);
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area
    }

    public AttackType m_attackType;
}
