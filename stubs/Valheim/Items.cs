// Stand-in for the game's API: items, recipes, the item database and the inventory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, 1f, stackOverride, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            SharedData s = item.m_shared;
            string text = Localization.instance.Localize(s.m_description);
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
                text += "\nHealth: " + s.m_food + "  Stamina: " + s.m_foodStamina + "  Eitr: " + s.m_foodEitr + "  Duration: " + s.m_foodBurnTime + "s";
            if (s.m_armor > 0f) text += "\nArmor: " + (s.m_armor + (qualityLevel - 1) * s.m_armorPerLevel);
            if (s.m_damages.GetTotalDamage() > 0f) text += "\nDamage: " + (s.m_damages.GetTotalDamage() + (qualityLevel - 1) * s.m_damagesPerLevel.GetTotalDamage());
            if (!s.m_teleportable) text += "\nCannot be teleported";
            return text + "\nWeight: " + s.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack);
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_eitrRegenModifier;
            public PieceTable m_buildPieces;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over what the other database has and this one lacks (items, recipes, status effects).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        foreach (GameObject go in other.m_items)
            if (go != null && GetItemPrefab(go.name) == null) m_items.Add(go);
        foreach (Recipe r in other.m_recipes)
            if (r != null && !m_recipes.Exists(x => x != null && x.name == r.name)) m_recipes.Add(r);
        foreach (StatusEffect se in other.m_StatusEffects)
            if (!m_StatusEffects.Contains(se)) m_StatusEffects.Add(se);
        UpdateRegisters();
    }

    internal void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject go) ? go : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

// The player's bag: 8 x 4 slots, a stack holds up to the item's m_maxStackSize; items are told
// apart by the shared data's m_name, as the game counts them.
public class Inventory
{
    /// <summary>
    /// Fixed at 8 x 4 for every Inventory in this stub, unlike the game, where each inventory is
    /// given its own width and height when it is made.
    /// </summary>
    private const int Slots = 8 * 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    // Fills the item's stacks, then free slots; null, and nothing added, when the amount doesn't fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        int max = Mathf.Max(1, shared.m_maxStackSize);
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(i => i.m_shared.m_name == shared.m_name);
        int room = (Slots - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData i in stacks) room += Mathf.Max(0, max - i.m_stack);
        if (amount <= 0 || amount > room) return null;
        ItemDrop.ItemData have = null;
        foreach (ItemDrop.ItemData i in stacks)
        {
            int n = Mathf.Min(amount, max - i.m_stack);
            if (n <= 0) continue;
            i.m_stack += n;
            amount -= n;
            have = i;
        }
        for (; amount > 0; amount -= have.m_stack)
        {
            have = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab, m_stack = Mathf.Min(amount, max) };
            m_inventory.Add(have);
        }
        return have;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.FindAll(x => x.m_shared.m_name == name))
        {
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }
}
