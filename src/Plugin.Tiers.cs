/*
 * Records which items, prefabs and build pieces count as built-in, turns the tier and gate config
 * text into lookup tables, and works out a material tier for recipes and pieces. GateOf uses these
 * to pick a profession and level for a crafted item. It checks data-defined gates first, then its
 * cache, then config overrides. Failing those, it derives a gate from the item's type and the tier
 * of its ingredients, but only for items missing from the snapshot. The snapshots must be taken
 * before any derived gate can appear. Parsed rules and gate caches are static, built lazily, and
 * cleared together by ResetGateCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    public partial class Plugin : BaseUnityPlugin
    {
        internal static void SnapshotObjectDB(ObjectDB db)
        {
            // Runs once per process. An ObjectDB whose item list is still null or empty is
            // ignored, so a later call with a filled database can still take the snapshot.
            if (s_vanillaItems != null || db == null || db.m_items == null || db.m_items.Count == 0) return;
            s_vanillaItems = new HashSet<string>(StringComparer.Ordinal);
            // Built-in pieces come from the shipped DefaultVanillaPieces list, not from the
            // database.
            s_vanillaPieces = new HashSet<string>(DefaultVanillaPieces.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // This counter only feeds the log line below.
            int builtInPieces = 0;
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                s_vanillaItems.Add(go.name);
                ItemDrop item = go.GetComponent<ItemDrop>();
                PieceTable tbl = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_buildPieces : null;
                if (tbl != null && tbl.m_pieces != null)
                {
                    foreach (GameObject p in tbl.m_pieces) if (p != null) builtInPieces++;
                }
            }
            Note("tier gates: " + s_vanillaItems.Count + " vanilla items recorded; " + s_vanillaPieces.Count +
                " vanilla build pieces from the shipped list (" + builtInPieces + " pieces in the build tools at this point).");
        }

        internal static void SnapshotZNetScene(ZNetScene zs)
        {
            // Same once-only rule as the ObjectDB snapshot: an empty or unready scene is skipped
            // so a later call can try again.
            if (s_vanillaPrefabs != null || zs == null || zs.m_prefabs == null || zs.m_prefabs.Count == 0) return;
            s_vanillaPrefabs = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject go in zs.m_prefabs) if (go != null) s_vanillaPrefabs.Add(go.name);
        }

        private static void LoadRules()
        {
            // A non-null s_overrides marks the rules as loaded. ResetGateCache nulls it to force a
            // reparse.
            if (s_overrides != null) return;

            // Any count other than six, seven or eight leaves s_levels as it was.
            int[] read = ParseTierLevels(s_tierLevels.Value);
            if (read != null) s_levels = read;

            s_matTier.Clear();
            List<string> conflicts = new List<string>();
            bool first = true;
            // Two passes over "tier:mat,mat|tier:mat" text. The first pass reads the built-in
            // DefaultTiers, the second the user's ExtraMaterialTiers.
            foreach (string src in new[] { DefaultTiers, s_extraTiers.Value })
            {
                foreach (string entry in (src ?? string.Empty).Split('|'))
                {
                    int colon = entry.IndexOf(':');
                    int tier;
                    // Entries with no colon, a leading colon, or a non-integer tier are skipped.
                    if (colon <= 0 || !int.TryParse(entry.Substring(0, colon).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tier)) continue;
                    foreach (string m in entry.Substring(colon + 1).Split(','))
                    {
                        string name = m.Trim();
                        if (name.Length == 0) continue;
                        // The clamp keeps every tier a valid index into the eight-entry s_levels.
                        // For example, "9:Foo" is stored as tier 7.
                        int t = Mathf.Clamp(tier, 0, 7);
                        int prev;
                        // In the extra pass a lower tier for an already-listed material is refused
                        // and reported, while an equal or higher tier overwrites. For example,
                        // built-in Iron 3 with extra "2:Iron" gives "Iron stays 3", and "5:Iron"
                        // sets 5.
                        if (!first && s_matTier.TryGetValue(name, out prev) && t < prev) conflicts.Add(name + " stays " + prev);
                        else s_matTier[name] = t;
                    }
                }
                first = false;
            }
            if (conflicts.Count > 0) Warn("tier gates: ExtraMaterialTiers can't lower built-in materials, ignored for " + string.Join(", ", conflicts.ToArray()) + ".");

            s_overrides = new Dictionary<string, Gate>(StringComparer.Ordinal);
            // Entries are "item=open" or "item=Profession:level", separated by ';'.
            foreach (string entry in (s_gateOverrides.Value ?? string.Empty).Split(';'))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                string item = entry.Substring(0, eq).Trim();
                string val = entry.Substring(eq + 1).Trim();
                // "open" (any case) stores a null gate, which GateOf caches and returns as no gate
                // for that item.
                if (val.Equals("open", StringComparison.OrdinalIgnoreCase)) { s_overrides[item] = null; continue; }
                int colon = val.IndexOf(':');
                int n;
                string prof = colon > 0 ? Rules.Normalize(val.Substring(0, colon)) : null;
                // Entries with no profession recognized by Rules.Normalize, or with a non-integer
                // level, are dropped without a warning.
                if (prof != null && int.TryParse(val.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    s_overrides[item] = new Gate { Prof = prof, Level = n, Why = "override" };
            }
        }

        // Ordered low-tier-first. Six numbers get 10 in front, seven get 85 at the end; null for
        // any other count.
        private static int[] ParseTierLevels(string text)
        {
            List<int> levels = new List<int>();
            foreach (string p in text.Split(','))
            {
                int v;
                // Tokens that are not integers are skipped, so "10,x,20" counts as two numbers.
                if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) levels.Add(v);
            }
            // The six-number case falls through to the seven-number case. For example,
            // "20,30,40,50,60,70" becomes 10,20,...,70,85.
            if (levels.Count == 6) levels.Insert(0, 10);
            if (levels.Count == 7) levels.Add(85);
            return levels.Count == 8 ? levels.ToArray() : null;
        }

        // Drops the parsed rules and every cached gate so they are rebuilt from the current config.
        internal static void ResetGateCache()
        {
            s_overrides = null;
            s_stations = null;
            s_itemGates.Clear();
            s_pieceGates.Clear();
            s_pieceTool = null;
            s_matCache.Clear();
            // GateGeneration counts resets, so a caller holding an older value can tell the cached
            // gates were rebuilt.
            GateGeneration++;
        }

        internal static int RecipeTier(Recipe r)
        {
            // Any exception while computing the tier yields tier 0. PieceTier has no such guard.
            try { return r == null ? 0 : TierOf(r.m_resources, 0); } catch { return 0; }
        }

        internal static int PieceTier(Piece p)
        {
            return p == null ? 0 : TierOf(p.m_resources, 0);
        }

        internal static int[] TierLevels
        {
            // Loading the rules first means a TierLevels config with six to eight numbers is
            // applied before the array is read.
            get { LoadRules(); return s_levels; }
        }

        private static int TierOf(Piece.Requirement[] reqs, int depth)
        {
            int tier = 0;
            if (reqs == null) return tier;
            foreach (Piece.Requirement r in reqs)
            {
                if (r == null || r.m_resItem == null) continue;
                // Requirements whose prefab name starts with "VP_" never raise the tier.
                if (r.m_resItem.gameObject.name.StartsWith("VP_", StringComparison.Ordinal)) continue;
                // The result is the highest tier among the requirements. For example, Wood at 0
                // plus Iron at 3 gives 3.
                tier = Math.Max(tier, MaterialTier(r.m_resItem.gameObject.name, depth));
            }
            return tier;
        }

        // A material without a listed tier takes the highest tier of what its recipes need,
        // looking up to four levels deep.
        private static int MaterialTier(string name, int depth)
        {
            int tier;
            // A listed tier always wins over a derived one.
            if (s_matTier.TryGetValue(name, out tier)) return tier;
            if (s_matCache.TryGetValue(name, out tier)) return tier;
            tier = 0;
            // At depth 4 the recursion stops and the material counts as tier 0. This also ends
            // loops between recipes. Whatever value the first lookup computes is cached and reused
            // at every later depth.
            if (depth < 4 && ObjectDB.instance != null)
            {
                // Every recipe that produces this material is considered, and the highest
                // ingredient tier is taken.
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || r.m_item == null || r.m_item.gameObject.name != name) continue;
                    tier = Math.Max(tier, TierOf(r.m_resources, depth + 1));
                }
            }
            // Zero results are cached too. ResetGateCache clears the cache.
            s_matCache[name] = tier;
            return tier;
        }

        // Most specific checks first: the crafting station, then the prefab name, then the item type.
        private static string ItemProf(ItemDrop.ItemData.SharedData s, Recipe r)
        {
            if (s == null) return null;
            // Mystic stations take precedence over the sail check below.
            if (r != null && r.m_craftingStation != null && InList(s_mysticStations, r.m_craftingStation.gameObject.name))
                return "Jewelcrafting";
            // Sail-station ammo skips this and falls through to the type rules, where it becomes
            // Weaponsmithing or Jewelcrafting.
            if (r != null && r.m_craftingStation != null && InList(s_sailStations, r.m_craftingStation.gameObject.name) && s.m_itemType != ItemDrop.ItemData.ItemType.Ammo && s.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return "Sailing";

            // With no recipe the prefab is empty, so none of the name checks below can match.
            string prefab = r != null && r.m_item != null ? r.m_item.gameObject.name : "";
            if (prefab.IndexOf("Bait", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("Lure", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("FishingRod", StringComparison.OrdinalIgnoreCase) >= 0) return "Fishing";
            if (prefab.IndexOf("Saddle", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf("HorseArmor", StringComparison.OrdinalIgnoreCase) >= 0) return "Ranching";
            // prefab can only contain "Bomb" when r is set, so r is not null here.
            if (prefab.IndexOf("Bomb", StringComparison.OrdinalIgnoreCase) >= 0 && r.m_craftingStation != null && r.m_craftingStation.gameObject.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0) return "Jewelcrafting";

            // Weapons that use ElementalMagic or BloodMagic go to Jewelcrafting instead of
            // Weaponsmithing.
            bool magic = s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    // Armor with any positive eitr regeneration is treated as Jewelcrafting.
                    return s.m_eitrRegenModifier > 0f ? "Jewelcrafting" : "Blacksmithing";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Jewelcrafting";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return magic ? "Jewelcrafting" : "Weaponsmithing";
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Any health, stamina or eitr food value makes it Cooking regardless of
                    // station.
                    if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f) return "Cooking";
                    string station = r != null && r.m_craftingStation != null ? r.m_craftingStation.gameObject.name : "";
                    // Non-food consumables from cauldron, cook or fermenter stations, or from
                    // stations named with "BCA_" or "RtD", are Cooking. Every other consumable
                    // goes to Jewelcrafting.
                    if (station.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0 || station.StartsWith("BCA_", StringComparison.Ordinal) || station.IndexOf("RtD", StringComparison.Ordinal) >= 0 || station.IndexOf("cook", StringComparison.OrdinalIgnoreCase) >= 0 || station.IndexOf("fermenter", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Cooking";
                    return "Jewelcrafting";
            }
            // Types not listed in the switch get no profession, so GateOf gives them no derived
            // gate.
            return null;
        }

        internal static Gate GateOf(Recipe r)
        {
            // Returns null until the ObjectDB snapshot exists, and whenever gates are switched
            // off.
            if (r == null || r.m_item == null || s_vanillaItems == null || !s_gatesOn.Value) return null;
            string name = r.m_item.gameObject.name;
            Gate gate;
            // committed in the data, so it wins over anything the text rules would otherwise say
            if (Content.CustomGates.TryGetValue(name, out gate)) return gate;
            // The cache also holds null results, and a cached null is returned as no gate.
            if (s_itemGates.TryGetValue(name, out gate)) return gate;

            LoadRules();
            if (s_overrides.TryGetValue(name, out gate)) { s_itemGates[name] = gate; return gate; }

            // Only items that vanilla does not ship get a gate from their type and material tier.
            gate = null;
            if (!s_vanillaItems.Contains(name))
            {
                string prof = ItemProf(r.m_item.m_itemData.m_shared, r);
                if (prof != null)
                {
                    int crafted = TierOf(r.m_resources, 0);
                    // Tiers stay in 0..7 because listed tiers are clamped and derived ones are
                    // maxima of them. For example, with levels from "20,30,40,50,60,70"
                    // (10,20,...,70,85), tier 3 gives level 40.
                    gate = new Gate { Prof = prof, Level = s_levels[crafted], Why = "tier " + crafted, Tier = crafted };
                }
            }

            // Null is cached as well, so later calls for a built-in or untyped item skip the
            // computation.
            s_itemGates[name] = gate;
            return gate;
        }

        // True when the piece or any of its children carries a Ship component.
        private static bool IsShip(Piece p)
        {
            // The true argument makes the child search include inactive children.
            return p.GetComponent<Ship>() != null || p.GetComponentInChildren<Ship>(true) != null;
        }

        // The rules are parsed once. A pattern matches the whole prefab name, ignoring case,
        // and '*' stands for anything.
        internal static Gate StationRule(string prefab)
        {
            if (prefab == null || s_stationRules == null || !s_gatesOn.Value) return null;
            // Gates from ProfessionBenches are checked before the config rules.
            Gate gate = ProfessionBenches.RuleFor(prefab);
            if (gate != null) return gate;
            if (s_stations == null)
            {
                List<KeyValuePair<Regex, Gate>> built = new List<KeyValuePair<Regex, Gate>>();
                foreach (string entry in (s_stationRules.Value ?? string.Empty).Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    // The colon is searched for only after '=', so the format is
                    // "pattern=Profession:level".
                    int colon = eq > 0 ? entry.IndexOf(':', eq) : -1;
                    if (eq <= 0 || colon < 0) continue;
                    int n;
                    string prof = Rules.Normalize(entry.Substring(eq + 1, colon - eq - 1).Trim());
                    if (prof == null || !int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) continue;
                    // Regex.Escape turns '*' into "\*", which is then replaced. For example,
                    // "piece_*bench" becomes "^piece_.*bench$".
                    string pat = "^" + Regex.Escape(entry.Substring(0, eq).Trim()).Replace("\\*", ".*") + "$";
                    built.Add(new KeyValuePair<Regex, Gate>(new Regex(pat, RegexOptions.IgnoreCase), new Gate { Prof = prof, Level = n, Why = "station" }));
                }
                s_stations = built;
            }
            // Rules are tried in config order, and the first match wins.
            foreach (KeyValuePair<Regex, Gate> rule in s_stations)
                if (rule.Key.IsMatch(prefab)) return rule.Value;
            return null;
        }

        private static bool IsStation(Piece p)
        {
            // Any of these six component types makes the piece count as a station.
            return p.GetComponent<CraftingStation>() != null || p.GetComponent<CookingStation>() != null ||
                   p.GetComponent<Fermenter>() != null || p.GetComponent<Smelter>() != null ||
                   p.GetComponent<Beehive>() != null || p.GetComponent<StationExtension>() != null;
        }
    }
}
