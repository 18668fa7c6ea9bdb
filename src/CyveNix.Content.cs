/*
 * Collects item, piece, recipe, status-effect, tooltip and action definitions from other mods into
 * static lists, and builds them into the game's catalogues when those catalogues are set up.
 * Harmony postfixes on ObjectDB.Awake and ObjectDB.CopyOtherDB call OnObjectDB. That method clones
 * each base prefab once into an inactive holder, adds the clones to ObjectDB, and rebuilds its
 * registers when something was added. It then attaches pieces to build tables and creates missing
 * recipes. If a ZNetScene exists, it goes on to OnZNetScene, which puts the same clones into the
 * scene's prefab list and hash dictionary. Specs registered after a hook has run only appear when
 * a hook runs again. Profession gates go into CustomGates, keyed by prefab name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;


using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;

using System.Reflection;

namespace CyveNix;

/// <summary>Data-driven content. Other mods define items / pieces / recipes through here.
/// Items and pieces are cloned from a base prefab at registration time and hooked into
/// ObjectDB / ZNetScene after their Awake, so everything stays ordinary data.
/// </summary>
public static class Content
{
    public sealed class ItemSpec
    {
        /// <summary>
        /// Name of an existing ObjectDB item whose GameObject is cloned.
        /// </summary>
        public string Base;
        /// <summary>
        /// Becomes the clone's GameObject name, which every later lookup and the ZNetScene hash key
        /// use.
        /// </summary>
        public string Prefab;
        public string Name;
        public string Description;
        /// <summary>
        /// Runs once on the clone's shared data after name, description and icon are set, so it can
        /// override any of them.
        /// </summary>
        public Action<ItemDrop.ItemData.SharedData> Setup;
        /// <summary>
        /// Null until the first successful clone. Once it is set, later ObjectDB hooks reuse the
        /// clone instead of cloning again.
        /// </summary>
        internal GameObject Go;
    }

    /// <summary>
    /// Resources uses the "Item:count,Item:count" form that Reqs parses. Station is a piece name
    /// searched in every build table. AddRecipe always overwrites the defaults of 1.
    /// </summary>
    public sealed class RecipeSpec
    {
        public string Item, Station, Resources, Prof;
        public int Level, StationLevel = 1, Amount = 1;
    }

    /// <summary>
    /// Base is searched among the pieces of every build table. Table names the ObjectDB item whose
    /// build table receives the clone.
    /// </summary>
    public sealed class PieceSpec
    {
        public string Base, Prefab, Name, Description, Table, Resources, Prof;
        public int Level;
        public Action<GameObject> Setup;
        internal GameObject Go;
    }

    /// <summary>
    /// Prof holds the result of Rules.Normalize, so it is null when the profession is unknown.
    /// </summary>
    public sealed class ActionSpec
    {
        public string Prof;
        public int Level;
        public string Label;
        public Func<string> Run;
    }

    /// <summary>
    /// These lists live for the whole session and are never cleared, so each registration is
    /// replayed on every later catalogue hook.
    /// </summary>
    private static readonly List<ItemSpec> s_items = new List<ItemSpec>();
    private static readonly List<RecipeSpec> s_recipes = new List<RecipeSpec>();
    private static readonly List<PieceSpec> s_pieces = new List<PieceSpec>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    /// <summary>
    /// Keyed by prefab name, so registering the same prefab again replaces the earlier gate.
    /// </summary>
    internal static readonly Dictionary<string, Plugin.Gate> CustomGates =
        new Dictionary<string, Plugin.Gate>(StringComparer.Ordinal);
    internal static readonly List<ActionSpec> Actions = new List<ActionSpec>();
    private static readonly List<Func<ItemDrop.ItemData, string>> s_tooltips =
        new List<Func<ItemDrop.ItemData, string>>();
    private static GameObject s_holder;

    /// <summary>
    /// Only these prefabs get an icon loaded in ApplySupplyIcon. Other clones keep the icon of
    /// their base item.
    /// </summary>
    private static readonly HashSet<string> SupplyIconItems = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "VP_MiningT1", "VP_MiningT2", "VP_MiningT3", "VP_MiningT4", "VP_MiningT5", "VP_MiningT6", "VP_MiningT7",
        "VP_SunSalve", "VP_AshenSalve", "VP_LoxVitality", "VP_StarWard"
    };

    /// <summary>
    /// Only records the spec; nothing is cloned until OnObjectDB runs. If two specs share a Prefab,
    /// both are cloned, but only the first enters ObjectDB, because the name check in OnObjectDB
    /// finds it.
    /// </summary>
    public static void AddItem(string basePrefab, string prefab, string name, string description,
        Action<ItemDrop.ItemData.SharedData> setup)
    {
        s_items.Add(new ItemSpec { Base = basePrefab, Prefab = prefab, Name = name,
            Description = description, Setup = setup });
    }

    /// <summary>
    /// The recipe is stored even when the profession is unknown. The gate is added only when
    /// Rules.Normalize returns non-null.
    /// </summary>
    public static void AddRecipe(string itemPrefab, string station, int stationLevel, int amount,
        string resources, string prof, int level)
    {
        s_recipes.Add(new RecipeSpec { Item = itemPrefab, Station = station,
            StationLevel = stationLevel, Amount = amount, Resources = resources,
            Prof = Rules.Normalize(prof), Level = level });
        if (Rules.Normalize(prof) != null)
        {
            CustomGates[itemPrefab] = new Plugin.Gate { Prof = Rules.Normalize(prof), Level = level,
                Why = "perk" };
        }
    }

    /// <summary>
    /// Updates every spec for this item. A recipe already built in an ObjectDB is not changed,
    /// because OnObjectDB skips any existing "Recipe_" name, so only recipes built later see the
    /// new values.
    /// </summary>
    internal static void UpdateRecipeSpec(string itemPrefab, int amount, string resources)
    {
        foreach (RecipeSpec s in s_recipes)
        {
            if (s.Item == itemPrefab)
            {
                s.Amount = amount;
                s.Resources = resources;
            }
        }
    }

    /// <summary>
    /// Same pattern as AddRecipe: the spec is always kept, and a perk gate keyed by the new prefab
    /// name is added only for a known profession.
    /// </summary>
    public static void AddPiece(string basePiece, string prefab, string name, string description,
        string table, string resources, string prof, int level, Action<GameObject> setup)
    {
        s_pieces.Add(new PieceSpec { Base = basePiece, Prefab = prefab, Name = name,
            Description = description, Table = table, Resources = resources,
            Prof = Rules.Normalize(prof), Level = level, Setup = setup });
        if (Rules.Normalize(prof) != null)
        {
            CustomGates[prefab] = new Plugin.Gate { Prof = Rules.Normalize(prof), Level = level,
                Why = "perk" };
        }
    }

    /// <summary>
    /// Unlike the Add methods, this resets the gate cache, so a gate changed after gates were first
    /// read still takes effect. An unknown profession leaves any existing gate in place.
    /// </summary>
    public static void SetGate(string prefab, string prof, int level)
    {
        if (Rules.Normalize(prof) != null)
        {
            CustomGates[prefab] = new Plugin.Gate { Prof = Rules.Normalize(prof), Level = level,
                Why = "perk" };
            Plugin.ResetGateCache();
        }
    }

    public static void AddStatusEffect(StatusEffect se) => s_effects.Add(se);

    /// <summary>
    /// Callbacks run on every tooltip build; ExtraTooltip swallows any exception they throw.
    /// </summary>
    public static void AddTooltip(Func<ItemDrop.ItemData, string> line) => s_tooltips.Add(line);

    /// <summary>
    /// Actions are kept even when the profession is unknown; only gates require a normalized name.
    /// </summary>
    public static void AddAction(string prof, int level, string label, Func<string> run)
    {
        Actions.Add(new ActionSpec
        {
            Prof = Rules.Normalize(prof),
            Level = level,
            Label = label,
            Run = run
        });
    }

    /// <summary>
    /// Returns 0 when EnvMan is not yet available.
    /// </summary>
    public static int Day() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

    /// <summary>
    /// Example: a key marked on day 12 stores "12", so this returns true for the rest of day 12 and
    /// false from day 13. It is also false when there is no local player.
    /// </summary>
    public static bool UsedToday(string key)
    {
        Player p = Player.m_localPlayer;
        return p != null && p.m_customData != null &&
               p.m_customData.TryGetValue("vp_day_" + key, out string v) &&
               v == Day().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Overwrites the stored day in the player's custom data; does nothing without a local player.
    /// </summary>
    public static void MarkUsedToday(string key)
    {
        Player p = Player.m_localPlayer;
        if (p != null && p.m_customData != null)
            p.m_customData["vp_day_" + key] = Day().ToString(CultureInfo.InvariantCulture);
    }

    public static bool IsVanillaPrefab(string name) => Plugin.VanillaPrefab(name);

    // ------------------------------------------------------------------ registration

    private static GameObject Holder()
    {
        // An inactive parent keeps clones inactive in the hierarchy, so their component Awake
        // calls do not run on them. DontDestroyOnLoad keeps the clones across scene loads.
        if (s_holder == null)
        {
            s_holder = new GameObject("CyveNix_Prefabs");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
        }
        return s_holder;
    }

    /// <summary>
    /// Linear scan by GameObject name that returns the first match or null; the registration pass
    /// calls it many times.
    /// </summary>
    internal static GameObject FindItem(ObjectDB db, string name)
    {
        foreach (GameObject go in db.m_items)
        {
            if (go != null && go.name == name) return go;
        }
        return null;
    }

    /// <summary>
    /// Walks every item's build table; owner is set to the table that held the first match.
    /// </summary>
    private static GameObject FindPiece(ObjectDB db, string name, out PieceTable owner)
    {
        owner = null;
        foreach (GameObject go in db.m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            PieceTable pieces = d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                ? d.m_itemData.m_shared.m_buildPieces
                : null;
            if (pieces == null) continue;
            foreach (GameObject piece in pieces.m_pieces)
            {
                if (piece != null && piece.name == name)
                {
                    owner = pieces;
                    return piece;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Example: "Wood:10, Stone:5" gives two requirements, 10 and 5, with the same numbers per
    /// level. Null or empty text gives an empty array.
    /// </summary>
    internal static Piece.Requirement[] Reqs(ObjectDB db, string text, bool recover)
    {
        List<Piece.Requirement> list = new List<Piece.Requirement>();
        foreach (string chunk in (text ?? string.Empty).Split(','))
        {
            string[] kv = chunk.Split(':');
            // A chunk without exactly one colon, including the single empty chunk from empty text,
            // is skipped without a warning.
            if (kv.Length != 2) continue;
            GameObject item = FindItem(db, kv[0].Trim());
            if (item == null || !int.TryParse(kv[1].Trim(), NumberStyles.Integer,
                                              CultureInfo.InvariantCulture,
                                              out int amount))
            {
                // An unknown item or a non-integer count is warned about and dropped, so the
                // result can have fewer entries than the text.
                Plugin.Warn("content: unknown material '" + chunk + "'.");
                continue;
            }
            list.Add(new Piece.Requirement
            {
                m_resItem = item.GetComponent<ItemDrop>(),
                m_amount = amount,
                m_amountPerLevel = amount,
                m_recover = recover
            });
        }
        return list.ToArray();
    }

    private static void ApplySupplyIcon(ItemSpec item, ItemDrop.ItemData.SharedData data)
    {
        if (!SupplyIconItems.Contains(item.Prefab)) return;
        // With no graphics device, textures cannot be used, so the base icon stays.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try
        {
            Texture2D tex = Plugin.ToolArt.TexOf("supply_icons/" + item.Prefab + ".png", true);
            // Only an exact 128 by 128 texture is accepted; anything else silently keeps the base
            // icon.
            if (tex == null || tex.width != 128 || tex.height != 128) return;
            // Pivot at the centre, 100 pixels per unit.
            Sprite sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, 128f, 128f),
                new Vector2(0.5f, 0.5f),
                100f);
            if (sprite == null) return;
            sprite.name = item.Prefab + "_icon";
            // Replaces the whole icon array with the single sprite.
            data.m_icons = new[] { sprite };
        }
        catch (Exception e)
        {
            Plugin.Warn("inventory icon " + item.Prefab + ": " + e.Message);
        }
    }

    // ObjectDB postfix: clone specs once (after the base items exist), publish them, drop their
    // recipes in, and rebuild item hashes if anything actually changed.
    internal static void OnObjectDB(ObjectDB db)
    {
        // An empty or missing item list means there is nothing to clone from yet.
        if (db == null || db.m_items == null || db.m_items.Count == 0)
            return;
        // An ObjectDB without the vanilla items is not a real catalogue; cloning from it is skipped.
        if (FindItem(db, "Wood") == null)
            return;
        // Tracks whether this ObjectDB gained entries, so UpdateRegisters is only called when
        // needed.
        bool added = false;
        foreach (ItemSpec it in s_items)
        {
            if (it.Go == null)
            {
                GameObject baseItem = FindItem(db, it.Base);
                if (baseItem == null)
                {
                    Plugin.Warn("content: base item " + it.Base + " not found for " + it.Prefab + ".");
                    continue;
                }
                it.Go = UnityEngine.Object.Instantiate(baseItem, Holder().transform, false);
                it.Go.name = it.Prefab;
                foreach (Component c in it.Go.GetComponents<Component>())
                {
                    // Removes Fish, Floating and Pickable components inherited from the base
                    // prefab.
                    if (c is Fish || c is Floating || c is Pickable)
                        UnityEngine.Object.DestroyImmediate(c);
                }
                ItemDrop drop = it.Go.GetComponent<ItemDrop>();
                // Points drops at the clone, so dropping the item spawns the new prefab and not
                // the base one.
                drop.m_itemData.m_dropPrefab = it.Go;
                drop.m_itemData.m_shared.m_name = it.Name;
                drop.m_itemData.m_shared.m_description = it.Description;
                ApplySupplyIcon(it, drop.m_itemData.m_shared);
                if (it.Setup != null) it.Setup(drop.m_itemData.m_shared);
            }
            // Checked against the ObjectDB passed in, so each catalogue this hook sees gets the
            // clone once.
            if (FindItem(db, it.Prefab) == null)
            {
                db.m_items.Add(it.Go);
                added = true;
            }
        }
        foreach (StatusEffect se in s_effects)
        {
            // Added by reference; the same instance is never listed twice in one ObjectDB.
            if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        }
        if (added)
        {
            // Called through reflection; a missing method is logged and the pass continues.
            MethodInfo updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (updateRegisters != null) updateRegisters.Invoke(db, null);
            else Plugin.Warn("content: ObjectDB.UpdateRegisters not found (game update?) - custom items may not resolve by hash.");
        }

        // Pieces come after items and the register rebuild, so Reqs can find the custom items just
        // added when they are used as materials.
        foreach (PieceSpec pc in s_pieces)
        {
            if (pc.Go == null)
            {
                GameObject basePiece = FindPiece(db, pc.Base, out _);
                if (basePiece == null)
                {
                    Plugin.Warn("content: base piece " + pc.Base + " not found for " + pc.Prefab + ".");
                    continue;
                }
                pc.Go = UnityEngine.Object.Instantiate(basePiece, Holder().transform, false);
                pc.Go.name = pc.Prefab;
                Piece piece = pc.Go.GetComponent<Piece>();
                piece.m_name = pc.Name;
                piece.m_description = pc.Description;
                piece.m_resources = Reqs(db, pc.Resources, true);
                if (pc.Setup != null) pc.Setup(pc.Go);
            }
            // Looked up on every pass. If the table item is missing, the piece stays off every
            // build menu without a warning.
            GameObject owner = FindItem(db, pc.Table);
            PieceTable table = owner != null
                ? owner.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                : null;
            if (table != null && !table.m_pieces.Contains(pc.Go)) table.m_pieces.Add(pc.Go);
        }

        // Recipes come last, so both custom items and custom stations can be resolved.
        foreach (RecipeSpec r in s_recipes)
        {
            string rname = "Recipe_" + r.Item;
            // The recipe name acts as the identity: at most one "Recipe_" entry per item, and an
            // existing one is left unchanged.
            bool exists = db.m_recipes.Exists(x => x != null && x.name == rname);
            if (exists) continue;
            GameObject itemPrefab = FindItem(db, r.Item);
            // An item whose clone failed, or that does not exist, gets no recipe and no extra
            // warning.
            if (itemPrefab == null) continue;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = rname;
            recipe.m_item = itemPrefab.GetComponent<ItemDrop>();
            recipe.m_amount = r.Amount;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = r.StationLevel;
            recipe.m_resources = Reqs(db, r.Resources, true);
            // With no station name, m_craftingStation is left at its default.
            if (!string.IsNullOrEmpty(r.Station))
            {
                GameObject stationPiece = FindPiece(db, r.Station, out _);
                recipe.m_craftingStation = stationPiece != null ? stationPiece.GetComponent<CraftingStation>() : null;
                if (recipe.m_craftingStation == null)
                    Plugin.Warn("content: station " + r.Station + " not found for " + r.Item + ".");
            }
            db.m_recipes.Add(recipe);
        }

        // If ZNetScene already exists, publish into the live catalogue as well.
        if (ZNetScene.instance != null) OnZNetScene(ZNetScene.instance);
    }

    // ZNetScene postfix: Valheim's catalogue is list + named dictionary; drops must be in both.
    internal static void OnZNetScene(ZNetScene zs)
    {
        if (zs == null) return;
        // Read through reflection. If the field is missing, clones still go into m_prefabs but
        // cannot be found by hash.
        FieldInfo f = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        Dictionary<int, GameObject> named = f != null
            ? f.GetValue(zs) as Dictionary<int, GameObject>
            : null;
        if (named == null)
            Plugin.Warn("content: ZNetScene.m_namedPrefabs not found (game update?) - custom items and pieces will show as missing prefabs.");
        // Specs whose Go is still null are skipped inside Register.
        foreach (ItemSpec it in s_items) Register(zs, named, it.Go);
        foreach (PieceSpec pc in s_pieces) Register(zs, named, pc.Go);
    }

    /// <summary>
    /// The key is the stable hash of the prefab name, so a later object with the same name replaces
    /// the entry. The Contains check makes repeated calls harmless.
    /// </summary>
    private static void Register(ZNetScene zs, Dictionary<int, GameObject> named, GameObject go)
    {
        if (go == null) return;
        if (!zs.m_prefabs.Contains(go)) zs.m_prefabs.Add(go);
        if (named != null) named[go.name.GetStableHashCode()] = go;
    }

    internal static string ExtraTooltip(ItemDrop.ItemData item)
    {
        // Returns null, not an empty string, so the postfix leaves the tooltip untouched.
        if (item == null || s_tooltips.Count == 0) return null;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (Func<ItemDrop.ItemData, string> fn in s_tooltips)
        {
            try
            {
                string line = fn(item);
                // Example: callbacks returning "A" and then "" add only "\nA".
                if (!string.IsNullOrEmpty(line)) sb.Append('\n').Append(line);
            }
            catch { }
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    [HarmonyPatch]
    internal static class ContentPatches
    {
        /// <summary>
        /// Low priority makes this postfix run after higher-priority postfixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void ObjectDB_Awake(ObjectDB __instance)
        {
            try { OnObjectDB(__instance); } catch (Exception e) { Plugin.Warn("content: " + e); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void ObjectDB_Copy(ObjectDB __instance)
        {
            try { OnObjectDB(__instance); } catch (Exception e) { Plugin.Warn("content: " + e); }
        }

        /// <summary>
        /// OnObjectDB itself calls OnZNetScene when ZNetScene.instance is set, so registration may
        /// run twice here; Register's checks make the second pass a no-op.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void ZNetScene_Awake(ZNetScene __instance)
        {
            try
            {
                if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance);
                OnZNetScene(__instance);
            }
            catch (Exception e) { Plugin.Warn("content: " + e); }
        }

        /// <summary>
        /// The parameter type list picks one GetTooltip overload; the extra lines are appended to
        /// its returned string.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            string extra = ExtraTooltip(item);
            if (extra != null) __result += extra;
        }
    }
}
