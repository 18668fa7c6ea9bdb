/*
 * Grants per-player stat bonuses that grow with profession level, builds lit materials for baked
 * workbench surfaces, and sorts build pieces between the vanilla Hammer and the Builder piece
 * tables. Bind reads the config and parses each power's profession list. Strength turns profession
 * levels into a 0-to-1 progress value, Bonus scales that by the power's amount, and the Harmony
 * postfixes in PowerPatches multiply the game's own values by it. Until Bind has run, every power
 * reads as zero. Hammers.Apply rebuilds the Builder tables from scratch on each of four game
 * hooks, so calling it more than once is expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyveNix
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Signature powers: each profession gives one personal power on its own stat. When several of your professions give the same power, it counts once: the strongest one is your power, and each further profession that gives it adds a small share of it.
        internal static class Powers
        {
            /// <summary>
            /// One configurable power. The defaults are set when the object is built, Bind fills
            /// Profs and Amount, and List holds the parsed profession names.
            /// </summary>
            internal sealed class Power
            {
                public string Key;
                public string Name;
                public string Text;           // the stat it works on
                public string DefaultProfs;   // ',' separated
                public float DefaultAmount;   // the bonus at full strength, as a fraction
                public ConfigEntry<string> Profs;
                public ConfigEntry<float> Amount;
                /// <summary>
                /// Starts empty, so before Bind runs Strength returns 0 and Line finds no match.
                /// </summary>
                public string[] List = new string[0];   // parsed professions

            }

            /// <summary>
            /// Each DefaultAmount is the fraction applied at full strength; for example, Speed at
            /// full strength multiplies run speed by 1.10.
            /// </summary>
            internal static readonly Power Speed = new Power { Key = "FleetFoot", Name = "Fleet foot", Text = "run speed", DefaultProfs = "Exploration", DefaultAmount = 0.10f };
            internal static readonly Power Armor = new Power { Key = "FittedArmor", Name = "Fitted armor", Text = "armor from what you wear", DefaultProfs = "Blacksmithing", DefaultAmount = 0.10f };
            internal static readonly Power Discipline = new Power { Key = "WeaponDiscipline", Name = "Weapon discipline", Text = "less stamina for attacks and blocks", DefaultProfs = "Weaponsmithing", DefaultAmount = 0.15f };
            internal static readonly Power Footing = new Power { Key = "SureFooted", Name = "Sure-footed", Text = "less fall damage", DefaultProfs = "Building", DefaultAmount = 0.50f };
            internal static readonly Power Stomach = new Power { Key = "IronStomach", Name = "Iron stomach", Text = "longer-lasting food", DefaultProfs = "Cooking", DefaultAmount = 0.10f };
            internal static readonly Power Water = new Power { Key = "Waterborn", Name = "Waterborn", Text = "swim speed (and 2x that less swim stamina)", DefaultProfs = "Fishing", DefaultAmount = 0.15f };
            internal static readonly Power Eitr = new Power { Key = "EitrWell", Name = "Eitr well", Text = "eitr regeneration", DefaultProfs = "Jewelcrafting", DefaultAmount = 0.15f };
            internal static readonly Power Hardy = new Power { Key = "Hardy", Name = "Hardy", Text = "health regeneration", DefaultProfs = "Ranching", DefaultAmount = 0.10f };
            internal static readonly Power SeaLegs = new Power { Key = "SeaLegs", Name = "Sea legs", Text = "stamina regeneration", DefaultProfs = "Sailing", DefaultAmount = 0.15f };
            /// <summary>
            /// Bind, Describe and Line loop over this array, so a Power left out of it gets no
            /// config entries and never applies.
            /// </summary>
            internal static readonly Power[] All = { Speed, Armor, Discipline, Footing, Stomach, Water, Eitr, Hardy, SeaLegs };
            private static ConfigEntry<bool> s_on;
            private static ConfigEntry<int> s_start;
            private static ConfigEntry<int> s_full;
            private static ConfigEntry<float> s_extra;
            /// <summary>
            /// Reads SEMan's private m_character field; Owner wraps this call.
            /// </summary>
            private static readonly AccessTools.FieldRef<SEMan, Character> s_owner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

            /// <summary>
            /// Must run before any bonus can apply, because Strength and Line check s_on for null
            /// and return nothing until it is set.
            /// </summary>
            internal static void Bind(ConfigFile cfg)
            {
                s_on = cfg.Bind("Signature Powers", "Enabled", true, "One personal power per profession, each on its own stat. A player whose professions share a power gets the best one, never the sum. Server-locked.");
                s_start = cfg.Bind("Signature Powers", "StartLevel", 0, "Profession level where a power starts (0%). Fentetor Nov 15: powers grow over the whole 1-100 range.");
                s_full = cfg.Bind("Signature Powers", "FullLevel", 100, "Profession level where a power is at full strength.");
                s_extra = cfg.Bind("Signature Powers", "ExtraShare", 0.10f, "When several of your professions give the same power, only the best is active; each further one adds just this share of it (0.10 = +10%).");
                foreach (Power p in All)
                {
                    p.Profs = cfg.Bind("Signature Powers", p.Key + "Professions", p.DefaultProfs, p.Name + ": professions that give it (',' - with several, the best one counts, they never add up). Profession names: " + string.Join(", ", Rules.All) + " (Jewelcrafting = Mystic Crafting).");
                    p.Amount = cfg.Bind("Signature Powers", p.Key, p.DefaultAmount, p.Name + " at full strength (0.10 = 10% " + p.Text + "). 0 = off.");
                    p.List = Split(p.Profs.Value);
                }
                // SettingChanged fires for any entry in the file, so every list is parsed again
                // and List stays in step with edited values.
                cfg.SettingChanged += (s, e) => { foreach (Power p in All) p.List = Split(p.Profs.Value); };
            }

            /// <summary>
            /// Treats a null string as empty, then trims and normalizes each comma-separated part.
            /// It drops parts that normalize to null and keeps repeated names once, in first-seen
            /// order.
            /// </summary>
            private static string[] Split(string raw)
            {
                List<string> l = new List<string>();
                foreach (string part in (raw ?? "").Split(','))
                {
                    string n = Rules.Normalize(part.Trim());
                    if (n != null && !l.Contains(n)) l.Add(n);
                }
                return l.ToArray();
            }

            // Your strength on one power: the strongest progress among your professions that offer it, plus ExtraShare of that for each additional contributing one.
            internal static float Strength(Player pl, Power p)
            {
                // Returns 0 when powers are off or unbound, when the amount is not positive, or
                // when no profession gives this power.
                if (pl == null || s_on == null || !s_on.Value || p.Amount == null || p.Amount.Value <= 0f || p.List.Length == 0) return 0f;
                // Span is at least 1, so a FullLevel at or below StartLevel cannot divide by zero;
                // any level above the start then counts as full.
                int span = Mathf.Max(1, s_full.Value - s_start.Value);
                float best = 0f;
                // Starts at -1 so the first contributing profession counts as the best rather than
                // as an extra. If none contribute, Max(0, extras) clamps it back to zero.
                int extras = -1;
                foreach (string prof in p.List)
                {
                    // Progress per profession is clamped to 0..1. With start 0 and full 100, level
                    // 60 gives 0.6.
                    float t = Mathf.Clamp01((Api.PerkLevelOf(pl, prof) - s_start.Value) / (float)span);
                    if (t > 0f) extras++;
                    if (t > best) best = t;
                }
                // Can exceed 1. Levels 60 and 30 with ExtraShare 0.10 give best 0.6 and one extra,
                // so 0.6 × 1.1 = 0.66. A negative ExtraShare is treated as 0.
                return best * (1f + Mathf.Max(0, extras) * Mathf.Max(0f, s_extra.Value));
            }

            /// <summary>
            /// Strength already returns 0 for a null or non-positive amount, so this check only
            /// guards the multiply. A strength of 0.66 with amount 0.10 gives 0.066.
            /// </summary>
            internal static float Bonus(Player pl, Power p)
            {
                return Strength(pl, p) * (p.Amount != null ? p.Amount.Value : 0f);
            }

            /// <summary>
            /// Returns null for a null SEMan, for a character that is not a Player, or on any
            /// exception. Bonus(null) is 0, so the patches then leave values unchanged.
            /// </summary>
            private static Player Owner(SEMan se)
            {
                try { return se != null ? s_owner(se) as Player : null; }
                catch { return null; }
            }

            // The powers that are currently working for this player, one per line.
            internal static string Describe(Player pl)
            {
                // Lists only powers with a positive bonus; returns an empty string when there are
                // none.
                List<string> l = new List<string>();
                foreach (Power p in All)
                {
                    float b = Bonus(pl, p);
                    // The bonus is rounded to whole percent, so 0.066 shows as "+7%".
                    if (b > 0f) l.Add(p.Name + " +" + Mathf.RoundToInt(b * 100f) + "% " + p.Text);
                }
                return string.Join("\n", l.ToArray());
            }

            // The inspect lines for one profession (nothing when it gives no power).
            internal static string Line(string prof, int level)
            {
                // Returns null when powers are off or Bind has not run.
                if (s_on == null || !s_on.Value) return null;
                List<string> l = new List<string>();
                int span = Mathf.Max(1, s_full.Value - s_start.Value);
                foreach (Power p in All)
                {
                    // The profession must match the normalized spelling stored in List.
                    if (Array.IndexOf(p.List, prof) < 0 || p.Amount.Value <= 0f) continue;
                    // Progress here comes from the level passed in and ignores extra shares. Level
                    // 40 with amount 0.15 over 0-100 shows "now +6%".
                    float t = Mathf.Clamp01((level - s_start.Value) / (float)span);
                    // The other professions giving this power are named through Rules.Display;
                    // with a single profession the note stays empty.
                    string note = p.List.Length > 1 ? " (shared with " + string.Join(", ", Array.FindAll(p.List, x => x != prof).Select(Rules.Display).ToArray()) + ": only the best is active, each other one adds " + Mathf.RoundToInt(s_extra.Value * 100f) + "%)" : "";
                    l.Add("<b>Signature power - " + p.Name + "</b>: +" + Mathf.RoundToInt(p.Amount.Value * 100f) + "% " + p.Text + " at level " + s_full.Value + ", growing from level " + s_start.Value + " (now +" + Mathf.RoundToInt(t * p.Amount.Value * 100f) + "%)" + note + ". Personal; the same power from another profession never adds up.");
                }
                // Returns null rather than an empty string when this profession gives no power.
                return l.Count > 0 ? string.Join("\n", l.ToArray()) : null;
            }

            /// <summary>
            /// Each postfix adjusts the value the game has just computed. Increases multiply by 1 +
            /// bonus; reductions multiply by 1 - Clamp01(bonus), so the result never turns
            /// negative.
            /// </summary>
            [HarmonyPatch]
            internal static class PowerPatches
            {
                [HarmonyPatch(typeof(Player), "GetRunSpeedFactor"), HarmonyPostfix]
                private static void Run(Player __instance, ref float __result)
                {
                    float b = Powers.Bonus(__instance, Powers.Speed);
                    if (b > 0f) __result *= 1f + b;
                }

                [HarmonyPatch(typeof(Player), "GetBodyArmor"), HarmonyPostfix]
                private static void BodyArmor(Player __instance, ref float __result)
                {
                    float b = Powers.Bonus(__instance, Powers.Armor);
                    if (b > 0f) __result *= 1f + b;
                }

                [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage"), HarmonyPostfix]
                private static void AttackStamina(SEMan __instance, ref float staminaUse)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.Discipline);
                    // Clamp01 keeps the factor within 0..1 even when extra shares or a large
                    // Amount push the bonus past 1.
                    if (b > 0f) staminaUse *= 1f - Mathf.Clamp01(b);
                }

                [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage"), HarmonyPostfix]
                private static void BlockStamina(SEMan __instance, ref float staminaUse)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.Discipline);
                    if (b > 0f) staminaUse *= 1f - Mathf.Clamp01(b);
                }

                [HarmonyPatch(typeof(SEMan), "ModifyFallDamage"), HarmonyPostfix]
                private static void Fall(SEMan __instance, ref float damage)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.Footing);
                    // The default Footing amount of 0.50 halves fall damage at full strength.
                    if (b > 0f) damage *= 1f - Mathf.Clamp01(b);
                }

                // Waterborn: twice its share less swim stamina.
                [HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage"), HarmonyPostfix]
                private static void SwimStamina(SEMan __instance, ref float staminaUse)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.Water);
                    // The share is doubled: a bonus of 0.15 multiplies swim stamina use by 0.70,
                    // and a bonus of 0.5 or more removes it entirely.
                    if (b > 0f) staminaUse *= 1f - Mathf.Clamp01(b * 2f);
                }

                [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods"), HarmonyPostfix]
                private static void SwimSpeed(SEMan __instance, ref float speed)
                {
                    Player pl = Owner(__instance);
                    // This speed hook runs for all movement, so the bonus only applies while the
                    // owner is swimming.
                    if (pl == null || !pl.IsSwimming()) return;
                    float b = Powers.Bonus(pl, Powers.Water);
                    if (b > 0f) speed *= 1f + b;
                }

                [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen"), HarmonyPostfix]
                private static void EitrRegen(SEMan __instance, ref float eitrMultiplier)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.Eitr);
                    if (b > 0f) eitrMultiplier *= 1f + b;
                }

                [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen"), HarmonyPostfix]
                private static void HealthRegen(SEMan __instance, ref float regenMultiplier)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.Hardy);
                    if (b > 0f) regenMultiplier *= 1f + b;
                }

                [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen"), HarmonyPostfix]
                private static void StaminaRegen(SEMan __instance, ref float staminaMultiplier)
                {
                    float b = Powers.Bonus(Owner(__instance), Powers.SeaLegs);
                    if (b > 0f) staminaMultiplier *= 1f + b;
                }

                // Iron stomach: the food just eaten lasts longer; this only stretches the duration.
                [HarmonyPatch(typeof(Player), "EatFood"), HarmonyPostfix]
                private static void Eat(Player __instance, ItemDrop.ItemData item, bool __result, List<Player.Food> ___m_foods)
                {
                    // Acts only when the eat succeeded and the food list could be read.
                    if (!__result || item == null || ___m_foods == null) return;
                    float b = Powers.Bonus(__instance, Powers.Stomach);
                    if (b <= 0f) return;
                    // Finds the eaten food by its shared item name.
                    foreach (Player.Food f in ___m_foods)
                        if (f != null && f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name)
                            f.m_time = Mathf.Min(f.m_time * (1f + b), item.m_shared.m_foodBurnTime * (1f + b));
                }
            }
        }

        /// <summary>
        /// A per-connection record; Host and Name start as empty strings, not null.
        /// </summary>
        private sealed class Conn
        {
            public bool Hello;
            public string Host = string.Empty;
            public string Name = string.Empty;
        }

        /// <summary>
        /// Finds a bench's body material and builds the material used for its baked atlas surfaces.
        /// </summary>
        internal static class BenchSurface
        {
            // The bench's own body mesh: its opaque Custom/Piece material with a main texture, or null.
            private static Material Body(Transform child)
            {
                MeshRenderer r = child != null ? child.GetComponent<MeshRenderer>() : null;
                if (r == null) return null;
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.shader != null && m.shader.name == "Custom/Piece" && m.renderQueue <= 2500 && m.HasProperty("_MainTex")) return m;
                return null;
            }

            internal static Material FindBody(GameObject bench)
            {
                // No graphics device (dedicated server): nothing to look up.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
                // Tries the high-detail body first, then the low-detail one.
                return Body(bench.transform.Find("New/high")) ?? Body(bench.transform.Find("New/low"));
            }

            // The lit material for one baked surface: a copy of the bench's body material, otherwise a fresh Custom/Piece or Standard one.
            internal static Material Create(GameObject bench, Material wood, Texture2D atlas)
            {
                Material material;
                if (wood != null)
                {
                    // Copying keeps the body's shader and settings and leaves the bench's own
                    // material untouched.
                    material = new Material(wood);
                }
                else
                {
                    Shader shader = Shader.Find("Custom/Piece") ?? Shader.Find("Standard");
                    // With neither shader found, returns null after a warning, so callers must
                    // handle null.
                    if (shader == null) { Warn(bench.name + ": no lit bench shader available."); return null; }
                    material = new Material(shader);
                    Warn(bench.name + ": workbench body material unavailable; using " + shader.name + ".");
                }
                material.name = bench.name;
                material.SetTexture("_MainTex", atlas);
                // Scale and offset are reset so the atlas maps one-to-one onto the baked UVs.
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                // The old normal map is cleared and its keyword switched off, so body bumps are
                // not drawn over the atlas.
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
                material.DisableKeyword("_NORMALMAP");
                if (material.HasProperty("_ValueNoise")) material.SetFloat("_ValueNoise", 0f);
                // A cutoff of 0 keeps alpha testing from discarding any atlas texels.
                if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0f);
                // The atlas must not be null, since its name is read here.
                Note(bench.name + ": bench material " + material.shader.name + " from " + (wood != null ? wood.name : "shader defaults") + ", atlas " + atlas.name + ".");
                return material;
            }
        }

        internal static partial class Hammers
        {
            // The eight biome tiers.
            internal static readonly string[] BiomeKeys = { "Meadows", "BlackForest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
            /// <summary>
            /// BiomeNames and DefaultCosts run in the same order as BiomeKeys, one entry per tier.
            /// </summary>
            private static readonly string[] BiomeNames = { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };
            private static readonly string[] DefaultCosts = { "Wood:3,Stone:2", "RoundLog:3,Bronze:1", "ElderBark:3,Iron:1", "FineWood:3,Silver:1", "FineWood:3,BlackMetal:1", "YggdrasilWood:3,BlackMarble:2", "Blackwood:3,FlametalNew:1", "Frostwood:3,Ice:1" };
            private static readonly ConfigEntry<string>[] s_cost = new ConfigEntry<string>[8];
            /// <summary>
            /// Tier t uses index t + 1.
            /// </summary>
            private static readonly PieceTable[] s_tables = new PieceTable[9];   // [0] every Builder piece, [1..8] one table per biome tier

            [HarmonyPatch]
            internal static class HammerPatches
            {
                /// <summary>
                /// All four hooks call Apply. Priority.Last makes each run after other postfixes on
                /// the same method, and a run that exits early is retried at the next hook.
                /// </summary>
                [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
                private static void SceneAwake()
                {
                    // The scene and world hooks have no ObjectDB argument, so they use the live
                    // instance.
                    try { if (ObjectDB.instance != null) Hammers.Apply(ObjectDB.instance); }
                    catch (Exception e) { Api.Oops("CyveNix/Hammers.cs", e); }
                }

                [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
                private static void DbAwake(ObjectDB __instance)
                {
                    try { Hammers.Apply(__instance); }
                    catch (Exception e) { Api.Oops("CyveNix/Hammers.cs", e); }
                }

                // Re-apply once the world starts.
                [HarmonyPatch(typeof(ZoneSystem), "Start"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
                private static void WorldStart()
                {
                    try { if (ObjectDB.instance != null) Hammers.Apply(ObjectDB.instance); }
                    catch (Exception e) { Api.Oops("CyveNix/Hammers.cs", e); }
                }

                [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
                private static void DbCopy(ObjectDB __instance)
                {
                    try { Hammers.Apply(__instance); }
                    catch (Exception e) { Api.Oops("CyveNix/Hammers.cs", e); }
                }
            }

            internal static void Apply(ObjectDB db)
            {
                // Exits until the database holds items, Wood included, and the first Builder table
                // exists.
                if (s_on == null || !s_on.Value || db == null || db.m_items == null || db.GetItemPrefab("Wood") == null || s_tables[0] == null) return;
                if (s_vanillaItems == null || s_vanillaPieces == null) return;   // gates not snapshot yet (will retry on next ObjectDB)
                if (!GatesEnabled) return;
                PieceTable vanilla = ToolTable(db, "Hammer");
                if (vanilla == null) return;
                // The candidates are the vanilla Hammer's pieces, the pieces already on the
                // Builder table, and the pieces of the extra tools, each counted once.
                List<GameObject> all = new List<GameObject>(vanilla.m_pieces);
                // Builder-table pieces are included because earlier runs moved them off the
                // vanilla Hammer and the tables are cleared below.
                foreach (GameObject g in s_tables[0].m_pieces) if (g != null && !all.Contains(g)) all.Add(g);
                foreach (string raw in (s_extraTools.Value ?? "").Split(','))   // the pieces of the extra tools join too
                {
                    PieceTable extra = raw.Trim().Length > 0 ? ToolTable(db, raw.Trim()) : null;
                    if (extra == null) continue;
                    foreach (GameObject g in extra.m_pieces) if (g != null && !all.Contains(g)) all.Add(g);
                }
                foreach (PieceTable t in s_tables) if (t != null) t.m_pieces.Clear();
                int shared = 0;
                int[] counts = new int[BiomeKeys.Length];
                List<GameObject> kept = new List<GameObject>();   // vanilla pieces stay on the vanilla Hammer and go on every Builder table too
                List<KeyValuePair<GameObject, int>> gated = new List<KeyValuePair<GameObject, int>>();   // Building-gated pieces with their biome tier
                foreach (GameObject prefab in all)
                {
                    Piece p = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (p == null) continue;
                    // Vanilla pieces are kept only if they are on the vanilla Hammer; they stay
                    // there and are also copied onto every Builder table.
                    if (VanillaPiece(prefab.name))
                    {
                        if (vanilla.m_pieces.Contains(prefab)) kept.Add(prefab);
                        continue;
                    }
                    // The builder bench, pieces matching the keep list, and ships are forced onto
                    // the vanilla Hammer and left off the Builder tables.
                    if (prefab.name == "VP_BuilderBench" || Matches(prefab.name, s_keep.Value) || prefab.GetComponent<Ship>() != null)
                    {
                        if (!vanilla.m_pieces.Contains(prefab)) vanilla.m_pieces.Add(prefab);
                        continue;
                    }
                    Gate g = GateOf(p);
                    // Pieces gated by any other profession, or by none, are left off the Builder
                    // tables.
                    if (g == null || g.Prof != "Building") continue;
                    // Clamped to 0..7, so tier + 1 always falls within the nine table slots.
                    int tier = Mathf.Clamp(g.TierIndex, 0, 7);
                    gated.Add(new KeyValuePair<GameObject, int>(prefab, tier));
                    // Counts only pieces actually removed in this run; a repeated run counts 0.
                    if (vanilla.m_pieces.Remove(prefab)) shared++;
                }
                // Kept pieces go onto every table, including slot 0.
                foreach (PieceTable table in s_tables) if (table != null) table.m_pieces.AddRange(kept);
                foreach (KeyValuePair<GameObject, int> item in gated)
                {
                    // Each gated piece goes on the all-pieces table and on its own tier table; a
                    // tier 2 (Swamp) piece lands in slot 3.
                    s_tables[0].m_pieces.Add(item.Key);
                    if (s_tables[item.Value + 1] != null) s_tables[item.Value + 1].m_pieces.Add(item.Key);
                    counts[item.Value]++;
                }
                int retired = 0;
                // When enabled, switches off each enabled recipe whose item name matches the extra
                // tools list and counts it.
                if (s_retire.Value)
                    foreach (Recipe r in db.m_recipes)
                        if (r != null && r.m_item != null && r.m_enabled && Matches(r.m_item.gameObject.name, s_extraTools.Value)) { r.m_enabled = false; retired++; }
                string summary = gated.Count + " Builder pieces on the Builder hammers (" + shared + " taken off the vanilla Hammer; per biome " + string.Join("/", Array.ConvertAll(counts, x => x.ToString())) + "); vanilla Hammer keeps " + vanilla.m_pieces.Count + "; " + retired + " extra tool recipe(s) switched off.";
                // Logs only when the summary changes, so repeated runs stay quiet.
                if (summary != s_logged) { s_logged = summary; Note("builder hammers: " + summary); }
            }
        }
    }
}
