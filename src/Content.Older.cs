/*
 * Collects item, piece, recipe, status-effect, tooltip and action specs through the Add methods,
 * then builds them into the game's object database when the Harmony postfixes below call
 * OnObjectDB. Items and pieces are cloned from a base prefab under one inactive holder object and
 * reconfigured. Pieces are added to a named tool's build table, and recipes are created last so
 * they can point at the new items. The clones are then registered with ZNetScene by name hash.
 * Each spec keeps its clone in Go, so later passes reuse it and only add what a database still
 * lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
  // Configured items and pieces (seeds, tools, craftables, literature) and the status effects they grant.
  public static class Content
  {
    /// <summary>
    /// One configured item. OnObjectDB clones Base, names the clone Prefab, sets the display name
    /// and description, then runs Setup on the shared data; once Go is set, later passes skip
    /// cloning.
    /// </summary>
    public sealed class ItemSpec
    {
      public string Base;                       // vanilla prefab to clone
      public string Prefab;                     // ours
      public string Name;
      public string Description;
      public Action<ItemDrop.ItemData.SharedData> Setup;
      internal GameObject Go;
    }

    /// <summary>
    /// OnObjectDB names the built recipe "Recipe_" plus Item and skips any name that already
    /// exists, so a second spec for the same item is never built.
    /// </summary>
    public sealed class RecipeSpec
    {
      public string Item;                       // our prefab
      public string Station;                    // crafting station prefab (empty = handcraft)
      public int StationLevel = 1;
      public int Amount = 1;
      public string Resources;                  // "Item:count,Item:count"
      /// <summary>
      /// Stored normalized; the level gate itself is recorded in CustomGates, keyed by the item
      /// prefab.
      /// </summary>
      public string Prof;
      public int Level;
    }

    /// <summary>
    /// Unlike items, a piece's resources are resolved once at clone time, while its Table is looked
    /// up on every pass so the piece is re-added to a fresh database's build table.
    /// </summary>
    public sealed class PieceSpec
    {
      public string Base;                       // vanilla piece prefab to clone
      public string Prefab;                     // ours
      public string Name;
      public string Description;
      public string Table;                      // build menu item prefab, e.g. Hammer, Workbench
      public string Resources;                  // "Item:count,..."
      public string Prof;
      public int Level;
      public Action<GameObject> Setup;          // tweak the clone
      internal GameObject Go;
    }

    // extra action, gated by profession level
    public sealed class ActionSpec
    {
      public string Prof;
      public int Level;
      public string Label;
      public Func<string> Run;
    }

    /// <summary>
    /// Filled by the Add methods; OnObjectDB walks them in the order items, effects, pieces,
    /// recipes.
    /// </summary>
    private static readonly List<ItemSpec> s_items = new List<ItemSpec>();
    private static readonly List<RecipeSpec> s_recipes = new List<RecipeSpec>();
    private static readonly List<PieceSpec> s_pieces = new List<PieceSpec>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    /// <summary>
    /// Keyed by prefab name and shared by recipes and pieces of that name; a later AddRecipe,
    /// AddPiece or SetGate for the same prefab replaces the earlier gate.
    /// </summary>
    internal static readonly Dictionary<string, Plugin.Gate> CustomGates = new Dictionary<string, Plugin.Gate>(StringComparer.Ordinal);
    internal static readonly List<ActionSpec> Actions = new List<ActionSpec>();

    // extra tooltip lines appended to the game tooltip
    private static readonly List<Func<ItemDrop.ItemData, string>> s_tooltips = new List<Func<ItemDrop.ItemData, string>>();
    private static GameObject s_holder;               // cloned prefabs live here, inactive, off-scene

    public static void AddItem(string basePrefab, string prefab, string name, string description, Action<ItemDrop.ItemData.SharedData> setup)
      => s_items.Add(new ItemSpec { Base = basePrefab, Prefab = prefab, Name = name, Description = description, Setup = setup });

    public static void AddRecipe(string itemPrefab, string station, int stationLevel, int amount, string resources,
      string prof, int level)
    {
      s_recipes.Add(new RecipeSpec { Item = itemPrefab, Station = station, StationLevel = stationLevel,
        Amount = amount, Resources = resources, Prof = Rules.Normalize(prof), Level = level });
      // A gate is recorded only when the profession normalizes to non-null; otherwise the recipe
      // is still added, just ungated.
      if (Rules.Normalize(prof) != null) CustomGates[itemPrefab] = new Plugin.Gate { Prof = Rules.Normalize(prof), Level = level, Why = "perk" };
    }

    /// <summary>
    /// Only affects recipes built after this call, because OnObjectDB skips any item whose Recipe_
    /// name already exists in the database.
    /// </summary>
    internal static void UpdateRecipeSpec(string itemPrefab, int amount, string resources)
      { foreach (var r in s_recipes) if (r.Item == itemPrefab) { r.Amount = amount; r.Resources = resources; } }

    public static void AddPiece(string basePiece, string prefab, string name, string description, string table,
      string resources, string prof, int level, Action<GameObject> setup)
    {
      s_pieces.Add(new PieceSpec { Base = basePiece, Prefab = prefab, Name = name, Description = description,
        Table = table, Resources = resources, Prof = Rules.Normalize(prof), Level = level, Setup = setup });
      if (Rules.Normalize(prof) != null) CustomGates[prefab] = new Plugin.Gate { Prof = Rules.Normalize(prof), Level = level, Why = "perk" };
    }

    // perk gate for any item or piece (recipe by the same prefab)
    public static void SetGate(string prefab, string prof, int level)
    {
      // Unlike AddRecipe and AddPiece, this also resets the plugin's gate cache so the new gate
      // takes effect at once.
      if (Rules.Normalize(prof) != null) { CustomGates[prefab] = new Plugin.Gate { Prof = Rules.Normalize(prof), Level = level, Why = "perk" };
        Plugin.ResetGateCache(); }
    }

    public static void AddStatusEffect(StatusEffect se) => s_effects.Add(se);
    public static void AddTooltip(Func<ItemDrop.ItemData, string> line) => s_tooltips.Add(line);
    public static void AddAction(string prof, int level, string label, Func<string> run)
      => Actions.Add(new ActionSpec { Prof = Rules.Normalize(prof), Level = level, Label = label, Run = run });

    // current game day, or 0 while there is no environment manager
    public static int Day() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

    /// <summary>
    /// Compares the stored day string for the key with today's: "vp_day_forage" holding "12" counts
    /// as used only on day 12. Returns false when there is no local player or no custom data.
    /// </summary>
    public static bool UsedToday(string key)
    {
      Player p = Player.m_localPlayer;
      return p != null && p.m_customData != null && p.m_customData.TryGetValue("vp_day_" + key, out string v)
        && v == Day().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Overwrites the value, so each key keeps only the latest day; does nothing without a local
    /// player.
    /// </summary>
    public static void MarkUsedToday(string key)
    { Player p = Player.m_localPlayer; if (p != null && p.m_customData != null) p.m_customData["vp_day_" + key] = Day().ToString(CultureInfo.InvariantCulture); }

    public static bool IsVanillaPrefab(string name) => Plugin.VanillaPrefab(name);

    /// <summary>
    /// Creates one holder lazily and keeps it across scene loads; because it is inactive, clones
    /// parented under it stay inactive in the hierarchy.
    /// </summary>
    private static GameObject Holder()
    {
      if (s_holder == null) { s_holder = new GameObject("CyveNix_Prefabs"); s_holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s_holder); }
      return s_holder;
    }

    /// <summary>
    /// Linear search by exact GameObject name; returns the first match, or null.
    /// </summary>
    internal static GameObject FindItem(ObjectDB db, string name)
    {
      foreach (GameObject go in db.m_items)
        if (go != null && go.name == name) return go;
      return null;
    }

    /// <summary>
    /// Scans the build table of every item that has one and reports which table held the piece; the
    /// first table that contains it wins.
    /// </summary>
    private static GameObject FindPiece(ObjectDB db, string name, out PieceTable owner)
    {
      owner = null;
      foreach (GameObject go in db.m_items)
      {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        if (table == null) continue;
        foreach (GameObject piece in table.m_pieces)
          if (piece != null && piece.name == name) { owner = table; return piece; }
      }
      return null;
    }

    /// <summary>
    /// Parses "Item:count" pairs: "Wood:10, Stone:x" gives one Wood requirement of 10 and a warning
    /// for "Stone:x". Entries without exactly one colon, including empty text, are dropped without
    /// a warning. Each requirement uses the count for both the amount and the per-level amount.
    /// </summary>
    internal static Piece.Requirement[] Reqs(ObjectDB db, string text, bool recover)
    {
      var reqs = new List<Piece.Requirement>();
      foreach (string part in (text ?? string.Empty).Split(','))
      {
        string[] kv = part.Split(':');
        if (kv.Length != 2) continue;
        GameObject go = FindItem(db, kv[0].Trim());
        if (!int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || go == null)
        { Plugin.Warn("content: unknown material '" + part + "'."); continue; }
        reqs.Add(new Piece.Requirement { m_resItem = go.GetComponent<ItemDrop>(), m_amount = n, m_amountPerLevel = n, m_recover = recover });
      }
      return reqs.ToArray();
    }

    // Build everything into the ObjectDB (idempotent: cloned assets live on our holder object).
    internal static void OnObjectDB(ObjectDB db)
    {
      // Several hooks call this, so it must tolerate a database whose item list is missing or
      // still empty.
      if (db == null || db.m_items == null || db.m_items.Count == 0) return;
      if (FindItem(db, "Wood") == null) return;       // vanilla table not loaded yet
      // Set only when a clone is newly added to this database; it decides whether the lookup
      // registers are rebuilt.
      bool added = false;
      foreach (ItemSpec spec in s_items)
      {
        if (spec.Go == null)
        {
          GameObject src = FindItem(db, spec.Base);
          if (src == null) { Plugin.Warn("content: base item " + spec.Base + " not found for " + spec.Prefab + "."); continue; }
          // Parenting under the holder keeps the copy out of the active scene; false keeps the
          // clone's local transform values.
          spec.Go = UnityEngine.Object.Instantiate(src, Holder().transform, false);
          spec.Go.name = spec.Prefab;
          foreach (Component c in spec.Go.GetComponents<Component>())   // the clone must not spawn what it was meant to make
            if (c is Fish || c is Floating || c is Pickable) UnityEngine.Object.DestroyImmediate(c);
          ItemDrop drop = spec.Go.GetComponent<ItemDrop>();
          // Pointing the drop prefab at the clone makes dropped copies of the item become this
          // prefab rather than the base one.
          drop.m_itemData.m_dropPrefab = spec.Go;
          drop.m_itemData.m_shared.m_name = spec.Name;
          drop.m_itemData.m_shared.m_description = spec.Description;
          if (spec.Setup != null) spec.Setup(drop.m_itemData.m_shared);
        }
        // The same clone object is added to every database that lacks it, for example the one
        // filled by CopyOtherDB.
        if (FindItem(db, spec.Prefab) == null) { db.m_items.Add(spec.Go); added = true; }
      }
      foreach (StatusEffect se in s_effects)
        if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
      if (added)
      {
        // Found by reflection and run only after new items were added, so the database's lookup
        // tables include them.
        MethodInfo ur = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        if (ur != null) ur.Invoke(db, null);
        else Plugin.Warn("content: ObjectDB.UpdateRegisters not found (game update?) - custom items may not resolve by hash.");
      }
      foreach (PieceSpec spec in s_pieces)
      {
        if (spec.Go == null)
        {
          // The table that owned the base piece is discarded; the clone goes to the table named by
          // spec.Table instead.
          GameObject src = FindPiece(db, spec.Base, out PieceTable _);
          if (src == null) { Plugin.Warn("content: base piece " + spec.Base + " not found for " + spec.Prefab + "."); continue; }
          spec.Go = UnityEngine.Object.Instantiate(src, Holder().transform, false);
          spec.Go.name = spec.Prefab;
          Piece p = spec.Go.GetComponent<Piece>();
          p.m_name = spec.Name;
          p.m_description = spec.Description;
          // Resolved against the database of the first pass and kept with the clone, with
          // m_recover set on every requirement.
          p.m_resources = Reqs(db, spec.Resources, true);
          if (spec.Setup != null) spec.Setup(spec.Go);
        }
        GameObject tableGo = FindItem(db, spec.Table);
        PieceTable table = tableGo != null ? tableGo.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        // The Contains guard keeps repeated passes from listing the piece twice; if the table item
        // isn't found, the piece is not added to any table.
        if (table != null && !table.m_pieces.Contains(spec.Go)) table.m_pieces.Add(spec.Go);
      }
      foreach (RecipeSpec spec in s_recipes)
      {
        string rname = "Recipe_" + spec.Item;
        if (db.m_recipes.Exists(r => r != null && r.name == rname)) continue;
        GameObject item = FindItem(db, spec.Item);
        // Items that failed to clone have no prefab in the database, so their recipe is skipped
        // without a warning.
        if (item == null) continue;
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = rname;
        r.m_item = item.GetComponent<ItemDrop>();
        r.m_amount = spec.Amount;
        r.m_enabled = true;
        r.m_minStationLevel = spec.StationLevel;
        r.m_resources = Reqs(db, spec.Resources, true);
        if (!string.IsNullOrEmpty(spec.Station))
        {
          // Stations are found among build-table pieces; if none matches, m_craftingStation stays
          // null and a warning is logged.
          GameObject st = FindPiece(db, spec.Station, out _);
          r.m_craftingStation = st != null ? st.GetComponent<CraftingStation>() : null;
          if (r.m_craftingStation == null)
            Plugin.Warn("content: station " + spec.Station + " not found for " + spec.Item + ".");
        }
        db.m_recipes.Add(r);
      }
      // Registers the clones right away when the network scene already exists, since its Awake
      // hook may have run before this database was ready.
      if (ZNetScene.instance != null) OnZNetScene(ZNetScene.instance);
    }

    // Clone prefabs must be registered in ZNetScene.m_prefabs or clients that receive them fail to instantiate.
    internal static void OnZNetScene(ZNetScene zs)
    {
      if (zs == null) return;
      FieldInfo field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
      // If the private name map can't be read, clones are still added to m_prefabs but not to the
      // hash lookup.
      var named = field != null ? field.GetValue(zs) as Dictionary<int, GameObject> : null;
      if (named == null)
        Plugin.Warn("content: ZNetScene.m_namedPrefabs not found (game update?) - custom items and pieces will show as missing prefabs.");
      foreach (ItemSpec spec in s_items) Register(zs, named, spec.Go);
      foreach (PieceSpec spec in s_pieces) Register(zs, named, spec.Go);
    }

    private static void Register(ZNetScene zs, Dictionary<int, GameObject> named, GameObject go)
    {
      if (go == null) return;
      if (!zs.m_prefabs.Contains(go)) zs.m_prefabs.Add(go);
      // Keyed by the stable hash of the clone's name, so an existing entry with the same name is
      // replaced.
      if (named != null) named[go.name.GetStableHashCode()] = go;
    }

    /// <summary>
    /// Joins every non-empty provider line, each prefixed with a newline: providers returning "A"
    /// and "" give "\nA". A provider that throws is skipped, and null means there is nothing to
    /// add.
    /// </summary>
    internal static string ExtraTooltip(ItemDrop.ItemData item)
    {
      if (item == null || s_tooltips.Count == 0) return null;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (Func<ItemDrop.ItemData, string> f in s_tooltips)
        try { string line = f(item); if (!string.IsNullOrEmpty(line)) sb.Append('\n').Append(line); }
        catch (Exception) { }
      return sb.Length > 0 ? sb.ToString() : null;
    }

    [HarmonyPatch]
    internal static class ContentPatches
    {
      /// <summary>
      /// Low priority makes this postfix run after normal-priority postfixes on the same method.
      /// </summary>
      [HarmonyPatch(typeof(ObjectDB), "Awake")]
      [HarmonyPostfix]
      [HarmonyPriority(Priority.Low)]
      private static void ObjectDB_Awake(ObjectDB __instance)
      { try { Content.OnObjectDB(__instance); } catch (Exception ex) { Plugin.Warn("content: " + ex); } }

      /// <summary>
      /// CopyOtherDB fills this database from another one, so the content is built into the copy as
      /// well.
      /// </summary>
      [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
      [HarmonyPostfix]
      [HarmonyPriority(Priority.Low)]
      private static void ObjectDB_Copy(ObjectDB __instance)
      { try { Content.OnObjectDB(__instance); } catch (Exception ex) { Plugin.Warn("content: " + ex); } }

      [HarmonyPatch(typeof(ZNetScene), "Awake")]
      [HarmonyPostfix]
      private static void ZNetScene_Awake(ZNetScene __instance)
      {
        try
        {
          if (ObjectDB.instance != null) Content.OnObjectDB(ObjectDB.instance);   // ensure our items/pieces exist
          Content.OnZNetScene(__instance);
        }
        catch (Exception ex) { Plugin.Warn("content: " + ex); }
      }

      /// <summary>
      /// Hooks the six-argument GetTooltip overload and appends the extra lines to the text the
      /// game produced.
      /// </summary>
      [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
      [HarmonyPostfix]
      private static void Tooltip(ItemDrop.ItemData item, ref string __result)
      {
        string extra = Content.ExtraTooltip(item);
        if (extra != null) __result += extra;
      }
    }
  }
}
