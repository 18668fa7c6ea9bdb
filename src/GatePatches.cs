/*
 * Enforces skill-level gates for the local player through Harmony patches. When Plugin.Allowed
 * rejects the gate that Plugin.StationRule or Plugin.GateOf returns, station use is refused and
 * recipe and piece requirement checks report false, and the crafting and build panels get
 * Plugin.GateText appended. Every gate check returns early for anyone but Player.m_localPlayer, so
 * other characters keep vanilla results. Early Awake prefixes hand ObjectDB and ZNetScene to
 * Plugin for snapshots, and a headless server can write a catalog once zones start. Gate checks
 * run inside try blocks, and a failure keeps the vanilla outcome.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CyveNix
{
    // Crafting, building and station use may require a skill level.
    [HarmonyPatch]
    internal static class GatePatches
    {
        /// <summary>
        /// Built on the first SelectedRecipe call and reused afterwards: the emitted accessor, the
        /// reflection fallback, or a lambda that always returns null.
        /// </summary>
        private static Func<InventoryGui, Recipe> s_selectedRecipe;
        /// <summary>
        /// These five fields cache the last description UpdateRecipe wrote: the recipe, the text
        /// without the gate block, the decorated text, when it was written and the gate generation
        /// it was built under.
        /// </summary>
        private static Recipe s_descRecipe;
        private static string s_descBase;
        private static string s_descOut;
        private static float s_descAt;
        private static int s_descGen = -1;

        [HarmonyPatch(typeof(ZoneSystem), "Start"), HarmonyPostfix]
        private static void Zone_Start()
        {
            try
            {
                // A Null graphics device means Unity runs without rendering, so the catalog is
                // only written on a headless instance.
                if (Plugin.CatalogOnBoot && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                    Plugin.Note(Plugin.WriteCatalog());
            }
            catch (Exception e) { Plugin.Warn("catalog: " + e.Message); }
        }

        /// <summary>
        /// Priority 900 is above Harmony's First (800), so the snapshot is taken before other
        /// prefixes on ObjectDB.Awake run.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPrefix, HarmonyPriority(900)]
        private static void ObjectDB_Awake(ObjectDB __instance)
        {
            // A failed snapshot is logged and ObjectDB.Awake still runs.
            try { Plugin.SnapshotObjectDB(__instance); }
            catch (Exception e) { Plugin.Warn("tier gates snapshot: " + e.Message); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPrefix, HarmonyPriority(900)]
        private static void ZNetScene_Awake(ZNetScene __instance)
        {
            // Failures are dropped without a log, and ZNetScene.Awake still runs.
            try { Plugin.SnapshotZNetScene(__instance); }
            catch { }
        }

        [HarmonyPatch(typeof(Player), "Interact"), HarmonyPrefix]
        private static bool InteractStation(Player __instance, GameObject __0)
        {
            try
            {
                // Returning true lets the vanilla Interact run, so objects without a Piece,
                // stations without a rule, and other characters are never blocked.
                if (__0 == null || __instance != Player.m_localPlayer) return true;
                Piece p = __0.GetComponentInParent<Piece>();
                if (p == null) return true;
                // The rule is looked up by prefab name, taken from the Piece's own GameObject
                // rather than the child that was hit.
                Plugin.Gate g = Plugin.StationRule(Utils.GetPrefabName(p.gameObject));
                if (g == null || Plugin.Allowed(g)) return true;
                __instance.Message(MessageHud.MessageType.Center,
                    "Only a " + g.Who + " of level " + g.Level + " can use this.");
                // False skips the vanilla Interact, so the station does not open.
                return false;
            }
            catch { return true; }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        [HarmonyPostfix]
        private static void HaveRecipe(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Discovery checks are left alone so gated recipes still become known; only a true
            // result for the local player can be turned to false.
            if (!__result || discover || __instance != Player.m_localPlayer) return;
            // The gate check is timed under the label "vp gate", whether or not it throws.
            long t = Timing.Start();
            try { if (!Plugin.Allowed(Plugin.GateOf(recipe))) __result = false; }
            catch { }
            Timing.Add("vp gate", t);
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements",
            new Type[] { typeof(Piece), typeof(Player.RequirementMode) }), HarmonyPostfix]
        private static void HavePiece(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only the CanBuild mode is gated; other requirement modes keep their vanilla result.
            if (!__result || mode != Player.RequirementMode.CanBuild || __instance != Player.m_localPlayer) return;
            try { if (!Plugin.Allowed(Plugin.GateOf(piece))) __result = false; }
            catch { }
        }

        // The selected recipe sits in a private struct of InventoryGui. Its Recipe getter is
        // called on the field's address through a dynamic method, with reflection as fallback.
        private static Recipe SelectedRecipe(InventoryGui gui)
        {
            // The accessor is resolved once; later calls go straight to the cached delegate.
            if (s_selectedRecipe == null)
            {
                FieldInfo selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                MethodInfo recipeGet = selected != null ? AccessTools.PropertyGetter(selected.FieldType, "Recipe") : null;
                if (selected == null || recipeGet == null)
                {
                    // Unknown layout: no recipe is ever reported.
                    s_selectedRecipe = g => null;
                    return null;
                }

                try
                {
                    DynamicMethod m = new DynamicMethod("VP_SelectedRecipe", typeof(Recipe), new Type[] { typeof(InventoryGui) }, typeof(GatePatches), true);
                    ILGenerator il = m.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    // Ldflda loads the field's address, so the Recipe getter is called on the
                    // struct inside the InventoryGui instance.
                    il.Emit(OpCodes.Ldflda, selected);
                    il.Emit(OpCodes.Call, recipeGet);
                    il.Emit(OpCodes.Ret);
                    Func<InventoryGui, Recipe> f = (Func<InventoryGui, Recipe>)m.CreateDelegate(typeof(Func<InventoryGui, Recipe>));
                    // The delegate is called once before it is cached, so an accessor that throws
                    // on first use lands in the catch and the reflection path is used instead.
                    f(gui);
                    s_selectedRecipe = f;
                }
                catch
                {
                    s_selectedRecipe = g =>
                    {
                        // GetValue returns the struct boxed, and the getter is invoked on that
                        // boxed value.
                        object sel = selected.GetValue(g);
                        return sel == null ? null : (Recipe)recipeGet.Invoke(sel, null);
                    };
                }
            }
            return s_selectedRecipe(gui);
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyPostfix]
        private static void UpdateRecipe(InventoryGui __instance)
        {
            try
            {
                Recipe r = SelectedRecipe(__instance);
                // Without a selected recipe or a description text field there is nothing to
                // decorate.
                if (r == null || __instance.m_recipeDecription == null) return;
                Plugin.Gate g = Plugin.GateOf(r);
                if (g == null || Plugin.Allowed(g)) return;
                string cur = __instance.m_recipeDecription.text;
                // Within two seconds of the last write, for the same recipe and gate generation,
                // the cached text is reused instead of rebuilt.
                if (r == s_descRecipe && s_descGen == Plugin.GateGeneration && Time.realtimeSinceStartup - s_descAt < 2f && s_descOut != null)
                {
                    // The panel already shows the decorated text, so nothing is written.
                    if (string.Equals(cur, s_descOut, StringComparison.Ordinal)) return;
                    // The game has put the plain description back; the cached decorated text is
                    // restored without rebuilding it.
                    if (string.Equals(cur, s_descBase, StringComparison.Ordinal)) { __instance.m_recipeDecription.text = s_descOut; return; }
                }
                // Text from this marker onward is cut off, so a block beginning with it is
                // replaced rather than added a second time.
                int idx = cur.IndexOf("\n\n<color=#ffb347>Needs the ", StringComparison.Ordinal);
                string baseText = idx >= 0 ? cur.Substring(0, idx) : cur;
                s_descRecipe = r; s_descGen = Plugin.GateGeneration; s_descAt = Time.realtimeSinceStartup; s_descBase = baseText;
                s_descOut = baseText + "\n\n" + Plugin.GateText(g);
                // The cache is refreshed before the write, so the next UpdateRecipe call within
                // two seconds can match against it.
                __instance.m_recipeDecription.text = s_descOut;
            }
            catch { }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo"), HarmonyPostfix]
        private static void SetupPieceInfo(Hud __instance, Piece piece)
        {
            try
            {
                if (piece == null || __instance.m_pieceDescription == null) return;
                Plugin.Gate g = Plugin.GateOf(piece);
                // The gate text is appended to whatever description the vanilla SetupPieceInfo
                // just produced.
                if (g != null && !Plugin.Allowed(g))
                    __instance.m_pieceDescription.text = __instance.m_pieceDescription.text + "\n" + Plugin.GateText(g);
            }
            catch { }
        }
    }
}
