/*
 * Adds two craftable fishing baits and reshapes the build menu, all driven by config entries bound
 * from a BepInEx ConfigFile and applied through Harmony patches. Bait.Bind must run before
 * Register, Refresh or OnZNetScene read any entry. Register creates the items and workbench
 * recipes, Refresh rewrites the live recipes in an ObjectDB when a Bait setting changes, and a
 * ZNetScene.Awake postfix adds each bait to its listed fish. BuildMenu patches
 * PieceTable.UpdateAvailable: the prefix applies per-prefab tag, name and tab rules and reorders
 * pieces by material tier, and the postfix removes gated pieces too far above the local player's
 * level. Caches keyed by Unity instance IDs stop repeated work until a Build Menu setting change
 * clears them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CyveNix
{
    /// <summary>
    /// Simple Bait (Meadows) and Forest Bait (Black Forest): craftable baits that hook chosen fish.
    /// </summary>
    internal static class Bait
    {
        /// <summary>
        /// Refresh matches recipes by the literal names "Recipe_" plus these two values, so
        /// renaming either one means changing those literals as well.
        /// </summary>
        internal const string Meadows = "DraravoBaitMeadows";
        internal const string Forest = "DraravoBaitForest";

        static ConfigEntry<bool> s_on;
        static ConfigEntry<string> s_meadowsRecipe;
        static ConfigEntry<string> s_forestRecipe;
        static ConfigEntry<string> s_meadowsFish;
        static ConfigEntry<string> s_forestFish;
        static ConfigEntry<int> s_amount;
        /// <summary>
        /// Last signature that Refresh logged. It only suppresses repeated log lines, and because
        /// it includes the ObjectDB instance ID, a new ObjectDB logs again.
        /// </summary>
        static string s_applied;
        /// <summary>
        /// "bait|fish" pairs already handled, including fish that were not found. This stops Hook
        /// from warning or adding again when ZNetScene.Awake runs a second time. Matching is
        /// ordinal, so it is case-sensitive.
        /// </summary>
        static readonly HashSet<string> s_done = new HashSet<string>(StringComparer.Ordinal);

        internal static void Bind(ConfigFile cfg)
        {
            // Only changes in the "Bait" section trigger a refresh. ObjectDB.instance can still be
            // null at that point, and Refresh then does nothing.
            cfg.SettingChanged += (s, e) =>
            {
                if (e != null && e.ChangedSetting != null && e.ChangedSetting.Definition.Section == "Bait")
                    Refresh(ObjectDB.instance);
            };
            // A reload refreshes whatever changed, because it carries no single setting to filter
            // on.
            cfg.ConfigReloaded += (s, e) => Refresh(ObjectDB.instance);
            s_on = cfg.Bind("Bait", "Enabled", true,
                "Add Simple Bait (Meadows) and Forest Bait (Black Forest), craftable at a workbench. Synced to players by the config lock.");
            s_amount = cfg.Bind("Bait", "Amount", 20, "Bait per craft.");
            s_meadowsRecipe = cfg.Bind("Bait", "MeadowsRecipe", "NeckTail:5,Honey:4", "Simple Bait materials (prefab:count, ...).");
            s_forestRecipe = cfg.Bind("Bait", "ForestRecipe", "GreydwarfEye:5,Thistle:4", "Forest Bait materials (prefab:count, ...).");
            s_meadowsFish = cfg.Bind("Bait", "MeadowsFish", "Fish1", "Fish prefabs Simple Bait can hook (comma separated). Fish1 = Perch.");
            s_forestFish = cfg.Bind("Bait", "ForestFish", "Fish2", "Fish prefabs Forest Bait can hook (comma separated). Fish2 = Pike.");
        }

        internal static void Register()
        {
            // If this is off at registration, no bait items or recipes exist, so turning it on
            // later leaves Refresh nothing to enable. Turning it off after registration disables
            // the recipes instead of removing them.
            if (!s_on.Value) return;
            Content.AddItem("FishingBait", Meadows, "Simple Bait",
                "Neck tail rolled in honey. Only a perch is dumb enough to bite. Hooks the smallest Meadows fish.",
                s => { s.m_maxStackSize = 100; });
            Content.AddItem("FishingBait", Forest, "Forest Bait",
                "A greydwarf eye wrapped in thistle. Hooks the smallest Black Forest fish.",
                s => { s.m_maxStackSize = 100; });
            // Math.Max clamps the craft amount, so an Amount of 0 or less still yields 1 per
            // craft.
            Content.AddRecipe(Meadows, "piece_workbench", 1, Math.Max(1, s_amount.Value), s_meadowsRecipe.Value, null, 0);
            Content.AddRecipe(Forest, "piece_workbench", 1, Math.Max(1, s_amount.Value), s_forestRecipe.Value, null, 0);
        }

        internal static void Refresh(ObjectDB db)
        {
            // s_on is null until Bind runs, and the settings handlers can fire before an ObjectDB
            // with recipes exists.
            if (s_on == null || db == null || db.m_recipes == null) return;
            try
            {
                int amount = Math.Max(1, s_amount.Value);
                // Built only to decide whether to log. For example, switching Enabled off changes
                // "True|20|…" to "False|20|…", which logs once with "(switched off)".
                string signature = s_on.Value + "|" + amount + "|" + s_meadowsRecipe.Value + "|" + s_forestRecipe.Value + "|" + db.GetInstanceID();
                Content.UpdateRecipeSpec(Meadows, amount, s_meadowsRecipe.Value);
                Content.UpdateRecipeSpec(Forest, amount, s_forestRecipe.Value);
                int count = 0;
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe == null) continue;
                    if (recipe.name != "Recipe_DraravoBaitMeadows" && recipe.name != "Recipe_DraravoBaitForest") continue;
                    string spec = recipe.name == "Recipe_DraravoBaitMeadows" ? s_meadowsRecipe.Value : s_forestRecipe.Value;
                    recipe.m_enabled = s_on.Value;
                    recipe.m_amount = amount;
                    // If Reqs yields no entries for the spec, the previous materials stay, so the
                    // recipe is never left without any.
                    Piece.Requirement[] reqs = Content.Reqs(db, spec, true);
                    if (reqs.Length != 0) recipe.m_resources = reqs;
                    count++;
                }
                // Nothing is logged when no bait recipe was found, or when the same settings are
                // applied to the same ObjectDB again.
                if (count > 0 && signature != s_applied)
                {
                    s_applied = signature;
                    Plugin.Note("bait: " + count + " recipes set to " + amount + " per craft" + (s_on.Value ? "" : " (switched off)") + ".");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so that a bad value cannot break the config
                // event that called this method.
                Plugin.Warn("bait refresh: " + e.Message);
            }
        }

        internal static void OnZNetScene(ZNetScene zs)
        {
            if (!s_on.Value || zs == null) return;
            Hook(zs, Meadows, s_meadowsFish.Value);
            Hook(zs, Forest, s_forestFish.Value);
        }

        static void Hook(ZNetScene zs, string bait, string fishList)
        {
            GameObject baitPrefab = zs.GetPrefab(bait);
            if (baitPrefab == null) return;
            ItemDrop baitItem = baitPrefab.GetComponent<ItemDrop>();
            // A null list counts as empty. "Fish1, Fish2 ," yields "Fish1", "Fish2" and an empty
            // entry, and the empty one is skipped below.
            foreach (string entry in (fishList ?? string.Empty).Split(','))
            {
                string fishName = entry.Trim();
                if (fishName.Length == 0 || s_done.Contains(bait + "|" + fishName)) continue;
                GameObject fishPrefab = zs.GetPrefab(fishName);
                Fish fish = fishPrefab != null ? fishPrefab.GetComponent<Fish>() : null;
                // A missing fish is marked done, so its warning appears only once per bait and
                // fish pair.
                if (fish == null)
                {
                    Plugin.Warn("bait: fish " + fishName + " not found.");
                    s_done.Add(bait + "|" + fishName);
                    continue;
                }
                if (fish.m_baits == null) fish.m_baits = new List<Fish.BaitSetting>();
                // Falls back to 0.5 but copies the chance of the fish's vanilla FishingBait entry;
                // if there are several, the last one wins. For example, a FishingBait chance of
                // 0.3 gives the new bait 0.3, which is logged as 30%.
                float chance = 0.5f;
                bool present = false;
                foreach (Fish.BaitSetting setting in fish.m_baits)
                {
                    if (setting == null || setting.m_bait == null) continue;
                    if (setting.m_bait.name == "FishingBait") chance = setting.m_chance;
                    // Matching by name keeps a second run from adding the same bait twice.
                    if (setting.m_bait.name == bait) present = true;
                }
                if (!present)
                    fish.m_baits.Add(new Fish.BaitSetting { m_bait = baitItem, m_chance = chance });
                s_done.Add(bait + "|" + fishName);
                Plugin.Note("bait: " + bait + " hooks " + fishName + " at " + Mathf.RoundToInt(chance * 100f) + "%.");
            }
        }

        [HarmonyPatch]
        internal static class BaitPatches
        {
            /// <summary>
            /// Priority.Last runs this after other postfixes on ZNetScene.Awake, so prefabs they
            /// add can be found by GetPrefab.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            static void ZNetScene_Awake(ZNetScene __instance)
            {
                // The catch keeps a failure here from propagating into ZNetScene.Awake.
                try
                {
                    OnZNetScene(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Warn("bait: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Build menu: usage tags, display names and tabs per piece, material-tier ordering,
    /// and hiding of gated pieces beyond the next tier level.
    /// </summary>
    internal static class BuildMenu
    {
        static ConfigEntry<string> s_tags;
        static ConfigEntry<string> s_names;
        static ConfigEntry<string> s_tabs;
        static ConfigEntry<bool> s_sort;
        static ConfigEntry<bool> s_hide;

        /// <summary>
        /// Rules are checked in this order and the first match wins, so the trailing "*_RtD"
        /// wildcard only catches prefabs that no exact entry names.
        /// </summary>
        const string DefaultTags = "blackmarble_tip=Building,Architecture;blackmarble_1x1_enforced_bal=Building,Wall;blackmarble_2x2x1_bal=Building,Wall,Floor;blackmarble_2x2_enforced_bal=Building,Wall;blackmarble_creep_slope_inverted_2x2x1_bal=Building,Architecture;blackmarble_slope1x2_bal=Building,Roof;blackmarble_slope1x2_inverted_bal=Building,Roof;ClayCube_bal=Building,Wall;coppermarble_1x1_enforced_bal=Building,Wall;wood_log_64_bal=Building,Architecture;flametalchain_hook_bal=Decor;flametalchain_hook_top_bal=Decor;gabro_clolumnbase_bal=Building,Architecture;gabro_pass_1x3_bal=Building,Architecture;metalbar_1x2_bal=Building,Architecture;stone_1x1_enforced_bal=Building,Wall;wood_plot_1m_bal=Building,Wall;wood_plot_3m_bal=Building,Wall;Yggdrasil_wood_block_bal=Building,Wall;wood_ledge=Building,Architecture;stoneblock_fracture=Building,Floor;blackmarble_2x2_enforced=Building,Wall;blackmarble_column_3=Building,Architecture;blackmarble_head01=Decor;blackmarble_head02=Decor;blackmarble_head_big01=Decor;blackmarble_head_big02=Decor;blackmarble_post01=Building,Architecture;blackmarble_slope_1x2=Building,Roof;blackmarble_slope_inverted_1x2=Building,Roof;metalbar_1x2=Building,Architecture;dvergrprops_hooknchain=Decor;barrell=Decor;CheeseBlock_bal=Decor;*_RtD=Misc";
        const string DefaultNames = "barrell=Barrel (Decor);blackmarble_creep_slope_inverted_2x2x1_bal=Black Marble Cornice (Inverted);Clay_arch45_bal=Clay Arch 45°;darkwood_beam_26_deco_bal=Darkwood Beam 26° (Decor);darkwood_beam_45_deco_bal=Darkwood Beam 45° (Decor);darkwood_pole_deco_bal=Darkwood Pole 2m (Decor);piece_grausten_roof_45_arch_corner2=Grausten Arched Roof Corner (2);piece_grausten_roof_45_corner2=Grausten Roof Corner (2);piece_grausten_twisted_pillarbase_small_bal=Grausten Twisted Pillar Base (Small);piece_grausten_pillarbase_twisted_reversed_bal=Grausten Twisted Pillar Base (Reversed);iron_beam_bal=Iron Beam 2m;itemstandh=Item Stand (Horizontal);BBA_Knarr=Large Knarr;stone_floor=Stone Floor 4x4 (Ruin);wood_roof64_icorner_bottom_bal=Thatch Roof Inner Corner 64°;wood_ledge=Wood Ledge (Small);hexwood_floor_4m_bal=Hexwood Floor 4x4;hexwood_floor_half_4m_bal=Hexwood Floor Half 4x4";
        const string DefaultTabs = "CheeseBlock_bal=Furniture;*_RtD=Misc";

        /// <summary>
        /// A null s_tagRules marks all three lists as stale, because EnsureRules checks only this
        /// one before reparsing them all.
        /// </summary>
        static List<Rule> s_tagRules;
        static List<Rule> s_nameRules;
        static List<Rule> s_tabRules;
        static int s_rulesGen;
        /// <summary>
        /// Maps a PieceTable instance ID to a hash of its piece order after the last sort. Prepare
        /// skips sorting while the incoming order still hashes the same.
        /// </summary>
        static readonly Dictionary<int, int> s_sortedSig = new Dictionary<int, int>();
        /// <summary>
        /// Instance IDs of piece prefabs whose rules were already applied. Reapplying after a clear
        /// only overwrites fields that a rule matches; fields a rule no longer covers keep their
        /// current values.
        /// </summary>
        static readonly HashSet<int> s_applied = new HashSet<int>();

        internal static void Bind(ConfigFile cfg)
        {
            s_tags = cfg.Bind("Build Menu", "Tags", DefaultTags,
                "Usage tags per build piece prefab, 'prefab=Tag,Tag' separated by ';' ('*' matches anything). Tags: Misc, Crafting, Building, Floor, Wall, Roof, Architecture, Furniture, Lighting, Decor, Storage, Transport, Food, Meads, Feasts, Defense, Stacks, Stairs, Doors, Seasonal. Client side.");
            s_names = cfg.Bind("Build Menu", "Names", DefaultNames,
                "Display names per build piece prefab, 'prefab=Name' separated by ';' (used to tell apart pieces that share a name). Client side.");
            s_tabs = cfg.Bind("Build Menu", "Tabs", DefaultTabs,
                "Build tab per build piece prefab, 'prefab=Tab' separated by ';'. Tabs: Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, DeepNorth, Feasts, Food, Meads. Client side.");
            s_sort = cfg.Bind("Build Menu", "SortByTier", true,
                "Order each build tool's pieces by material tier (Meadows first, Deep North last); each mod's own order is kept inside a tier.");
            s_hide = cfg.Bind("Build Menu", "HideBeyondNextTier", true,
                "Hide gated pieces whose profession level is above the next tier level over your own (a level 12 builder sees up to Building 25). They appear as you level.");
            // HideBeyondNextTier is not listed here because Hide reads it on every call and has no
            // cache to clear.
            cfg.SettingChanged += (s, e) =>
            {
                if (e == null) return;
                if (e.ChangedSetting == s_tags || e.ChangedSetting == s_names || e.ChangedSetting == s_tabs || e.ChangedSetting == s_sort)
                {
                    s_tagRules = null;
                    s_applied.Clear();
                    s_sortedSig.Clear();
                    s_rulesGen++;
                }
            };
        }

        /// <summary>
        /// Entries without '=' or with nothing before it are skipped, and values may be empty. A
        /// key containing '*' becomes an anchored, case-insensitive regex, so "*_RtD" becomes
        /// "^.*_RtD$". Other keys match exactly and ordinally.
        /// </summary>
        static List<Rule> Parse(string raw)
        {
            List<Rule> rules = new List<Rule>();
            foreach (string part in (raw ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                if (key.Length == 0) continue;
                Rule rule = new Rule { Value = value };
                if (key.IndexOf('*') >= 0)
                    rule.Pattern = new Regex("^" + Regex.Escape(key).Replace("\\*", ".*") + "$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                else
                    rule.Exact = key;
                rules.Add(rule);
            }
            return rules;
        }

        /// <summary>
        /// Returns the value of the first rule that matches, in config order, or null when no rule
        /// matches.
        /// </summary>
        static string Find(List<Rule> rules, string name)
        {
            foreach (Rule rule in rules)
            {
                if (rule.Exact != null ? string.Equals(rule.Exact, name, StringComparison.Ordinal) : rule.Pattern.IsMatch(name))
                    return rule.Value;
            }
            return null;
        }

        static void EnsureRules()
        {
            if (s_tagRules != null) return;
            s_tagRules = Parse(s_tags.Value);
            s_nameRules = Parse(s_names.Value);
            s_tabRules = Parse(s_tabs.Value);
        }

        static void ApplyRules(Piece p, string name)
        {
            string value = Find(s_tagRules, name);
            if (value != null)
            {
                // Flags start at zero, so the listed tags replace the piece's usage instead of
                // adding to it. An unknown tag is reported and skipped, so "Building,Wal" yields
                // Building alone.
                Piece.UsageTagFlags flags = 0;
                foreach (string tag in value.Split(','))
                {
                    try
                    {
                        flags |= (Piece.UsageTagFlags)Enum.Parse(typeof(Piece.UsageTagFlags), tag.Trim(), true);
                    }
                    catch
                    {
                        Api.Oops("build menu tag '" + tag.Trim() + "' (" + name + ")", null);
                    }
                }
                p.m_usage = flags;
            }
            value = Find(s_nameRules, name);
            // An empty name value is ignored, which keeps the piece's existing name.
            if (value != null && value.Length > 0) p.m_name = value;
            value = Find(s_tabRules, name);
            if (value != null)
            {
                try
                {
                    p.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), value, true);
                }
                catch
                {
                    Api.Oops("build menu tab '" + value + "' (" + name + ")", null);
                }
            }
        }

        /// <summary>
        /// If tier lookup throws, the piece is treated as tier 0 and sorts with the first tier.
        /// </summary>
        static int TierOfPiece(Piece p)
        {
            try
            {
                return Plugin.PieceTier(p);
            }
            catch
            {
                return 0;
            }
        }

        static void Prepare(PieceTable table)
        {
            // EnsureRules runs only after this guard, so tables with no pieces never trigger
            // parsing.
            if (table == null || table.m_pieces == null || table.m_pieces.Count == 0) return;
            EnsureRules();
            // Hash of piece instance IDs in their current order, starting at 17 and multiplying by
            // 31 at each step. Null entries are skipped here, in the same way as in the post-sort
            // hash below.
            int signature = 17;
            foreach (GameObject go in table.m_pieces)
            {
                if (go == null) continue;
                signature = signature * 31 + go.GetInstanceID();
                // HashSet.Add returns false for IDs already seen, so rules run once per prefab
                // even when the prefab appears in several tables.
                if (s_applied.Add(go.GetInstanceID()))
                {
                    Piece piece = go.GetComponent<Piece>();
                    if (piece != null) ApplyRules(piece, go.name);
                }
            }
            // Rules are still applied when sorting is off; only the reordering is skipped.
            if (!s_sort.Value) return;
            int tableId = table.GetInstanceID();
            int known;
            if (s_sortedSig.TryGetValue(tableId, out known) && known == signature) return;

            List<KeyValuePair<int, GameObject>> order = new List<KeyValuePair<int, GameObject>>(table.m_pieces.Count);
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject go = table.m_pieces[i];
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                // Null entries and the repair and remove tools get tier -1, so they sort ahead of
                // every real piece.
                int tier = piece == null || piece.m_repairPiece || piece.m_removePiece ? -1 : TierOfPiece(piece);
                // The original index breaks ties, which keeps each mod's order within a tier. Tier
                // 2 at index 7 gives 200007, ahead of tier 3 at index 0 with 300000, and tier -1
                // at index 3 gives -99997. This holds while a table has fewer than 100000 pieces.
                order.Add(new KeyValuePair<int, GameObject>(tier * 100000 + i, go));
            }
            order.Sort((a, b) => a.Key.CompareTo(b.Key));
            bool moved = false;
            // Only slots whose piece changed are written back, and moved records whether logging
            // is needed.
            for (int i = 0; i < order.Count; i++)
            {
                if (table.m_pieces[i] != order[i].Value)
                {
                    table.m_pieces[i] = order[i].Value;
                    moved = true;
                }
            }
            // The hash is recomputed after reordering, so the next call, which sees the sorted
            // order, matches and returns early unless pieces were added or reordered.
            int sorted = 17;
            foreach (GameObject go in table.m_pieces)
            {
                if (go != null) sorted = sorted * 31 + go.GetInstanceID();
            }
            s_sortedSig[tableId] = sorted;
            if (moved)
                Plugin.Note("build menu: " + table.name + " sorted by material tier (" + order.Count + " pieces).");
        }

        /// <summary>
        /// Returns the first tier level above the given level in the order of Plugin.TierLevels.
        /// For a level-12 player whose next listed level is 25, it returns 25. Above every tier it
        /// returns int.MaxValue, so nothing is hidden.
        /// </summary>
        static int NextTierAbove(int level)
        {
            foreach (int tierLevel in Plugin.TierLevels)
            {
                if (tierLevel > level) return tierLevel;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Perk gates and gates without a profession are never hidden. Otherwise a piece is hidden
        /// only when its gate level is strictly above the next tier: at player level 12 with next
        /// tier 25, a gate of 25 stays visible and a gate of 30 is hidden.
        /// </summary>
        static bool TooFar(Piece p)
        {
            Plugin.Gate gate = Plugin.GateOf(p);
            if (gate == null || gate.Prof == null || gate.Why == "perk") return false;
            return gate.Level > NextTierAbove(Api.PerkLevel(gate.Prof));
        }

        /// <summary>
        /// Accepts either a typed ICollection&lt;Piece&gt; or a non-generic IList. Any other
        /// collection type is left unchanged.
        /// </summary>
        static void RemoveFrom(object coll, Piece p)
        {
            ICollection<Piece> pieces = coll as ICollection<Piece>;
            if (pieces != null)
            {
                pieces.Remove(p);
                return;
            }
            IList list = coll as IList;
            if (list != null) list.Remove(p);
        }

        static void Hide(PieceTable table, Player player)
        {
            // Only the local player's menu is pruned, and only while gates are enabled and the
            // plugin is active.
            if (!s_hide.Value || player == null || player != Player.m_localPlayer || !Plugin.GatesEnabled || !Plugin.IsActive || table == null)
                return;
            // Reads the private available-piece fields by name. If the value is not enumerable,
            // nothing is hidden.
            Traverse traverse = Traverse.Create(table);
            object available = traverse.Field("m_availablePieces").GetValue();
            IEnumerable availableList = available as IEnumerable;
            if (availableList == null) return;
            // Pieces are collected first and removed afterwards, because removing while
            // enumerating the same list would break the enumeration.
            List<Piece> hidden = new List<Piece>();
            foreach (object entry in availableList)
            {
                Piece piece = entry as Piece;
                if (piece != null && TooFar(piece)) hidden.Add(piece);
            }
            if (hidden.Count == 0) return;
            object byCategory = traverse.Field("m_availablePiecesByCategory").GetValue();
            foreach (Piece piece in hidden)
            {
                RemoveFrom(available, piece);
                // Each hidden piece is removed from every category list, because the code does not
                // know which category holds it.
                IEnumerable categories = byCategory as IEnumerable;
                if (categories != null)
                {
                    foreach (object category in categories)
                        RemoveFrom(category, piece);
                }
            }
        }

        /// <summary>
        /// Parse sets exactly one of Pattern or Exact on each rule, and Find relies on that.
        /// </summary>
        sealed class Rule
        {
            public Regex Pattern;
            public string Exact;
            public string Value;
        }

        [HarmonyPatch]
        internal static class BuildMenuPatches
        {
            /// <summary>
            /// The prefix prepares tags, names and order before the game builds its available
            /// lists, and the postfix below then prunes those lists.
            /// </summary>
            [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
            [HarmonyPrefix]
            static void Pre(PieceTable __instance)
            {
                try
                {
                    Prepare(__instance);
                }
                catch (Exception e)
                {
                    Api.Oops("build menu prepare", e);
                }
            }

            [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
            [HarmonyPostfix]
            static void Post(PieceTable __instance, Player player)
            {
                try
                {
                    Hide(__instance, player);
                }
                catch (Exception e)
                {
                    Api.Oops("build menu hide", e);
                }
            }
        }
    }
}
