/*
 * Scales item damage, and armor values of armor pieces, by configured multipliers and keeps each
 * item's factory values so every pass scales from the originals. OnObjectDB runs after
 * ObjectDB.Awake, ZNetScene.Awake and ObjectDB.CopyOtherDB, and again through Reapply when either
 * setting changes or the config reloads. Each pass parses Overrides into exact names and wildcard
 * regexes, gives listed items their own factor and unlisted magic weapons DamageMultiplier, and
 * records the factor in the item's Base entry. A second loop puts items that were scaled before,
 * but are now neither listed nor magic weapons, back to their stored values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CyveNix
{
    // Global damage scale for magic weapons (Elemental magic and Blood magic skills) and, per
    // item, for weapons and armor. DamageMultiplier applies to all magic weapons; Overrides
    // names specific items and can also list armor pieces, which the global multiplier never
    // touches. Exact names win over wildcard patterns.
    internal static class Magic
    {
        // Per shared data: the factory values and which multiplier the current values carry.
        private sealed class Base
        {
            /// <summary>
            /// Captured the first time a SharedData is scaled and never updated afterwards, so
            /// reapplying 0.8 to a base damage of 100 gives 80 each time, not 64.
            /// </summary>
            public HitData.DamageTypes Damages;
            public HitData.DamageTypes PerLevel;
            public float Armor;
            public float ArmorPerLevel;
            /// <summary>
            /// The factor the item's live values currently carry; 1 means they match the stored
            /// values.
            /// </summary>
            public float Applied = 1f;
        }

        private static ConfigEntry<float> s_mult;
        private static ConfigEntry<string> s_overrides;
        /// <summary>
        /// Guards against adding the SettingChanged and ConfigReloaded handlers more than once when
        /// Bind is called again.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Keyed by the SharedData object, so every ItemData sharing it is scaled together.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Base> s_base = new Dictionary<ItemDrop.ItemData.SharedData, Base>();
        private static readonly Dictionary<string, float> s_over = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Kept in config order; TryOverride uses the first pattern that matches.
        /// </summary>
        private static readonly List<KeyValuePair<Regex, float>> s_globs = new List<KeyValuePair<Regex, float>>();
        // Items the last pass found in Overrides.
        private static readonly HashSet<ItemDrop.ItemData.SharedData> s_listedNow = new HashSet<ItemDrop.ItemData.SharedData>();

        [HarmonyPatch]
        internal static class MagicPatches
        {
            // Runs last, after other mods have added their items, and again whenever the
            // scene is built or the database is copied.
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ObjectDB_Awake(ObjectDB __instance)
            {
                try { Magic.OnObjectDB(__instance); }
                catch (Exception e) { Plugin.Warn("magic: " + e.Message); }
            }
            /// <summary>
            /// Uses ObjectDB.instance; OnObjectDB returns at once while that is null.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ZNetScene_Awake() { try { Magic.OnObjectDB(ObjectDB.instance); } catch (Exception e) { Plugin.Warn("magic: " + e.Message); } }
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ObjectDB_Copy(ObjectDB __instance) { try { Magic.OnObjectDB(__instance); } catch (Exception e) { Plugin.Warn("magic: " + e.Message); } }
        }

        internal static void Bind(ConfigFile cfg)
        {
            s_mult = cfg.Bind("Magic", "DamageMultiplier", 0.8f, new ConfigDescription(
                "Multiplier on the damage of every magic weapon (Elemental and Blood magic skill). 1 = unchanged. Synced to players by the config lock.",
                new AcceptableValueRange<float>(0.1f, 3f)));
            s_overrides = cfg.Bind("Magic", "Overrides", "",
                "Per-item multipliers: 'Prefab:multiplier, Prefab:multiplier'. Weapons get damage scaled, armor gets its armor value scaled. A name may use * as a wildcard (e.g. Blighted*_Blight:0.75); exact names win over patterns. A weapon listed here uses this instead of DamageMultiplier. Example: CrossbowCrude_TW:0.75, StaffEvergrowth_TW:0.6. Synced to players by the config lock.");
            // The entries are bound on every call, but the handlers only once.
            if (s_hooked) return;
            s_hooked = true;
            cfg.SettingChanged += (s, e) =>
            {
                if (e == null || e.ChangedSetting == null) return;
                // Only changes to this class's two entries trigger a pass; other settings in the
                // same file are ignored.
                if (e.ChangedSetting == s_mult || e.ChangedSetting == s_overrides)
                    Reapply("setting changed");
            };
            cfg.ConfigReloaded += (s, e) => Reapply("config reloaded");
        }

        // Rebuild the exact names and wildcard patterns from the live config.
        private static void ParseOverrides()
        {
            s_over.Clear(); s_globs.Clear();
            // Entries may be separated by commas or semicolons, and an empty setting gives a
            // single empty entry that the checks below drop.
            foreach (string entry in (s_overrides.Value ?? string.Empty).Split(',', ';'))
            {
                string[] pair = entry.Split(':');
                float f;
                // An entry is skipped unless it has exactly one colon, a number parsed with
                // invariant culture, a factor above zero (which also rejects NaN) and a non-empty
                // name.
                if (pair.Length != 2 || !float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ||
                    !(f > 0f) || pair[0].Trim().Length == 0)
                    continue;
                string name = pair[0].Trim();
                if (name.IndexOf('*') >= 0)
                {
                    // Only * is special: "Blighted*_Blight" becomes ^Blighted.*_Blight$, anchored
                    // at both ends and case-sensitive.
                    string pat = "^" + Regex.Escape(name).Replace("\\*", ".*") + "$";
                    s_globs.Add(new KeyValuePair<Regex, float>(new Regex(pat), f));
                }
                else s_over[name] = f;
            }
        }

        private static bool TryOverride(string name, out float f)
        {
            if (s_over.TryGetValue(name, out f)) return true;
            foreach (KeyValuePair<Regex, float> glob in s_globs)
            {
                if (glob.Key.IsMatch(name))
                {
                    f = glob.Value;
                    return true;
                }
            }
            // Reports 1 with false, so callers can tell an explicit factor of 1 from no entry.
            f = 1f;
            return false;
        }

        private static bool IsArmor(ItemDrop.ItemData.SharedData s)
        {
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            // Only these four slots count as armor; other item types get damage scaling alone.
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        internal static void Reapply(string why)
        {
            try
            {
                if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance, why);
            }
            catch (Exception e) { Plugin.Warn("magic: " + e.Message); }
        }

        internal static void OnObjectDB(ObjectDB db) { OnObjectDB(db, null); }

        private static void OnObjectDB(ObjectDB db, string why)
        {
            // Before Bind has run s_mult is null and the pass does nothing.
            if (db == null || db.m_items == null || s_mult == null) return;
            ParseOverrides();
            float mult = s_mult.Value;
            int tuned = 0;
            int changed = 0;
            s_listedNow.Clear();
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData s = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (s == null) continue;
                float f;
                // The prefab's GameObject name is matched against Overrides, and an override
                // replaces DamageMultiplier rather than combining with it.
                if (TryOverride(go.name, out f)) s_listedNow.Add(s);
                else
                {
                    // Unlisted items are scaled only when they use the ElementalMagic or
                    // BloodMagic skill.
                    if (s.m_skillType != Skills.SkillType.ElementalMagic && s.m_skillType != Skills.SkillType.BloodMagic) continue;
                    f = mult;
                }
                Base b;
                // The first pass that touches an item stores its current values as the factory
                // ones.
                if (!s_base.TryGetValue(s, out b))
                {
                    b = new Base { Damages = s.m_damages, PerLevel = s.m_damagesPerLevel, Armor = s.m_armor, ArmorPerLevel = s.m_armorPerLevel };
                    s_base[s] = b;
                }
                // Counts items whose factor differs from the one they carried, which decides
                // whether the pass is logged.
                if (!Mathf.Approximately(b.Applied, f)) changed++;
                // Damage is scaled for every tuned item, armor pieces included.
                s.m_damages = Scale(b.Damages, f);
                s.m_damagesPerLevel = Scale(b.PerLevel, f);
                if (IsArmor(s))
                {
                    s.m_armor = b.Armor * f;
                    s.m_armorPerLevel = b.ArmorPerLevel * f;
                }
                b.Applied = f;
                // Counts every item scaled in this pass, armor pieces included.
                tuned++;
            }
            // Items no longer listed and not magic weapons go back to their factory values.
            foreach (KeyValuePair<ItemDrop.ItemData.SharedData, Base> n in s_base)
            {
                ItemDrop.ItemData.SharedData s = n.Key;
                bool magic = s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic;
                // Magic weapons were already set in the first loop, items at factor 1 need
                // nothing, and items listed this pass keep their override.
                if ((magic && !IsArmor(s)) || Mathf.Approximately(n.Value.Applied, 1f) || Listed(s)) continue;
                s.m_damages = n.Value.Damages;
                s.m_damagesPerLevel = n.Value.PerLevel;
                if (IsArmor(s))
                {
                    s.m_armor = n.Value.Armor;
                    s.m_armorPerLevel = n.Value.ArmorPerLevel;
                }
                n.Value.Applied = 1f;
                changed++;
            }
            // A pass started by a setting change or reload is always logged; an automatic pass
            // only when some factor changed.
            if (why != null || changed > 0)
                Plugin.Note("magic: damage x" + mult.ToString("0.##") + " on magic weapons, " + s_over.Count + " overrides, " +
                    tuned + " weapons tuned" + (why != null ? " (" + why + ")" : "") + ".");
        }

        private static bool Listed(ItemDrop.ItemData.SharedData s) { return s_listedNow.Contains(s); }

        /// <summary>
        /// Multiplies all eleven damage fields of the parameter by f and returns it; callers assign
        /// the result to the item.
        /// </summary>
        internal static HitData.DamageTypes Scale(HitData.DamageTypes d, float f)
        {
            d.m_damage *= f;
            d.m_blunt *= f;
            d.m_slash *= f;
            d.m_pierce *= f;
            d.m_chop *= f;
            d.m_pickaxe *= f;
            d.m_fire *= f;
            d.m_frost *= f;
            d.m_lightning *= f;
            d.m_poison *= f;
            d.m_spirit *= f;
            return d;
        }
    }
}
