/*
 * Replaces the look of listed tool items with custom art read from a folder beside the plugin
 * assembly. Harmony postfixes on ObjectDB.Awake and ObjectDB.CopyOtherDB call Apply, which parses
 * tools.json once into entries, finds each entry's item prefab and dresses it. Fit swaps the
 * existing meshes for an OBJ mesh sized and turned to their bounds, and the item gets a new icon
 * sprite. MeshOf and TexOf load files on demand and cache them by file name, and the bench code
 * uses them as well. s_done holds the instance IDs of handled prefabs, so repeated database events
 * skip them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyveNix
{
    public partial class Plugin
    {
        internal sealed class Gate
    {
        public string Prof;
        public int Level;
        public int Tier = -1;
        public string Why;
        public string[] AnyOf;
        /// <summary>
        /// Joins the titled names in AnyOf with " / " when AnyOf is set, otherwise titles Prof
        /// alone; for AnyOf {a, b} it gives Title(a) + " / " + Title(b).
        /// </summary>
        public string Who => AnyOf != null
            ? string.Join(" / ", Array.ConvertAll(AnyOf, Rules.Title))
            : Rules.Title(Prof);
        /// <summary>
        /// Tier's default of -1 means no explicit tier, and then the tier is derived from Level
        /// through TierOfLevel.
        /// </summary>
        public int TierIndex => Tier >= 0 ? Tier : TierOfLevel(Level);
    }

    // Tool art: custom meshes, textures and icons for tools, read from the 'tools' folder
    // beside the plugin (tools/tools.json lists id, prefab, obj, albedo and icon per tool).
    internal static class ToolArt
    {
        /// <summary>
        /// Null until Load first runs; afterwards it stays non-null even when tools.json is
        /// missing, which stops Load from retrying or warning again.
        /// </summary>
        static List<Entry> s_entries;
        /// <summary>
        /// Instance IDs of prefabs that were dressed or that threw; a prefab whose Dress returned
        /// false is not added and is tried again on the next call.
        /// </summary>
        static readonly HashSet<int> s_done = new HashSet<int>();
        /// <summary>
        /// Caches keyed by the file name exactly as given; failed loads are not stored, so they are
        /// attempted again.
        /// </summary>
        static readonly Dictionary<string, Mesh> s_mesh = new Dictionary<string, Mesh>(StringComparer.Ordinal);
        static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        static string Dir()
        {
            // GetDirectoryName can return null, and then the folder is taken relative to the
            // working directory.
            return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "tools");
        }

        static void Load()
        {
            if (s_entries != null) return;
            s_entries = new List<Entry>();
            string path = Path.Combine(Dir(), "tools.json");
            if (!File.Exists(path))
            {
                Plugin.Note("tool art: no tools/tools.json - vanilla look kept.");
                return;
            }
            // Each match is a brace block with no nested braces that contains an "id" key, so the
            // innermost objects are picked out without a JSON parser; a block holding other
            // braces, such as an outer array wrapper, can never match as a whole.
            foreach (Match m in Regex.Matches(File.ReadAllText(path), "\\{[^{}]*\"id\"[^{}]*\\}"))
            {
                string block = m.Value;
                Entry entry = new Entry
                {
                    Id = Str(block, "id"),
                    Prefab = Str(block, "prefab"),
                    Obj = Str(block, "obj"),
                    Albedo = Str(block, "albedo"),
                    Icon = Str(block, "icon")
                };
                // Entries without a prefab or an obj file are dropped; a missing albedo only makes
                // Dress return false later.
                if (!string.IsNullOrEmpty(entry.Prefab) && !string.IsNullOrEmpty(entry.Obj))
                    s_entries.Add(entry);
            }
        }

        // A string value (or null) of one key in a flat JSON object.
        static string Str(string block, string key)
        {
            // Group 2 holds the text between the quotes and does not match when the value is the
            // literal null, so a missing key and null both give null; the value runs to the next
            // double quote.
            Match m = Regex.Match(block, "\"" + key + "\"\\s*:\\s*(\"([^\"]*)\"|null)");
            if (!m.Success || !m.Groups[2].Success) return null;
            return m.Groups[2].Value;
        }

        internal static void Apply(ObjectDB db)
        {
            // Nothing is done for a DB that has no items.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // No graphics device (dedicated server): nothing to dress.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            Load();
            int dressed = 0;
            foreach (Entry e in s_entries)
            {
                GameObject prefab = db.GetItemPrefab(e.Prefab);
                // Apply can run more than once on the same prefab, and its instance ID keeps it
                // from being dressed twice.
                if (prefab == null || s_done.Contains(prefab.GetInstanceID())) continue;
                try
                {
                    // Only a successful dress is recorded; a false result, such as from a missing
                    // file, leaves the prefab to be tried on the next call.
                    if (Dress(prefab, e))
                    {
                        dressed++;
                        s_done.Add(prefab.GetInstanceID());
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Warn("tool art " + e.Id + ": " + ex.Message);
                    // A prefab that threw is marked done, so the failure is not repeated on every
                    // database event.
                    s_done.Add(prefab.GetInstanceID());
                }
            }
            if (dressed > 0)
                Plugin.Note("tool art: " + dressed + " tool(s) dressed (" + Dir() + ").");
        }

        static bool Dress(GameObject item, Entry e)
        {
            Mesh mesh = MeshOf(e.Obj);
            Texture2D tex = TexOf(e.Albedo, false);
            if (mesh == null || tex == null) return false;
            // The in-hand 'attach' part is fitted with the grip kept at its origin;
            // the rest of the item (the dropped model) is fitted around its own bounds.
            Transform attach = item.transform.Find("attach");
            Material mat = null;
            if (attach != null)
                mat = Fit(attach, null, mesh, tex, true, ref mat);
            Fit(item.transform, attach, mesh, tex, false, ref mat);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            Texture2D icon = TexOf(e.Icon, true);
            if (drop != null && icon != null)
            {
                Sprite sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.name = e.Id + "_icon";
                // The icon list is replaced by this single sprite, with a centred pivot and 100
                // pixels per unit.
                drop.m_itemData.m_shared.m_icons = new[] { sprite };
            }
            // True even when Fit found no meshes to replace.
            return true;
        }

        // Replaces the meshes under root (outside skip) with one mesh, stretched along their
        // longest axis and turned to match it. Returns the material used (created once).
        static Material Fit(Transform root, Transform skip, Mesh mesh, Texture2D tex, bool gripAtOrigin, ref Material mat)
        {
            List<MeshFilter> filters = new List<MeshFilter>();
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (skip != null && mf.transform.IsChildOf(skip)) continue;
                // Art added by an earlier Fit is neither measured nor destroyed.
                if (mf.gameObject.name == "VP_ToolArt") continue;
                filters.Add(mf);
            }
            // With no meshes the root is left alone, and the incoming material, possibly still
            // null, is passed on so a later Fit can create it.
            if (filters.Count == 0) return mat;

            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            Material source = null;
            foreach (MeshFilter mf in filters)
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (source == null && mr != null) source = mr.sharedMaterial;
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    // Vertices go from mesh space to world space to root space, so every part is
                    // measured in one frame regardless of its child transform.
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(v));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }

            Vector3 size = max - min;
            // The longest extent picks the axis, with ties favouring x and then y: a size of (0.1,
            // 1.2, 0.3) gives y.
            int longAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int sideAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis == longAxis) continue;
                // The side axis is the larger of the other two, with ties favouring the lower
                // index; for the same size it is z.
                if (sideAxis < 0 || size[axis] > size[sideAxis]) sideAxis = axis;
            }
            // The new mesh points toward whichever side of the origin reaches farther: along y
            // from -0.2 to 1.0 the sign is +1, and from -0.9 to 0.3 it is -1.
            float sign = max[longAxis] >= -min[longAxis] ? 1f : -1f;
            Vector3 up = Vector3.zero;
            up[longAxis] = sign;
            Vector3 side = Vector3.zero;
            side[sideAxis] = 1f;
            // LookRotation with forward = side × up sends the mesh's Y to up and its Z to side ×
            // up; since up × (side × up) = side, its X goes to side.
            Quaternion rot = Quaternion.LookRotation(Vector3.Cross(side, up), up);
            Bounds bounds = mesh.bounds;
            // A uniform scale makes the OBJ's height along Y equal the old long extent: 1.2 over a
            // mesh 0.6 tall gives 2. The 0.01 floor keeps a flat mesh from dividing by zero.
            float scale = size[longAxis] / Mathf.Max(0.01f, bounds.size.y);
            bool straddles = min[longAxis] < 0f && max[longAxis] > 0f;
            Vector3 pos;
            // When the old parts cross the origin along the long axis, the mesh's own origin is
            // placed at the root's origin as the grip; otherwise the centre of the scaled, rotated
            // mesh lands on the centre of the old bounds.
            if (gripAtOrigin & straddles)
                pos = Vector3.zero;
            else
                pos = (min + max) * 0.5f - rot * (bounds.center * scale);

            foreach (MeshFilter mf in filters)
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // Old renderers and filters are removed immediately rather than at frame end, so
                // the root holds only the new art afterwards; their GameObjects remain.
                if (mr != null) UnityEngine.Object.DestroyImmediate(mr);
                UnityEngine.Object.DestroyImmediate(mf);
            }

            if (mat == null)
            {
                // Copying the first old material keeps the item's shader and settings; the
                // Standard shader is the fallback when none was found.
                mat = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
                mat.name = "VP_ToolArt_" + tex.name;
                mat.mainTexture = tex;
                if (mat.HasProperty("_BumpMap"))
                {
                    // The old normal map was made for the old model, so it is cleared; setting
                    // _Color to white below keeps the new texture from being tinted.
                    mat.SetTexture("_BumpMap", null);
                    mat.DisableKeyword("_NORMALMAP");
                }
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            }

            // The art child takes the root's layer so it renders on the same layer as the parts it
            // replaces.
            GameObject art = new GameObject("VP_ToolArt") { layer = root.gameObject.layer };
            art.transform.SetParent(root, false);
            art.transform.localPosition = pos;
            art.transform.localRotation = rot;
            art.transform.localScale = Vector3.one * scale;
            art.AddComponent<MeshFilter>().sharedMesh = mesh;
            art.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return mat;
        }

        internal static Texture2D TexOf(string file, bool icon)
        {
            if (string.IsNullOrEmpty(file)) return null;
            Texture2D tex;
            // The cache is keyed by file alone, so a file first loaded as an icon is later
            // returned with its icon settings even when requested as a texture, and the reverse.
            if (s_tex.TryGetValue(file, out tex)) return tex;
            string path = Path.Combine(Dir(), file);
            if (!File.Exists(path))
            {
                // A missing or unreadable file is not cached, so each later request checks the
                // disk and warns again.
                Plugin.Warn("tool art: missing " + path);
                return null;
            }
            // LoadImage replaces the 2x2 size; icons get no mipmaps, other textures do.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, !icon);
            tex.name = Path.GetFileNameWithoutExtension(file);
            // The texture stays readable here so Apply below can still build mipmaps before it
            // releases the CPU copy of the pixels.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), false))
            {
                Plugin.Warn("tool art: can't read " + path);
                return null;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply(!icon, true);
            s_tex[file] = tex;
            return tex;
        }

        // A minimal Wavefront OBJ reader (positions, uvs, normals; polygons fanned into
        // triangles). X is mirrored into Unity's left-handed space, so the winding flips too.
        internal static Mesh MeshOf(string file)
        {
            Mesh mesh;
            if (s_mesh.TryGetValue(file, out mesh)) return mesh;
            string path = Path.Combine(Dir(), file);
            if (!File.Exists(path))
            {
                Plugin.Warn("tool art: missing " + path);
                return null;
            }
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> outPositions = new List<Vector3>();
            List<Vector3> outNormals = new List<Vector3>();
            List<Vector2> outUvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Maps each distinct corner token, such as "3/5/2", to one output vertex, so corners
            // shared between faces are reused while different uv or normal combinations get their
            // own vertex.
            Dictionary<string, int> corners = new Dictionary<string, int>(StringComparer.Ordinal);
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("v ", StringComparison.Ordinal))
                {
                    string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // X is negated on positions and normals alike, so the lighting matches the
                    // mirrored shape.
                    positions.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv)));
                }
                else if (line.StartsWith("vt ", StringComparison.Ordinal))
                {
                    string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    uvs.Add(new Vector2(float.Parse(p[1], inv), float.Parse(p[2], inv)));
                }
                else if (line.StartsWith("vn ", StringComparison.Ordinal))
                {
                    string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    normals.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv)));
                }
                else if (line.StartsWith("f ", StringComparison.Ordinal))
                {
                    string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    int[] face = new int[p.Length - 1];
                    for (int j = 1; j < p.Length; j++)
                    {
                        int index;
                        if (!corners.TryGetValue(p[j], out index))
                        {
                            string[] parts = p[j].Split('/');
                            outPositions.Add(positions[Ix(parts[0], positions.Count)]);
                            // A missing uv index gives (0, 0), and a missing normal index gives
                            // up.
                            outUvs.Add(parts.Length > 1 && parts[1].Length > 0 ? uvs[Ix(parts[1], uvs.Count)] : Vector2.zero);
                            outNormals.Add(parts.Length > 2 && parts[2].Length > 0 ? normals[Ix(parts[2], normals.Count)] : Vector3.up);
                            index = outPositions.Count - 1;
                            corners[p[j]] = index;
                        }
                        face[j - 1] = index;
                    }
                    // A face with n corners yields n - 2 triangles fanned around corner 0: a quad
                    // 0 1 2 3 becomes (0, 2, 1) and (0, 3, 2), reversed to undo the winding flip
                    // caused by the X mirror.
                    for (int j = 1; j + 1 < face.Length; j++)
                    {
                        triangles.Add(face[0]);
                        triangles.Add(face[j + 1]);
                        triangles.Add(face[j]);
                    }
                }
            }
            mesh = new Mesh { name = Path.GetFileNameWithoutExtension(file) };
            // Near 65000 vertices the 16-bit index limit of 65535 would be reached, so 32-bit
            // indices are used instead.
            if (outPositions.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(outPositions);
            mesh.SetNormals(outNormals);
            mesh.SetUVs(0, outUvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the positions, normals and uvs once the triangles are in
            // place.
            mesh.RecalculateTangents();
            s_mesh[file] = mesh;
            return mesh;
        }

        // OBJ indices are 1-based; negative ones count back from the end.
        static int Ix(string s, int count)
        {
            // Negative indices resolve against the elements read so far: with 10 positions, "-1"
            // gives 9 and "3" gives 2.
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            if (i <= 0) return count + i;
            return i - 1;
        }

        /// <summary>
        /// One tools.json object: Albedo and Icon may be null, while Prefab and Obj are non-empty
        /// for every entry Load keeps.
        /// </summary>
        sealed class Entry
        {
            public string Id;
            public string Prefab;
            public string Obj;
            public string Albedo;
            public string Icon;
        }

        /// <summary>
        /// Both postfixes run at the lowest priority, after other postfixes on the same methods,
        /// and pass any exception to Api.Oops so it does not propagate into the game's database
        /// setup.
        /// </summary>
        [HarmonyPatch]
        internal static class ToolArtPatches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void DbAwake(ObjectDB __instance)
            {
                try { ToolArt.Apply(__instance); }
                catch (Exception ex) { Api.Oops("CyveNix/ToolArt.cs", ex); }
            }

            /// <summary>
            /// This second database event gives Apply another chance at entries whose prefabs were
            /// missing or not yet dressed.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void DbCopy(ObjectDB __instance)
            {
                try { ToolArt.Apply(__instance); }
                catch (Exception ex) { Api.Oops("CyveNix/ToolArt.cs", ex); }
            }
        }
    }
    }
}
