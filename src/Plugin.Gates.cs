/*
 * Turns material tiers into profession gates and feeds those tiers into modded costs. BindGates
 * binds the "Tier Gates" settings and resets the gate cache whenever they change. GateOf(Piece)
 * gives each piece one gate and caches it by prefab name. Allowed and GateText test a gate against
 * the local player's chosen professions and floored skill levels. WriteCatalog lists every gate to
 * a tab-separated file. ApplySupply, run by four Harmony postfixes and by setting changes, strips
 * its own earlier requirement additions and adds the tier materials Supply asks for. A signature
 * key skips passes when nothing has changed. The file also holds the profession benches' table and
 * a timing helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // Tier gates: settings, the piece gates, the player check and texts, the catalog; the supply pass
    // that puts tier materials into modded recipes and pieces; the profession benches' table.
    public partial class Plugin : BaseUnityPlugin
    {
        // The game's materials by biome tier (Meadows 0 .. Deep North 7). Tier 7 has none in the
        // game yet: ExtraMaterialTiers adds modded ones.
        private const string DefaultTiers =
            "0:Wood,Stone,Flint,Resin,LeatherScraps,DeerHide,Feathers,Honey,Raspberry,Dandelion" +
            "|1:Copper,Tin,Bronze,BronzeNails,Coal,SurtlingCore,RoundLog,FineWood,TrollHide,GreydwarfEye,Thistle,Blueberries,Carrot" +
            "|2:Iron,IronScrap,IronNails,ElderBark,Guck,Entrails,Bloodbag,Chain,WitheredBone,Turnip" +
            "|3:Silver,SilverOre,Obsidian,Crystal,WolfPelt,WolfFang,FreezeGland,DragonTear,Onion" +
            "|4:BlackMetal,BlackMetalScrap,LoxPelt,LinenThread,Flax,Barley,Tar,Needle,Cloudberry" +
            "|5:YggdrasilWood,BlackMarble,Eitr,Sap,Carapace,ScaleHide,Softtissue,Bilebag,Mandible,BlackCore,MushroomMagecap,MushroomJotunPuffs" +
            "|6:FlametalNew,FlametalOreNew,Blackwood,Grausten,AskHide,AskBladder,CharredBone,CharcoalResin,SulfurStone,Vineberry,Fiddleheadfern,SmokePuff";

        // The game's own build pieces (hammer, hoe, cultivator): never gated, and the stations
        // modded recipes may leave for a bench.
        private const string DefaultVanillaPieces =
            "piece_repair,piece_workbench,piece_workbench_ext1,piece_workbench_ext2,piece_workbench_ext3,piece_workbench_ext4," +
            "forge,forge_ext1,forge_ext2,forge_ext3,forge_ext4,forge_ext5,forge_ext6,piece_stonecutter,piece_artisanstation," +
            "piece_magetable,piece_magetable_ext,blackforge,blackforge_ext1,blackforge_ext2_vise,piece_cauldron,cauldron_ext1_spice," +
            "cauldron_ext3_butchertable,cauldron_ext4_pots,cauldron_ext5_mortarandpestle,cauldron_ext6_rollingpins,piece_preptable," +
            "piece_MeadCauldron,fermenter,smelter,blastfurnace,charcoal_kiln,windmill,piece_spinningwheel,eitrrefinery,piece_oven," +
            "piece_cookingstation,piece_cookingstation_iron,piece_beehive,piece_cartographytable,incinerator,piece_bathtub," +
            "bonfire,fire_pit,fire_pit_iron,hearth,piece_groundtorch,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue," +
            "piece_walltorch,piece_brazierceiling01,piece_brazierfloor01,piece_jackoturnip,bed,piece_bed02,piece_chair,piece_chair02," +
            "piece_chair03,piece_bench01,piece_logbench01,piece_table,piece_table_oak,piece_table_round,piece_throne01,rug_deer,rug_wolf," +
            "rug_fur,sign,itemstand,itemstandh,ArmorStand,piece_banner01,piece_chest_wood,piece_chest,piece_chest_private," +
            "piece_chest_blackmetal,portal_wood,portal,portal_stone,guard_stone,piece_sharpstakes,piece_dvergr_sharpstakes,stake_wall," +
            "wood_fence,wood_floor,wood_floor_1x1,wood_wall_half,wood_wall_quarter,woodwall,wood_wall_roof,wood_wall_roof_upsidedown," +
            "wood_wall_roof_45,wood_wall_roof_45_upsidedown,wood_stair,wood_stepladder,wood_door,wood_gate,wood_roof,wood_roof_top," +
            "wood_roof_45,wood_roof_top_45,wood_roof_icorner,wood_roof_ocorner,wood_roof_icorner_45,wood_roof_ocorner_45,wood_beam," +
            "wood_beam_1,wood_beam_26,wood_beam_45,wood_pole,wood_pole2,wood_ledge,wood_dragon1,wood_log_26,wood_log_45,wood_pole_log," +
            "wood_pole_log_4,wood_wall_log,wood_wall_log_4x0.5,woodiron_beam,woodiron_pole,iron_grate,iron_wall_1x1,iron_floor_1x1," +
            "iron_floor_2x2,stone_wall_1x1,stone_wall_2x1,stone_wall_4x2,stone_floor_2x2,stone_arch,stone_pillar,stone_stair,stone_floor," +
            "darkwood_beam,darkwood_pole,darkwood_roof,darkwood_roof_top,darkwood_roof_45,darkwood_roof_top_45,darkwood_roof_icorner," +
            "darkwood_roof_ocorner,darkwood_gate,darkwood_arch,piece_cloth_hanging_door,crystal_wall_1x1,blackmarble_floor,blackmarble_1x1," +
            "blackmarble_2x1x1,blackmarble_2x2x2,blackmarble_stair,blackmarble_arch,Raft,Karve,VikingShip,VikingShip_Ashlands,Cart," +
            "raise_v2,digg_v2,path_v2,paved_road_v2,mud_road_v2,cultivate_v2,replant_v2,sapling_carrot,sapling_turnip,sapling_onion," +
            "sapling_barley,sapling_flax,sapling_seedcarrot,sapling_seedturnip,sapling_seedonion,sapling_jotunpuffs,sapling_magecap," +
            "Beech_Sapling,Birch_Sapling,Oak_Sapling,FirTree_Sapling,PineTree_Sapling";

        /// <summary>
        /// Held so ApplySupply, which is static, can subscribe to this plugin's config events on
        /// its first pass.
        /// </summary>
        private static ConfigFile s_cfg;
        /// <summary>
        /// These entries stay null until BindGates runs, which is why the properties and
        /// TierLevelFromConfig check them for null before reading.
        /// </summary>
        private static ConfigEntry<bool> s_gatesOn;
        private static ConfigEntry<string> s_tierLevels;
        private static ConfigEntry<string> s_extraTiers;
        private static ConfigEntry<string> s_gateOverrides;
        private static ConfigEntry<string> s_stationRules;
        private static ConfigEntry<string> s_mysticStations;
        private static ConfigEntry<string> s_sailStations;
        private static ConfigEntry<bool> s_catalogOnBoot;

        /// <summary>
        /// While s_vanillaPieces is null, GateOf(Piece) returns null (no gate). While
        /// s_vanillaItems is null, ApplySupply does nothing.
        /// </summary>
        private static HashSet<string> s_vanillaItems;
        private static HashSet<string> s_vanillaPieces;
        private static HashSet<string> s_vanillaPrefabs;
        /// <summary>
        /// Read only after LoadRules has run in GateOf, keyed by prefab name.
        /// </summary>
        private static Dictionary<string, Gate> s_overrides;
        private static List<KeyValuePair<Regex, Gate>> s_stations;
        // Piece prefab -> the cheapest other-mod or vanilla tool that builds it.
        private static Dictionary<string, ItemDrop> s_pieceTool;
        /// <summary>
        /// Part of the supply signature, so a different value makes the next ApplySupply do a full
        /// pass even if nothing else changed.
        /// </summary>
        internal static int GateGeneration;

        // Requirements the supply pass added, so a later pass can take them out again.
        private static readonly HashSet<Piece.Requirement> s_supplyAdded = new HashSet<Piece.Requirement>();
        /// <summary>
        /// Signature of the last pass's inputs. A call with the same key returns at once, which
        /// keeps the repeated Harmony hooks cheap.
        /// </summary>
        private static string s_supplyKey;
        /// <summary>
        /// The last summary line logged, so an identical count is not written to the log again.
        /// </summary>
        private static string s_supplyLogged;
        /// <summary>
        /// Makes the settings subscription in ApplySupply happen only once.
        /// </summary>
        private static bool s_supplyHooked;

        /// <summary>
        /// False until BindGates has bound the entry. Allowed then lets everything through, and
        /// GateOf(Piece) returns null.
        /// </summary>
        internal static bool GatesEnabled
        {
            get { return s_gatesOn != null && s_gatesOn.Value; }
        }

        internal static bool CatalogOnBoot
        {
            get { return s_catalogOnBoot != null && s_catalogOnBoot.Value; }
        }

        /// <summary>
        /// Every description here that contains "Synced to players by the config lock" or "Server
        /// and client (synced)" is picked up by IsLocked. The server sends those values to clients
        /// and holds them there. CatalogOnBoot has neither marker, so it stays local.
        /// </summary>
        internal void BindGates()
        {
            s_cfg = Config;
            s_gatesOn = Config.Bind("Tier Gates", "Enabled", true,
                "Modded items and build pieces need a profession level by the tier of their materials: crafting, building and station use are refused below it. Server and client (synced).");
            // Index = tier. With the default, a piece rated tier 3 (Mountains) needs level 45 and
            // tier 0 needs 10.
            s_tierLevels = Config.Bind("Tier Gates", "TierLevels", "10,25,35,45,55,65,75,85",
                "Profession level per material tier: Meadows, Black Forest, Swamp, Mountains, Plains, Mistlands, Ashlands, Deep North (8 numbers; 7 get 85 added, 6 get 10 in front). Synced to players by the config lock.");
            s_extraTiers = Config.Bind("Tier Gates", "ExtraMaterialTiers", "",
                "More materials by tier (0 = Meadows .. 7 = Deep North), e.g. modded ones: tier:Material,Material|tier:Material. They can raise a built-in material's tier, never lower it. Synced to players by the config lock.");
            s_gateOverrides = Config.Bind("Tier Gates", "Overrides", "",
                "Fixed gates by item or piece prefab: Prefab=Profession:level; Prefab=open (no gate). Synced to players by the config lock.");
            s_stationRules = Config.Bind("Tier Gates", "StationRules", "",
                "Level needed to build and use a station: pattern=Profession:level;... The pattern is the whole prefab name, any case, * = anything (e.g. forge*=Blacksmithing:30); the first match wins. Synced to players by the config lock.");
            s_mysticStations = Config.Bind("Tier Gates", "MysticStations", "",
                "Stations (prefabs, ',', * at the end = starts with) whose modded recipes are the Alchemist's. Synced to players by the config lock.");
            s_sailStations = Config.Bind("Tier Gates", "SailStations", "ShipyardStation",
                "Stations (prefabs, ',', * at the end = starts with) that are the Sailor's, with their modded recipes (ammo aside). Synced to players by the config lock.");
            s_catalogOnBoot = Config.Bind("Tier Gates", "CatalogOnBoot", true,
                "Server only. A dedicated server writes every gated item and piece to CyveNix.catalog.txt in the config folder at boot.");
            // A change in any "Tier Gates" setting drops the gate cache, and a file reload drops
            // it regardless of section. This handler is subscribed before the supply hook, so on a
            // shared event it runs first and the supply pass sees fresh gates.
            Config.SettingChanged += (s, e) =>
            {
                if (e != null && e.ChangedSetting != null && e.ChangedSetting.Definition.Section == "Tier Gates") ResetGateCache();
            };
            Config.ConfigReloaded += (s, e) => ResetGateCache();
        }

        // The level of a tier as TierLevels reads now (the same 6/7/8 rules as LoadRules).
        internal static int TierLevelFromConfig(int tier)
        {
            // Parses the live setting on every call instead of using a cache. It falls back to
            // s_levels when the entry isn't bound or the parse gives null.
            int[] levels = s_tierLevels != null ? ParseTierLevels(s_tierLevels.Value ?? string.Empty) : null;
            // The tier is clamped into 0..7, so tier 9 reads index 7 and -1 reads index 0.
            return (levels ?? s_levels)[Mathf.Clamp(tier, 0, 7)];
        }

        // The highest tier whose level the given level reaches; 0 below the first.
        internal static int TierOfLevel(int level)
        {
            // Uses the TierLevels property once the setting is bound, s_levels before.
            int[] levels = s_tierLevels != null ? TierLevels : s_levels;
            int tier = 0;
            // Starts at 1 and keeps the last index whose level is reached. With 10,25,35,45,...,
            // level 40 passes 25 and 35 but not 45 and gives tier 2. Level 5 gives 0.
            for (int i = 1; i < levels.Length; i++)
            {
                if (level >= levels[i]) tier = i;
            }
            return tier;
        }

        // A ',' list of prefab names, any case; '*' at the end matches by prefix.
        internal static bool InList(ConfigEntry<string> list, string name)
        {
            // A null list or name matches nothing.
            if (list == null || name == null) return false;
            foreach (string raw in (list.Value ?? string.Empty).Split(','))
            {
                string entry = raw.Trim();
                // Skips empty entries, so a stray comma or "a,,b" is harmless.
                if (entry.Length == 0) continue;
                // "forge*" matches "Forge_ext1" (case-insensitive prefix). "ShipyardStation"
                // matches only that name, in any case. A lone "*" leaves an empty prefix, which
                // every name starts with.
                bool hit = entry.EndsWith("*", StringComparison.Ordinal)
                    ? name.StartsWith(entry.Substring(0, entry.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(name, entry, StringComparison.OrdinalIgnoreCase);
                if (hit) return true;
            }
            return false;
        }

        internal static bool VanillaPiece(string name)
        {
            // False while the set is not yet built.
            return name != null && s_vanillaPieces != null && s_vanillaPieces.Contains(name);
        }

        internal static bool VanillaPrefab(string name)
        {
            if (name == null) return false;
            // && binds tighter than ||, so each null check guards only its own set. The result is
            // true if any of the three sets names the prefab.
            return s_vanillaPrefabs != null && s_vanillaPrefabs.Contains(name) ||
                   s_vanillaItems != null && s_vanillaItems.Contains(name) || VanillaPiece(name);
        }

        // The piece counterpart of GateOf(Recipe): stations by their rule, ships for the Sailor,
        // everything else for the Builder, at the tier of its materials (or of its tool).
        internal static Gate GateOf(Piece p)
        {
            // A null result means no gate, which Allowed treats as allowed.
            if (p == null || s_vanillaPieces == null || !GatesEnabled) return null;
            string name = Utils.GetPrefabName(p.gameObject);
            Gate g;
            // A custom gate wins over everything and is returned without being put in
            // s_pieceGates.
            if (Content.CustomGates.TryGetValue(name, out g)) return g;
            // Cached results, null included, skip LoadRules and all tier work.
            if (s_pieceGates.TryGetValue(name, out g)) return g;
            LoadRules();
            // An override applies even to a vanilla piece. A vanilla piece without one keeps the
            // null that the failed TryGetValue left in g.
            if (!s_overrides.TryGetValue(name, out g) && !VanillaPiece(name))
            {
                // Stations try their StationRule first. With no matching rule they fall through to
                // the tier rating like any other piece.
                bool station = IsStation(p);
                g = station ? StationRule(name) : null;
                if (g == null)
                {
                    // The piece is rated at the higher of its materials' tier and its tool's
                    // recipe tier. A Wood-only piece (tier 0) on a tool whose recipe is tier 2
                    // becomes tier 2, which needs level 35 with the default levels.
                    int tier = Mathf.Clamp(Math.Max(PieceTier(p), ToolTier(name)), 0, 7);
                    // Ships and SailStations go to Sailing, MysticStations to Jewelcrafting, and
                    // everything else to Building. The sailing test comes first, so a station on
                    // both lists goes to Sailing.
                    string prof = IsShip(p) || station && InList(s_sailStations, name) ? "Sailing"
                        : station && InList(s_mysticStations, name) ? "Jewelcrafting" : "Building";
                    // Why starts with "tier", which GateText looks for to add the tier's name.
                    g = new Gate { Prof = prof, Level = s_levels[tier], Why = "tier " + tier, Tier = tier };
                }
            }
            // Null gates are cached too, so vanilla pieces cost one dictionary lookup after the
            // first call.
            s_pieceGates[name] = g;
            return g;
        }

        // A piece is at least the tier of the recipe of the tool that builds it. Our own Builder
        // hammers carry pieces by their gate, so they never rate one.
        private static int ToolTier(string piece)
        {
            // Without an ObjectDB this rates 0 and leaves the map unbuilt, so a later call can
            // still build it.
            if (ObjectDB.instance == null) return 0;
            // Built on the first call that finds it null, from every item that carries a
            // build-piece table.
            if (s_pieceTool == null)
            {
                s_pieceTool = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop tool = go != null ? go.GetComponent<ItemDrop>() : null;
                    PieceTable table = tool != null && tool.m_itemData != null && tool.m_itemData.m_shared != null ? tool.m_itemData.m_shared.m_buildPieces : null;
                    // Tools whose prefab starts with VP_ are skipped, so they never take part in
                    // the rating.
                    if (table == null || table.m_pieces == null || go.name.StartsWith("VP_", StringComparison.Ordinal)) continue;
                    int tier = ToolRecipeTier(tool);
                    // The comparison is strict, so on equal tiers the tool met first keeps the
                    // piece.
                    foreach (GameObject pc in table.m_pieces)
                    {
                        ItemDrop prev;
                        // A piece on several tools takes the cheapest.
                        if (pc != null && (!s_pieceTool.TryGetValue(pc.name, out prev) || tier < ToolRecipeTier(prev)))
                            s_pieceTool[pc.name] = tool;
                    }
                }
            }
            ItemDrop found;
            // A piece on no tool rates 0, which leaves the materials' tier to decide.
            return s_pieceTool.TryGetValue(piece, out found) ? ToolRecipeTier(found) : 0;
        }

        private static int ToolRecipeTier(ItemDrop tool)
        {
            // The tool's tier is the tier of the recipe that crafts it, as RecipeTier rates that
            // recipe. Without an ObjectDB it is 0.
            return ObjectDB.instance != null && tool.m_itemData != null ? RecipeTier(ObjectDB.instance.GetRecipe(tool.m_itemData)) : 0;
        }

        // True when the local player may craft, build or use what the gate guards.
        internal static bool Allowed(Gate g)
        {
            // No gate, or gates switched off, means no refusal.
            if (g == null || !GatesEnabled) return true;
            // On a server with no local player, every check passes, so server-side calls are never
            // refused.
            if (Player.m_localPlayer == null && ZNet.instance != null && ZNet.instance.IsServer()) return true;
            // AnyOf, when set, lists professions of which any one is enough. Otherwise only Prof
            // counts.
            foreach (string prof in g.AnyOf ?? new[] { g.Prof })
            {
                // The profession must be chosen and its skill level, floored, must reach the gate.
                // Level 34.9 floors to 34 and fails a level 35 gate. An unchosen profession never
                // passes at any level.
                if (prof != null && HasProf(prof) && Mathf.FloorToInt(LocalLevel(prof)) >= g.Level) return true;
            }
            return false;
        }

        // The recipe and piece text of a gate the player doesn't meet.
        internal static string GateText(Gate g)
        {
            if (g == null) return string.Empty;
            string text = "<color=#ffb347>Needs the " + g.Who + " at level " + g.Level;
            // Only gates rated by tier (as GateOf builds them) get the tier's name. The index is
            // clamped to 0..7.
            if (g.Why != null && g.Why.StartsWith("tier", StringComparison.Ordinal))
                text += " (" + Supply.TierNames[Mathf.Clamp(g.TierIndex, 0, 7)] + " tier)";
            text += ".</color>";
            string[] profs = g.AnyOf ?? new[] { g.Prof };
            // Stays -1 when the player holds none of the gate's professions, which picks the
            // second message.
            int best = -1;
            foreach (string prof in profs)
            {
                if (prof != null && HasProf(prof)) best = Math.Max(best, Mathf.FloorToInt(LocalLevel(prof)));
            }
            if (best >= 0) return text + "\nYou are level " + best + ".";
            // Names only the first profession's cap, even when AnyOf lists several.
            return text + "\nNot your profession: it stops at " + CapOf(profs[0]) + ". Choose it in the Professions window.";
        }

        // Writes every gated item and piece beside the config; returns the line for the log.
        internal static string WriteCatalog()
        {
            ObjectDB db = ObjectDB.instance;
            // Returns a log line instead of throwing when the database isn't ready.
            if (db == null || db.m_recipes == null || db.m_items == null) return "tier gates: no ObjectDB, no catalog written.";
            List<string[]> rows = new List<string[]>();
            // One set for items and pieces, so a prefab written as an item is not written again as
            // a piece.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Recipe r in db.m_recipes)
            {
                Gate g = r != null && r.m_item != null ? GateOf(r) : null;
                // The name is added only after the gate test, so an ungated recipe does not hide a
                // later gated recipe for the same item.
                if (g == null || !seen.Add(r.m_item.gameObject.name)) continue;
                rows.Add(Row("item", r.m_item.gameObject.name, g, r.m_craftingStation != null ? r.m_craftingStation.gameObject.name : "-"));
            }
            // The item count is taken before pieces are added, so the closing line can split the
            // totals.
            int items = rows.Count;
            foreach (GameObject pc in AllPieces(db))
            {
                Piece piece = pc.GetComponent<Piece>();
                Gate g = piece != null ? GateOf(piece) : null;
                if (g == null || !seen.Add(pc.name)) continue;
                ItemDrop tool;
                // The last column shows "-" when no tool map exists yet or no tool builds the
                // piece.
                rows.Add(Row("piece", pc.name, g, s_pieceTool != null && s_pieceTool.TryGetValue(pc.name, out tool) ? tool.gameObject.name : "-"));
            }
            // Rows sort by kind, then profession, then level as a number (5 before 10), then
            // prefab. Every item row comes before every piece row, because "item" sorts before
            // "piece".
            rows.Sort((a, b) =>
            {
                for (int i = 0; i < 3; i++)
                {
                    // The parse cannot meet bad text, because column 2 always comes from
                    // int.ToString with the invariant culture in Row.
                    int c = i == 2 ? int.Parse(a[i], CultureInfo.InvariantCulture).CompareTo(int.Parse(b[i], CultureInfo.InvariantCulture)) : string.CompareOrdinal(a[i], b[i]);
                    if (c != 0) return c;
                }
                return string.CompareOrdinal(a[3], b[3]);
            });
            List<string> lines = new List<string>
            {
                "# Tier gate catalog. Tier levels " + string.Join("/", Array.ConvertAll(TierLevels, x => x.ToString(CultureInfo.InvariantCulture))) + ".",
                "# kind\tprofession\tlevel\tprefab\twhy\tstation or tool"
            };
            foreach (string[] row in rows) lines.Add(string.Join("\t", row));
            // Creating an existing folder does nothing. The file is overwritten on every call.
            Directory.CreateDirectory(Paths.ConfigPath);
            string path = Path.Combine(Paths.ConfigPath, "CyveNix.catalog.txt");
            File.WriteAllLines(path, lines.ToArray());
            return "tier gates: catalog of " + items + " gated items and " + (rows.Count - items) + " gated pieces written to " + path + ".";
        }

        private static string[] Row(string kind, string prefab, Gate g, string where)
        {
            // Columns follow the header line: kind, profession, level, prefab, why ("-" if none),
            // station or tool.
            return new[] { kind, g.Who, g.Level.ToString(CultureInfo.InvariantCulture), prefab, g.Why ?? "-", where };
        }

        // Every piece prefab on any build tool's table, once.
        private static List<GameObject> AllPieces(ObjectDB db)
        {
            List<GameObject> all = new List<GameObject>();
            // Duplicates are tracked by object, so a piece on several tools' tables appears once,
            // where the first such tool lists it.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                PieceTable t = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_buildPieces : null;
                if (t == null || t.m_pieces == null) continue;
                foreach (GameObject pc in t.m_pieces)
                {
                    if (pc != null && seen.Add(pc)) all.Add(pc);
                }
            }
            return all;
        }

        // The supply pass: the tier materials that modded gear, pieces and ships need (Supply.Desired*)
        // go into their requirements; those of an earlier pass are taken out first, so changed settings
        // apply live. Our own VP_ content keeps the costs its settings give.
        internal static void ApplySupply(ObjectDB db)
        {
            // An ObjectDB without the Wood prefab is left alone, so a database whose items aren't
            // loaded gets no pass.
            if (db == null || db.m_recipes == null || db.m_items == null || s_vanillaItems == null || db.GetItemPrefab("Wood") == null) return;
            List<GameObject> pieces = AllPieces(db);
            // Any change to the Supply settings, GateGeneration, the database object, the recipe
            // or piece counts, or Supply's prefab list makes a new key. The hooks that fire with
            // nothing new then return at the next line.
            string key = Supply.Signature() + "|" + GateGeneration + "|" + db.GetInstanceID() + "|" + db.m_recipes.Count + "|" +
                         pieces.Count + "|" + string.Join(",", new List<string>(Supply.AllPrefabs()).ToArray());
            if (key == s_supplyKey) return;
            s_supplyKey = key;
            // Maps a material prefab name to {amount, amount per level}, which Refit reads as [0]
            // and [1]. It is cleared and reused for each recipe and piece.
            Dictionary<string, int[]> want = new Dictionary<string, int[]>(StringComparer.Ordinal);
            int recipes = 0, built = 0;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null) continue;
                want.Clear();
                string name = r.m_item.gameObject.name;
                ItemDrop.ItemData.SharedData s = r.m_item.m_itemData != null ? r.m_item.m_itemData.m_shared : null;
                // Vanilla and VP_ items get no gate, so want stays empty.
                Gate g = s != null && !s_vanillaItems.Contains(name) && !name.StartsWith("VP_", StringComparison.Ordinal) ? GateOf(r) : null;
                if (g != null)
                {
                    // A recipe with nothing to craft from (found gear) pays only for upgrades.
                    if (UpgradeOnly(r)) Supply.DesiredLootOnly(g, s, want);
                    else Supply.Desired(r, g, s, want);
                }
                // Refit runs even with an empty want, so additions from an earlier pass are taken
                // out. Switching gates off removes the added materials at the next pass this way.
                r.m_resources = Refit(db, r.m_resources, want);
                // Counts every recipe that wanted materials, even where all of them were already
                // on the list.
                if (want.Count > 0) recipes++;
            }
            foreach (GameObject pc in pieces)
            {
                Piece p = pc.GetComponent<Piece>();
                if (p == null) continue;
                want.Clear();
                // GateOf returns null for vanilla pieces and when gates are off, which leaves want
                // empty and strips older additions.
                Gate g = !pc.name.StartsWith("VP_", StringComparison.Ordinal) ? GateOf(p) : null;
                if (g != null) Supply.DesiredPiece(p, g, want);
                p.m_resources = Refit(db, p.m_resources, want);
                if (want.Count > 0) built++;
            }
            string line = "supply: tier materials needed by " + recipes + " modded recipes and " + built + " modded pieces.";
            // Logs only when the counts differ from the last logged line.
            if (line != s_supplyLogged)
            {
                s_supplyLogged = line;
                Note(line);
            }
            // Hooked at the first pass, after every part has bound its settings, so Supply has
            // re-read its own settings before this runs.
            if (!s_supplyHooked && s_cfg != null)
            {
                // A Supply or Tier Gates change now reruns the pass at once, and so does a file
                // reload. Exceptions in that pass become warnings through SafeSupply.
                s_supplyHooked = true;
                s_cfg.SettingChanged += (o, e) =>
                {
                    string section = e != null && e.ChangedSetting != null ? e.ChangedSetting.Definition.Section : null;
                    if (section == "Supply" || section == "Tier Gates") SafeSupply(ObjectDB.instance);
                };
                s_cfg.ConfigReloaded += (o, e) => SafeSupply(ObjectDB.instance);
            }
        }

        private static void SafeSupply(ObjectDB db)
        {
            // Keeps a failing pass from throwing into ObjectDB.Awake, the other hooked game
            // methods or the settings event.
            try { ApplySupply(db); }
            catch (Exception ex) { Warn("supply pass: " + ex.Message); }
        }

        private static bool UpgradeOnly(Recipe r)
        {
            // The pass's own additions and null entries are ignored. A single material with a
            // craft amount makes the recipe not upgrade-only. [Iron 0, 5 per level] gives true,
            // [Wood 5] gives false, and an empty list gives false.
            bool upgrades = false;
            foreach (Piece.Requirement q in r.m_resources ?? new Piece.Requirement[0])
            {
                if (q == null || q.m_resItem == null || s_supplyAdded.Contains(q)) continue;
                if (q.m_amount > 0) return false;
                if (q.m_amountPerLevel > 0) upgrades = true;
            }
            return upgrades;
        }

        // The requirements without the pass's earlier additions, plus the wanted tier materials the
        // list doesn't already have. The same array comes back when nothing changes.
        private static Piece.Requirement[] Refit(ObjectDB db, Piece.Requirement[] reqs, Dictionary<string, int[]> want)
        {
            bool changed = false;
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (Piece.Requirement q in reqs ?? new Piece.Requirement[0])
            {
                // Strips every requirement the pass added earlier and forgets it, so adding and
                // removing stay balanced. Null entries and all other requirements are kept in
                // order.
                if (q != null && s_supplyAdded.Remove(q)) { changed = true; continue; }
                list.Add(q);
            }
            foreach (KeyValuePair<string, int[]> kv in want)
            {
                // Materials wanted with no amount at all are not added.
                if (kv.Value[0] <= 0 && kv.Value[1] <= 0) continue;
                // A material already on the list, matched by prefab name, is neither added again
                // nor topped up. Its existing amounts stand.
                if (list.Exists(q => q != null && q.m_resItem != null && q.m_resItem.gameObject.name == kv.Key)) continue;
                GameObject item = db.GetItemPrefab(kv.Key);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // A wanted name with no item prefab in this database is skipped.
                if (drop == null) continue;
                // Example: a list of [Wood 10, Iron 3 added earlier] with want {Iron: [4, 0]}
                // first loses the old Iron, then gains Iron 4, giving [Wood 10, Iron 4]. The new
                // requirement is remembered so the next pass can take it out.
                Piece.Requirement add = new Piece.Requirement { m_resItem = drop, m_amount = kv.Value[0], m_amountPerLevel = kv.Value[1], m_recover = true };
                s_supplyAdded.Add(add);
                list.Add(add);
                changed = true;
            }
            // Returning the same array when nothing changed leaves untouched recipes and pieces
            // exactly as they were.
            return changed ? list.ToArray() : reqs;
        }

        /// <summary>
        /// All four postfixes run last among patches on those methods. Each is only a trigger, and
        /// ApplySupply's key decides whether work is done.
        /// </summary>
        [HarmonyPatch]
        internal static class SupplyPatches
        {
            // Last, so the content, the benches and other mods' recipes and pieces are in place.
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void DbAwake(ObjectDB __instance) { SafeSupply(__instance); }

            /// <summary>
            /// Runs again after another database's content is copied in, since that changes the
            /// recipes and items.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void DbCopy(ObjectDB __instance) { SafeSupply(__instance); }

            /// <summary>
            /// Runs again once the scene and then the world are up, so recipes and pieces that
            /// appear late are covered.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void SceneAwake() { SafeSupply(ObjectDB.instance); }

            [HarmonyPatch(typeof(ZoneSystem), "Start"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void WorldStart() { SafeSupply(ObjectDB.instance); }
        }

        internal static partial class ProfessionBenches
        {
            /// <summary>
            /// The dictionary and set are created here, before Benches, so they exist before any
            /// other member of the class is used.
            /// </summary>
            static ProfessionBenches()
            {
                s_moved = new Dictionary<Recipe, Orig>();
                s_stationNames = new HashSet<string>(StringComparer.Ordinal);
                // One entry per bench. The Supply bench serves four professions. Every Prefab
                // starts with VP_, so ApplySupply leaves these benches' own costs as their
                // settings give.
                Benches = new[]
                {
                    new Bench
                    {
                        Key = "Smith", Prefab = "VP_SmithBench", Name = "Smith's bench", Art = "smith_bench",
                        Profs = new[] { "Blacksmithing" }, DefaultRecipe = "Wood:10,Stone:6",
                        Description = "The Blacksmith's bench: modded armor is made here. It does not count as a workbench.",
                        Boxes = new[] { new Vector3(0f, 0.45f, 0f), new Vector3(2.0f, 0.9f, 0.9f) }
                    },
                    new Bench
                    {
                        Key = "Weaponsmith", Prefab = "VP_WeaponsmithBench", Name = "Weaponsmith's bench", Art = "weaponsmith_bench",
                        Profs = new[] { "Weaponsmithing" }, DefaultRecipe = "Wood:10,Flint:4",
                        Description = "The Weaponsmith's bench: modded weapons, shields and ammo are made here. It does not count as a workbench.",
                        Boxes = new[] { new Vector3(0f, 0.45f, 0f), new Vector3(2.2f, 0.9f, 0.9f), new Vector3(0f, 1.25f, -0.38f), new Vector3(1.8f, 0.7f, 0.14f) }
                    },
                    new Bench
                    {
                        Key = "Cook", Prefab = "VP_CookTable", Name = "Cook's table", Art = "cook_table",
                        Profs = new[] { "Cooking" }, DefaultRecipe = "Wood:10,Stone:4",
                        Description = "The Cook's table: modded dishes are made here. It does not count as a workbench.",
                        Boxes = new[] { new Vector3(0f, 0.45f, 0f), new Vector3(1.8f, 0.9f, 0.9f) }
                    },
                    new Bench
                    {
                        Key = "Supply", Prefab = "VP_SupplyBench", Name = "Supply bench", Art = "supply_bench",
                        Profs = new[] { "Mining", "Lumberjacking", "Farming", "Fishing" }, DefaultRecipe = "Wood:10,Stone:4,Resin:2",
                        Description = "The suppliers' bench: the Miner's, Lumberjack's, Farmer's and Angler's tier materials are made here. It does not count as a workbench.",
                        Boxes = new[] { new Vector3(0f, 0.45f, 0f), new Vector3(2.0f, 0.9f, 1.0f) }
                    },
                    new Bench
                    {
                        Key = "Tanner", Prefab = "VP_TannerRack", Name = "Tanner's rack", Art = "tanner_rack",
                        Profs = new[] { "Ranching" }, DefaultRecipe = "Wood:8,LeatherScraps:4,DeerHide:2",
                        Description = "The Rancher's rack: hides, leathers and modded saddles are made here. It does not count as a workbench.",
                        Boxes = new[] { new Vector3(0f, 0.9f, 0f), new Vector3(2.0f, 1.8f, 0.3f) }
                    }
                };
            }
        }
    }

    // Time spent in hooks, per key, logged every five minutes.
    internal static class Timing
    {
        /// <summary>
        /// Per key: [0] elapsed Stopwatch ticks, [1] number of calls.
        /// </summary>
        private static readonly Dictionary<string, long[]> s_spent = new Dictionary<string, long[]>(StringComparer.Ordinal);
        /// <summary>
        /// The first report comes after 300 s of real time since startup, later ones 300 s after
        /// the previous report.
        /// </summary>
        private static float s_reportAt = 300f;

        /// <summary>
        /// Returns the value to pass back to Add as its start.
        /// </summary>
        internal static long Start()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp();
        }

        internal static void Add(string key, long start)
        {
            long[] v;
            if (!s_spent.TryGetValue(key, out v)) s_spent[key] = v = new long[2];
            v[0] += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            v[1]++;
            // The report is written only from inside an Add call, so a time with no timed calls
            // delays it.
            if (Time.realtimeSinceStartup < s_reportAt) return;
            s_reportAt = Time.realtimeSinceStartup + 300f;
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, long[]> kv in s_spent)
                parts.Add(kv.Key + " " + (kv.Value[0] * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("0.0", CultureInfo.InvariantCulture) + " ms in " + kv.Value[1] + " calls");
            // Totals are cleared after each report, so every line covers only the time since the
            // one before.
            s_spent.Clear();
            Plugin.Note("timing: " + string.Join(", ", parts.ToArray()) + ".");
        }
    }
}
