/*
 * Registers the Builder hammers from configuration. Bind reads every setting and, when the feature
 * is enabled, adds a master hammer and eight tier hammers as items whose recipes are gated on
 * Building level at the configured station. Each hammer's item callback runs OwnTable, which swaps
 * the item's piece table for a private, emptied copy kept in s_tables: slot 0 is the master and
 * slot tier + 1 is each tier hammer. All copies live under one hidden holder that survives scene
 * loads. Matches tests a name against a comma list, and ToolTable reads a tool item's piece table
 * from an ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyveNix
{
    public partial class Plugin : BaseUnityPlugin
    {
        internal sealed class RosterEntry
        {
            public string Name;
            public bool Online;
            /// <summary>
            /// Keys compare ordinally, so names that differ only in case count as separate entries.
            /// </summary>
            public Dictionary<string, int> Levels = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        // Builder hammers:
        //   - one master hammer: the Builder's full catalogue - unlocked at Building level;
        //   - one hammer per TIER: the vanilla Hammer's pieces plus the Builder's
        //     own pieces of that tier only - for a shorter build menu when the full catalogue clutters.
        internal static partial class Hammers
        {
            internal const string MasterPrefab = "VP_BuilderHammer";
            static ConfigEntry<bool> s_on;
            static ConfigEntry<bool> s_retire;
            static ConfigEntry<int> s_masterLevel;
            static ConfigEntry<string> s_masterCost;
            static ConfigEntry<string> s_keep;
            static ConfigEntry<string> s_extraTools;
            static ConfigEntry<string> s_station;
            /// <summary>
            /// Inactive root for the piece table copies, created on first need by OwnTable.
            /// </summary>
            static GameObject s_holder;
            static string s_logged;

            /// <summary>
            /// Bind calls this with tiers 0 to 7; tier 2, for example, gives "VP_BuilderHammer_"
            /// followed by BiomeKeys[2].
            /// </summary>
            internal static string BiomePrefab(int tier)
            {
                return "VP_BuilderHammer_" + BiomeKeys[tier];
            }

            internal static void Bind(ConfigFile cfg)
            {
                s_on = cfg.Bind("Builder Hammers", "Enabled", true, "Modded build pieces gated to Building leave the vanilla Hammer for the Builder hammers (a master hammer with all of them, one per biome with that tier's). Server and client (synced).");
                s_masterLevel = cfg.Bind("Builder Hammers", "MasterLevel", 10, "Building level to craft the Builder's hammer (the one that shows every Builder piece). The biome hammers need their tier level (Tier Gates > TierLevels).");
                s_masterCost = cfg.Bind("Builder Hammers", "MasterRecipe", "Wood:5,Stone:5,Bronze:1", "Materials for the Builder's hammer (workbench).");
                // One recipe setting per tier, stored in s_cost by tier index so the registration
                // loop below can read it back.
                for (int i = 0; i < 8; i++)
                    s_cost[i] = cfg.Bind("Builder Hammers", BiomeKeys[i] + "Recipe", DefaultCosts[i], "Materials for the " + BiomeNames[i] + " builder's hammer (workbench).");
                s_station = cfg.Bind("Builder Hammers", "Station", "VP_BuilderBench", "Crafting station for the Builder hammers. Default: the Builder's bench (Builder Bench section; falls back to the workbench when the bench is off).");
                string station = BuilderBench.HammerStation(s_station.Value);
                s_keep = cfg.Bind("Builder Hammers", "KeepOnHammer", "VRH_vd_*,VRH_village_boat_shed,ShipyardStation,ShipConstruction,piece_workbench", "Pieces that never move to the Builder hammers (prefab names, * at the end = starts with). Default: the Shipwright hammer's parts and the workbench.");
                s_extraTools = cfg.Bind("Builder Hammers", "ExtraTools", "BFP_FineHammer", "Other mods' build tools whose Builder pieces are also put on the Builder hammers (',').");
                s_retire = cfg.Bind("Builder Hammers", "RetireExtraTools", true, "Switch off the recipes of ExtraTools (the Builder hammers carry their pieces). Hammers already made keep working.");
                // Every setting is bound before this check, so all of them exist in the config
                // file even with the feature off; only item and recipe registration is skipped.
                if (!s_on.Value) return;

                // The master hammer maps to piece table slot 0.
                Content.AddItem("Hammer", MasterPrefab, "Builder's hammer",
                    "Every modded building piece in one hammer: the Builder's full catalogue, sorted Meadows to Deep North. Pieces still unlock with your Building level.",
                    s => OwnTable(s, 0));
                Content.AddRecipe(MasterPrefab, station, 1, 1, s_masterCost.Value, "Building", s_masterLevel.Value);
                for (int i = 0; i < 8; i++)
                {
                    // A for-loop variable is shared across iterations, so each callback captures
                    // this per-iteration copy; otherwise every callback would see the loop's final
                    // value. Tier 2, for example, maps to slot 3.
                    int tier = i;
                    Content.AddItem("Hammer", BiomePrefab(tier), BiomeNames[tier] + " builder's hammer",
                        "The vanilla pieces plus the Builder's " + BiomeNames[tier] + " pieces only, for a shorter build menu.",
                        s => OwnTable(s, tier + 1));
                    Content.AddRecipe(BiomePrefab(tier), station, 1, 1, s_cost[tier].Value, "Building", TierLevelFromConfig(tier));
                }
            }

            // Each Builder hammer gets its own (initially empty) copy of the source piece table.
            static void OwnTable(ItemDrop.ItemData.SharedData s, int slot)
            {
                // Items without a build piece table are left untouched.
                if (s == null || s.m_buildPieces == null) return;
                // A slot's table is created only once; later calls for the same slot reuse it, so
                // every item on that slot shares one table.
                if (s_tables[slot] == null)
                {
                    if (s_holder == null)
                    {
                        s_holder = new GameObject("CyveNix_BuilderHammers");
                        // Inactive, so the instantiated table copies beneath it stay inactive in
                        // the scene, and it is kept across scene loads.
                        s_holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(s_holder);
                    }
                    // The first source table seen is cloned with its settings; its piece list is
                    // then replaced by an empty one, so the hammer starts with no pieces. For slot
                    // 0 the copy is named "_BuilderPieceTable_Master".
                    GameObject copy = UnityEngine.Object.Instantiate(s.m_buildPieces.gameObject, s_holder.transform, false);
                    copy.name = "_BuilderPieceTable_" + (slot == 0 ? "Master" : BiomeKeys[slot - 1]);
                    s_tables[slot] = copy.GetComponent<PieceTable>();
                    s_tables[slot].m_pieces = new List<GameObject>();
                }
                // From here on the item's shared data points at the private table instead of the
                // source one.
                s.m_buildPieces = s_tables[slot];
            }

            // Comma list of names; a trailing * matches by prefix.
            static bool Matches(string name, string list)
            {
                // A null list matches nothing; entries are trimmed, blanks are skipped and
                // comparison is ordinal, so case matters. With "VRH_vd_*,piece_workbench",
                // "VRH_vd_wall" matches by prefix while "piece_workbench2" does not, and a lone
                // "*" matches every name.
                foreach (string raw in (list ?? "").Split(','))
                {
                    string entry = raw.Trim();
                    if (entry.Length == 0) continue;
                    if (entry.EndsWith("*", StringComparison.Ordinal)
                        ? name.StartsWith(entry.Substring(0, entry.Length - 1), StringComparison.Ordinal)
                        : name == entry)
                        return true;
                }
                return false;
            }

            static PieceTable ToolTable(ObjectDB db, string item)
            {
                // Returns null when the item is not in the DB or lacks an ItemDrop with shared
                // data; otherwise it returns the tool's build piece table, which may itself be
                // null.
                GameObject prefab = db.GetItemPrefab(item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
                return drop.m_itemData.m_shared.m_buildPieces;
            }
        }
    }
}
