/*
 * Switches off crafting recipes whose item prefab name is in a comma-separated config entry, and
 * switches back on the ones it switched off once their names leave the list. Bind registers the
 * entry and reruns Apply when that entry changes or the config reloads. Harmony postfixes rerun it
 * when the object database awakes or copies another, when the scene awakes and each time the
 * inventory screen shows. Apply can run any number of times, and s_off remembers which recipes
 * this code disabled so it re-enables only those.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // Admins can switch off recipes server-wide by listing the item prefabs they make. A switched-off
    // recipe just isn't there.
    internal static class Removed
    {
        private static ConfigEntry<string> s_list;
        private static readonly HashSet<string> s_names = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Recipes this class disabled itself. One disabled elsewhere never enters this set, so it
        /// is never re-enabled here.
        /// </summary>
        private static readonly HashSet<Recipe> s_off = new HashSet<Recipe>();

        internal static void Bind(ConfigFile cfg)
        {
            s_list = cfg.Bind("Tier Gates", "RemovedRecipes",
                "PotionLumberjack_TW,PotionMiner_TW,PotionOx_TW",
                "Item prefabs whose recipes are switched off for everyone (comma separated). Synced to players by the config lock.");
            // Changes to other settings in the same file do nothing here, and ObjectDB.instance
            // may still be null, which Apply ignores.
            cfg.SettingChanged += (s, e) => { if (e != null && ReferenceEquals(e.ChangedSetting, s_list)) Apply(ObjectDB.instance); };
            cfg.ConfigReloaded += (s, e) => Apply(ObjectDB.instance);
        }

        internal static void Apply(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || s_list == null) return;
            s_names.Clear();
            // Names are trimmed and blanks dropped, so "A, ,B" gives A and B. Matching is ordinal,
            // so case must agree with the prefab name.
            foreach (string n in (s_list.Value ?? string.Empty).Split(','))
                if (n.Trim().Length > 0) s_names.Add(n.Trim());
            int off = 0, on = 0;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null) continue;
                // A recipe this list switched off and no longer names is switched back on.
                if (!s_names.Contains(r.m_item.gameObject.name)) { if (s_off.Remove(r)) { r.m_enabled = true; on++; } continue; }
                // A recipe that is already off is left as it is and not recorded, so removing its
                // name later will not turn it on.
                if (!r.m_enabled) continue;
                r.m_enabled = false;
                s_off.Add(r);
                off++;
            }
            if (off > 0) Plugin.Note("removed recipes: " + off + " switched off (" + string.Join(", ", new List<string>(s_names).ToArray()) + ").");
            if (on > 0) Plugin.Note("removed recipes: " + on + " switched back on.");
        }

        [HarmonyPatch]
        internal static class RemovedPatches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ObjectDB_Awake(ObjectDB __instance) { try { Apply(__instance); } catch (Exception ex) { Plugin.Warn("removed recipes: " + ex.Message); } }
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ObjectDB_Copy(ObjectDB __instance) { try { Apply(__instance); } catch (Exception ex) { Plugin.Warn("removed recipes: " + ex.Message); } }
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void ZNetScene_Awake() { try { Apply(ObjectDB.instance); } catch (Exception ex) { Plugin.Warn("removed recipes: " + ex.Message); } }
            /// <summary>
            /// Runs on every inventory open. Errors are swallowed here, and the time spent is added
            /// under "vp removed".
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Show"), HarmonyPostfix]
            private static void Crafting() { long gt = Timing.Start(); try { Apply(ObjectDB.instance); } catch { } Timing.Add("vp removed", gt); }
        }
    }
}
