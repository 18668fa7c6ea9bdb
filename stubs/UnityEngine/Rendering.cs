// Stand-in for Unity's engine API: rendering data kept without a renderer (Shader, Material, Texture2D, Sprite, Mesh, renderers, colliders, LODs).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Cutoff", "_BumpScale", "_BumpMap" } },
            { "Custom/Piece", new[] { "_Color", "_MainTex", "_Cutoff", "_BumpScale", "_BumpMap", "_ValueNoise" } }
        };
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        internal string[] m_properties;

        /// <summary>
        /// Only the two shader names in s_known are found, and any other name gives null, where
        /// Unity finds every shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !s_known.TryGetValue(name, out string[] props))
            {
                return null;
            }
            if (!s_found.TryGetValue(name, out Shader s) || s == null)
            {
                s_found[name] = s = new Shader { name = name, m_properties = props };
            }
            return s;
        }

        /// <summary>
        /// This is a fixed queue of 2000 for every shader, unlike Unity, which takes the queue from
        /// the shader's tags.
        /// </summary>
        public int renderQueue { get { return 2000; } }
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_values = new Dictionary<string, object>();
        private HashSet<string> m_keywords = new HashSet<string>();
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get { return m_renderQueue >= 0 ? m_renderQueue : shader != null ? shader.renderQueue : 2000; }
            set { m_renderQueue = value; }
        }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) { return shader != null && Array.IndexOf(shader.m_properties, name) >= 0; }

        private T Get<T>(string key, T def) { return m_values.TryGetValue(key, out object v) && v is T t ? t : def; }

        public void SetTexture(string name, Texture value) { m_values[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void SetTextureScale(string name, Vector2 value) { m_values[name + "_ST.scale"] = value; }
        public Vector2 GetTextureScale(string name) { return Get(name + "_ST.scale", Vector2.one); }
        public void SetTextureOffset(string name, Vector2 value) { m_values[name + "_ST.offset"] = value; }
        public Vector2 GetTextureOffset(string name) { return Get(name + "_ST.offset", Vector2.zero); }
        public void SetFloat(string name, float value) { m_values[name] = value; }
        public float GetFloat(string name) { return Get(name, name == "_Cutoff" ? 0.5f : name == "_BumpScale" ? 1f : 0f); }
        public void SetColor(string name, Color value) { m_values[name] = value; }
        public Color GetColor(string name) { return Get(name, Color.white); }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        public virtual int width { get { return 0; } }
        public virtual int height { get { return 0; } }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        internal int m_width, m_height;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored, so every texture here is readable, with no
        /// format and no mip levels, while Unity builds the texture with that format and mipmap
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            isReadable = true;
        }

        public override int width { get { return m_width; } }
        public override int height { get { return m_height; } }
        public bool isReadable { get; private set; }

        private Color[] m_pixels;

        public void SetPixel(int x, int y, Color color)
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
            if (m_pixels == null || m_pixels.Length != m_width * m_height)
            {
                m_pixels = new Color[m_width * m_height];
            }
            if (x >= 0 && y >= 0 && x < m_width && y < m_height)
            {
                m_pixels[y * m_width + x] = color;
            }
        }

        /// <summary>
        /// Apply uploads nothing and ignores updateMipmaps; it only drops readability when asked,
        /// whereas Unity copies the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Unity decodes the image data into the texture; this stub only checks fixed header bytes,
        /// takes the width and height from them and stores no pixels.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != sig[i])
                {
                    return false;
                }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            tex.m_width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.m_height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // Pivot is given as a fraction of the rect; Unity reports it in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private int[] m_triangles = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])m_tangents.Clone(); } set { m_tangents = (Vector4[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_uv.Clone(); } set { m_uv = (Vector2[])value.Clone(); } }
        /// <summary>
        /// Setting triangles here leaves bounds as they were, while Unity recalculates the bounds
        /// when triangles are assigned.
        /// </summary>
        public int[] triangles { get { return (int[])m_triangles.Clone(); } set { m_triangles = (int[])value.Clone(); } }

        public void SetVertices(List<Vector3> inVertices) { m_vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { m_normals = inNormals.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept and UVs for any other channel are dropped, unlike Unity, which
        /// stores them.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                m_uv = uvs.ToArray();
            }
        }
        /// <summary>
        /// submesh is ignored and the list replaces all triangles, where Unity sets only that
        /// submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { m_triangles = triangles.ToArray(); }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        public void RecalculateTangents()
        {
            int n = m_vertices.Length;
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            for (int i = 0; i + 2 < m_triangles.Length && m_uv.Length == n; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                float det = d1.x * d2.y - d2.x * d1.y, r = det == 0f ? 0f : 1f / det;
                Vector3 s = (e1 * d2.y - e2 * d1.y) * r, t = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += s; tan[b] += s; tan[c] += s;
                bit[a] += t; bit[b] += t; bit[c] += t;
            }
            m_tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nm = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 t = (tan[i] - nm * Vector3.Dot(nm, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(nm, t), bit[i]) < 0f ? -1f : 1f;
                m_tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_instanced;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set
            {
                m_materials = (Material[])(value ?? new Material[0]).Clone();
                m_instanced = false;
            }
        }

        // As Unity: reading the instance materials gives this renderer its own copies once.
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                    {
                        if (m_materials[i] != null)
                        {
                            m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                        }
                    }
                    m_instanced = true;
                }
                return sharedMaterials;
            }
            set { sharedMaterials = value; }
        }

        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mf.sharedMesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;

        public void SetLODs(LOD[] lods) { m_lods = (LOD[])lods.Clone(); }

        public LOD[] GetLODs() { return (LOD[])m_lods.Clone(); }

        public void RecalculateBounds()
        {
            bool any = false;
            var b = new Bounds();
            foreach (LOD lod in m_lods)
            {
                foreach (Renderer r in lod.renderers ?? new Renderer[0])
                {
                    if (r == null)
                    {
                        continue;
                    }
                    if (any)
                    {
                        b.Encapsulate(r.bounds);
                    }
                    else
                    {
                        b = r.bounds;
                        any = true;
                    }
                }
            }
            if (any)
            {
                localReferencePoint = transform.InverseTransformPoint(b.center);
                Vector3 s = b.size;
                size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            }
        }
    }

    public struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>
        /// Only the built-in layer names listed in s_layers are known and any other name gives -1,
        /// unlike Unity, which also knows the layers named in the project settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_layers, layerName);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// This is always "main", unlike Unity, which gives the scene's actual name.
        /// </summary>
        public string name { get { return "main"; } }
    }
}
