/*
 * Draws the professions window in the inventory screen with Unity's immediate-mode GUI, and hooks
 * a recycling mod and a blacksmithing mod through Harmony. It also holds the shared static state
 * those features read, and binds the profession bench settings. Each frame OnGUI builds the
 * styles, scales the view and calls DrawWindow, which lists professions and hands the selected one
 * to DrawDetails; the Choose and Drop buttons there call SendPick and SendDrop. BindReclaim
 * supplies the radius and portal-metal settings that the recycling hooks read, and both hooks
 * treat an unbound setting as no limit. ProfessionBenches.Bind must run before RuleFor can return
 * a bench rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    [BepInPlugin("fentetor.draravo.professions", "CyveNix", "0.9.20")]
    [BepInDependency("com.orianaventure.mod.WorldAdvancementProgression", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.blacksmithing", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds every GUIStyle once and reuses it across frames, rebuilding all of them if a
        /// checked style or background texture has become null.
        /// </summary>
        private static void Styles()
        {
            // Checking the textures as well as the flag lets the styles come back after Unity has
            // destroyed their textures, which then compare equal to null.
            if (s_styled && s_win != null && s_win.normal.background != null && s_row != null &&
                s_row.normal.background != null) return;
            s_styled = true;
            // One gold tint is shared by the heading, the titles, reached perk levels and the
            // button text.
            var gold = new Color(0.8f, 0.67f, 0.39f);
            s_win = new GUIStyle(GUI.skin.box) { padding = new RectOffset(16, 16, 12, 12) };
            s_win.normal.background = Tex(new Color(0.03f, 0.035f, 0.047f, 0.97f));
            s_head = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold };
            s_head.normal.textColor = gold;
            s_title = new GUIStyle(GUI.skin.label) { fontSize = 21, fontStyle = FontStyle.Bold, wordWrap = true };
            s_title.normal.textColor = gold;
            s_text = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = true };
            s_text.normal.textColor = new Color(0.89f, 0.91f, 0.93f);
            // The dim, gold and small styles copy s_text, so they keep its word wrap and rich text
            // and change only colour, weight or size.
            s_dim = new GUIStyle(s_text);
            s_dim.normal.textColor = new Color(0.6f, 0.66f, 0.71f);
            s_gold = new GUIStyle(s_text) { fontStyle = FontStyle.Bold };
            s_gold.normal.textColor = gold;
            s_small = new GUIStyle(s_text) { fontSize = 14 };
            s_row = new GUIStyle(GUI.skin.button)
            {
                fontSize = 16, alignment = TextAnchor.MiddleLeft, richText = true,
                padding = new RectOffset(10, 10, 6, 6)
            };
            s_row.normal.background = Tex(new Color(0.09f, 0.11f, 0.14f, 1f));
            s_row.hover.background = Tex(new Color(0.15f, 0.18f, 0.22f, 1f));
            s_row.normal.textColor = s_row.hover.textColor = new Color(0.89f, 0.91f, 0.93f);
            // The selected-row style copies the row style and gives the normal and hover states
            // the same lighter background, so a selected row does not change on hover.
            s_rowSel = new GUIStyle(s_row);
            s_rowSel.normal.background = s_rowSel.hover.background = Tex(new Color(0.22f, 0.27f, 0.33f, 1f));

            s_btn = new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Bold, padding = new RectOffset(14, 14, 8, 8) };
            s_btn.normal.background = Tex(new Color(0.13f, 0.16f, 0.2f, 1f));
            s_btn.hover.background = Tex(new Color(0.2f, 0.24f, 0.3f, 1f));
            s_btn.normal.textColor = s_btn.hover.textColor = gold;
        }

        /// <summary>
        /// Draws nothing unless the feature is active, a local player exists and the inventory is
        /// open. When closed it shows a single button at the top centre; when open it shows the
        /// full window centred on screen.
        /// </summary>
        private void OnGUI()
        {
            if (!s_active || Player.m_localPlayer == null || !InventoryGui.IsVisible()) return;
            try
            {
                Styles();
                // A negative depth places this GUI in front of other OnGUI drawing that has a
                // higher depth.
                GUI.depth = -100;
                // Keep every number readable: the window is laid out in "UI units" (the size it
                // would be on a 1080p screen) and scaled up by Screen/1080 and then by UiScale, so
                // the wording is the same at 1080p, 1440p, 4K and 21:9, and bigger again on request.
                float scale = Mathf.Max(0.5f, Screen.height / 1080f) * s_uiScale.Value;
                Matrix4x4 prev = GUI.matrix;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                // W and H are the screen size in UI units, so the layout below never uses pixels;
                // at 1920x1080 and scale 1 they are 1920 and 1080.
                float W = Screen.width / scale, H = Screen.height / scale;

                if (!s_open)
                {
                    var bt = new Rect(W * 0.5f - 90f, 8f, 180f, 40f);
                    if (GUI.Button(bt, "Professions", s_btn)) OpenWindow();
                }
                else
                {
                    // At 1920x1080 the window is 980 by 680 UI units with its corner at 470,200.
                    // On a smaller view it shrinks to leave 20 units on each side.
                    float ww = Mathf.Min(980f, W - 40f), wh = Mathf.Min(680f, H - 40f);
                    s_rect = new Rect((W - ww) * 0.5f, (H - wh) * 0.5f, ww, wh);
                    GUILayout.BeginArea(s_rect, s_win);
                    DrawWindow(ww, wh);
                    GUILayout.EndArea();
                }
                GUI.matrix = prev;
            }
            catch (Exception ex)
            {
                Warn("window: " + ex.Message);
                // Closing the window means the next frame shows only the open button, so one
                // failing draw does not repeat its warning every frame.
                s_open = false; // better no window than a broken one every frame
            }
        }

        /// <summary>
        /// Lays out the header, a status line, the profession list on the left and the details of
        /// the selected profession on the right.
        /// </summary>
        private static void DrawWindow(float ww, float wh)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Professions", s_head);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", s_btn, GUILayout.Width(100))) s_open = false;
            GUILayout.EndHorizontal();

            // The admin text appears once the slot count is at least the number of professions;
            // with eight professions, a max of 8 or more shows it.
            string status = "You have " + s_chosen.Count + " of " + s_max +
                            (s_max > Rules.All.Length - 1 ? " (admin: every profession allowed)" : "") +
                            ". Professions you don't have stop at their cap.";
            // The drop timer is only mentioned when dropping is enabled and the player holds at
            // least one profession. A positive wait is shown as a duration, and zero or less reads
            // as "can drop now".
            if (s_canDrop && s_chosen.Count > 0)
            {
                long cd = DropWait();
                status += cd > 0 ? " You can drop one again in " + Rules.Duration(cd) + "."
                    : " You can drop one now (then wait a week).";
            }
            // Portals.Status may return null, in which case nothing about portals is added.
            string road = Portals.Status();
            if (road != null) status += " " + road + ".";
            GUILayout.Label(status, s_small);

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(300f));
            foreach (string p in Rules.All)
            {
                bool mine = s_chosen.Contains(p);
                // The level is floored for display, so 24.9 shows as 24.
                int lv = Mathf.FloorToInt(LocalLevel(p));
                // Rows for held professions are bold and marked as yours; the others show their
                // cap in a muted colour.
                string lab = (mine ? "<b>" : "") + Rules.Display(p) + (mine ? "</b>" : "") +
                             "   " + lv + (mine ? "  <color=#ffd27a>yours</color>" : "  <color=#8c857a>cap " + CapOf(p) + "</color>");
                // With nothing selected, the first profession listed becomes the selection, so the
                // details pane is never empty once the list has entries.
                if (s_sel == null) s_sel = p;
                bool clicked = GUILayout.Button(lab, s_sel == p ? s_rowSel : s_row, GUILayout.Height(40f));
                if (clicked)
                {
                    // A new selection clears any pending drop confirmation and scrolls the details
                    // back to the top, so a confirmation never carries over to another profession.
                    s_sel = p;
                    s_confirmDrop = null;
                    s_scroll = Vector2.zero;
                }
            }
            GUILayout.EndVertical();

            GUILayout.Space(14f);
            GUILayout.BeginVertical();
            DrawDetails(s_sel);
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Shows one profession: its action buttons, its cap or ownership, who holds it, its perk
        /// ladder, its unlocked actions and the tier gate levels. A null profession draws nothing.
        /// </summary>
        private static void DrawDetails(string prof)
        {
            if (prof == null) return;
            bool mine = s_chosen.Contains(prof);
            int lv = Mathf.FloorToInt(LocalLevel(prof));

            GUILayout.BeginHorizontal();
            GUILayout.Label(Rules.Display(prof) + "  -  level " + lv, s_title);
            GUILayout.FlexibleSpace();
            // Choose appears only for a profession the player lacks while a slot is free. Drop
            // appears only for a held profession when dropping is allowed.
            if (!mine && s_chosen.Count < s_max)
            {
                if (GUILayout.Button("Choose", s_btn, GUILayout.Width(150f))) SendPick(prof);
            }
            else if (mine && s_canDrop)
            {
                // Dropping takes two clicks: Drop sets s_confirmDrop, then Confirm drop sends the
                // request and Cancel clears it. The warning below is shown only while a
                // confirmation is pending.
                if (s_confirmDrop == prof)
                {
                    if (GUILayout.Button("Confirm drop", s_btn, GUILayout.Width(170f)))
                    {
                        SendDrop(prof);
                        s_confirmDrop = null;
                    }
                    if (GUILayout.Button("Cancel", s_btn, GUILayout.Width(110f))) s_confirmDrop = null;
                }
                else if (DropWait() <= 0)
                {
                    if (GUILayout.Button("Drop", s_btn, GUILayout.Width(110f))) s_confirmDrop = prof;
                }
            }
            GUILayout.EndHorizontal();

            if (s_confirmDrop == prof)
                GUILayout.Label("<color=#ff9a6a>Dropping " + Rules.Display(prof) + " brings it back down to " +
                                CapOf(prof) + " and you can't drop another for a week.</color>", s_text);

            GUILayout.Label(mine ? "Your profession: no level limit."
                : s_chosen.Count < s_max ? "Not yours: it stops at " + CapOf(prof) + ". Choose it to go higher and unlock its perks."
                : "Not yours: it stops at " + CapOf(prof) + ". You have no free profession slots.", s_small);
            GUILayout.Label(HoldersLine(prof), s_small);

            GUILayout.Space(6f);
            s_scroll = GUILayout.BeginScrollView(s_scroll);
            // Profession ladders come from Api.Ladders; without an entry for this profession only
            // the not-installed note is shown.
            if (Api.Ladders.TryGetValue(prof, out Api.Ladder lad))
            {
                if (!string.IsNullOrEmpty(lad.Summary))
                {
                    GUILayout.Label(lad.Summary, s_text);
                    GUILayout.Space(6f);
                }
                // Unheld professions are shown at level 0 while the feature is active, so their
                // perks and powers all appear unreached.
                string pwr = Powers.Line(prof, mine || !s_active ? lv : 0);
                if (pwr != null)
                {
                    GUILayout.Label(pwr, s_text);
                    GUILayout.Space(6f);
                }
                int showLv = mine || !s_active ? lv : 0;
                foreach (Api.Perk perk in lad.Perks)
                {
                    // A perk counts as reached when the shown level is at or above its level.
                    // Reached perks use gold and bold, the rest use the dim style.
                    bool reached = showLv >= perk.Level;
                    GUILayout.BeginHorizontal();
                    // The invariant culture keeps the level number free of locale-specific
                    // formatting.
                    GUILayout.Label(perk.Level.ToString(System.Globalization.CultureInfo.InvariantCulture), reached ? s_gold : s_dim, GUILayout.Width(44f));
                    GUILayout.Label((reached ? "<b>" + perk.Name + "</b>" : perk.Name) + ":  " + perk.Text, reached ? s_text : s_dim);
                    GUILayout.EndHorizontal();
                    GUILayout.Space(4f);
                }
            }
            else GUILayout.Label("The perk mod for this profession isn't installed.", s_dim);

            // Action buttons appear only for a held profession whose level has reached the
            // action's level.
            foreach (Content.ActionSpec a in Content.Actions)
            {
                if (a.Prof != prof) continue;
                if (!mine || lv < a.Level) continue;
                GUILayout.Space(6f);
                if (GUILayout.Button(a.Label, s_btn, GUILayout.ExpandWidth(false)))
                {
                    string err = null;
                    // Run returns an error message or null. A thrown exception is only logged, and
                    // a non-empty message is shown to the player.
                    try { err = a.Run(); } catch (Exception ex) { Warn(a.Label + ": " + ex.Message); }
                    if (!string.IsNullOrEmpty(err)) Say(err, true);
                }
            }

            GUILayout.Space(8f);
            // s_levels holds eight levels, listed in the same order as the eight regions named
            // after them.
            GUILayout.Label("Tier gates for modded items: " +
                string.Join(" / ", Array.ConvertAll(s_levels, x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))) +
                " (Meadows, Black Forest, Swamp, Mountains, Plains, Mistlands, Ashlands, Deep North).",
                s_dim);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Binds the recycling settings. The radius defaults to 3500 metres, and 0 or less turns
        /// the distance limit off.
        /// </summary>
        internal void BindReclaim()
        {
            s_reclaimRadius = Config.Bind("Recycle N Reclaim", "MaxDistanceFromCentre", 3500f,
                "Recycling (inventory, crafting station tab and container button) only works within this many metres of the world centre. 0 = no limit. Synced to players by the config lock.");
            s_reclaimNoMetal = Config.Bind("Recycle N Reclaim", "BlockNonTeleportable", true,
                "Items whose recipe uses a material that cannot pass a portal (ore, metal bars, dragon eggs) cannot be recycled. Stops metal travelling through portals as gear. Synced to players by the config lock.");
        }

        /// <summary>
        /// Attaches ReclaimPrefix to each recycling entry point, plus a guard on the blacksmithing
        /// postfix and a postfix on the recycling analysis. Each hook is looked up by name, so a
        /// missing mod or a renamed method only leaves that hook off.
        /// </summary>
        internal static void PatchReclaim(Harmony h)
        {
            int hooked = 0;
            MethodInfo prefix = AccessTools.Method(typeof(Plugin), "ReclaimPrefix");
            foreach (string target in ReclaimTargets)
            {
                // Each target is "Type:Method". A type that cannot be found is skipped silently,
                // because the mod is then absent; only a missing method on a found type is warned
                // about.
                string[] parts = target.Split(':');
                Type type = AccessTools.TypeByName(parts[0]);
                MethodInfo method = type != null ? AccessTools.Method(type, parts[1]) : null;
                if (method == null)
                {
                    if (type != null) Warn("Recycle N Reclaim: " + target + " not found (mod updated?) - that hook is OFF.");
                    continue;
                }
                try
                {
                    // Priority 800 is Harmony's First priority, so this prefix runs ahead of
                    // normally prioritised prefixes on the same method.
                    h.Patch(method, new HarmonyMethod(prefix) { priority = 800 });
                    hooked++;
                }
                catch (Exception ex)
                {
                    Warn("Recycle N Reclaim hook " + target + ": " + ex.Message);
                }
            }
            // The warning about no hooks is given only when the recycling mod is actually loaded,
            // so players without it see nothing.
            if (hooked > 0)
                Note("Recycle N Reclaim distance limit hooked (" + hooked + "/" + ReclaimTargets.Length + ").");
            else if (Chainloader.PluginInfos.ContainsKey("Azumatt.Recycle_N_Reclaim"))
                Warn("Recycle N Reclaim is installed but none of its methods were found - the portal-metal and distance rules are OFF.");

            try
            {
                Type smith = AccessTools.TypeByName("Blacksmithing.Blacksmithing+IncreaseDurabilityToMax");
                MethodInfo postfix = smith != null ? AccessTools.Method(smith, "Postfix") : null;
                if (postfix != null)
                {
                    // The guard is a prefix on another mod's postfix, so returning false skips
                    // that postfix entirely.
                    h.Patch(postfix, new HarmonyMethod(AccessTools.Method(typeof(Plugin), "BlacksmithingNullGuard")) { priority = 800 });
                    Note("Blacksmithing AddItem null guard hooked (Recycle N Reclaim full-bag dupe).");
                }
                else if (Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.blacksmithing"))
                    Warn("Blacksmithing is installed but IncreaseDurabilityToMax.Postfix was not found (mod updated?) - full-bag dupe guard is OFF.");
            }
            catch (Exception ex)
            {
                Warn("Blacksmithing null guard not hooked: " + ex.Message);
            }

            try
            {
                Type reclaimer = AccessTools.TypeByName("Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer");
                MethodInfo analyze = reclaimer != null ? AccessTools.Method(reclaimer, "AnalyzeMaterialYieldForItem") : null;
                if (analyze != null)
                {
                    // Harmony binds a postfix parameter by name, so analysisContext must match the
                    // parameter name of the patched method.
                    h.Patch(analyze, postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), "ReclaimAnalyzePostfix")));
                    Note("Recycle N Reclaim portal check hooked.");
                }
            }
            catch (Exception ex)
            {
                Warn("Recycle N Reclaim portal check not hooked: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony fills __0 with the first argument of the patched method. When that argument is
        /// null the blacksmithing postfix is skipped; otherwise it runs as usual.
        /// </summary>
        private static bool BlacksmithingNullGuard(object __0)
        {
            return __0 != null;
        }

        /// <summary>
        /// Allows recycling when there is no local player, no bound setting or a radius of 0 or
        /// less. Otherwise it measures the flat x/z distance from the world origin, ignoring
        /// height.
        /// </summary>
        internal static bool ReclaimAllowedHere()
        {
            Player player = Player.m_localPlayer;
            float radius = s_reclaimRadius != null ? s_reclaimRadius.Value : 0f;
            if (player == null || radius <= 0f) return true;
            Vector3 pos = player.transform.position;
            // For example, at x 3000, z 2000 the distance is about 3606, which is beyond a 3500
            // radius, so recycling is refused.
            return new Vector2(pos.x, pos.z).magnitude <= radius;
        }

        /// <summary>
        /// When recycling of portal-blocked materials is off, adds a reason to the analysis for any
        /// recipe with a non-teleportable ingredient. The other mod reads these reasons when
        /// deciding whether the item may be recycled.
        /// </summary>
        private static void ReclaimAnalyzePostfix(object analysisContext)
        {
            try
            {
                if (s_reclaimNoMetal == null || !s_reclaimNoMetal.Value || analysisContext == null) return;
                Traverse ctx = Traverse.Create(analysisContext);
                // The context belongs to another mod's type, so its Recipe and
                // RecyclingImpediments properties are read by name through Traverse.
                Recipe recipe = ctx.Property("Recipe").GetValue<Recipe>();
                if (recipe == null || recipe.m_resources == null) return;
                // Only the first blocked ingredient is named, and its name is localized for the
                // message.
                string blocked = null;
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req != null && req.m_resItem != null && req.m_resItem.m_itemData != null &&
                        req.m_resItem.m_itemData.m_shared != null && !req.m_resItem.m_itemData.m_shared.m_teleportable)
                    {
                        blocked = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
                        break;
                    }
                }
                if (blocked == null) return;
                List<string> impediments = ctx.Property("RecyclingImpediments").GetValue<List<string>>();
                if (impediments != null)
                    impediments.Add("Made with " + blocked + ", which cannot pass a portal: not recyclable on Draravo.");
            }
            catch { }
        }

        /// <summary>
        /// Prefix on the recycling entry points. Returning false makes Harmony skip the original,
        /// so the recycle does not happen outside the radius.
        /// </summary>
        private static bool ReclaimPrefix()
        {
            try
            {
                if (ReclaimAllowedHere()) return true;
                // The refusal message is limited to one every two seconds of real time. Because
                // s_lastReclaimMsg starts at -99, the first refusal is always announced.
                if (Time.realtimeSinceStartup - s_lastReclaimMsg > 2f)
                {
                    s_lastReclaimMsg = Time.realtimeSinceStartup;
                    Say("Recycling only works within " + Mathf.RoundToInt(s_reclaimRadius.Value) + " m of the world centre.", true);
                }
                return false;
            }
            catch
            {
                // On any error recycling is allowed to proceed rather than being blocked.
                return true;
            }
        }

        private float _lockPacketAt = -999f;

        private static readonly List<Locked> s_locks = new List<Locked>();
        private static readonly HashSet<ConfigFile> s_hooked = new HashSet<ConfigFile>();
        /// <summary>
        /// Item and piece gates are keyed by prefab name with ordinal comparison, so matching is
        /// exact and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Gate> s_itemGates =
            new Dictionary<string, Gate>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Gate> s_pieceGates =
            new Dictionary<string, Gate>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> s_matTier = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// These defaults are the eight tier gate levels, one per region, in the order printed in
        /// the details pane.
        /// </summary>
        private static int[] s_levels = new int[] { 10, 25, 35, 45, 55, 65, 75, 85 };
        private static readonly Dictionary<string, int> s_matCache = new Dictionary<string, int>(StringComparer.Ordinal);

        internal static readonly List<RosterEntry> s_roster = new List<RosterEntry>();
        private static float s_rosterAt = -999f;
        private static float s_rosterAsked = -999f;
        /// <summary>
        /// A ConditionalWeakTable does not keep a connection alive; an entry disappears once its
        /// ZRpc is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<ZRpc, Conn> s_conns = new ConditionalWeakTable<ZRpc, Conn>();
        private static Dictionary<string, int> s_caps = new Dictionary<string, int>();
        private static HashSet<string> s_chosen = new HashSet<string>();
        private static readonly HashSet<string> s_toldCap = new HashSet<string>();
        private static readonly Dictionary<Skills.SkillType, string> s_skillProf = new Dictionary<Skills.SkillType, string>();
        /// <summary>
        /// These skill names are listed in the code as professions even though they are not added
        /// by a mod.
        /// </summary>
        private static readonly string[] VanillaProfessionSkills = new string[] { "Fishing", "Cooking", "Farming" };
        private static float s_lastReclaimMsg = -99f;
        private static readonly string[] ReclaimTargets = new string[]
        {
            "Recycle_N_Reclaim.GamePatches.Utils:InventoryRecycleItem",
            "Recycle_N_Reclaim.GamePatches.UI.StationRecyclingTabHolder:OnRecycleClick",
            "Recycle_N_Reclaim.Recycle_N_ReclaimPlugin:ContainerRecyclingTriggered"
        };

        /// <summary>
        /// One config value held at a set value, recorded with the owning plugin's GUID and the
        /// original entry.
        /// </summary>
        private sealed class Locked
        {
            public string Guid;
            public ConfigEntryBase Entry;
            public string Value;
            public bool Broken;
        }

        internal static partial class ProfessionBenches
        {
            internal static readonly Bench[] Benches;
            private static ConfigEntry<bool> s_on;
            private static ConfigEntry<bool> s_route;
            private static ConfigEntry<bool> s_repair;
            private static ConfigEntry<string> s_keep;
            private static ConfigEntry<float> s_use;
            private static ConfigEntry<float> s_lod0;
            private static ConfigEntry<float> s_lod1;
            private static readonly Dictionary<Recipe, Orig> s_moved;
            private static readonly HashSet<string> s_stationNames;
            private static string s_logged;

            internal static bool Enabled
            {
                get { return s_on != null && s_on.Value; }
            }

            /// <summary>
            /// Binds the shared bench settings and a recipe, level and model yaw setting for each
            /// bench. When benches are enabled it also creates each bench's access rule and
            /// registers its build piece.
            /// </summary>
            internal static void Bind(ConfigFile cfg)
            {
                s_on = cfg.Bind("Profession Benches", "Enabled", true,
                    "The five profession benches (Smith's bench, Weaponsmith's bench, Cook's table, Supply bench, Tanner's rack). Off = no benches; modded recipes stay at the vanilla stations. Server and client (synced).");
                s_route = cfg.Bind("Profession Benches", "MoveRecipes", true,
                    "Recipes of modded items gated to a bench's profession move from VANILLA stations (workbench, forge, cauldron, prep table ...) to that bench. Vanilla items and other mods' own stations are never touched.");
                s_keep = cfg.Bind("Profession Benches", "KeepAtStation", "Bolt*_OdinShip",
                    "Item prefabs whose recipe never moves to a bench (',', * at the end = starts with). Default: the ship ballista bolts the Shipwright pass pins to the Fletcher table / forge.");
                s_repair = cfg.Bind("Profession Benches", "RepairAtOldStation", true,
                    "An item whose recipe moved to a bench can still be repaired at the station it used to be made at (repairing stays open to everyone).");
                s_use = cfg.Bind("Profession Benches", "UseDistance", 2f,
                    "How far from a bench a player can use it (art contracts: 2.0 m).");
                s_lod0 = cfg.Bind("Profession Benches", "Lod0ScreenHeight", 0.25f,
                    "Screen height below which the simpler distance mesh is shown (native-fixture tuning).");
                s_lod1 = cfg.Bind("Profession Benches", "Lod1ScreenHeight", 0.02f,
                    "Screen height below which a bench is not drawn at all.");
                foreach (Bench b in Benches)
                {
                    // Lists every profession allowed at the bench, so a bench shared by two
                    // professions names both in its level setting.
                    string profs = string.Join(" / ", Array.ConvertAll<string, string>(b.Profs, Rules.Title));
                    b.Recipe = cfg.Bind("Profession Benches", b.Key + "Recipe", b.DefaultRecipe,
                        "Materials to build the " + b.Name + " (provisional - Fentetor sets costs).");
                    b.Level = cfg.Bind("Profession Benches", b.Key + "Level", -1,
                        "Level of " + profs + " needed to build AND use the " + b.Name + ". -1 = the Meadows tier level (Tier Gates > TierLevels), so the first tier's items can be made once it stands.");
                    b.Yaw = cfg.Bind("Profession Benches", b.Key + "ModelYaw", 0f,
                        "Degrees to turn the " + b.Name + " art and colliders about the vertical axis (native-fixture tuning; 180 if the work side faces the wrong way).");
                }
                // When disabled, no rules or pieces are created, so RuleFor finds nothing and no
                // bench can be built.
                if (!s_on.Value) return;
                foreach (Bench b in Benches)
                {
                    Bench bench = b;
                    // The gate uses the first profession. AnyOf is set only when the bench serves
                    // more than one profession, which lets any of them qualify.
                    b.Rule = new Gate { Prof = b.Profs[0], Level = LevelOf(b), Why = "perk", AnyOf = b.Profs.Length > 1 ? b.Profs : null };
                    s_stationNames.Add(b.Name);
                    // Setup runs through the callback once the piece's game object exists; it
                    // receives the bench captured for this iteration.
                    Content.AddPiece("piece_workbench", b.Prefab, b.Name, b.Description, "Hammer", b.Recipe.Value, null, 0,
                        go => Setup(bench, go));
                }
                // Changing any setting in the bench or tier gate sections recomputes every bench
                // level. This keeps a -1 level following the first tier's level.
                cfg.SettingChanged += (sender, e) =>
                {
                    if (e == null || e.ChangedSetting == null) return;
                    string section = e.ChangedSetting.Definition.Section;
                    if (section != "Profession Benches" && section != "Tier Gates") return;
                    foreach (Bench b in Benches)
                        if (b.Rule != null) b.Rule.Level = LevelOf(b);
                };
            }

            /// <summary>
            /// Any negative level means the first tier's gate level from the config; 0 or more is
            /// used as given.
            /// </summary>
            private static int LevelOf(Bench b)
            {
                if (b.Level.Value < 0) return TierLevelFromConfig(0);
                return b.Level.Value;
            }

            /// <summary>
            /// Returns the access rule of the bench built from this prefab. It returns null when
            /// benches are disabled, when the prefab is null or when no bench matches.
            /// </summary>
            internal static Gate RuleFor(string prefab)
            {
                if (!Enabled || prefab == null) return null;
                foreach (Bench b in Benches)
                    if (b.Rule != null && string.Equals(b.Prefab, prefab, StringComparison.Ordinal))
                        return b.Rule;
                return null;
            }

            /// <summary>
            /// Returns the first bench that has a station set and serves the profession, or null
            /// when none does.
            /// </summary>
            private static Bench BenchFor(string prof)
            {
                foreach (Bench b in Benches)
                    if (b.Station != null && Array.IndexOf(b.Profs, prof) >= 0)
                        return b;
                return null;
            }

            /// <summary>
            /// Checks a name against a comma-separated list with spaces trimmed. An entry ending in
            /// * matches names that start with the text before the *, and any other entry must
            /// match exactly; with "Sword*, Axe", "SwordIron" and "Axe" match but "AxeBronze" does
            /// not.
            /// </summary>
            private static bool Matches(string name, string list)
            {
                // A null list is treated as empty, and blank entries are skipped, so an empty
                // setting matches nothing.
                foreach (string raw in (list ?? "").Split(','))
                {
                    string pattern = raw.Trim();
                    if (pattern.Length == 0) continue;
                    bool hit = pattern.EndsWith("*", StringComparison.Ordinal)
                        ? name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.Ordinal)
                        : name == pattern;
                    if (hit) return true;
                }
                return false;
            }
        }
    }
}
