/*
 * Builds per-profession tier materials from config and works out which of them modded gear, build
 * pieces and ships must require. Bind creates the config entries. Parse then turns the text
 * settings into Lines, the category rule map and the material word sets, and Register adds one
 * item and recipe per configured tier through Content. Later changes in the Supply or Tier Gates
 * sections run Refresh, which re-parses and rewrites the live recipes in ObjectDB. Desired,
 * DesiredPiece and DesiredLootOnly read the parsed state and fill a caller's map from
 * tier-material prefab to two counts, and Signature folds the settings behind those counts into
 * one integer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CyveNix
{
    // Tier materials: every tier of modded gear needs a material only the matching supply
    // profession can make, from that biome's resources (columns of the tables below).
    internal static class Supply
    {
        /// <summary>
        /// Order matters: Parse builds Lines in this order, and Bind pairs each name with the
        /// default chain at the same index, so DefMining goes with Mining, DefLumber with
        /// Lumberjacking and so on.
        /// </summary>
        internal static readonly string[] Suppliers = { "Mining", "Lumberjacking", "Ranching", "Farming", "Fishing" };
        /// <summary>
        /// Index i is the tier number used everywhere: the Line arrays, prefab names ending in T
        /// plus i, Plugin.TierLevelFromConfig(i) and Gate.TierIndex. There are eight entries,
        /// matching the eight '|' segments of each supply line.
        /// </summary>
        internal static readonly string[] TierNames = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

        /// <summary>
        /// One supplier's parsed chain, with one slot per tier in each array. A tier whose config
        /// segment was skipped keeps a null Prefab, and every loop over these arrays tests Prefab
        /// to skip it.
        /// </summary>
        internal sealed class Line
        {
            public string Prof;
            /// <summary>
            /// Generated item prefab name: VP_ plus the profession plus T plus the tier index, for
            /// example VP_MiningT0.
            /// </summary>
            public string[] Prefab = new string[8];
            public string[] Name = new string[8];
            /// <summary>
            /// Prefab of the existing item that the new material is copied from.
            /// </summary>
            public string[] Base = new string[8];
            /// <summary>
            /// Unparsed ingredient text such as Copper:2,Coal:4,Resin:2, handed to Content to build
            /// the recipe.
            /// </summary>
            public string[] Recipe = new string[8];
        }

        /// <summary>
        /// Rebuilt on every Parse, with one Line per entry of Suppliers in the same order.
        /// </summary>
        internal static readonly List<Line> Lines = new List<Line>();

        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<string> s_station;
        private static ConfigEntry<string> s_rules;
        private static ConfigEntry<string> s_metals;
        private static ConfigEntry<string> s_fishWords;
        private static ConfigEntry<int> s_amount;
        private static ConfigEntry<int> s_perCraft;
        private static ConfigEntry<int> s_perLevel;
        /// <summary>
        /// One config entry per supplier, keyed by the exact supplier name.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> s_lineCfg = new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        private static ConfigEntry<int> s_pieceMin;
        private static ConfigEntry<int> s_piecePer;
        private static ConfigEntry<int> s_shipTimber;
        private static ConfigEntry<int> s_shipHide;
        private static ConfigEntry<bool> s_pieces;
        private static ConfigEntry<bool> s_otherPieces;
        private static ConfigEntry<int> s_pieceBoth;
        private static ConfigEntry<string> s_woods;
        private static ConfigEntry<string> s_stones;
        private static HashSet<string> s_woodSet;
        private static HashSet<string> s_stoneSet;
        /// <summary>
        /// Category name to supplier names, with case-insensitive keys. It stays null until the
        /// first Parse, which Desired checks.
        /// </summary>
        private static Dictionary<string, string[]> s_ruleMap;
        private static HashSet<string> s_metalSet;
        private static string[] s_fish;
        private static bool s_registered;
        /// <summary>
        /// Last snapshot string that Refresh logged, so an unchanged result is not logged again.
        /// </summary>
        private static string s_applied;

        /// <summary>
        /// Each default holds eight segments separated by '|', one per tier in TierNames order,
        /// each written as Name;look-alike prefab;Material:count list. The second segment, for
        /// example, makes Copper Flux, which looks like Coal and takes two Copper, four Coal and
        /// two Resin, for the Black Forest tier.
        /// </summary>
        private const string DefMining = "Flint Grit;Flint;Flint:4,Stone:4,Resin:2 | Copper Flux;Coal;Copper:2,Coal:4,Resin:2 | Bog Iron Flux;Coal;IronScrap:2,Guck:2,Coal:4 | Silver Flux;Coal;Silver:2,Obsidian:2,Coal:4 | Black Metal Flux;Coal;BlackMetalScrap:2,Tar:2,Coal:4 | Dvergr Flux;Coal;Eitr:1,BlackMarble:2,Coal:4 | Flametal Flux;Coal;FlametalOreNew:2,SulfurStone:2,CharcoalResin:2 | Bloodgold Flux;Coal;Gold:2,Ice:2,Coal:4";
        private const string DefLumber = "Seasoned Wood;Wood;Wood:8,Resin:2 | Core Timber;RoundLog;RoundLog:4,FineWood:4,Resin:2 | Ancient Bark Plank;ElderBark;ElderBark:4,RoundLog:4,Resin:2 | Frost-cured Timber;FineWood;FineWood:6,RoundLog:2,Obsidian:1 | Tarred Timber;FineWood;FineWood:6,Tar:2,Resin:2 | Yggdrasil Beam;YggdrasilWood;YggdrasilWood:4,Sap:2,Resin:2 | Ashwood Beam;Blackwood;Blackwood:4,CharcoalResin:2 | Frostwood Beam;Frostwood;Frostwood:4,Ice:1,Resin:2";
        private const string DefRanch = "Tanned Hide;DeerHide;DeerHide:2,LeatherScraps:3,Resin:2 | Troll Leather;TrollHide;TrollHide:2,LeatherScraps:4,Honey:2 | Draugr Sinew;Entrails;Entrails:3,Bloodbag:2,LeatherScraps:4 | Frost Pelt;WolfPelt;WolfPelt:2,FreezeGland:2,LeatherScraps:2 | Lox Leather;LoxPelt;LoxPelt:2,Tar:2,LinenThread:2 | Scale Leather;ScaleHide;ScaleHide:2,Softtissue:2,Bilebag:1 | Ask Leather;AskHide;AskHide:2,AskBladder:1,CharredBone:2 | Moose Leather;MooseHide;MooseHide:2,MooseSinew:1,SealHide:1";
        private const string DefFarm = "Farm Produce;Carrot;Carrot:3,Raspberry:4,Dandelion:2 | Thistle Bundle;Thistle;Thistle:4,Blueberries:4,Carrot:2 | Turnip Mash;Turnip;Turnip:4,Thistle:2,Blueberries:2 | Onion Mash;Onion;Onion:4,Thistle:2,Carrot:2 | Barley Sack;Barley;Barley:4,Flax:2,Cloudberry:4 | Mycelium Bundle;MushroomMagecap;MushroomMagecap:3,MushroomJotunPuffs:3,Sap:1 | Ash Harvest;Vineberry;Vineberry:3,Fiddleheadfern:3,SmokePuff:2 | North Harvest;Kale;Kale:3,Oat:3,Lingonberry:2";
        private const string DefFish = "Fish Oil;Resin;Fish1:2,Resin:2 | Pike Glue;BoneFragments;Fish2:2,Resin:2,BoneFragments:2 | Swamp Pitch;Guck;Fish5:2,Guck:2 | Frost Roe;FreezeGland;Fish4_cave:2,FreezeGland:1 | Sea Salt;Flint;Fish8:1,Tar:1 | Glowfish Essence;Sap;Fish10:2,Sap:1 | Magma Fish Oil;CharcoalResin;Fish9:2,CharcoalResin:2 | Seal Oil;SealBlubber;SealBlubber:2,Fish4_cave:1,Ice:1";
        /// <summary>
        /// Category=Line,Line entries separated by ';'. Parse splits the text on ';', then on '=',
        /// then on ','.
        /// </summary>
        private const string DefRules = "Melee=Mining; Ranged=Mining,Lumberjacking; Ammo=Lumberjacking; Shield=Mining,Lumberjacking; MetalArmor=Mining,Ranching; LightArmor=Ranching; Cape=Ranching,Fishing; Mystic=Farming,Fishing; Food=Farming; FishFood=Farming,Fishing";

        /// <summary>
        /// False until Bind has created the entry, so calls made before Bind add no supply
        /// requirements.
        /// </summary>
        internal static bool Enabled { get { return s_on != null && s_on.Value; } }

        /// <summary>
        /// Creates every Supply config entry, parses them, registers the items and recipes once,
        /// and hooks setting changes. All entries must exist before Parse runs, because Parse reads
        /// their values directly.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            s_on = cfg.Bind("Supply", "Enabled", true,
                "Tier materials: every tier of modded gear needs a material only the matching supply profession can make, from that biome's resources (see the lines below). Replaces the older Synergy supply chains. Synced to players by the config lock.");
            s_station = cfg.Bind("Supply", "Station", "piece_workbench",
                "Where the tier materials are made (piece prefab: piece_workbench, forge, piece_cauldron...).");
            s_amount = cfg.Bind("Supply", "Amount", 4, "Tier materials made per craft.");
            s_perCraft = cfg.Bind("Supply", "PerCraft", 1, "Tier materials of each required line needed to craft a modded item.");
            s_perLevel = cfg.Bind("Supply", "MiningPerUpgradeLevel", 1,
                "Extra Mining tier material per upgrade level of modded weapons, shields and armor (the Miner's flux). 0 = off.");
            s_rules = cfg.Bind("Supply", "Rules", DefRules,
                "Which supply lines each kind of modded item needs: Category=Line,Line; ... Categories: Melee, Ranged (bows, crossbows, spears, polearms), Ammo, Shield, MetalArmor, LightArmor, Cape, Mystic (Mystic Crafting items), Food, FishFood (dishes with a fish in them). Lines: " + string.Join(", ", Suppliers) + ".");
            s_metals = cfg.Bind("Supply", "MetalMaterials",
                "Copper,Tin,Bronze,BronzeNails,Iron,IronScrap,IronNails,Chain,Silver,BlackMetal,BlackMetalScrap,Flametal,FlametalNew,FlametalOre,FlametalOreNew,Eitr,BlackMarble,Carapace",
                "Armor whose recipe uses one of these counts as MetalArmor, otherwise LightArmor.");
            s_fishWords = cfg.Bind("Supply", "FishIngredients", "Fish,Shrimp,Crab,Squid,Serpent,Shark,Tuna,Cod,Marlin",
                "A dish counts as FishFood when an ingredient's prefab name contains one of these.");
            s_pieces = cfg.Bind("Supply", "Pieces", true,
                "Modded build pieces and ships need tier materials too: wood pieces the Lumberjack's, stone and metal pieces the Miner's (whichever material dominates), ships the Lumberjack's and the Rancher's (sail).");
            s_pieceMin = cfg.Bind("Supply", "PieceMinMaterials", 10,
                "Build pieces whose own materials add up to less than this (small decor) need no tier material.");
            s_piecePer = cfg.Bind("Supply", "PiecePerBuild", 1, "Tier materials needed per modded build piece.");
            s_pieceBoth = cfg.Bind("Supply", "PieceBothLinesMin", 20,
                "A build piece whose own materials add up to at least this, and whose smaller share (wood vs stone/metal) is at least a third of it, needs BOTH the Miner's and the Lumberjack's tier material. 0 = off (only the dominant one).");
            s_otherPieces = cfg.Bind("Supply", "ProfessionPieces", true,
                "Pieces gated to other professions need a supplier too: Sailing stations (shipyard, scribe table) the Lumberjack's and the Rancher's, placed Cooking dishes and feasts the Farmer's.");
            s_shipTimber = cfg.Bind("Supply", "ShipTimber", 3, "Lumberjack tier materials needed per modded ship hull.");
            s_shipHide = cfg.Bind("Supply", "ShipHide", 2, "Rancher tier materials needed per modded ship hull (the sail).");
            s_woods = cfg.Bind("Supply", "WoodMaterials", "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Ashwood,Resin,BeechSeeds,Tar",
                "Materials that count as wood when deciding whether a piece is the Lumberjack's.");
            s_stones = cfg.Bind("Supply", "StoneMaterials",
                "Stone,BlackMarble,Grausten,Flint,Obsidian,Crystal,Coal,Copper,Tin,Bronze,BronzeNails,Iron,IronNails,Chain,Silver,BlackMetal,Flametal,FlametalNew,Eitr,SurtlingCore,Thunderstone",
                "Materials that count as stone or metal when deciding whether a piece is the Miner's.");
            // Defaults are paired with Suppliers by index, so both arrays must keep the same order
            // and length.
            string[] chainDefs = { DefMining, DefLumber, DefRanch, DefFarm, DefFish };
            for (int i = 0; i < Suppliers.Length; ++i)
                s_lineCfg[Suppliers[i]] = cfg.Bind("Supply", Suppliers[i], chainDefs[i],
                    "The " + Rules.Title(Suppliers[i]) + "'s tier materials, one per tier (" + string.Join(", ", TierNames) + "), separated by '|': Name;look-alike item;Material:count,Material:count. The recipe unlocks at that tier's profession level (Tier Gates > TierLevels).");
            // Parse must come first, because Register walks Lines and Parse is what fills it.
            Parse();
            Register();
            // Any change in the Supply or Tier Gates sections re-runs Refresh. When
            // ObjectDB.instance is null, Refresh still re-parses and updates the recipe specs but
            // skips the live recipe list.
            cfg.SettingChanged += delegate(object o, SettingChangedEventArgs e)
            {
                if (e != null && e.ChangedSetting != null && (e.ChangedSetting.Definition.Section == "Supply" || e.ChangedSetting.Definition.Section == "Tier Gates"))
                    Refresh(ObjectDB.instance);
            };
        }

        // Reads the supply lines, the category rules and the material word lists from the config.
        private static void Parse()
        {
            // Rebuilds all parsed state from the current config values. Clearing first means a
            // re-parse replaces every Line rather than appending duplicates.
            Lines.Clear();
            foreach (string prof in Suppliers)
            {
                Line line = new Line { Prof = prof };
                string[] parts = (s_lineCfg[prof].Value ?? string.Empty).Split('|');
                // A value with seven segments gets its eighth tier from the default, provided the
                // default has eight. Any other count is used as it is: missing tiers stay empty
                // and extra segments are ignored.
                if (parts.Length == 7)
                {
                    string[] def = ((string)s_lineCfg[prof].DefaultValue).Split('|');
                    if (def.Length == 8)
                    {
                        Array.Resize(ref parts, 8);
                        parts[7] = def[7];
                    }
                }
                for (int i = 0; i < 8 && i < parts.Length; ++i)
                {
                    string[] f = parts[i].Split(';');
                    // A segment with fewer than three fields or an empty name leaves that tier's
                    // slot null, so no item or recipe exists for it.
                    if (f.Length < 3 || f[0].Trim().Length == 0) continue;
                    line.Prefab[i] = "VP_" + prof + "T" + i;
                    line.Name[i] = f[0].Trim();
                    line.Base[i] = f[1].Trim();
                    line.Recipe[i] = f[2].Trim();
                }
                Lines.Add(line);
            }
            s_ruleMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // Entries with no '=' or starting with '=' are skipped. Line names go through
            // Rules.Normalize and are kept only if they match a supplier exactly, so unknown names
            // are dropped without notice. A repeated category replaces the earlier one.
            foreach (string rule in (s_rules.Value ?? string.Empty).Split(';'))
            {
                int eq = rule.IndexOf('=');
                if (eq <= 0) continue;
                List<string> lines = new List<string>();
                foreach (string l in rule.Substring(eq + 1).Split(','))
                {
                    string n = Rules.Normalize(l.Trim());
                    if (n != null && Array.IndexOf(Suppliers, n) >= 0) lines.Add(n);
                }
                string cat = rule.Substring(0, eq).Trim();
                // The category Alchemist is stored as Mystic.
                if (string.Equals(cat, "Alchemist", StringComparison.OrdinalIgnoreCase)) cat = "Mystic";
                s_ruleMap[cat] = lines.ToArray();
            }
            // The three material sets match prefab names ordinally and case-sensitively. Empty
            // entries from stray commas are skipped.
            s_metalSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string m in (s_metals.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) s_metalSet.Add(m.Trim());
            s_woodSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string m in (s_woods.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) s_woodSet.Add(m.Trim());
            s_stoneSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string m in (s_stones.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) s_stoneSet.Add(m.Trim());
            // Unlike the sets above, fish words are matched in HasFish as case-insensitive
            // substrings.
            List<string> fish = new List<string>();
            foreach (string m in (s_fishWords.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) fish.Add(m.Trim());
            s_fish = fish.ToArray();
        }

        // Tier materials get their own items, copies of a plain look-alike item
        // with their own names, and a recipe each.
        private static void Register()
        {
            // Adds one item and one recipe per non-null tier slot. A guard flag limits this to the
            // first call, so later calls add nothing even if Lines has changed since.
            if (s_registered) return;
            s_registered = true;
            foreach (Line line in Lines)
                for (int i = 0; i < 8; ++i)
                {
                    if (line.Prefab[i] == null) continue;
                    // Lowercased profession title used in the description, with Article choosing a
                    // or an in front of it.
                    string p = Rules.Title(line.Prof).ToLowerInvariant();
                    Content.AddItem(line.Base[i], line.Prefab[i], line.Name[i],
                        TierNames[i] + " tier material. " + Describe(line.Prof) + " Only " + Article(p) + " " + p + " of that tier can make it.",
                        delegate(ItemDrop.ItemData.SharedData s)
                        {
                            // Overrides the copied item's shared data so each material is a light,
                            // stackable, teleportable Material whatever the look-alike was.
                            s.m_weight = 0.3f;
                            s.m_maxStackSize = 50;
                            s.m_teleportable = true;
                            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        });
                    // Crafted at the configured station. It yields at least one per craft even if
                    // Amount is zero or negative, and is gated by the supplier profession at the
                    // level configured for tier i.
                    Content.AddRecipe(line.Prefab[i], s_station.Value, 1, Math.Max(1, s_amount.Value), line.Recipe[i], line.Prof, Plugin.TierLevelFromConfig(i));
                }
        }

        /// <summary>
        /// Checks only lowercase vowels, which fits the lowercased word Register passes in; an
        /// empty word gets a.
        /// </summary>
        private static string Article(string w)
        {
            return w.Length > 0 && "aeiou".IndexOf(w[0]) >= 0 ? "an" : "a";
        }

        /// <summary>
        /// Unknown professions get an empty sentence.
        /// </summary>
        private static string Describe(string prof)
        {
            switch (prof)
            {
                case "Mining": return "Smiths need it for weapons, shields and metal armor of this tier (and per upgrade).";
                case "Lumberjacking": return "Weaponsmiths need it for bows, crossbows, spears, polearms, shields and ammo of this tier.";
                case "Ranching": return "Smiths need it for armor and capes of this tier.";
                case "Farming": return "Cooks and Alchemists need it for dishes, potions and magic gear of this tier.";
                case "Fishing": return "Cooks need it for fish dishes, Alchemists for potions and magic gear, Smiths for capes of this tier.";
                default: return "";
            }
        }

        /// <summary>
        /// Re-parses the config and pushes the result onto the existing tier materials: it sets
        /// each gate's level, updates the stored recipe spec, then rewrites the matching ObjectDB
        /// recipes. Any exception is caught and logged as a warning, so it does not reach the
        /// setting-change handler.
        /// </summary>
        internal static void Refresh(ObjectDB db)
        {
            if (s_on == null) return;
            try
            {
                Parse();
                // Same floor as Register: an Amount of 0 or less still yields one per craft.
                int n = Math.Max(1, s_amount.Value);
                int touched = 0;
                foreach (Line line in Lines)
                    for (int i = 0; i < 8; ++i)
                    {
                        if (line.Prefab[i] == null) continue;
                        Plugin.Gate g;
                        // Keeps each unlock level in step with the Tier Gates settings, which is
                        // why changes in that section also trigger this.
                        if (Content.CustomGates.TryGetValue(line.Prefab[i], out g) && g != null) g.Level = Plugin.TierLevelFromConfig(i);
                        Content.UpdateRecipeSpec(line.Prefab[i], n, line.Recipe[i]);
                        if (db == null || db.m_recipes == null) continue;
                        foreach (Recipe r in db.m_recipes)
                        {
                            // Recipes are matched by the name Recipe_ plus the prefab.
                            if (r == null || r.name != "Recipe_" + line.Prefab[i]) continue;
                            // Turning supply off disables these recipes but leaves them in the
                            // list.
                            r.m_enabled = s_on.Value;
                            r.m_amount = n;
                            Piece.Requirement[] reqs = Content.Reqs(db, line.Recipe[i], true);
                            // If the ingredient text resolves to no requirements, the recipe keeps
                            // its previous resources.
                            if (reqs.Length > 0) r.m_resources = reqs;
                            ++touched;
                        }
                    }
                // A note is logged only when some recipe was touched and this snapshot differs
                // from the last one logged. The snapshot holds the enabled state, amount, station,
                // database instance and all five supply lines.
                string snap = s_on.Value + "|" + n + "|" + s_station.Value + "|" + (db != null ? db.GetInstanceID() : 0);
                foreach (string p in Suppliers) snap += "|" + s_lineCfg[p].Value;
                if (touched > 0 && snap != s_applied)
                {
                    s_applied = snap;
                    Plugin.Note("supply: " + touched + " tier material recipes set, " + n + " per craft" + (s_on.Value ? "" : " (switched off)") + ".");
                }
            }
            catch (Exception e) { Plugin.Warn("supply refresh: " + e.Message); }
        }

        /// <summary>
        /// Lazily yields every configured tier prefab in supplier order, then tier order, skipping
        /// empty slots.
        /// </summary>
        internal static IEnumerable<string> AllPrefabs()
        {
            foreach (Line line in Lines)
                for (int i = 0; i < 8; ++i)
                    if (line.Prefab[i] != null) yield return line.Prefab[i];
        }

        /// <summary>
        /// Linear search by exact profession name. The tier is clamped to 0..7, so an out-of-range
        /// index maps to the nearest end. Returns null for an unknown profession or an empty tier
        /// slot.
        /// </summary>
        private static string PrefabOf(string prof, int tier)
        {
            foreach (Line l in Lines)
                if (l.Prof == prof) return l.Prefab[Mathf.Clamp(tier, 0, 7)];
            return null;
        }

        // want[tier prefab] = {perCraft for modded gear, extra per Mining upgrade}
        internal static void Desired(Recipe r, Plugin.Gate g, ItemDrop.ItemData.SharedData s, Dictionary<string, int[]> want)
        {
            // For a crafted item, its category picks supply lines from the rule map, and each
            // line's material at the gate's tier gets {PerCraft, extra}. Example with defaults: a
            // tier 2 Melee item with max quality 4 sets want[VP_MiningT2] = {1, 1}. Existing keys
            // are overwritten, not summed.
            if (!Enabled || g == null || s_ruleMap == null) return;
            int tier = g.TierIndex;
            string cat = Category(r, g, s);
            if (cat == null) return;
            string[] lines;
            if (!s_ruleMap.TryGetValue(cat, out lines)) return;
            // Only weapon, shield and armor categories can carry the per-upgrade Mining extra;
            // Ammo, Cape, Mystic and the food categories never do.
            bool upgradable = cat == "Melee" || cat == "Ranged" || cat == "Shield" || cat == "MetalArmor" || cat == "LightArmor";
            foreach (string prof in lines)
            {
                string key = PrefabOf(prof, tier);
                if (key == null) continue;
                // The extra needs Mining, an upgradable category and a max quality above 1; a
                // negative setting is clamped to 0, as PerCraft is below.
                int lv = prof == "Mining" && upgradable && s.m_maxQuality > 1 ? Math.Max(0, s_perLevel.Value) : 0;
                want[key] = new[] { Math.Max(0, s_perCraft.Value), lv };
            }
        }

        // Modded build pieces and ships. Ships need the Lumberjack's and the Rancher's
        // tier materials. Sailing pieces need both of those, Cooking pieces the Farmer's.
        // Building pieces need the Lumberjack's for wood or the Miner's for stone and
        // metal, whichever material dominates, and both when the lighter share is big enough.
        internal static void DesiredPiece(Piece p, Plugin.Gate g, Dictionary<string, int[]> want)
        {
            // The checks run in order and each branch returns: ships first, then Sailing and
            // Cooking pieces, then Building pieces. Gates of any other profession add nothing.
            if (!Enabled || s_pieces == null || !s_pieces.Value || p == null || g == null || p.m_resources == null) return;
            int tier = g.TierIndex;
            // Vanilla pieces are left alone, unless they are ships.
            if (p.GetComponent<Ship>() == null && Plugin.VanillaPiece(p.gameObject.name)) return;
            if (p.GetComponent<Ship>() != null)
            {
                string tw = PrefabOf("Lumberjacking", tier), th = PrefabOf("Ranching", tier);
                // A ShipTimber or ShipHide of zero or less drops that requirement.
                if (tw != null && s_shipTimber.Value > 0) want[tw] = new[] { s_shipTimber.Value, 0 };
                if (th != null && s_shipHide.Value > 0) want[th] = new[] { s_shipHide.Value, 0 };
                return;
            }
            if (g.Prof == "Sailing" || g.Prof == "Cooking")
            {
                // Needs ProfessionPieces switched on and a positive PiecePerBuild.
                if (s_otherPieces == null || !s_otherPieces.Value || s_piecePer.Value <= 0) return;
                foreach (string prof in g.Prof == "Sailing" ? new[] { "Lumberjacking", "Ranching" } : new[] { "Farming" })
                {
                    string key = PrefabOf(prof, tier);
                    if (key != null) want[key] = new[] { s_piecePer.Value, 0 };
                }
                return;
            }
            if (g.Prof != "Building") return;
            // Materials outside both sets still count toward total but toward neither share. A
            // material in the wood set is never also counted as rock.
            int total = 0, wood = 0, rock = 0;
            foreach (Piece.Requirement req in p.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                string mat = req.m_resItem.gameObject.name;
                if (mat.StartsWith("VP_", StringComparison.Ordinal)) continue; // our own tier materials are not counted
                total += req.m_amount;
                if (s_woodSet.Contains(mat)) wood += req.m_amount;
                else if (s_stoneSet.Contains(mat) || s_metalSet.Contains(mat)) rock += req.m_amount;
            }
            // Pieces below PieceMinMaterials, and pieces with neither wood nor stone or metal,
            // need nothing.
            if (total < s_pieceMin.Value || wood == 0 && rock == 0) return;
            // Ties go to Lumberjacking. Example: Wood:10 and Stone:6 give a total of 16, and rock
            // 6 is not above wood 10, so the Lumberjack's material is required.
            string who = rock > wood ? "Mining" : "Lumberjacking";
            string dominant = PrefabOf(who, tier);
            if (dominant != null && s_piecePer.Value > 0) want[dominant] = new[] { s_piecePer.Value, 0 };
            int both = Math.Min(wood, rock); // the lighter part, whichever it is
            // Both lines are needed when the total reaches PieceBothLinesMin and the lighter share
            // is at least a third of the total. With defaults, Wood:12 and Stone:8 give a total of
            // 20, and 8*3=24 >= 20, so Mining is added too. Wood:10 and Stone:6 stop here because
            // 16 < 20.
            if (s_pieceBoth != null && s_pieceBoth.Value > 0 && total >= s_pieceBoth.Value && both * 3 >= total && s_piecePer.Value > 0)
            {
                string other = PrefabOf(who == "Mining" ? "Lumberjacking" : "Mining", tier);
                if (other != null) want[other] = new[] { s_piecePer.Value, 0 };
            }
        }

        // Only the Mining upgrade extra, for gear that can be upgraded.
        internal static void DesiredLootOnly(Plugin.Gate g, ItemDrop.ItemData.SharedData s, Dictionary<string, int[]> want)
        {
            // Sets {0, MiningPerUpgradeLevel} on the Mining material of the gate's tier for items
            // with max quality above 1. It adds nothing when that setting is 0 or less.
            if (!Enabled || g == null || s_perLevel.Value <= 0 || s.m_maxQuality <= 1) return;
            string key = PrefabOf("Mining", g.TierIndex);
            if (key != null) want[key] = new[] { 0, s_perLevel.Value };
        }

        /// <summary>
        /// Maps an item to a rule category from its gate profession and item type; null means no
        /// supply requirement. Jewelcrafting is always Mystic. Cooking gives Food or FishFood only
        /// when the item has some health, stamina or eitr value. Other gear is classified only for
        /// Blacksmithing and Weaponsmithing.
        /// </summary>
        private static string Category(Recipe r, Plugin.Gate g, ItemDrop.ItemData.SharedData s)
        {
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            if (g.Prof == "Jewelcrafting") return "Mystic";
            if (g.Prof == "Cooking")
            {
                if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return null;
                return HasFish(r) ? "FishFood" : "Food";
            }
            if (g.Prof != "Blacksmithing" && g.Prof != "Weaponsmithing") return null;
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Shield:
                    return "Shield";
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "Cape";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                    // Armor with any MetalMaterials ingredient is MetalArmor.
                    return HasMetal(r) ? "MetalArmor" : "LightArmor";
                // Bow-type items, and weapons trained with bows, crossbows, spears or polearms,
                // share the Ranged category; every other weapon type listed here is Melee.
                case ItemDrop.ItemData.ItemType.Bow:
                    return "Ranged";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return s.m_skillType == Skills.SkillType.Bows || s.m_skillType == Skills.SkillType.Crossbows
                        || s.m_skillType == Skills.SkillType.Spears || s.m_skillType == Skills.SkillType.Polearms ? "Ranged" : "Melee";
                default: return null;
            }
        }

        /// <summary>
        /// True if any ingredient's prefab name is in MetalMaterials exactly. A null recipe counts
        /// as having no metal, so such armor falls to LightArmor.
        /// </summary>
        private static bool HasMetal(Recipe r)
        {
            if (r == null || r.m_resources == null) return false;
            foreach (Piece.Requirement req in r.m_resources)
                if (req != null && req.m_resItem != null && s_metalSet.Contains(req.m_resItem.gameObject.name)) return true;
            return false;
        }

        /// <summary>
        /// An ingredient counts as fish if its prefab carries a Fish component or its name contains
        /// any FishIngredients word, ignoring case. For example, a prefab named FishRaw matches the
        /// word Fish.
        /// </summary>
        private static bool HasFish(Recipe r)
        {
            if (r == null || r.m_resources == null) return false;
            foreach (Piece.Requirement req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                string n = req.m_resItem.gameObject.name;
                if (req.m_resItem.GetComponent<Fish>() != null) return true;
                foreach (string w in s_fish)
                    if (n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Folds the settings that decide requirements into one integer, from flags, counts and
        /// string hash codes of the material and rule lists. The piece settings are summed in one
        /// step, each with its own multiplier. The supply line texts, station and Amount are not
        /// included.
        /// </summary>
        internal static int Signature()
        {
            int h = Enabled ? 1 : 0;
            h = h * 31 + (s_perCraft != null ? s_perCraft.Value : 0);
            h = h * 31 + (s_perLevel != null ? s_perLevel.Value : 0);
            h = h * 31 + (s_pieces != null && s_pieces.Value ? 1 : 0)
                + (s_pieceMin != null ? s_pieceMin.Value * 7 : 0)
                + (s_piecePer != null ? s_piecePer.Value * 131 : 0)
                + (s_shipTimber != null ? s_shipTimber.Value * 1031 : 0)
                + (s_shipHide != null ? s_shipHide.Value * 8191 : 0)
                + (s_pieceBoth != null ? s_pieceBoth.Value * 65537 : 0)
                + (s_otherPieces != null && s_otherPieces.Value ? 524287 : 0);
            h = h * 31 + (s_woods != null && s_woods.Value != null ? s_woods.Value.GetHashCode() : 0)
                + (s_stones != null && s_stones.Value != null ? s_stones.Value.GetHashCode() : 0);
            h = h * 31 + (s_rules != null && s_rules.Value != null ? s_rules.Value.GetHashCode() : 0);
            h = h * 31 + (s_metals != null && s_metals.Value != null ? s_metals.Value.GetHashCode() : 0);
            h = h * 31 + (s_fishWords != null && s_fishWords.Value != null ? s_fishWords.Value.GetHashCode() : 0);
            return h;
        }
    }
}
