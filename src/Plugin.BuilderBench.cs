/*
 * Dresses a bench object with its custom model: the LOD0 mesh and texture are required, while the
 * LOD1 mesh and the icon are optional, and all of them are loaded and cached through ToolArt.
 * Dress builds one child model under the given pivot and gives it one child renderer per detail
 * level through AddMesh. It ties those renderers together with an LODGroup and puts the icon
 * sprite on the Piece and CraftingStation when they are present. BenchSurface.Create supplies the
 * single material that both levels share.
 */
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    public partial class Plugin
    {
        internal static partial class BuilderBench
        {
            // True when the bench model was fitted.
            static bool Dress(GameObject go, Transform pivot, Material wood)
            {
                Mesh lod0 = ToolArt.MeshOf("builder_bench.obj");
                Mesh lod1 = ToolArt.MeshOf("builder_bench_lod1.obj");
                Texture2D tex = ToolArt.TexOf("builder_bench.png", false);
                // Without the LOD0 mesh or the texture nothing is built, and false tells the
                // caller the model was not fitted.
                if (lod0 == null || tex == null) return false;
                Material mat = BenchSurface.Create(go, wood, tex);
                if (mat == null) return false;
                GameObject model = new GameObject("VP_BenchModel");
                model.layer = go.layer;
                model.transform.SetParent(pivot, false);
                Renderer near = AddMesh(model.transform, "LOD0", lod0, mat);
                var lods = new System.Collections.Generic.List<LOD>();
                lods.Add(new LOD(Mathf.Clamp01(s_lod0.Value), new[] { near }));
                if (lod1 != null)
                {
                    Renderer far = AddMesh(model.transform, "LOD1", lod1, mat);
                    // LODGroup transitions must fall from one level to the next, so LOD1's
                    // threshold is capped at LOD0's: with 0.4 and 0.6 configured, LOD1 becomes
                    // 0.4.
                    lods.Add(new LOD(Mathf.Clamp(s_lod1.Value, 0f, Mathf.Clamp01(s_lod0.Value)), new[] { far }));
                }
                else lods[0] = new LOD(Mathf.Clamp01(s_lod1.Value), new[] { near });
                LODGroup group = model.AddComponent<LODGroup>();
                group.SetLODs(lods.ToArray());
                group.RecalculateBounds();
                // The build-menu icon: the bench drawing.
                Texture2D icon = ToolArt.TexOf("builder_bench_icon.png", true);
                Piece piece = go.GetComponent<Piece>();
                if (piece != null && icon != null)
                {
                    Sprite sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = "VP_BuilderBench_icon";
                    piece.m_icon = sprite;
                    CraftingStation station = go.GetComponent<CraftingStation>();
                    if (station != null) station.m_icon = sprite;
                }
                // True once the model is built, even when the icon file or the Piece is missing.
                return true;
            }

            static Renderer AddMesh(Transform parent, string name, Mesh mesh, Material mat)
            {
                GameObject holder = new GameObject(name) { layer = parent.gameObject.layer };
                holder.transform.SetParent(parent, false);
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = holder.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                return r;
            }
        }
    }
}
