/*
 * Adds farming and progression rules to the game through config entries and Harmony hooks. Crop
 * pieces found in item build tables get a Fertilizer requirement when their seed or plant name
 * matches a wildcard list, and placement is refused outside the crop's listed seasons. Tamed
 * creatures are held to a star cap chosen by world keys, skill experience and death loss are
 * scaled, and food stats are overwritten from a config string. Bind must run first, because every
 * rule reads the config entries it creates. Parsed lists are cached against the config string they
 * came from and rebuilt when the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // Planting listed crops costs Fertilizer, crops only go in the ground in their season,
    // tames top out at a boss-driven star cap, skill experience slows down at high levels, and chosen
    // foods get configured values.
    internal static class Farmland
    {
        /// <summary>
        /// Prefab name of the added item; EnsureCost, SeedOf and ScanCrops also compare requirement
        /// names against it to find the Fertilizer cost.
        /// </summary>
        internal const string Fertilizer = "VP_Fertilizer";

        // ---- config ----
        private static ConfigEntry<bool> s_fertOn;
        private static ConfigEntry<bool> s_seasonOn;
        private static ConfigEntry<bool> s_tameOn;
        private static ConfigEntry<bool> s_xpOn;
        private static ConfigEntry<string> s_fertCrops;
        private static ConfigEntry<string> s_fertRecipe;
        private static ConfigEntry<string> s_seasons;
        private static ConfigEntry<string> s_tameCaps;
        private static ConfigEntry<string> s_xpCurve;
        private static ConfigEntry<string> s_food;
        private static ConfigEntry<int> s_fertAmount;
        private static ConfigEntry<int> s_fertLevel;
        private static ConfigEntry<int> s_fertPerPlant;
        private static ConfigEntry<float> s_deathLoss;

        /// <summary>
        /// Creates every config entry, registers the Fertilizer item, recipe and tooltip, and wires
        /// live config changes. All the other methods read these entries, so this has to run before
        /// any hook fires.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            s_fertOn = cfg.Bind("Farmland", "FertilizerEnabled", true,
                "Planting the crops listed in FertilizerCrops also costs Fertilizer.");
            s_fertCrops = cfg.Bind("Farmland", "FertilizerCrops", "*_RtD,BCA_*",
                "Seeds (or plant pieces) that need Fertilizer to plant, separated by ','. * is a wildcard.");
            s_fertPerPlant = cfg.Bind("Farmland", "FertilizerPerPlant", 1, "Fertilizer used per plant.");
            s_fertRecipe = cfg.Bind("Farmland", "FertilizerRecipe", "LeatherScraps:2,BoneFragments:2,Resin:1",
                "Materials for one Fertilizer craft (at a workbench). Only Ranchers can make it.");
            s_fertAmount = cfg.Bind("Farmland", "FertilizerAmount", 5, "Fertilizer per craft.");
            s_fertLevel = cfg.Bind("Farmland", "FertilizerRanchingLevel", 25,
                "Ranching level needed to make Fertilizer.");

            s_seasonOn = cfg.Bind("Farmland", "SeasonalPlanting", true,
                "Crops can only be planted in the seasons listed in PlantingSeasons (needs the Seasons mod). "
                + "A Grow Lamp greenhouse ignores this.");
            s_seasons = cfg.Bind("Farmland", "PlantingSeasons",
                "Default=Spring,Summer;"
                + "CarrotSeeds=Spring,Summer,Fall;TurnipSeeds=Spring,Fall;OnionSeeds=Spring,Summer;"
                + "Barley=Spring,Summer;Flax=Spring,Summer;Mushroom*=Spring,Summer,Fall;"
                + "Seed_Chantenay_RtD=Spring,Summer,Fall;Seed_Garlic_RtD=Fall;Seed_Cabbage_RtD=Spring,Fall;"
                + "Seed_Radish_RtD=Spring,Fall;Seed_RedBeet_RtD=Spring,Fall;Seed_Wheat_RtD=Spring,Fall;"
                + "Seed_Potato_RtD=Spring;Seed_Onion_RtD=Spring,Summer;Seed_Pumpkin_RtD=Summer;"
                + "Seed_Watermelon_RtD=Summer;Seed_Corn_RtD=Summer;Seed_Tomato_RtD=Summer;"
                + "Seed_Cucumber_RtD=Summer;Seed_Rice_RtD=Summer;BCA_*=Summer",
                "Which seasons each crop can be planted in: 'Seed=Season,Season;...'. Matched by seed item name "
                + "(or plant piece name), * is a wildcard, first match wins; 'Default' covers the rest. "
                + "Seasons: Spring, Summer, Fall, Winter.");

            s_tameOn = cfg.Bind("Tames", "StarCapEnabled", true,
                "Tamed creatures (and their offspring) cannot have more stars than the progression allows.");
            s_tameCaps = cfg.Bind("Tames", "StarCaps",
                "start:1,defeated_eikthyr:2,defeated_gdking:3,defeated_bonemass:4,defeated_dragon:5,"
                + "defeated_goblinking:6,defeated_queen:7,defeated_fader:8",
                "Highest star count a tame may have: 'start:stars' and 'boss key:stars'. The highest entry whose "
                + "key is set applies.");

            s_xpOn = cfg.Bind("Skills", "SlowerAtHigherLevels", true,
                "Skill experience is multiplied by XpCurve for the skill's current level.");
            s_xpCurve = cfg.Bind("Skills", "XpCurve", "0:1,20:1,40:0.75,60:0.55,80:0.4,100:0.3",
                "Experience multiplier by skill level, 'level:multiplier', straight lines between points.");

            s_deathLoss = cfg.Bind("Skills", "DeathSkillLossMultiplier", 0.5f,
                "Multiplier on the skill loss at death (1 = the world's own death penalty, 0.5 = half, "
                + "0 = no skill loss). Applies to every skill.");

            s_food = cfg.Bind("Food", "Overrides", "rae_HorseMeatSkewer:-/52/-/-/3,rae_HorseSticks:-/-/-/1800/-",
                "Food values for items whose own mod has no config: "
                + "'Prefab:health/stamina/eitr/seconds/regen', '-' keeps the item's value. Separated by ','.");

            // The lambda sets the item's weight and stack size, makes it a Material, and zeroes
            // all three food values so it cannot be eaten for stats.
            Content.AddItem("BoneFragments", Fertilizer, "Fertilizer",
                "Rich ranch compost. Planting modded crops needs it. Only a rancher can mix it.",
                s => { s.m_weight = 0.3f; s.m_maxStackSize = 100; s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    s.m_food = 0f; s.m_foodStamina = 0f; s.m_foodEitr = 0f; });
            // Math.Max keeps the craft yield at least 1, so a FertilizerAmount of 0 or less still
            // produces one item.
            Content.AddRecipe(Fertilizer, "piece_workbench", 1, Math.Max(1, s_fertAmount.Value),
                s_fertRecipe.Value, "Ranching", s_fertLevel.Value);

            Content.AddTooltip(Tooltip);

            // Each parsed cache is rebuilt lazily by setting its key to null. The next read then
            // sees a string that is not the same reference and parses it again. Food is applied
            // straight away because it changes shared item data.
            cfg.SettingChanged += (o, e) =>
            {
                if (e == null || e.ChangedSetting == null) return;
                var sec = e.ChangedSetting.Definition.Section;
                if (sec == "Farmland")
                {
                    s_fertKey = null;   // both caches reparse lazily, plants are checked each placement
                    s_seasonKey = null;
                    Content.UpdateRecipeSpec(Fertilizer,
                        Math.Max(1, s_fertAmount.Value), s_fertRecipe.Value);
                }
                else if (sec == "Tames") s_capKey = null;
                else if (sec == "Skills") s_curveKey = null;
                else if (sec == "Food") ApplyFood();
            };
        }

        // ---- patterns: 'Exact' and 'Pre*' and 'Pre*Suf' ----

        private sealed class Pattern
        {
            public Regex Rx;
            public string Exact;
            public string Value;
            /// <summary>
            /// Exact names compare ordinally, so matching is case-sensitive. The regex is anchored,
            /// so 'BCA_*' matches 'BCA_Corn' but not 'XBCA_Corn'.
            /// </summary>
            public bool Match(string name) =>
                Exact != null ? string.Equals(Exact, name, StringComparison.Ordinal) : Rx.IsMatch(name);
        }

        private static readonly List<Pattern> s_fertPatterns = new List<Pattern>();
        private static string s_fertKey;

        /// <summary>
        /// Regex.Escape turns '*' into '\*', and that is then replaced by '.*'. For example
        /// 'Mushroom*' becomes ^Mushroom.*$ and '*_RtD' becomes ^.*_RtD$. Every other character is
        /// escaped, so a '.' in a name is matched literally.
        /// </summary>
        private static Pattern MakePattern(string key, string value)
        {
            key = key.Trim();
            if (key.IndexOf('*') < 0) return new Pattern { Exact = key, Value = value };
            return new Pattern
            {
                Rx = new Regex("^" + Regex.Escape(key).Replace("\\*", ".*") + "$",
                    RegexOptions.CultureInvariant),
                Value = value
            };
        }

        // ---- what a plant piece is ----

        internal static bool IsCrop(GameObject go)
        {
            var p = go != null ? go.GetComponent<Plant>() : null;
            if (p == null || p.m_grownPrefabs == null) return false;
            foreach (var g in p.m_grownPrefabs) if (g != null && g.GetComponent<Pickable>() != null) return true;
            return false;
        }

        private static string SeedOf(Piece piece)
        {
            if (piece == null || piece.m_resources == null) return string.Empty;
            // The first requirement that is not Fertilizer names the seed; without one, a crop is matched
            // by its plant name instead.
            foreach (var r in piece.m_resources)
                if (r != null && r.m_resItem != null && r.m_resItem.gameObject.name != Fertilizer)
                    return r.m_resItem.gameObject.name;
            return string.Empty;
        }

        // ---- fertilizer ----

        private static bool NeedsFertilizer(string seed, string piece)
        {
            if (!s_fertOn.Value) return false;
            var key = s_fertCrops.Value ?? string.Empty;
            // The patterns are rebuilt only when the config returns a different string instance,
            // which happens on the first call or after SettingChanged clears s_fertKey.
            if (!ReferenceEquals(key, s_fertKey))
            {
                s_fertKey = key;
                s_fertPatterns.Clear();
                foreach (var part in key.Split(','))
                    if (part.Trim().Length > 0) s_fertPatterns.Add(MakePattern(part, null));
            }
            foreach (var p in s_fertPatterns)
                if (p.Match(seed) || p.Match(piece)) return true;
            return false;
        }

        // Keep each crop piece's cost in step with the config, so a change applies to pieces already
        // registered.
        internal static void EnsureCost(Piece piece)
        {
            // The method exits without any change until ObjectDB exists and holds the Fertilizer
            // prefab. Otherwise the requirement would point at a missing item.
            if (piece == null || !IsCrop(piece.gameObject) || ObjectDB.instance == null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(Fertilizer);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) return;

            var name = Utils.GetPrefabName(piece.gameObject);
            var need = NeedsFertilizer(SeedOf(piece), name);
            // The edits are made on a copy of m_resources and written back as a new array. A null
            // resource array is treated as empty.
            var list = new List<Piece.Requirement>(piece.m_resources ?? new Piece.Requirement[0]);
            var at = list.FindIndex(r =>
                r != null && r.m_resItem != null && r.m_resItem.gameObject.name == Fertilizer);
            // At least 1 per plant, so a FertilizerPerPlant of 0 still costs one.
            var amount = Math.Max(1, s_fertPerPlant.Value);
            // Three cases keep the cost in step. Needed but absent adds one Fertilizer requirement
            // that is not refunded. Needed with a different amount changes the existing
            // requirement in place, because Requirement is a reference type. Present but no longer
            // needed removes it.
            if (need && at < 0)
            {
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = false });
                piece.m_resources = list.ToArray();
            }
            else if (need && list[at].m_amount != amount) list[at].m_amount = amount;
            else if (!need && at >= 0)
            {
                list.RemoveAt(at);
                piece.m_resources = list.ToArray();
            }
        }

        // ---- seasons (read from the Seasons mod by reflection — it has no definition we can link) ----

        internal static string CurrentSeason()
        {
            try
            {
                // The type, field and method are looked up once and cached, even when the lookup
                // fails. If a type is missing, later calls return null without searching again.
                if (!s_seasonLookup)
                {
                    s_seasonLookup = true;
                    var seasonsType = AccessTools.TypeByName("Seasons.Seasons");
                    s_stateField = seasonsType != null ? AccessTools.Field(seasonsType, "seasonState") : null;
                    var stateType = AccessTools.TypeByName("Seasons.SeasonState");
                    s_currentSeason = stateType != null
                        ? AccessTools.Method(stateType, "GetCurrentSeason", null, null) : null;
                }
                // seasonState is read as a static field, so GetValue gets a null target, and
                // GetCurrentSeason is then invoked on that state. The enum's ToString gives names
                // such as "Summer", which Allowed compares.
                var state = s_stateField != null ? s_stateField.GetValue(null) : null;
                if (state == null || s_currentSeason == null) return null;
                var season = s_currentSeason.Invoke(state, null);
                return season != null ? season.ToString() : null;
            }
            catch { return null; }       // the Seasons mod isn't there
        }
        private static bool s_seasonLookup;
        private static System.Reflection.FieldInfo s_stateField;
        private static System.Reflection.MethodInfo s_currentSeason;

        private static readonly List<Pattern> s_seasonPatterns = new List<Pattern>();
        /// <summary>
        /// This starting value is never read, because the first SeasonsFor call always parses. Each
        /// parse resets it to all four seasons and then to the Default entry if there is one.
        /// </summary>
        private static string s_seasonDefault = "Spring,Summer";
        private static string s_seasonKey;

        /// <summary>
        /// Returns the comma-separated season list for a crop. The first pattern in config order
        /// that matches the seed or piece name wins, and otherwise the Default entry applies. For
        /// example, Seed_Garlic_RtD gives "Fall" and an unlisted seed gives "Spring,Summer".
        /// </summary>
        internal static string SeasonsFor(string seed, string piece)
        {
            var key = s_seasons.Value ?? string.Empty;
            if (!ReferenceEquals(key, s_seasonKey))
            {
                s_seasonKey = key;
                s_seasonPatterns.Clear();
                s_seasonDefault = "Spring,Summer,Fall,Winter";
                foreach (var part in key.Split(';'))
                {
                    var eq = part.IndexOf('=');
                    // Parts with no '=' or starting with '=' are dropped. A duplicate Default
                    // keeps the last one, while duplicate crop keys keep the first because
                    // matching stops at the first hit.
                    if (eq <= 0) continue;
                    var k = part.Substring(0, eq).Trim();
                    var v = part.Substring(eq + 1).Trim();
                    if (k.Equals("Default", StringComparison.OrdinalIgnoreCase)) s_seasonDefault = v;
                    else if (k.Length > 0) s_seasonPatterns.Add(MakePattern(k, v));
                }
            }
            foreach (var p in s_seasonPatterns)
                if (p.Match(seed) || p.Match(piece)) return p.Value;
            return s_seasonDefault;
        }

        /// <summary>
        /// Checks a season against a list, ignoring case and whitespace. For example "Spring, Fall"
        /// with "fall" gives true. A null list gives false.
        /// </summary>
        private static bool Allowed(string list, string season)
        {
            foreach (var s in (list ?? string.Empty).Split(','))
                if (string.Equals(s.Trim(), season, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool s_greenLookup;
        private static MethodInfo s_greenhouse;
        /// <summary>
        /// Asks the farming plugin whether the position is under a Grow Lamp. The method is looked
        /// up once. Any missing type, missing method or exception counts as not in a greenhouse, so
        /// the season rule still applies.
        /// </summary>
        private static bool InGreenhouse(Vector3 pos)
        {
            // The Farming mod can suspend the season rule for crops under a Grow Lamp, if it has the feature.
            try
            {
                if (!s_greenLookup)
                {
                    s_greenLookup = true;
                    var farm = AccessTools.TypeByName("DraravoFarming.Plugin");
                    s_greenhouse = farm != null
                        ? AccessTools.Method(farm, "InGreenhouse", new[] { typeof(Vector3) }, null) : null;
                }
                return s_greenhouse != null && (bool)s_greenhouse.Invoke(null, new object[] { pos });
            }
            catch { return false; }
        }

        // Null if this plant can be placed now, otherwise the message to show.
        internal static string SeasonBlock(Piece piece, Vector3 pos)
        {
            // A disabled rule, a non-crop piece or an unreadable season all allow placement.
            if (!s_seasonOn.Value || piece == null || !IsCrop(piece.gameObject)) return null;
            var season = CurrentSeason();
            if (season == null) return null;                    // no season mod: no rule from us
            var allowed = SeasonsFor(SeedOf(piece), Utils.GetPrefabName(piece.gameObject));
            if (Allowed(allowed, season) || InGreenhouse(pos)) return null;
            var name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
            // For example, a turnip in Summer gives "<localized name> can only be planted in
            // Spring, Fall (it is Summer)."
            return name + " can only be planted in " + allowed.Replace(",", ", ") + " (it is " + season + ").";
        }

        // ---- tooltips ----

        private static string Tooltip(ItemDrop.ItemData item)
        {
            try
            {
                if (item == null || item.m_shared == null || (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                    && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)) return null;
                var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (name == null || !s_cropSeeds.Contains(name)) return null;
                var text = new StringBuilder();
                // The seed is matched with an empty piece name, so only patterns that match the
                // seed name itself count here. Placement also checks the plant piece name.
                if (s_seasonOn.Value) text.Append("Plant in: ")
                    .Append(SeasonsFor(name, string.Empty).Replace(",", ", "));
                if (NeedsFertilizer(name, string.Empty))
                    text.Append(text.Length > 0 ? "\n" : string.Empty).Append("Needs Fertilizer to plant");
                return text.Length > 0 ? text.ToString() : null;
            }
            catch { return null; }
        }

        // ---- crop seeds the tooltip and the farmland rules know about ----

        private static readonly HashSet<string> s_cropSeeds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Walks every item's build piece table to find crop pieces. For each one it brings the
        /// Fertilizer cost up to date and records the seed name for tooltips. It then logs how many
        /// crop pieces now carry Fertilizer.
        /// </summary>
        private static void ScanCrops()
        {
            if (ObjectDB.instance == null) return;
            int costed = 0;
            // The seed set is cleared before the scan, so it only holds seeds from the current
            // ObjectDB.
            s_cropSeeds.Clear();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;
                foreach (var go in table.m_pieces)
                {
                    var piece = go != null ? go.GetComponent<Piece>() : null;
                    if (piece == null || !IsCrop(go)) continue;
                    EnsureCost(piece);
                    var seed = SeedOf(piece);
                    if (seed.Length > 0) s_cropSeeds.Add(seed);
                    if (Array.Exists(piece.m_resources, r =>
                        r != null && r.m_resItem != null && r.m_resItem.gameObject.name == Fertilizer)) costed++;
                }
            }
            Plugin.Note("farmland: " + s_cropSeeds.Count + " crop seeds, " + costed + " need fertilizer.");
        }

        // ---- tames: the highest star cap whose key is set ----

        private static readonly List<KeyValuePair<string, int>> s_caps = new List<KeyValuePair<string, int>>();
        private static string s_capKey;

        /// <summary>
        /// Returns the highest star count among entries that are 'start' or whose world key is set.
        /// For example, with the defaults and only defeated_eikthyr and defeated_gdking set, the
        /// entries 1, 2 and 3 qualify and the cap is 3. An empty or unparsable list gives 0.
        /// </summary>
        internal static int TameStarCap()
        {
            var key = s_tameCaps.Value ?? string.Empty;
            if (!ReferenceEquals(key, s_capKey))
            {
                s_capKey = key;
                s_caps.Clear();
                foreach (var part in key.Split(','))
                {
                    // LastIndexOf splits on the final ':', so the stars come from the text after
                    // the last colon. Entries with no key or a star count that is not an integer
                    // are skipped.
                    var colon = part.LastIndexOf(':');
                    int stars;
                    if (colon <= 0 || !int.TryParse(part.Substring(colon + 1).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out stars)) continue;
                    s_caps.Add(new KeyValuePair<string, int>(part.Substring(0, colon).Trim(), stars));
                }
            }
            var best = 0;
            foreach (var c in s_caps)
                if ((c.Key.Equals("start", StringComparison.OrdinalIgnoreCase)
                        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(c.Key)))
                    && c.Value > best) best = c.Value;
            return best;
        }

        /// <summary>
        /// Guards against re-entry. CapTame calls SetLevel, whose postfix calls CapTame again, and
        /// this flag stops that second call from doing anything.
        /// </summary>
        [ThreadStatic]
        private static bool s_capping;

        /// <summary>
        /// Lowers a tamed creature's level to the cap, but only on the instance that owns it, so
        /// one client makes the change. Wild creatures and creatures already within the cap are
        /// left alone.
        /// </summary>
        private static void CapTame(Character c)
        {
            if (s_capping || c == null || !s_tameOn.Value || !c.IsTamed() || !c.IsOwner()) return;
            // With a cap of 3 stars the maximum level is 4, so a level 5 tame is set back to 4.
            var cap = TameStarCap() + 1;           // a creature's level is its star count + 1
            if (c.GetLevel() <= cap) return;
            s_capping = true;
            try { c.SetLevel(cap); }
            finally { s_capping = false; }
        }

        // ---- skill experience: multiplier by level, straight lines ----

        private static readonly List<KeyValuePair<float, float>> s_curve = new List<KeyValuePair<float, float>>();
        private static string s_curveKey;

        /// <summary>
        /// Returns the experience multiplier for a skill level by straight-line interpolation
        /// between sorted points. With the default curve, level 50 lies between 40:0.75 and
        /// 60:0.55, t = 10/20 = 0.5, giving 0.65. Levels below the first point or above the last
        /// use that end point's value, so level 120 gives 0.3.
        /// </summary>
        internal static float XpFactor(float level)
        {
            var key = s_xpCurve.Value ?? string.Empty;
            if (!ReferenceEquals(key, s_curveKey))
            {
                s_curveKey = key;
                s_curve.Clear();
                foreach (var part in key.Split(','))
                {
                    var halves = part.Split(':');
                    float pointLevel, mult;
                    // Parts that are not exactly 'level:multiplier' with numbers in invariant
                    // culture are skipped. Negative multipliers are raised to 0.
                    if (halves.Length != 2 || !float.TryParse(halves[0].Trim(),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out pointLevel)
                        || !float.TryParse(halves[1].Trim(),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out mult)) continue;
                    s_curve.Add(new KeyValuePair<float, float>(pointLevel, Mathf.Max(0f, mult)));
                }
                // Sorting lets the config list points in any order. An empty result gives a factor
                // of 1, so experience is unchanged.
                s_curve.Sort((a, b) => a.Key.CompareTo(b.Key));
            }
            if (s_curve.Count == 0) return 1f;
            if (level <= s_curve[0].Key) return s_curve[0].Value;
            for (int i = 1; i < s_curve.Count; ++i)
                if (level <= s_curve[i].Key)
                {
                    var a = s_curve[i - 1];
                    var b = s_curve[i];
                    // Max(0.001) prevents a division by zero when two points share a level. In
                    // that case the level equals the earlier point's key and t is 0.
                    return Mathf.Lerp(a.Value, b.Value, (level - a.Key) / Mathf.Max(0.001f, b.Key - a.Key));
                }
            return s_curve[s_curve.Count - 1].Value;
        }

        // ---- food: configured values for items whose own mod has no config ----

        internal static void ApplyFood()
        {
            if (ObjectDB.instance == null || s_food == null) return;
            int n = 0;
            foreach (var part in (s_food.Value ?? string.Empty).Split(','))
            {
                var colon = part.IndexOf(':');
                if (colon <= 0) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(part.Substring(0, colon).Trim());
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                var v = part.Substring(colon + 1).Split('/');
                var s = drop.m_itemData.m_shared;
                float f;
                if (v.Length > 0 && Num(v[0], out f)) s.m_food = f;
                if (v.Length > 1 && Num(v[1], out f)) s.m_foodStamina = f;
                if (v.Length > 2 && Num(v[2], out f)) s.m_foodEitr = f;
                if (v.Length > 3 && Num(v[3], out f)) s.m_foodBurnTime = f;
                if (v.Length > 4 && Num(v[4], out f)) s.m_foodRegen = f;
                // n counts every item that was found, including those where every field was '-'.
                n += 1;
            }
            if (n > 0) Plugin.Note("food: " + n + " food overrides applied.");
        }

        /// <summary>
        /// Fails for empty, '-' or unparsable text, so the caller keeps the item's existing value.
        /// The out value is 0 in that case but is not used.
        /// </summary>
        private static bool Num(string s, out float f)
        {
            f = 0f;
            s = (s ?? string.Empty).Trim();
            return s.Length > 0 && s != "-"
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }

        // ---- hooks ----

        [HarmonyPatch]
        internal static class FarmlandPatches
        {
            /// <summary>
            /// Runs after other postfixes on the database copy, so these food values are written
            /// last.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void CopyOtherDB()
            {
                try
                {
                    Farmland.ApplyFood();
                }
                catch (Exception e)
                {
                    Plugin.Warn("food: " + e.Message);
                }
            }

            /// <summary>
            /// Runs when the player spawns, when items and build tables are loaded. It reapplies
            /// food and rescans crops, which also sets Fertilizer costs on every known crop piece.
            /// </summary>
            [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
            private static void Spawned()
            {
                try { ApplyFood(); ScanCrops(); }
                catch (Exception e) { Plugin.Warn("farmland: " + e.Message); }
            }

            /// <summary>
            /// A further point at which the food overrides are applied, again after other
            /// postfixes. Any error is swallowed.
            /// </summary>
            [HarmonyPatch(typeof(ZoneSystem), "Start"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ZoneStart() { try { ApplyFood(); } catch { } }

            // Fertilizer on the list the moment the plant is selected or changes.
            [HarmonyPatch(typeof(Player), "SetupPlacementGhost"), HarmonyPrefix]
            private static void SetupGhost(Player __instance) { try { EnsureCost(__instance.GetSelectedPiece()); } catch { } }

            // The ghost goes red if the season rule says no.
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost"), HarmonyPostfix]
            private static void Ghost(Player __instance, ref Player.PlacementStatus ___m_placementStatus,
                GameObject ___m_placementGhost)
            {
                try
                {
                    // Only a ghost that is currently Valid is checked, so an existing reason for
                    // being invalid is kept.
                    if (___m_placementStatus != Player.PlacementStatus.Valid || ___m_placementGhost == null) return;
                    var piece = ___m_placementGhost.GetComponent<Piece>();
                    if (piece != null && SeasonBlock(piece, ___m_placementGhost.transform.position) != null)
                    {
                        ___m_placementStatus = Player.PlacementStatus.Invalid;
                        // SetPlacementGhostValid is private, so it is called through Traverse to
                        // turn the ghost red to match the Invalid status.
                        Traverse.Create(__instance).Method("SetPlacementGhostValid", new Type[] { typeof(bool) })
                            .GetValue(new object[] { false });
                    }
                }
                catch { }
            }

            // Placing is checked here as well, with the season message shown on a block.
            [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix]
            private static bool Place(Player __instance, Piece piece, ref bool __result, GameObject ___m_placementGhost)
            {
                try
                {
                    // Uses the ghost's position for the greenhouse check, and the player's
                    // position if there is no ghost.
                    var pos = ___m_placementGhost != null ? ___m_placementGhost.transform.position
                        : __instance.transform.position;
                    var block = SeasonBlock(piece, pos);
                    if (block != null)
                    {
                        __instance.Message(MessageHud.MessageType.Center, block);
                        __result = false;
                        // Returning false skips the original TryPlacePiece, and __result false
                        // reports that nothing was placed.
                        return false;
                    }
                }
                catch { }
                // On any exception placement goes ahead, so an error never blocks building.
                return true;
            }

            // Star cap: set when it tames, and whenever something sets a tame's level.
            [HarmonyPatch(typeof(Character), "SetTamed"), HarmonyPostfix]
            private static void Tamed(Character __instance, bool tamed) { try { if (tamed) CapTame(__instance); } catch { } }

            /// <summary>
            /// Runs last, so a level set by other patches is still capped.
            /// </summary>
            [HarmonyPatch(typeof(Character), "SetLevel"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Leveled(Character __instance) { try { CapTame(__instance); } catch { } }

            // Skill experience: the multiplier of the skill's current level.
            [HarmonyPatch(typeof(Skills), "RaiseSkill"), HarmonyPrefix]
            private static void Raise(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                // Only positive gains are scaled. The multiplier comes from the skill's level
                // before this raise.
                try { if (s_xpOn.Value && factor > 0f) factor *= XpFactor(__instance.GetSkillLevel(skillType)); }
                catch { }
            }

            // Skill loss at death can be less than the world's own death penalty (0.5 => half). 0 = none.
            [HarmonyPatch(typeof(Skills), "LowerAllSkills"), HarmonyPrefix]
            private static void LowerAll(ref float factor)
            {
                // The config value is clamped to 0..1, so it can only reduce the loss. For example
                // 0.5 turns an incoming factor of f into 0.5f, and 0 removes the loss entirely.
                try { if (s_deathLoss != null) factor *= Mathf.Clamp(s_deathLoss.Value, 0f, 1f); }
                catch { }
            }
        }
    }
}
