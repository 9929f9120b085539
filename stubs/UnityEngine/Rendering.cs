// Stands in for the engine's drawing side (UnityEngine): meshes, renderers, LOD groups,
// shaders by name with their property names, materials, textures and sprites. Nothing is
// drawn: each keeps what it is given, for the mod and the host to read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private readonly List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private bool m_readable = true;
        public Bounds bounds;

        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set { while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]); while (m_subMeshes.Count > value) m_subMeshes.RemoveAt(m_subMeshes.Count - 1); }
        }

        /// <summary>
        /// Every submesh reports triangles here, where the engine gives the topology the submesh
        /// was set with.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        /// <summary>
        /// A submesh index past the end grows the count here, where the engine refuses with an
        /// error and leaves the mesh as it was.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = (int[])triangles.Clone();
        }

        public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => m_normals = n.ToArray();
        /// <summary>
        /// The channel is ignored: one set of coordinates is kept and each call replaces it, where
        /// the engine keeps a set for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => m_uv = uvs.ToArray();

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        // As in the engine: the data goes to the graphics card and, when asked, leaves the
        // mesh unreadable.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) m_readable = false;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        protected virtual Mesh DrawnMesh => null;

        // The mesh's own bounds carried into the world.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        protected override Mesh DrawnMesh => sharedMesh;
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

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
    }

    public class Shader : Object
    {
        private static readonly List<Shader> s_shaders = new List<Shader>();
        internal readonly HashSet<string> m_properties;

        // A shader of the game's or the engine's, known from then on to Find.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = new HashSet<string>(properties);
            s_shaders.Add(this);
        }

        static Shader()
        {
            new Shader("Standard", "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionColor", "_EmissionMap", "_OcclusionMap",
                "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap");
        }

        public static Shader Find(string name) => s_shaders.Find(s => s.name == name);
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        // A copy keeps the source's values.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public bool HasProperty(string property) => shader != null && shader.m_properties.Contains(property);
        private T Get<T>(string property, T otherwise) => m_values.TryGetValue(property, out object v) ? (T)v : otherwise;

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST", Vector2.one); set => m_values["_MainTex_ST"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => m_values["_MainTex_Offset"] = value; }
        public Color color { get => Get("_Color", Color.white); set => SetColor("_Color", value); }
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public void SetTexture(string property, Texture value) => m_values[property] = value;
        public void SetFloat(string property, float value) => m_values[property] = value;
        public void SetColor(string property, Color value) => m_values[property] = value;
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_pixels;

        /// <summary>
        /// The format and the mipmap flag are not kept, where the engine builds the texture with
        /// them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color32[w * h];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: wrong number of pixels");
            m_pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Does nothing here; in the engine Apply sends the changed pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rectangle and pivot are ignored here, where the engine cuts the sprite from that
        /// rectangle of the texture around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public static class ImageConversion
    {
        // Draws nothing: the texture takes the size that a PNG's header gives.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the PNG signature is checked and no pixel is decoded: the pixels are left at
            // zero and JPEG data gives false, where the engine decodes both formats into the
            // texture.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }
}
