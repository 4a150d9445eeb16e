// Stand-in for Unity's rendering types: shaders, materials, meshes, textures, renderers, cameras and lights.
// Nothing is drawn; the data the plug-in computes with (mesh geometry, bounds, material values, pixels) is real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum SkinQuality { Auto = 0 }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        static Shader()
        {
            foreach (Shader s in new[]
            {
                new Shader("Standard", "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionColor", "_EmissionMap", "_OcclusionMap", "_Metallic", "_Glossiness"),
                new Shader("Sprites/Default", "_MainTex", "_Color"),
                new Shader("Unlit/Color", "_Color"),
                new Shader("Hidden/Internal-Colored", "_Color", "_ZWrite"),
                new Shader("Game/Lit", "_BaseColor", "_BaseMap", "_BumpMap", "_MetallicGlossMap", "_EmissionColor", "_EmissionMap", "_OcclusionMap", "_Metallic", "_Smoothness"),
            })
                known[s.name] = s;
        }

        /// <summary>
        /// Only the five shaders registered above are found here; Unity finds any shader included
        /// in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && known.TryGetValue(name, out Shader s) ? s : null;

        internal bool Has(string property) => Array.IndexOf(properties, property) >= 0;
    }

    public class Material : Object
    {
        [SerializeField] private Shader m_Shader;
        [SerializeField] private int m_RenderQueue = -1; // -1: the shader's own
        [SerializeField] private MaterialGlobalIlluminationFlags m_GIFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        [SerializeField] private List<string> m_TexNames = new List<string>();
        [SerializeField] private List<Texture> m_TexValues = new List<Texture>();
        [SerializeField] private List<string> m_ColorNames = new List<string>();
        [SerializeField] private List<Color> m_ColorValues = new List<Color>();
        [SerializeField] private List<string> m_FloatNames = new List<string>();
        [SerializeField] private List<float> m_FloatValues = new List<float>();
        [SerializeField] private List<string> m_Keywords = new List<string>();

        private Material() { }
        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            m_GIFlags = source.m_GIFlags;
            m_TexNames = new List<string>(source.m_TexNames);
            m_TexValues = new List<Texture>(source.m_TexValues);
            m_ColorNames = new List<string>(source.m_ColorNames);
            m_ColorValues = new List<Color>(source.m_ColorValues);
            m_FloatNames = new List<string>(source.m_FloatNames);
            m_FloatValues = new List<float>(source.m_FloatValues);
            m_Keywords = new List<string>(source.m_Keywords);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { set => m_RenderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get => m_GIFlags; set => m_GIFlags = value; }

        // The main colour is _Color, or _BaseColor on shaders that have that instead.
        private string ColorProperty => HasProperty("_Color") || !HasProperty("_BaseColor") ? "_Color" : "_BaseColor";
        public Color color { set => SetColor(ColorProperty, value); }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Has(name);

        public void SetTexture(string name, Texture value) => Set(m_TexNames, m_TexValues, name, value);
        public void SetColor(string name, Color value) => Set(m_ColorNames, m_ColorValues, name, value);
        public void SetFloat(string name, float value) => Set(m_FloatNames, m_FloatValues, name, value);

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }

        private static void Set<T>(List<string> names, List<T> values, string name, T value)
        {
            int i = names.IndexOf(name);
            if (i >= 0) values[i] = value;
            else { names.Add(name); values.Add(value); }
        }
    }

    public class Texture : Object
    {
        protected Texture() { }
        [SerializeField] private TextureWrapMode m_WrapMode;

        public TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }
    }

    public class Texture2D : Texture
    {
        [SerializeField] private Color32[] m_Pixels = new Color32[0];

        private Texture2D() { }
        /// <summary>
        /// The format and mip-chain arguments are ignored here, and only the pixel array of width ×
        /// height is kept, unlike Unity, which keeps the format and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Pixels = new Color32[width * height];
        }

        /// <summary>
        /// Unity reports an error for an array whose length is not the texture's pixel count; this
        /// stub quietly copies as many pixels as fit.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));

        // The pixels are kept as they are; there is no GPU copy to send them to.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public int antiAliasing = 1;

        private RenderTexture() { }
        /// <summary>
        /// Every argument is ignored in this stub, so the texture keeps no size, depth or format,
        /// unlike Unity's.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }

        // There is no GPU to hold it.
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Mesh : Object
    {
        [SerializeField] private Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] private Vector3[] m_Normals = new Vector3[0];
        [SerializeField] private Color[] m_Colors = new Color[0];
        [SerializeField] private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        [SerializeField] private Bounds m_Bounds;
        [SerializeField] private IndexFormat m_IndexFormat;

        /// <summary>
        /// Always 0 in this stub, whatever the mesh holds, while Unity gives the mesh's real number
        /// of blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public Bounds bounds => m_Bounds;
        public IndexFormat indexFormat { set => m_IndexFormat = value; }
        public Vector3[] normals => (Vector3[])m_Normals.Clone();
        public Color[] colors { set => m_Colors = (Color[])value.Clone(); }

        public int subMeshCount
        {
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
            => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        /// <summary>
        /// Indices are stored without checking them against the vertex count, while Unity refuses
        /// triangles that reference vertices out of range.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        // Each triangle adds its face normal, weighted by its area, to its three vertices.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] t in m_SubMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a); // length is twice the area
                    n[t[i]] += face;
                    n[t[i + 1]] += face;
                    n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Nothing is sent to a GPU here, so the data stays readable either way.
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // World-space axis-aligned box around what the renderer draws; empty at the world origin
        // while the renderer is off or its object inactive, as Unity gives it.
        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Transform t = transform;
                if (this is SkinnedMeshRenderer skinned)
                {
                    Transform space = skinned.rootBone != null ? skinned.rootBone : t;
                    return WorldBox(skinned.localBounds, space.localToWorldMatrix);
                }
                TMPro.TMP_Text text = GetComponent<TMPro.TMP_Text>();
                if (text != null) return WorldBox(text.textBounds, t.localToWorldMatrix);
                MeshFilter filter = this is MeshRenderer ? GetComponent<MeshFilter>() : null;
                if (filter != null && filter.sharedMesh != null) return WorldBox(filter.sharedMesh.bounds, t.localToWorldMatrix);
                return new Bounds(t.position, Vector3.zero);
            }
        }

        // The box around the 8 corners of a local box pushed through a matrix.
        internal static Bounds WorldBox(Bounds local, Matrix4x4 m)
        {
            Bounds b = default;
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                Vector3 p = m.MultiplyPoint3x4(corner);
                if (c == 0) b = new Bounds(p, Vector3.zero);
                else b.Encapsulate(p);
            }
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;
        [SerializeField] private Bounds m_LocalBounds;
        [SerializeField] private SkinQuality m_Quality;
        [SerializeField] private bool m_UpdateWhenOffscreen;
        [SerializeField] private List<float> m_BlendShapeWeights = new List<float>();

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public SkinQuality quality { get => m_Quality; set => m_Quality = value; }
        public bool updateWhenOffscreen { get => m_UpdateWhenOffscreen; set => m_UpdateWhenOffscreen = value; }

        // In the root bone's space (the renderer's own without one); the mesh's bounds until set.
        public Bounds localBounds
        {
            get => m_LocalBounds.extents == Vector3.zero && m_LocalBounds.center == Vector3.zero && m_Mesh != null ? m_Mesh.bounds : m_LocalBounds;
            set => m_LocalBounds = value;
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }
    }

    public sealed class Camera : Behaviour
    {
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [SerializeField] private float m_FarClipPlane = 1000f;
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        [SerializeField] private Color m_BackgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
        [SerializeField] private int m_CullingMask = -1;
        [SerializeField] private float m_Depth;
        [SerializeField] private bool m_AllowHDR = true;
        [SerializeField] private bool m_AllowMSAA = true;
        [SerializeField] private bool m_OcclusionCulling = true;
        [SerializeField] private RenderTexture m_TargetTexture;

        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
        public float farClipPlane { get => m_FarClipPlane; set => m_FarClipPlane = value; }
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public CameraClearFlags clearFlags { get => m_ClearFlags; set => m_ClearFlags = value; }
        public Color backgroundColor { get => m_BackgroundColor; set => m_BackgroundColor = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public float depth { get => m_Depth; set => m_Depth = value; }
        public bool allowHDR { get => m_AllowHDR; set => m_AllowHDR = value; }
        public bool allowMSAA { get => m_AllowMSAA; set => m_AllowMSAA = value; }
        public bool useOcclusionCulling { get => m_OcclusionCulling; set => m_OcclusionCulling = value; }
        public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
        /// <summary>
        /// Taken here from the screen size, or 1 when the height is zero, and it cannot be set.
        /// Unity uses the camera's own pixel rectangle and also lets a script set the value.
        /// </summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled) list.Add(c);
                return list.ToArray();
            }
        }
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }
}
