using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyveNix
{
    // The profession benches: five stations, each a normal-size bench with its own body mesh and icon
    // (benches/<Art>/). Each is a copy of the vanilla "piece_workbench", renamed and given its own
    // CraftingStation. It does not count as a vanilla workbench (m_showBasicRecipies is off).
    //
    // Modded profession recipes that sit on a vanilla station are moved onto their profession's bench with a
    // needed level of 1. The original station and level are remembered, so the item can still be repaired there.
    public partial class Plugin
    {
        internal static partial class ProfessionBenches
        {
            internal sealed class Bench
            {
                public string Key;          // "Smith"
                public string Prefab;       // "VP_SmithBench"
                public string Name;         // station display name "Smith's bench"
                public string Art;          // benches/<Art>/ folder + file base
                public string Description;
                public string DefaultRecipe;// materials it is built from (provisional)
                public string[] Profs;      // professions whose recipes it carries
                public Vector3[] Boxes;     // collider boxes, base-local, in pairs: center,size, ...
                public ConfigEntry<string> Recipe;
                public ConfigEntry<int> Level;
                public ConfigEntry<float> Yaw;
                public CraftingStation Station;   // set by Setup; moved recipes point at it
                public Gate Rule;
                public int Moved;                 // recipes currently on this bench (counted by Apply)
            }

            /// <summary>
            /// StationName is the display name that the repair check compares. StationPrefab is the
            /// prefab name the recipe came from.
            /// </summary>
            private sealed class Orig { public string StationName; public string StationPrefab; public int Level; }

            // Puts the profession recipes on their benches. Called from the ObjectDB.Awake / CopyOtherDB,
            // ZNetScene.Awake and ZoneSystem.Start postfixes.
            internal static void Apply(ObjectDB db)
            {
                // A database without the "Wood" item has no item prefabs loaded yet. Returning
                // here leaves its recipes for a later pass.
                if (!Enabled || s_route == null || !s_route.Value || db == null || db.m_recipes == null || db.GetItemPrefab("Wood") == null) { return; }
                if (s_vanillaItems == null || s_vanillaPieces == null || !GatesEnabled) { return; }   // the gates list doubles as the whole recipes list

                var byStation = new Dictionary<string, int>(StringComparer.Ordinal);   // "Smith <- Forge" -> recipes relocated this pass
                int movedNow = 0;

                foreach (Recipe rec in db.m_recipes)
                {
                    if (rec == null || rec.m_item == null || rec.m_craftingStation == null) { continue; }

                    string item = rec.m_item.gameObject.name;
                    string station = rec.m_craftingStation.gameObject.name;
                    if (s_vanillaItems.Contains(item)) { continue; }                   // not one of ours
                    if (!VanillaPiece(station)) { continue; }                          // already somewhere else (a bench, the cauldron, a forge...)
                    if (Matches(item, s_keep.Value)) { continue; }                     // relented for this item

                    Gate g = GateOf(rec);
                    if (g == null || g.Prof == null) { continue; }                     // no profession: keeps its own station
                    Bench bench = BenchFor(g.Prof);
                    if (bench == null) { continue; }                                   // no bench for this profession: keeps its station

                    // Apply runs from four hooks, so a recipe can be seen again. Only its first
                    // station and level are kept, so repair always points back to the vanilla
                    // station, never to a bench.
                    if (!s_moved.ContainsKey(rec))
                    {
                        // The level is floored at 1, so repair needs a station of at least level 1
                        // even if the recipe asked for 0.
                        s_moved[rec] = new Orig { StationName = rec.m_craftingStation.m_name, StationPrefab = station,
                            Level = Math.Max(1, rec.m_minStationLevel) };
                    }
                    rec.m_craftingStation = bench.Station;
                    rec.m_minStationLevel = 1;   // the bench itself is the gate
                    movedNow++;
                    // The key has the form "Smith <- forge", counting how many recipes each
                    // vanilla station gave up to which bench during this pass.
                    string key = bench.Key + " <- " + station;
                    // A missing key leaves n at 0, so the first recipe counts as 1.
                    int n; byStation.TryGetValue(key, out n);
                    byStation[key] = n + 1;
                }

                // what is now on each bench (the relocation map re-applies always; this log fires when it CHANGES)
                foreach (Bench b in Benches) { b.Moved = 0; }
                // The counts come from the whole relocation map, not just this pass, so a bench's
                // number includes recipes moved on earlier passes whose station has not changed
                // since.
                foreach (KeyValuePair<Recipe, Orig> kv in s_moved)
                {
                    if (kv.Key == null || kv.Key.m_craftingStation == null) { continue; }
                    foreach (Bench b in Benches)
                    {
                        if (b.Station != null && kv.Key.m_craftingStation == b.Station) { b.Moved++; }
                    }
                }
                var parts = new List<string>();
                // "(not built)" marks a bench whose Setup never set a station.
                foreach (Bench b in Benches) { parts.Add(b.Name + " " + (b.Station != null ? b.Moved.ToString() : "(not built)")); }
                var deals = new List<string>();
                foreach (KeyValuePair<string, int> kv in byStation) { deals.Add(kv.Key + " " + kv.Value); }
                string line = string.Join(", ", parts.ToArray()) + (movedNow > 0 ? "; this pass moved " + movedNow + " (" + string.Join(", ", deals.ToArray()) + ")" : "");
                // Apply runs several times per session. The summary is logged only when its text
                // differs from the last one logged.
                if (line != s_logged)
                {
                    s_logged = line;
                    Note("profession benches: recipes on the benches: " + line + ".");
                }
            }

            private static bool Under(Transform t, Component root) { return root != null && t.IsChildOf(root.transform); }
            private static bool Under(Transform t, GameObject root) { return root != null && t.IsChildOf(root.transform); }

            // Turns the copied workbench into the bench: renamed station, the copied renderers and solid colliders
            // replaced by the bench's own boxes (mirrored in x) under a yaw pivot. The art is only loaded when
            // there is a graphics device (not on a headless server).
            private static void Setup(Bench b, GameObject go)
            {
                CraftingStation station = go.GetComponent<CraftingStation>();
                if (station == null) { Warn("profession bench " + b.Key + ": base piece has no CraftingStation - left as a plain copy."); return; }

                station.m_name = b.Name;
                station.m_showBasicRecipies = false;
                // The use distance is floored at 0.5 m, so a zero or negative setting still leaves
                // the bench usable.
                station.m_useDistance = Mathf.Max(0.5f, s_use.Value);
                // The station is set before any art is loaded, so recipes can be moved onto the
                // bench even when Dress fails or is skipped.
                b.Station = station;

                Material wood = BenchSurface.FindBody(go);

                // the copied workbench renderers and colliders go; the area marker, in-use and fire objects stay
                int removedR = 0; int removedC = 0;
                // LOD groups go first so none is left pointing at renderers that are destroyed
                // below. DestroyImmediate removes things now, so the later searches no longer find
                // them.
                foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true)) { UnityEngine.Object.DestroyImmediate(lg); }
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Transform tr = mr.transform;
                    // Renderers under the area marker, in-use object or fire object stay, because
                    // the station turns these on and off itself.
                    if (Under(tr, station.m_areaMarker) || Under(tr, station.m_inUseObject) || Under(tr, station.m_haveFireObject)) { continue; }
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    UnityEngine.Object.DestroyImmediate(mr);
                    if (mf != null) { UnityEngine.Object.DestroyImmediate(mf); }
                    removedR++;
                }
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                {
                    // Triggers, the effect-area collider and the area marker stay because they are
                    // not part of the solid body. Only solid colliders are swapped for the bench's
                    // boxes.
                    if (col.isTrigger || col == station.m_effectAreaCollider || Under(col.transform, station.m_areaMarker)) { continue; }
                    UnityEngine.Object.DestroyImmediate(col);
                    removedC++;
                }

                GameObject pivot = new GameObject("VP_BenchPivot");
                pivot.layer = go.layer;
                pivot.transform.SetParent(go.transform, false);
                // Colliders and art both hang under this pivot, so one yaw turns them together and
                // they stay lined up.
                pivot.transform.localRotation = Quaternion.Euler(0f, b.Yaw.Value, 0f);

                // NameToLayer gives -1 when the layer is not defined. AddBox then uses the
                // parent's layer.
                int layer = LayerMask.NameToLayer("piece");
                // Boxes are read in pairs, and an odd last entry with no size is ignored.
                for (int i = 0; i + 1 < b.Boxes.Length; i += 2)
                {
                    Vector3 center = b.Boxes[i];
                    // Centres are mirrored in x and sizes are not. For example, a box at (0.3,
                    // 0.5, 0) ends up at (-0.3, 0.5, 0) with the same size.
                    AddBox(pivot.transform, layer, new Vector3(-center.x, center.y, center.z), b.Boxes[i + 1]);
                }

                bool dressed = false;
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    dressed = Dress(b, go, pivot.transform, wood);
                }
                Note("profession bench: station '" + b.Name + "' ready for " + string.Join("/", b.Profs) + " "
                    + (b.Rule != null ? b.Rule.Level : 0) + " (" + removedR + " workbench renderers, "
                    + removedC + " colliders replaced; art " + (dressed ? "loaded" : "not loaded") + "; yaw " + b.Yaw.Value + ").");
            }

            private static void AddBox(Transform parent, int layer, Vector3 center, Vector3 size)
            {
                GameObject box = new GameObject("VP_BenchCollider");
                // A layer of -1 falls back to the parent's layer.
                box.layer = layer >= 0 ? layer : parent.gameObject.layer;
                box.transform.SetParent(parent, false);
                BoxCollider bc = box.AddComponent<BoxCollider>();
                bc.center = center;
                bc.size = size;
            }

            // Body mesh, optional distance mesh and icon from benches/<Art>/<Art>*. The icon goes on the piece prefab
            // and on the CraftingStation itself, so neither falls back to the vanilla workbench icon.
            private static bool Dress(Bench b, GameObject go, Transform pivot, Material wood)
            {
                string basePath = "benches/" + b.Art + "/" + b.Art;
                Mesh lod0 = ToolArt.MeshOf(basePath + ".obj");
                Mesh lod1 = ToolArt.MeshOf(basePath + "_lod1.obj");
                Texture2D tex = ToolArt.TexOf(basePath + ".png", false);
                // Without both the body mesh and the texture, nothing is added. The workbench
                // renderers are already gone by then, so the bench keeps its colliders but shows
                // no art.
                if (lod0 == null || tex == null) { return false; }
                Material mat = BenchSurface.Create(go, wood, tex);
                if (mat == null) { return false; }

                GameObject model = new GameObject("VP_BenchModel");
                model.layer = go.layer;
                model.transform.SetParent(pivot, false);
                Renderer r0 = AddMesh(model.transform, "LOD0", lod0, mat);
                var lods = new List<LOD> { new LOD(Mathf.Clamp01(s_lod0.Value), new[] { r0 }) };
                if (lod1 != null)
                {
                    Renderer r1 = AddMesh(model.transform, "LOD1", lod1, mat);
                    // LOD screen heights must fall from one level to the next, so LOD1 is capped
                    // at LOD0's value. With 0.25 and 0.02, the full mesh shows above 25% of screen
                    // height, the distance mesh between 25% and 2%, and nothing below 2%.
                    lods.Add(new LOD(Mathf.Clamp(s_lod1.Value, 0f, Mathf.Clamp01(s_lod0.Value)), new[] { r1 }));
                }
                else
                {
                    // With 0.02, the single mesh is drawn down to 2% of screen height and then
                    // culled.
                    lods[0] = new LOD(Mathf.Clamp01(s_lod1.Value), new[] { r0 });   // no distance mesh: the full mesh until culled
                }
                LODGroup group = model.AddComponent<LODGroup>();
                group.SetLODs(lods.ToArray());
                // The bounds are recalculated so the group's switch distances follow the new
                // meshes, not the removed ones.
                group.RecalculateBounds();

                Texture2D icon = ToolArt.TexOf(basePath + "_icon.png", true);
                Piece piece = go.GetComponent<Piece>();
                if (piece != null && icon != null)
                {
                    // The sprite uses the whole texture, with its pivot at the centre and 100
                    // pixels per unit.
                    Sprite sprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = b.Prefab + "_icon";
                    piece.m_icon = sprite;
                    CraftingStation station = go.GetComponent<CraftingStation>();
                    if (station != null) { station.m_icon = sprite; }
                }
                return true;
            }

            private static Renderer AddMesh(Transform parent, string name, Mesh mesh, Material mat)
            {
                GameObject part = new GameObject(name);
                // Each part takes its parent's layer, so the art shares the piece's layer.
                part.layer = parent.gameObject.layer;
                part.transform.SetParent(parent, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                return mr;
            }

            private static bool OnBench(Recipe r)
            {
                // A recipe counts as on a bench by the station's display name, which is any name
                // in s_stationNames.
                return r != null && r.m_craftingStation != null && s_stationNames.Contains(r.m_craftingStation.m_name);
            }

            [HarmonyPatch]
            internal static class BenchPatches
            {
                /// <summary>
                /// Priority.Last lets other mods' recipe changes land first, so the move sees the
                /// final station of each recipe.
                /// </summary>
                [HarmonyPatch(typeof(ObjectDB), "Awake")]
                [HarmonyPostfix]
                [HarmonyPriority(Priority.Last)]
                private static void DbAwake(ObjectDB __instance)
                {
                    try { Apply(__instance); }
                    catch (Exception ex) { Api.Oops("CyveNix/ProfessionBenches.cs", ex); }
                }

                /// <summary>
                /// A copied database gets fresh recipes, so the move is applied again.
                /// </summary>
                [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
                [HarmonyPostfix]
                [HarmonyPriority(Priority.Last)]
                private static void DbCopy(ObjectDB __instance)
                {
                    try { Apply(__instance); }
                    catch (Exception ex) { Api.Oops("CyveNix/ProfessionBenches.cs", ex); }
                }

                [HarmonyPatch(typeof(ZNetScene), "Awake")]
                [HarmonyPostfix]
                [HarmonyPriority(Priority.Last)]
                private static void SceneAwake()
                {
                    try
                    {
                        // ObjectDB.instance can be null here, and there is then nothing to move.
                        if (ObjectDB.instance != null) { Apply(ObjectDB.instance); }
                    }
                    catch (Exception ex) { Api.Oops("CyveNix/ProfessionBenches.cs", ex); }
                }

                [HarmonyPatch(typeof(ZoneSystem), "Start")]
                [HarmonyPostfix]
                [HarmonyPriority(Priority.Last)]
                private static void WorldStart()
                {
                    try
                    {
                        if (ObjectDB.instance != null) { Apply(ObjectDB.instance); }
                    }
                    catch (Exception ex) { Api.Oops("CyveNix/ProfessionBenches.cs", ex); }
                }

                // a recipe on a bench never asks for more than level 1
                [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
                [HarmonyPostfix]
                private static void StationLevel(Recipe __instance, ref int __result)
                {
                    try
                    {
                        // Any required level above 1 is cut to 1 for a recipe on a bench. The
                        // bench has no levels to reach, whatever the recipe or its quality would
                        // ask.
                        if (__result > 1 && OnBench(__instance)) { __result = 1; }
                    }
                    catch { }
                }

                // a moved item can still be repaired at the station (and level) its recipe came from
                [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
                [HarmonyPostfix]
                private static void CanRepair(ItemDrop.ItemData item, ref bool __result)
                {
                    try
                    {
                        // This postfix only ever turns false into true. It never takes away a
                        // repair that the game already allowed.
                        if (__result || item == null || s_repair == null || !s_repair.Value || Player.m_localPlayer == null || ObjectDB.instance == null) { return; }
                        if (!item.m_shared.m_canBeReparied) { return; }
                        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
                        if (station == null) { return; }
                        Recipe rec = ObjectDB.instance.GetRecipe(item);
                        Orig orig;
                        // The station is matched by its m_name, the name the recipe first named,
                        // and by the level it has now. A station built from another prefab but
                        // given the same m_name also passes.
                        if (rec != null && OnBench(rec) && s_moved.TryGetValue(rec, out orig) && station.m_name == orig.StationName && station.GetLevel(true) >= orig.Level)
                        {
                            __result = true;
                        }
                    }
                    catch { }
                }
            }
        }

        // Builder's bench: a joiner's bench for the Builder - station name "Builder's bench", modded Builder
        // hammers only. Off = the hammers come back to the workbench.
        internal static partial class BuilderBench
        {
            internal const string Prefab = "VP_BuilderBench";
            internal const string StationName = "Builder's bench";

            private static ConfigEntry<bool> s_on;
            private static ConfigEntry<string> s_recipe;
            private static ConfigEntry<int> s_level;
            private static ConfigEntry<float> s_yaw;
            private static ConfigEntry<float> s_use;
            private static ConfigEntry<float> s_lod0;
            private static ConfigEntry<float> s_lod1;

            internal static bool Enabled { get { return s_on != null && s_on.Value; } }

            internal static void Bind(ConfigFile cfg)
            {
                s_on = cfg.Bind("Builder Bench", "Enabled", true, "The Builder's bench: a station that crafts only our modded Builder items (the Builder hammers). Off = the Builder hammers are made at Builder Hammers > Station instead (workbench). Server and client (synced).");
                s_recipe = cfg.Bind("Builder Bench", "Recipe", "Wood:10,Stone:4", "Materials to build the Builder's bench (provisional - Fentetor sets costs).");
                s_level = cfg.Bind("Builder Bench", "BuildLevel", -1, "Building level to build the bench. -1 = the Meadows tier level (Tier Gates > TierLevels), so every Builder hammer can be crafted once the bench stands.");
                s_yaw = cfg.Bind("Builder Bench", "ModelYaw", 0f, "Degrees to turn the bench art and colliders about the vertical axis (native-fixture tuning; 180 if the vise/work side faces the wrong way).");
                s_use = cfg.Bind("Builder Bench", "UseDistance", 2f, "How far from the bench a player can use it (art contract: 2.0 m).");
                s_lod0 = cfg.Bind("Builder Bench", "Lod0ScreenHeight", 0.25f, "Screen height below which the simpler distance mesh is shown (native-fixture tuning).");
                s_lod1 = cfg.Bind("Builder Bench", "Lod1ScreenHeight", 0.02f, "Screen height below which the bench is not drawn at all.");
                // When the bench is off, no piece is added, and HammerStation sends the hammers
                // back to the workbench.
                if (!s_on.Value) { return; }
                // A negative BuildLevel means the Meadows tier level, so every Builder hammer can
                // be crafted once the bench is up.
                int level = s_level.Value >= 0 ? s_level.Value : TierLevelFromConfig(0);   // Meadows by default, like the other benches
                Content.AddPiece("piece_workbench", Prefab, StationName,
                    "A joiner's bench for the Builder. Builder's and biome builder's hammers are made here; nothing else. It does not count as a workbench.",
                    "Hammer", s_recipe.Value, "Building", level, Setup);
            }

            // Off = a hammer configured for the bench is reached via the workbench instead
            internal static string HammerStation(string configured)
            {
                // Any other configured station is passed through unchanged, as is this bench while
                // it is enabled.
                if (configured == Prefab && !Enabled) { return "piece_workbench"; }
                return configured;
            }

            private static bool Under(Transform t, Component root) { return root != null && t.IsChildOf(root.transform); }
            private static bool Under(Transform t, GameObject root) { return root != null && t.IsChildOf(root.transform); }

            // Replaces the copied workbench's renderers and solid colliders with the bench's own boxes under a yaw
            // pivot. The art is only loaded when there is a graphics device (not on a headless server).
            private static void Setup(GameObject go)
            {
                CraftingStation station = go.GetComponent<CraftingStation>();
                if (station == null) { Warn("builder bench: base piece has no CraftingStation - left as a plain copy."); return; }

                station.m_name = StationName;
                station.m_showBasicRecipies = false;
                station.m_useDistance = Mathf.Max(0.5f, s_use.Value);

                Material wood = BenchSurface.FindBody(go);

                // the copied workbench renderers and colliders go; the area marker, in-use and fire objects stay
                int removedR = 0; int removedC = 0;
                foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true)) { UnityEngine.Object.DestroyImmediate(lg); }
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Transform tr = mr.transform;
                    if (Under(tr, station.m_areaMarker) || Under(tr, station.m_inUseObject) || Under(tr, station.m_haveFireObject)) { continue; }
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    UnityEngine.Object.DestroyImmediate(mr);                       // so no other component resurrects the visual
                    if (mf != null) { UnityEngine.Object.DestroyImmediate(mf); }
                    removedR++;
                }
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                {
                    if (col.isTrigger || col == station.m_effectAreaCollider || Under(col.transform, station.m_areaMarker)) { continue; }
                    UnityEngine.Object.DestroyImmediate(col);
                    removedC++;
                }

                GameObject pivot = new GameObject("VP_BenchPivot");
                pivot.layer = go.layer;
                pivot.transform.SetParent(go.transform, false);
                pivot.transform.localRotation = Quaternion.Euler(0f, s_yaw.Value, 0f);

                int layer = LayerMask.NameToLayer("piece");

                // Each box centre is at half its height, so it stands on the ground. This body
                // spans y 0 to 0.99 and x -1.40 to 1.40.
                AddBox(pivot.transform, layer, new Vector3(0f, 0.495f, 0f), new Vector3(2.80f, 0.99f, 0.96f));      // bench body
                // This box spans x -1.675 to -1.365, so it overlaps the body's end at -1.40 by
                // 0.035.
                AddBox(pivot.transform, layer, new Vector3(-1.52f, 0.78f, 0f), new Vector3(0.31f, 0.36f, 0.62f));    // west end
                // This box spans y 1.03 to 1.49, just above the body's top at 0.99, and sits 0.40
                // toward -z.
                AddBox(pivot.transform, layer, new Vector3(0f, 1.26f, -0.40f), new Vector3(1.88f, 0.46f, 0.20f));    // back rack

                bool dressed = false;
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    dressed = Dress(go, pivot.transform, wood);
                }
                Note("builder bench: station '" + StationName + "' ready (" + removedR + " workbench renderers, "
                    + removedC + " colliders replaced; art " + (dressed ? "loaded" : "not loaded") + "; yaw " + s_yaw.Value + ").");
            }

            private static void AddBox(Transform parent, int layer, Vector3 center, Vector3 size)
            {
                GameObject box = new GameObject("VP_BenchCollider");
                box.layer = layer >= 0 ? layer : parent.gameObject.layer;
                box.transform.SetParent(parent, false);
                BoxCollider bc = box.AddComponent<BoxCollider>();
                bc.center = center;
                bc.size = size;
            }
        }
    }
}
