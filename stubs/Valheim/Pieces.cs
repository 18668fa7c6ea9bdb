// Stand-in for the game's API: build pieces, piece tables, stations, portals, ships, crops and fish.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_repairPiece;
    public bool m_removePiece;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;
    private ZNetView m_nview;

    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, DeepNorth, Feasts, Food, Meads }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0, Misc = 1, Crafting = 2, Building = 4, Floor = 8, Wall = 16, Roof = 32, Architecture = 64, Furniture = 128,
        Lighting = 256, Decor = 512, Storage = 1024, Transport = 2048, Food = 4096, Meads = 8192, Feasts = 16384,
        Defense = 32768, Stacks = 65536, Stairs = 131072, Doors = 262144, Seasonal = 524288
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    /// <summary>
    /// Returns the value kept by SetCreator, not the one in the ZDO, so a creator written to the
    /// ZDO any other way is not seen here; the game's Piece reads it from the ZDO.
    /// </summary>
    public long GetCreator() { return m_creator; }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private List<Piece> m_availablePieces = new List<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    // The pieces the player can pick now: known ones, and with hideUnavailable only those it can build.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        foreach (Piece.PieceCategory c in Enum.GetValues(typeof(Piece.PieceCategory))) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p == null || !player.HaveRequirements(p, Player.RequirementMode.IsKnown)) continue;
            if (hideUnavailable && !noPlacementCost && !player.HaveRequirements(p, Player.RequirementMode.CanBuild)) continue;
            m_availablePieces.Add(p);
            m_availablePiecesByCategory[(int)p.m_category].Add(p);
        }
    }

    public List<Piece> GetAvailablePieces() { return m_availablePieces; }
}

public class CraftingStation : MonoBehaviour, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public bool m_showBasicRecipies = true;
    public float m_useDistance = 2f;
    public float m_rangeBuild = 20f;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public Collider m_effectAreaCollider;

    private void Awake() { s_allStations.Add(this); }

    private void OnDestroy() { s_allStations.Remove(this); }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in s_allStations)
            if (s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return true;
        return false;
    }

    // 1, plus one per extension of this station standing near it.
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (checkExtensions)
            foreach (StationExtension e in StationExtension.s_all)
                if (e.m_craftingStation != null && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance)
                    level++;
        return level;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (player == null) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }
}

public class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_all = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() { s_all.Add(this); }

    private void OnDestroy() { s_all.Remove(this); }
}

/// <summary>
/// These classes have empty bodies here, while the game's classes of the same names carry their own
/// fields and behaviour.
/// </summary>
public class CookingStation : MonoBehaviour { }

public class Fermenter : MonoBehaviour { }

public class Smelter : MonoBehaviour { }

public class Beehive : MonoBehaviour { }

public class Ship : MonoBehaviour { }

public class TeleportWorld : MonoBehaviour { }

public class Container : MonoBehaviour { }

public class Floating : MonoBehaviour { }

// A crop: after m_growTime seconds it turns into one of its grown prefabs.
public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 60f;
    private float m_plantTime;

    private void Awake() { m_plantTime = Time.time; }

    private void Update()
    {
        if (Time.time - m_plantTime >= m_growTime) Grow();
    }

    /// <summary>
    /// Always spawns the first grown prefab and makes no check of space or ground; the game's Plant
    /// picks one of its grown prefabs at random and can wither instead of growing.
    /// </summary>
    public void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_itemPrefab == null) return false;
        user.GetInventory().AddItem(m_itemPrefab, m_amount);
        Destroy(gameObject);
        return true;
    }
}

public class Fish : MonoBehaviour
{
    public List<BaitSetting> m_baits = new List<BaitSetting>();

    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    // The chance that this fish takes the bait; 0 for a bait it doesn't take.
    public float GetBaitChance(ItemDrop.ItemData bait)
    {
        foreach (BaitSetting b in m_baits)
            if (b != null && b.m_bait != null && b.m_bait.m_itemData.m_shared.m_name == bait.m_shared.m_name) return b.m_chance;
        return 0f;
    }
}
