/*
 * Turns each supply profession's config string into eight tier materials, registers them as items
 * with recipes, and works out which of those materials a modded item, upgrade or build piece must
 * require. Bind must run first: it creates the config entries, then Parse fills Lines and the
 * lookup sets, and Register adds items and recipes. Any later change in the Supply or Tier Gates
 * sections calls Refresh, which re-parses and rewrites the live recipes. The Desired methods write
 * into a caller's map of material prefab to {count per craft, count per upgrade level}. Signature
 * folds the rule settings into one int.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    /// Supply lines: every supply profession makes one tier material per tier (Mining:
    /// flux; Lumberjacking: timber or plank; Ranching: hide; Farming: produce sack;
    /// Fishing: oil, salt or roe). The matching crafter needs it for their recipes at
    /// that tier — weapons, armor, shields, ammo, dishes, potions, magic gear, all
    /// configurable.
    internal static class Supply
    {
        // config
        private static ConfigEntry<bool> s_on, s_pieces;
        /// <summary>
        /// List-valued settings: Rules is split on ';' and '=', the others on ','. Parse reads them
        /// into s_ruleMap and the name sets.
        /// </summary>
        private static ConfigEntry<string> s_station, s_rules, s_metals, s_fishWords,
            s_woods, s_stones;
        private static ConfigEntry<int> s_amount, s_perCraft, s_perLevel, s_pieceMin, s_piecePer,
            s_shipTimber, s_shipHide;
        /// <summary>
        /// One supply-line entry per Suppliers name, bound in Bind and read by Parse and Refresh.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> s_lineCfg =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Built by Parse from WoodMaterials and StoneMaterials. They stay null until Parse runs,
        /// and only DesiredPiece reads them.
        /// </summary>
        private static HashSet<string> s_woodSet, s_stoneSet;

        /// <summary>
        /// One supply profession's tier slots. Every array is indexed by tier 0..7, in the same
        /// order as TierNames.
        /// </summary>
        internal sealed class Line
        {
            public string Prof;
            public string[] Prefab = new string[8];   // tier index -> prefab name (null where undefinable)
            /// <summary>
            /// Name is the display name, Base the look-alike item handed to Content.AddItem, and
            /// Recipe the raw "Material:count,..." text. All three stay null wherever Prefab is
            /// null.
            /// </summary>
            public string[] Name = new string[8];
            public string[] Base = new string[8];
            public string[] Recipe = new string[8];
        }

        /// <summary>
        /// Rebuilt from scratch by every Parse, one Line per Suppliers entry in the same order.
        /// </summary>
        internal static readonly List<Line> Lines = new List<Line>();

        internal static readonly string[] Suppliers =
        { "Mining", "Lumberjacking", "Ranching", "Farming", "Fishing" };
        /// <summary>
        /// Exactly eight names. The index is the tier index used everywhere in this class.
        /// </summary>
        internal static readonly string[] TierNames =
        { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

        /// <summary>
        /// Each default holds eight '|' segments of "Name;look-alike;recipe". For example, the
        /// first Mining segment gives Name "Flint Grit", Base "Flint", Recipe
        /// "Flint:4,Stone:4,Resin:2" and prefab "VP_MiningT0".
        /// </summary>
        const string DefMining =
            "Flint Grit;Flint;Flint:4,Stone:4,Resin:2 | Copper Flux;Coal;Copper:2,Coal:4,Resin:2 | Bog Iron Flux;Coal;IronScrap:2,Guck:2,Coal:4 | Silver Flux;Coal;Silver:2,Obsidian:2,Coal:4 | Black Metal Flux;Coal;BlackMetalScrap:2,Tar:2,Coal:4 | Dvergr Flux;Coal;Eitr:1,BlackMarble:2,Coal:4 | Flametal Flux;Coal;FlametalOreNew:2,SulfurStone:2,CharcoalResin:2 | Bloodgold Flux;Coal;Gold:2,Ice:2,Coal:4";
        const string DefLumber =
            "Seasoned Wood;Wood;Wood:8,Resin:2 | Core Timber;RoundLog;RoundLog:4,FineWood:4,Resin:2 | Ancient Bark Plank;ElderBark;ElderBark:4,RoundLog:4,Resin:2 | Frost-cured Timber;FineWood;FineWood:6,RoundLog:2,Obsidian:1 | Tarred Timber;FineWood;FineWood:6,Tar:2,Resin:2 | Yggdrasil Beam;YggdrasilWood;YggdrasilWood:4,Sap:2,Resin:2 | Ashwood Beam;Blackwood;Blackwood:4,CharcoalResin:2 | Frostwood Beam;Frostwood;Frostwood:4,Ice:1,Resin:2";
        const string DefRanch =
            "Tanned Hide;DeerHide;DeerHide:2,LeatherScraps:3,Resin:2 | Troll Leather;TrollHide;TrollHide:2,LeatherScraps:4,Honey:2 | Draugr Sinew;Entrails;Entrails:3,Bloodbag:2,LeatherScraps:4 | Frost Pelt;WolfPelt;WolfPelt:2,FreezeGland:2,LeatherScraps:2 | Lox Leather;LoxPelt;LoxPelt:2,Tar:2,LinenThread:2 | Scale Leather;ScaleHide;ScaleHide:2,Softtissue:2,Bilebag:1 | Ask Leather;AskHide;AskHide:2,AskBladder:1,CharredBone:2 | Moose Leather;MooseHide;MooseHide:2,MooseSinew:1,SealHide:1";
        const string DefFarm =
            "Farm Produce;Carrot;Carrot:3,Raspberry:4,Dandelion:2 | Thistle Bundle;Thistle;Thistle:4,Blueberries:4,Carrot:2 | Turnip Mash;Turnip;Turnip:4,Thistle:2,Blueberries:2 | Onion Mash;Onion;Onion:4,Thistle:2,Carrot:2 | Barley Sack;Barley;Barley:4,Flax:2,Cloudberry:4 | Mycelium Bundle;MushroomMagecap;MushroomMagecap:3,MushroomJotunPuffs:3,Sap:1 | Ash Harvest;Vineberry;Vineberry:3,Fiddleheadfern:3,SmokePuff:2 | North Harvest;Kale;Kale:3,Oat:3,Lingonberry:2";
        const string DefFish =
            "Fish Oil;Resin;Fish1:2,Resin:2 | Pike Glue;BoneFragments;Fish2:2,Resin:2,BoneFragments:2 | Swamp Pitch;Guck;Fish5:2,Guck:2 | Frost Roe;FreezeGland;Fish4_cave:2,FreezeGland:1 | Sea Salt;Flint;Fish8:1,Tar:1 | Glowfish Essence;Sap;Fish10:2,Sap:1 | Magma Fish Oil;CharcoalResin;Fish9:2,CharcoalResin:2 | Seal Oil;SealBlubber;SealBlubber:2,Fish4_cave:1,Ice:1";
        /// <summary>
        /// Category=Line,Line pairs separated by ';'. Parse splits them into s_ruleMap.
        /// </summary>
        const string DefRules =
            "Melee=Mining; Ranged=Mining,Lumberjacking; Ammo=Lumberjacking; Shield=Mining,Lumberjacking; MetalArmor=Mining,Ranching; LightArmor=Ranching; Cape=Ranching,Fishing; Mystic=Farming,Fishing; Food=Farming; FishFood=Farming,Fishing";

        /// <summary>
        /// Substrings that mark an ingredient as fish in HasFish.
        /// </summary>
        private static string[] s_fish;
        /// <summary>
        /// Category name (case-insensitive) to the supplier names it needs.
        /// </summary>
        private static Dictionary<string, string[]> s_ruleMap;
        private static HashSet<string> s_metalSet;
        /// <summary>
        /// Key of the last Refresh result that was logged, so repeated refreshes with the same
        /// settings do not log again.
        /// </summary>
        private static string s_applied;

        /// <summary>
        /// False until Bind has run, so every Desired method does nothing before then.
        /// </summary>
        internal static bool Enabled => s_on != null && s_on.Value;

        /// <summary>
        /// Call once at startup. It binds all settings, parses them, registers items and recipes,
        /// and hooks live config changes.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            s_on = cfg.Bind("Supply", "Enabled", true,
                "Tier materials: every tier of modded gear needs a material only the "
                + "matching supply profession can make, from that biome's resources (see "
                + "the lines below). Replaces the older Synergy supply chains. Synced to "
                + "players by the config lock.");
            s_station = cfg.Bind("Supply", "Station", "piece_workbench",
                "Where the tier materials are made (piece prefab: piece_workbench, forge, piece_cauldron...).");
            s_amount = cfg.Bind("Supply", "Amount", 4, "Tier materials made per craft.");
            s_perCraft = cfg.Bind("Supply", "PerCraft", 1,
                "Tier materials of each required line needed to craft a modded item.");
            s_perLevel = cfg.Bind("Supply", "MiningPerUpgradeLevel", 1,
                "Extra Mining tier material per upgrade level of modded weapons, shields and armor (the Miner's "
                + "flux). 0 = off.");
            s_rules = cfg.Bind("Supply", "Rules", DefRules,
                "Which supply lines each kind of modded item needs: "
                + "Category=Line,Line; ... Categories: Melee, Ranged (bows, crossbows, "
                + "spears, polearms), Ammo, Shield, MetalArmor, LightArmor, Cape, Mystic "
                + "(Mystic Crafting items), Food, FishFood (dishes with a fish in them). "
                + "Lines: " + string.Join(", ", Suppliers) + ".");
            s_metals = cfg.Bind("Supply", "MetalMaterials",
                "Copper,Tin,Bronze,BronzeNails,Iron,IronScrap,IronNails,Chain,Silver,BlackMetal,BlackMetalScrap,Flametal,FlametalNew,FlametalOre,FlametalOreNew,Eitr,BlackMarble,Carapace",
                "Armor whose recipe uses one of these counts as MetalArmor, otherwise LightArmor.");
            s_fishWords = cfg.Bind("Supply", "FishIngredients",
                "Fish,Shrimp,Crab,Squid,Serpent,Shark,Tuna,Cod,Marlin",
                "A dish counts as FishFood when an ingredient's prefab name contains one of these.");
            s_pieces = cfg.Bind("Supply", "Pieces", true,
                "Modded build pieces and ships need tier materials too: wood pieces the Lumberjack's, "
                + "stone and metal pieces the Miner's (whichever material dominates), ships the "
                + "Lumberjack's and the Rancher's (sail).");
            s_pieceMin = cfg.Bind("Supply", "PieceMinMaterials", 10,
                "Build pieces whose own materials add up to less than this (small decor) need no tier material.");
            s_piecePer = cfg.Bind("Supply", "PiecePerBuild", 1,
                "Tier materials needed per modded build piece.");
            s_shipTimber = cfg.Bind("Supply", "ShipTimber", 3,
                "Lumberjack tier materials needed per modded ship hull.");
            s_shipHide = cfg.Bind("Supply", "ShipHide", 2,
                "Rancher tier materials needed per modded ship hull (the sail).");
            s_woods = cfg.Bind("Supply", "WoodMaterials",
                "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Ashwood,Resin,BeechSeeds,Tar",
                "Materials that count as wood when deciding whether a piece is the Lumberjack's.");
            s_stones = cfg.Bind("Supply", "StoneMaterials",
                "Stone,BlackMarble,Grausten,Flint,Obsidian,Crystal,Coal,Copper,Tin,Bronze,BronzeNails,Iron,IronNails,Chain,Silver,BlackMetal,Flametal,FlametalNew,Eitr,SurtlingCore,Thunderstone",
                "Materials that count as stone or metal when deciding whether a piece is the Miner's.");
            // Must stay in Suppliers order, because index i pairs a profession with its default
            // line.
            var defs = new[] { DefMining, DefLumber, DefRanch, DefFarm, DefFish };
            for (int i = 0; i < Suppliers.Length; i++)
                s_lineCfg[Suppliers[i]] = cfg.Bind("Supply", Suppliers[i], defs[i],
                    "The " + Rules.Title(Suppliers[i])
                    + "'s tier materials, one per tier (" + string.Join(", ", TierNames)
                    + "), separated by '|': Name;look-alike item;Material:count,Material:count. "
                    + "The recipe unlocks at that tier's profession level (Tier Gates > TierLevels).");
            // Parse has to come first, since Register reads Lines.
            Parse();
            Register();
            // ObjectDB.instance may be null here. Refresh then still updates gates and recipe
            // specs but skips editing live recipes.
            cfg.SettingChanged += (o, e) =>
            {
                if (e != null && e.ChangedSetting != null
                    && (e.ChangedSetting.Definition.Section == "Supply"
                        || e.ChangedSetting.Definition.Section == "Tier Gates"))
                    Refresh(global::ObjectDB.instance);
            };
        }

        /// <summary>
        /// Rebuilds Lines, s_ruleMap and the metal, wood, stone and fish lists from the current
        /// config values. Nothing from an earlier parse carries over.
        /// </summary>
        private static void Parse()
        {
            Lines.Clear();
            foreach (string prof in Suppliers)
            {
                var line = new Line { Prof = prof };
                // A null value becomes one empty segment, which is skipped, so that profession
                // gets a Line with every slot null.
                string[] segs = (s_lineCfg[prof].Value ?? string.Empty).Split('|');
                if (segs.Length == 7)
                {
                    // old 7-tier layout (pre-Deep North): pad with the shipped default tier
                    var dparts = ((string)s_lineCfg[prof].DefaultValue).Split('|');
                    // Only pads when the shipped default really has eight tiers. Otherwise the
                    // seven given tiers are used and tier 7 stays undefined.
                    if (dparts.Length == 8)
                    {
                        Array.Resize(ref segs, 8);
                        segs[7] = dparts[7];
                    }
                }
                // Segments past the eighth are ignored. With fewer segments, the remaining tiers
                // stay null.
                for (int t = 0; t < 8 && t < segs.Length; t++)
                {
                    string[] p = segs[t].Split(';');
                    // A segment needs at least three ';' parts and a non-blank name. Otherwise the
                    // tier stays undefined and PrefabOf returns null for it.
                    if (p.Length < 3 || p[0].Trim().Length == 0) continue;
                    // Prefab names follow the tier index, not the name text, so renaming a
                    // material in config keeps the same prefab.
                    line.Prefab[t] = "VP_" + prof + "T" + t;
                    line.Name[t] = p[0].Trim();
                    line.Base[t] = p[1].Trim();
                    line.Recipe[t] = p[2].Trim();
                }
                Lines.Add(line);
            }
            // Example: "Ranged=Mining,Lumberjacking" maps key "Ranged" to
            // ["Mining","Lumberjacking"]. A rule without '=' or with '=' first is skipped. A
            // repeated key keeps its last list.
            s_ruleMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string rule in (s_rules.Value ?? string.Empty).Split(';'))
            {
                int eq = rule.IndexOf('=');
                if (eq <= 0) continue;
                var list = new List<string>();
                foreach (string n in rule.Substring(eq + 1).Split(','))
                {
                    // Each named line goes through Rules.Normalize and is kept only if the result
                    // is one of Suppliers. Anything else is dropped.
                    string c = Rules.Normalize(n.Trim());
                    if (c != null && Array.IndexOf(Suppliers, c) >= 0) list.Add(c);
                }
                string key = rule.Substring(0, eq).Trim();
                // A rule keyed "Alchemist" is stored under "Mystic", the name Category returns.
                if (string.Equals(key, "Alchemist", StringComparison.OrdinalIgnoreCase)) key = "Mystic";
                s_ruleMap[key] = list.ToArray();
            }
            // Names are trimmed and compared by ordinal, case-sensitive match against prefab
            // names.
            s_metalSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string m in (s_metals.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) s_metalSet.Add(m.Trim());
            s_woodSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string m in (s_woods.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) s_woodSet.Add(m.Trim());
            s_stoneSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string m in (s_stones.Value ?? string.Empty).Split(','))
                if (m.Trim().Length > 0) s_stoneSet.Add(m.Trim());
            var fish = new List<string>();
            foreach (string f in (s_fishWords.Value ?? string.Empty).Split(','))
                if (f.Trim().Length > 0) fish.Add(f.Trim());
            s_fish = fish.ToArray();
        }

        /// <summary>
        /// Set on the first Register call so items and recipes are added only once.
        /// </summary>
        private static bool s_registered;

        /// <summary>
        /// Adds an item and a recipe for every tier defined at the first call. Later config changes
        /// reach recipes only through Refresh.
        /// </summary>
        private static void Register()
        {
            if (s_registered) return;
            s_registered = true;
            foreach (var line in Lines)
                for (int t = 0; t < 8; t++)
                {
                    if (line.Prefab[t] == null) continue;
                    // The profession title in lower case feeds both the article and the tooltip
                    // text.
                    string who = Rules.Title(line.Prof).ToLowerInvariant();
                    string tip = TierNames[t] + " tier material. " + Describe(line.Prof)
                               + " Only " + Article(who) + " " + who
                               + " of that tier can make it.";
                    string name = line.Name[t];
                    // Every tier material is a light, stackable, teleportable crafting material.
                    Content.AddItem(line.Base[t], line.Prefab[t], name, tip, s => {
                        s.m_weight = 0.3f;
                        s.m_maxStackSize = 50;
                        s.m_teleportable = true;
                        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    });
                    // The station is read once here, the output count is at least 1, and the
                    // recipe is gated by the supplier profession at that tier's configured level.
                    Content.AddRecipe(line.Prefab[t], s_station.Value, 1,
                        Math.Max(1, s_amount.Value), line.Recipe[t], line.Prof,
                        Plugin.TierLevelFromConfig(t));
                }
        }

        /// <summary>
        /// Picks "an" when the first letter is a lower-case vowel, and "a" otherwise, including for
        /// an empty word.
        /// </summary>
        private static string Article(string w)
        {
            return w.Length > 0 && "aeiou".IndexOf(w[0]) >= 0 ? "an" : "a";
        }

        /// <summary>
        /// Tooltip text per supplier. Any other name gives an empty string.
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

        /// Re-sync materials + recipes to the configs.
        internal static void Refresh(global::ObjectDB db)
        {
            // Does nothing if Bind never ran.
            if (s_on == null) return;
            try
            {
                Parse();
                // Amount is clamped, so a setting of 0 or less still yields 1 per craft.
                int amt = Math.Max(1, s_amount.Value);
                int n = 0;
                foreach (var line in Lines)
                    for (int t = 0; t < 8; t++)
                    {
                        string pref = line.Prefab[t];
                        if (pref == null) continue;
                        Plugin.Gate gl;
                        // Keeps each material's custom gate level in line with the current Tier
                        // Gates setting.
                        if (Content.CustomGates.TryGetValue(pref, out gl) && gl != null)
                            gl.Level = Plugin.TierLevelFromConfig(t);
                        // Updates the stored recipe spec even when no ObjectDB is loaded yet.
                        Content.UpdateRecipeSpec(pref, amt, line.Recipe[t]);
                        if (db != null && db.m_recipes != null)
                            foreach (var rec in db.m_recipes)
                            {
                                // Live recipes are matched by the name "Recipe_" plus the prefab.
                                // Each match counts toward n.
                                if (rec == null || rec.name != "Recipe_" + pref) continue;
                                // Switching the feature off disables the recipe rather than
                                // removing it.
                                rec.m_enabled = s_on.Value;
                                rec.m_amount = amt;
                                var rr = Content.Reqs(db, line.Recipe[t], true);
                                // If the recipe text resolves to no requirements, the recipe keeps
                                // its previous resources.
                                if (rr.Length > 0) rec.m_resources = rr;
                                n++;
                            }
                    }
                // The key covers the on/off state, amount, station, the ObjectDB instance and
                // every line string. A new ObjectDB or any edit to those therefore logs once more.
                string key = s_on.Value + "|" + amt + "|" + s_station.Value + "|"
                           + (db != null ? db.GetInstanceID() : 0);
                foreach (string prof in Suppliers) key += "|" + s_lineCfg[prof].Value;
                // Nothing is logged when no live recipe matched.
                if (n > 0 && key != s_applied)
                {
                    s_applied = key;
                    Plugin.Note("supply: " + n + " tier material recipes set, " + amt + " per craft"
                                + (s_on.Value ? "" : " (switched off)") + ".");
                }
            }
            catch (Exception e) { Plugin.Warn("supply refresh: " + e.Message); }
        }

        /// <summary>
        /// Lazily yields every defined tier prefab, reading Lines at enumeration time.
        /// </summary>
        internal static IEnumerable<string> AllPrefabs()
        {
            foreach (var line in Lines)
                for (int t = 0; t < 8; t++)
                    if (line.Prefab[t] != null) yield return line.Prefab[t];
        }

        /// <summary>
        /// Clamps the tier, so 9 looks up tier 7 and -1 looks up tier 0. Returns null for an
        /// unknown profession or an undefined tier.
        /// </summary>
        private static string PrefabOf(string prof, int tier)
        {
            foreach (var line in Lines)
                if (line.Prof == prof) return line.Prefab[Mathf.Clamp(tier, 0, 7)];
            return null;
        }

        /// Wanted supply requirements for one output item: material prefab ->
        /// { count per craft, count per upgrade level }.
        internal static void Desired(Recipe r, Plugin.Gate g, ItemDrop.ItemData.SharedData s,
            Dictionary<string, int[]> want)
        {
            // Example: a Melee item at tier 2 whose rule is Mining, with m_maxQuality 4, PerCraft
            // 1 and MiningPerUpgradeLevel 1, gets want["VP_MiningT2"] = {1,1}. Existing entries
            // for the same prefab are overwritten.
            if (!Enabled || g == null || s_ruleMap == null) return;
            int tier = g.TierIndex;
            string cat = Category(r, g, s);
            if (cat == null) return;
            string[] needed;
            if (!s_ruleMap.TryGetValue(cat, out needed)) return;
            // Only gear categories can carry the Miner's per-upgrade cost.
            bool lootable = cat == "Melee" || cat == "Ranged" || cat == "Shield"
                            || cat == "MetalArmor" || cat == "LightArmor";
            foreach (string pname in needed)
            {
                string pref = PrefabOf(pname, tier);
                if (pref == null) continue;
                // The per-level count applies only to Mining on upgradable gear (max quality above
                // 1), and negative settings count as 0.
                int lvl = pname == "Mining" && lootable && s.m_maxQuality > 1
                    ? Math.Max(0, s_perLevel.Value) : 0;
                // An entry is written even when PerCraft is 0 or less, with a per-craft count of
                // 0.
                want[pref] = new[] { Math.Max(0, s_perCraft.Value), lvl };
            }
        }

        /// A build piece made with a modded material needs that tier's supply
        /// material: wood pieces the Lumberjack's, others the Miner's; ships
        /// need the Lumberjack's and the Rancher's.
        internal static void DesiredPiece(Piece p, Plugin.Gate g,
            Dictionary<string, int[]> want)
        {
            // Fills want for a gated build piece or ship. It returns without changes when the
            // feature or piece costs are off, or when the piece has no resources.
            if (!Enabled || s_pieces == null || !s_pieces.Value || p == null || g == null
                || p.m_resources == null) return;
            int tier = g.TierIndex;
            // Ships are handled before the Building check, so a gated ship gets timber and hide
            // whatever the gate's profession is.
            if (p.gameObject.GetComponent<global::Ship>() != null)
            {
                string t0 = PrefabOf("Lumberjacking", tier);
                string h0 = PrefabOf("Ranching", tier);
                // A ship cost of 0 or less adds no entry for that line.
                if (t0 != null && s_shipTimber.Value > 0)
                    want[t0] = new[] { s_shipTimber.Value, 0 };
                if (h0 != null && s_shipHide.Value > 0)
                    want[h0] = new[] { s_shipHide.Value, 0 };
                return;
            }
            // Only Building pieces need supply materials.
            if (g.Prof != "Building") return;
            // Example: Wood:6 and Stone:5 with PieceMinMaterials 10 gives total 11, wood 6 and
            // minMet 5. That is not below the minimum, and minMet does not exceed wood, so the
            // Lumberjack's material is chosen. Ties also go to Lumberjacking.
            int total = 0, wood = 0, minMet = 0;
            foreach (var req in p.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                string m = req.m_resItem.gameObject.name;
                // Tier materials already in the recipe are left out, so they never add to the size
                // or the wood/stone balance.
                if (m.StartsWith("VP_", StringComparison.Ordinal)) continue;
                // Materials in neither set still count toward total, but they decide nothing.
                total += req.m_amount;
                if (s_woodSet.Contains(m)) wood += req.m_amount;
                else if (s_stoneSet.Contains(m) || s_metalSet.Contains(m)) minMet += req.m_amount;
            }
            // Small pieces, and pieces with no wood, stone or metal, need nothing.
            if (total < s_pieceMin.Value || (wood == 0 && minMet == 0)) return;
            string pref = PrefabOf(minMet > wood ? "Mining" : "Lumberjacking", tier);
            if (pref != null && s_piecePer.Value > 0)
                want[pref] = new[] { s_piecePer.Value, 0 };
        }

        /// Upgrade-only supply pull: gear with upgrade levels needs the Miner's
        /// tier material per upgrade level.
        internal static void DesiredLootOnly(Plugin.Gate g,
            ItemDrop.ItemData.SharedData s, Dictionary<string, int[]> want)
        {
            // Adds only a per-upgrade Mining cost (per craft 0), and only for upgradable gear with
            // MiningPerUpgradeLevel above 0.
            if (!Enabled || g == null || s_perLevel.Value <= 0
                || s.m_maxQuality <= 1) return;
            string pref = PrefabOf("Mining", g.TierIndex);
            if (pref != null)
                want[pref] = new[] { 0, s_perLevel.Value };
        }

        /// <summary>
        /// Order matters. Jewelcrafting is always Mystic whatever the item type. Cooking counts
        /// only if the dish gives food, stamina or eitr. Every profession except Blacksmithing and
        /// Weaponsmithing yields no category.
        /// </summary>
        private static string Category(Recipe r, Plugin.Gate g, ItemDrop.ItemData.SharedData s)
        {
            var ty = s.m_itemType;
            if (g.Prof == "Jewelcrafting") return "Mystic";
            if (g.Prof == "Cooking")
            {
                if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return null;
                return HasFish(r) ? "FishFood" : "Food";
            }
            if (g.Prof != "Blacksmithing" && g.Prof != "Weaponsmithing") return null;
            switch (ty)
            {
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Ammo";
                case ItemDrop.ItemData.ItemType.Shield: return "Shield";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Cape";
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                // Armor counts as metal if any recipe ingredient is in MetalMaterials. Otherwise
                // it is light armor.
                case ItemDrop.ItemData.ItemType.Helmet: return HasMetal(r) ? "MetalArmor" : "LightArmor";
                case ItemDrop.ItemData.ItemType.Bow: return "Ranged";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    // Weapons using the bow, crossbow, spear or polearm skill count as Ranged. All
                    // other weapons are Melee.
                    var sk = s.m_skillType;
                    return (sk == Skills.SkillType.Bows || sk == Skills.SkillType.Crossbows
                            || sk == Skills.SkillType.Spears || sk == Skills.SkillType.Polearms)
                        ? "Ranged" : "Melee";
                default: return null;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match of ingredient prefab names against MetalMaterials.
        /// </summary>
        private static bool HasMetal(Recipe r)
        {
            if (r == null || r.m_resources == null) return false;
            foreach (var q in r.m_resources)
                if (q != null && q.m_resItem != null && s_metalSet.Contains(q.m_resItem.gameObject.name))
                    return true;
            return false;
        }

        /// <summary>
        /// An ingredient counts as fish if its prefab carries a Fish component, or if its name
        /// contains any FishIngredients word, ignoring case.
        /// </summary>
        private static bool HasFish(Recipe r)
        {
            if (r == null || r.m_resources == null) return false;
            foreach (var q in r.m_resources)
            {
                if (q == null || q.m_resItem == null) continue;
                string m = q.m_resItem.gameObject.name;
                if (q.m_resItem.gameObject.GetComponent<Fish>() != null) return true;
                foreach (string w in s_fish)
                    if (m.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Combines the settings that affect requirements into one int with multiplier 31, letting
        /// wraparound happen. The per-line strings, Station and Amount are not part of it, so
        /// changing only those leaves the value unchanged.
        /// </summary>
        internal static int Signature()
        {
            int h = ((Enabled ? 1 : 0) * 31 + (s_perCraft != null ? s_perCraft.Value : 0)) * 31
                    + (s_perLevel != null ? s_perLevel.Value : 0);
            h = (h * 31 + (s_pieces != null && s_pieces.Value ? 1 : 0)
                        + (s_pieceMin != null ? s_pieceMin.Value * 7 : 0)
                        + (s_piecePer != null ? s_piecePer.Value * 131 : 0)
                        + (s_shipTimber != null ? s_shipTimber.Value * 1031 : 0)
                        + (s_shipHide != null ? s_shipHide.Value * 8191 : 0)) * 31
                    + (s_woods != null && s_woods.Value != null ? s_woods.Value.GetHashCode() : 0)
                    + (s_stones != null && s_stones.Value != null ? s_stones.Value.GetHashCode() : 0);
            h = h * 31 + (s_rules != null && s_rules.Value != null ? s_rules.Value.GetHashCode() : 0);
            h = h * 31 + (s_metals != null && s_metals.Value != null ? s_metals.Value.GetHashCode() : 0);
            h = h * 31 + (s_fishWords != null && s_fishWords.Value != null ? s_fishWords.Value.GetHashCode() : 0);
            return h;
        }
    }
}
