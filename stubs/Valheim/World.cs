// Stand-in for the game's API: the boot (GameMain, stand-in only), the small world read from
// world.txt, the prefab catalogue (ZNetScene), zones, environment and small helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static string[] Args = new string[0];
    private static readonly List<GameObject> s_systems = new List<GameObject>();

    // The game's order: item database (menu, then world, copied), prefabs, network, zones (first
    // frame: Start), console, huds, then the local player on a host.
    public static void Boot(string[] args)
    {
        Args = args ?? new string[0];
        World.Load(Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location) ?? ".", "world.txt"));
        ObjectDB menu = Scene<ObjectDB>("_MenuObjectDB", World.Fill);
        ObjectDB db = Scene<ObjectDB>("_ObjectDB", World.Fill);
        db.CopyOtherDB(menu);
        s_systems.Remove(menu.gameObject);
        UnityEngine.Object.Destroy(menu.gameObject);
        Scene<ZNetScene>("_ZNetScene", zs => zs.m_prefabs.AddRange(World.Prefabs));
        Scene<Game>("_Game", null);
        Scene<ZNet>("_ZNet", null);
        Scene<ZoneSystem>("_ZoneSystem", null);
        Scene<EnvMan>("_EnvMan", null);
        Engine.Frame(0f);
        Scene<Console>("_Console", null);
        Terminal.InitTerminal();
        Scene<MessageHud>("_MessageHud", null);
        Scene<InventoryGui>("_InventoryGui", null);
        Scene<Hud>("_Hud", null);
        if (Arg("-server") == null && Arg("-connect") == null) SpawnLocalPlayer();
    }

    public static Player SpawnLocalPlayer()
    {
        GameObject go = new GameObject("Player");
        go.transform.position = new Vector3(0f, 32f, 0f);
        go.AddComponent<ZNetView>();
        Player p = go.AddComponent<Player>();
        p.m_playerName = Arg("-name") ?? "Player";
        p.m_playerID = new System.Random().Next(1, int.MaxValue);
        Player.m_localPlayer = p;
        s_systems.Add(go);
        p.OnSpawned();
        System.Console.Out.WriteLine("Game: " + p.m_playerName + " spawned");
        return p;
    }

    public static void Shutdown()
    {
        for (int i = s_systems.Count - 1; i >= 0; i--) UnityEngine.Object.Destroy(s_systems[i]);
        s_systems.Clear();
        if (World.s_root != null) UnityEngine.Object.Destroy(World.s_root);
    }

    // A value given after the name (or the name itself for a flag); null when it isn't there.
    private static string Arg(string name)
    {
        int i = Array.IndexOf(Args, name);
        return i < 0 ? null : i + 1 < Args.Length ? Args[i + 1] : name;
    }

    // Like a scene object: its data is in place before it wakes.
    private static T Scene<T>(string name, Action<T> fill) where T : MonoBehaviour
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        fill?.Invoke(c);
        go.SetActive(true);
        s_systems.Add(go);
        return c;
    }
}

// world.txt: one thing per line, "kind Prefab key=value ... Component ...": item, pickable, piece,
// creature, recipe (see the file's head). A bare word names a component the prefab gets.
internal static class World
{
    internal static GameObject s_root;
    internal static readonly List<GameObject> Items = new List<GameObject>();
    internal static readonly List<GameObject> Prefabs = new List<GameObject>();
    internal static readonly List<Recipe> Recipes = new List<Recipe>();
    private static readonly Dictionary<string, GameObject> s_named = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, PieceTable> s_tables = new Dictionary<string, PieceTable>();
    private static Material s_material;

    internal static void Fill(ObjectDB db)
    {
        db.m_items.AddRange(Items);
        db.m_recipes.AddRange(Recipes);
    }

    internal static void Load(string path)
    {
        Items.Clear(); Prefabs.Clear(); Recipes.Clear(); s_named.Clear(); s_tables.Clear();
        s_root = new GameObject("_World");
        s_root.SetActive(false);
        s_material = new Material(Shader.Find("Custom/Piece")) { name = "piece_wood" };
        int n = 0;
        foreach (string raw in File.ReadAllLines(path))
        {
            n++;
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, string> kv = new Dictionary<string, string>();
            List<string> bare = new List<string>();
            for (int i = 2; i < words.Length; i++)
            {
                int eq = words[i].IndexOf('=');
                if (eq > 0) kv[words[i].Substring(0, eq)] = words[i].Substring(eq + 1);
                else bare.Add(words[i]);
            }
            try { Add(words[0], words[1], kv, bare); }
            catch (Exception e) { throw new InvalidDataException("world.txt line " + n + ": " + e.Message, e); }
        }
    }

    private static void Add(string kind, string prefab, Dictionary<string, string> kv, List<string> bare)
    {
        if (kind == "recipe") { AddRecipe(prefab, kv); return; }
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(s_root.transform, false);
        if (kind != "item") go.AddComponent<ZNetView>();
        foreach (string b in bare) go.AddComponent(typeof(World).Assembly.GetType(b, true));
        string words = kv.TryGetValue("name", out string nm) ? nm.Replace('_', ' ') : prefab;
        if (kind == "item") AddItem(go, kv, words);
        else if (kind == "piece") AddPiece(go, kv, words);
        else if (kind == "pickable")
        {
            Pickable p = go.AddComponent<Pickable>();
            p.m_itemPrefab = s_named[Pair(kv["drop"], out float amount)];
            p.m_amount = (int)amount;
        }
        else if (kind == "creature")
        {
            Character c = go.AddComponent<Character>();
            c.m_name = Word("$enemy_" + prefab.ToLowerInvariant(), words);
            c.m_health = Num(kv, "health", 25f);
        }
        else throw new InvalidDataException("unknown kind " + kind);
        s_named[prefab] = go;
        Prefabs.Add(go);
    }

    private static void AddItem(GameObject go, Dictionary<string, string> kv, string words)
    {
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        s.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), kv["type"]);
        s.m_name = Word("$item_" + go.name.ToLowerInvariant(), words);
        s.m_description = Word("$item_" + go.name.ToLowerInvariant() + "_description", kv.TryGetValue("text", out string t) ? t.Replace('_', ' ') : words + ".");
        bool stacks = s.m_itemType == ItemDrop.ItemData.ItemType.Material || s.m_itemType == ItemDrop.ItemData.ItemType.Consumable || s.m_itemType == ItemDrop.ItemData.ItemType.Fish;
        s.m_maxStackSize = stacks ? 50 : 1;
        s.m_weight = Num(kv, "weight", stacks ? 0.5f : 2f);
        s.m_maxQuality = (int)Num(kv, "quality", 1f);
        s.m_teleportable = !kv.ContainsKey("teleport") || bool.Parse(kv["teleport"]);
        if (kv.TryGetValue("skill", out string skill)) s.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), skill);
        if (kv.TryGetValue("armor", out string armor))
        {
            string[] a = armor.Split('/');
            s.m_armor = F(a[0]);
            s.m_armorPerLevel = a.Length > 1 ? F(a[1]) : 0f;
        }
        if (kv.TryGetValue("food", out string food))
        {
            string[] f = food.Split('/');
            s.m_food = F(f[0]); s.m_foodStamina = F(f[1]); s.m_foodEitr = F(f[2]); s.m_foodBurnTime = F(f[3]); s.m_foodRegen = F(f[4]);
        }
        if (kv.TryGetValue("damage", out string dmg))
        {
            object d = s.m_damages;
            foreach (string part in dmg.Split(','))
                typeof(HitData.DamageTypes).GetField("m_" + Pair(part, out float v)).SetValue(d, v);
            s.m_damages = (HitData.DamageTypes)d;
        }
        if (kv.TryGetValue("table", out string table)) s.m_buildPieces = Table(table);
        if (kv.TryGetValue("bait", out string baits))
        {
            Fish fish = go.AddComponent<Fish>();
            foreach (string part in baits.Split(','))
                fish.m_baits.Add(new Fish.BaitSetting { m_bait = s_named[Pair(part, out float chance)].GetComponent<ItemDrop>(), m_chance = chance });
        }
        Items.Add(go);
    }

    // A piece stands on a box collider with a mesh under New/high; a station also gets its area marker.
    private static void AddPiece(GameObject go, Dictionary<string, string> kv, string words)
    {
        Piece p = go.AddComponent<Piece>();
        string key = go.name.StartsWith("piece_") ? go.name.Substring(6) : go.name;
        p.m_name = Word("$piece_" + key.ToLowerInvariant(), words);
        p.m_description = Word("$piece_" + key.ToLowerInvariant() + "_description", words + ".");
        p.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), kv["category"]);
        p.m_repairPiece = kv.ContainsKey("repair");
        p.m_resources = kv.TryGetValue("cost", out string cost) ? Reqs(cost) : new Piece.Requirement[0];
        if (kv.TryGetValue("build", out string build)) p.m_craftingStation = s_named[build].GetComponent<CraftingStation>();
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
        GameObject high = new GameObject("high");
        GameObject parent = new GameObject("New");
        parent.transform.SetParent(go.transform, false);
        high.transform.SetParent(parent.transform, false);
        high.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
        high.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        CraftingStation st = go.GetComponent<CraftingStation>();
        if (st != null)
        {
            st.m_name = p.m_name;
            st.m_areaMarker = new GameObject("AreaMarker");
            st.m_areaMarker.transform.SetParent(go.transform, false);
        }
        if (kv.TryGetValue("extends", out string ext)) go.AddComponent<StationExtension>().m_craftingStation = s_named[ext].GetComponent<CraftingStation>();
        if (kv.TryGetValue("grows", out string grows))
        {
            Plant plant = go.AddComponent<Plant>();
            plant.m_grownPrefabs = new[] { s_named[Pair(grows, out float time)] };
            plant.m_growTime = time;
        }
        Table(kv["table"]).m_pieces.Add(go);
    }

    private static void AddRecipe(string item, Dictionary<string, string> kv)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = s_named[item].GetComponent<ItemDrop>();
        r.m_amount = (int)Num(kv, "amount", 1f);
        r.m_minStationLevel = (int)Num(kv, "level", 1f);
        r.m_resources = Reqs(kv["cost"]);
        if (kv.TryGetValue("station", out string st)) r.m_craftingStation = s_named[st].GetComponent<CraftingStation>();
        Recipes.Add(r);
    }

    private static PieceTable Table(string name)
    {
        if (!s_tables.TryGetValue(name, out PieceTable t))
        {
            GameObject go = new GameObject("_" + name + "PieceTable");
            go.transform.SetParent(s_root.transform, false);
            s_tables[name] = t = go.AddComponent<PieceTable>();
        }
        return t;
    }

    private static Piece.Requirement[] Reqs(string text)
    {
        List<Piece.Requirement> list = new List<Piece.Requirement>();
        foreach (string part in text.Split(','))
        {
            string name = Pair(part, out float amount);
            list.Add(new Piece.Requirement { m_resItem = s_named[name].GetComponent<ItemDrop>(), m_amount = (int)amount, m_amountPerLevel = (int)amount });
        }
        return list.ToArray();
    }

    private static string Word(string token, string words)
    {
        Localization.instance.AddWord(token.Substring(1), words);
        return token;
    }

    private static string Pair(string text, out float value)
    {
        int colon = text.LastIndexOf(':');
        value = F(text.Substring(colon + 1));
        return text.Substring(0, colon);
    }

    private static float Num(Dictionary<string, string> kv, string key, float def) { return kv.TryGetValue(key, out string v) ? F(v) : def; }

    private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs)
            if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new List<int>();

    // The game's own portals: the prefabs that carry a TeleportWorld when the game starts.
    private void Awake()
    {
        instance = this;
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
            if (go.GetComponent<TeleportWorld>() != null) PortalPrefabHash.Add(go.name.GetStableHashCode());
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        System.Console.Out.WriteLine("Game: world started");
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }

    /// <summary>
    /// In this stub the key is only added to the set in this process. In the game, setting a global
    /// key goes through a routed call to the server, which shares it with the peers.
    /// </summary>
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public int GetDay() { return (int)(Time.time / m_dayLengthSec); }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        /// <summary>
        /// These flag values differ from the game's enum, where for example Swamp is 2, BlackForest
        /// is 8 and Ocean is 256, so a biome stored as a number does not match the game's.
        /// </summary>
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Ocean = 32, Mistlands = 64,
        AshLands = 128, DeepNorth = 256
    }
}

public static class Utils
{
    // The name of the prefab an instance was made from ("forge(Clone)" is "forge").
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut > 0 ? name.Substring(0, cut).Trim() : name;
    }
}
