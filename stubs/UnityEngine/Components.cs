// Stand-in for UnityEngine rendering, physics, input and asset types: plain state; queries answer as an empty world does (no hits; only the keys the host holds). Only the members src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;
namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public partial class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { this.order = order; } public int order { get; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public partial class RequireComponent : Attribute { public RequireComponent(Type t) { } public RequireComponent(Type t, Type t2) { } }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
    // Keys the host holds (StandInWorld.Press/Release). A press between frames lands in the next frame: the Down form is true from the
    // press until that frame has run.
    public static partial class Input
    {
        private static readonly Dictionary<KeyCode, int> s_held = new Dictionary<KeyCode, int>();
        public static bool GetKeyDown(KeyCode key) => s_held.TryGetValue(key, out int frame) && Time.frameCount <= frame + 1;
        public static bool GetKey(KeyCode key) => s_held.ContainsKey(key);
        internal static void Press(KeyCode key) { s_held[key] = Time.frameCount; }
        internal static void Release(KeyCode key) { s_held.Remove(key); }
    }
    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public enum CursorLockMode { None, Locked, Confined }
    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
    public static partial class QualitySettings
    {
        public static int maximumLODLevel { get; set; }
        public static float lodBias { get; set; } = 1f;
    }
    public static partial class SystemInfo
    {
        /// <summary>
        /// Always reports GraphicsDeviceType.Null in this stub, whereas Unity reports the graphics
        /// API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // ---- assets ----
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        /// <summary>
        /// In this stub any non-null name yields a shader, created and cached on first request, so
        /// a lookup never fails; Unity returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) { if (name == null) return null; if (!s_found.TryGetValue(name, out var s) || s == null) s_found[name] = s = new Shader { m_name = name }; return s; }
        public static int PropertyToID(string name) { if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1; return id; }
    }
    public partial class Material : Object
    {
        private Dictionary<int, object> m_values = new Dictionary<int, object>();
        public Material(Shader shader) { this.shader = shader; m_name = ""; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; m_name = source.m_name; m_values = new Dictionary<int, object>(source.m_values); }
        public Material() { }
        internal override Object CloneAsset() { var m = new Material(this); m.m_name = m_name + "(Clone)"; return m; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => m_values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_values.ContainsKey(id);
        private T Get<T>(int id) => m_values.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => m_values[id] = value;
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get<Color>(id);
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetVector(string name, Vector4 value) => m_values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => m_values[id] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id);
        public void SetTextureScale(string name, Vector2 value) => m_values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public Vector2 GetTextureScale(string name) => m_values.TryGetValue(Shader.PropertyToID(name + "_ST.scale"), out var v) ? (Vector2)v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public Vector2 GetTextureOffset(string name) => Get<Vector2>(Shader.PropertyToID(name + "_ST.offset"));
    }
    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => m_values[id] = value;
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
    }
    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }
    public partial class Texture2D : Texture
    {
        private Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; m_pixels = new Color[Math.Max(0, width * height)]; }
        private static Texture2D s_white;
        public static Texture2D whiteTexture { get { if (s_white == null) { s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { m_name = "UnityWhite" }; for (int i = 0; i < 16; i++) s_white.m_pixels[i] = Color.white; } return s_white; } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        public void Apply() { }
        /// <summary>
        /// Both Apply overloads are empty in this stub, so nothing is uploaded and
        /// makeNoLongerReadable has no effect, whereas Unity uploads the pixels to the GPU and can
        /// drop the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.m_pixels = (Color[])m_pixels.Clone(); return t; }
    }
    public partial class Sprite : Object
    {
        private Texture2D m_texture; private Rect m_rect; private Vector2 m_pivot; private float m_pixelsPerUnit;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { m_texture = texture, m_rect = rect, m_pivot = pivot, m_pixelsPerUnit = pixelsPerUnit };
    }
    public partial class Font : Object { }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }
    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private int[] m_triangles = new int[0];
        public Mesh() { }
        internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m.m_vertices = vertices; m.m_normals = normals; m.m_uv = uv; m.m_colors = colors; m.m_triangles = triangles; return m; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Fixed to true in this stub, whereas in Unity it depends on the mesh's import or creation
        /// settings, and a non-readable mesh refuses CPU-side data access.
        /// </summary>
        public bool isReadable => true;
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])(value ?? new Color[0]).Clone(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set { m_triangles = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); } }
        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) { m_triangles = tris.ToArray(); RecalculateBounds(); }
        public void SetTriangles(int[] tris, int submesh) { triangles = tris; }
        public void Clear() { m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_colors = new Color[0]; m_triangles = new int[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero); foreach (var v in m_vertices) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                var f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]); n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        /// <summary>
        /// Empty in this stub, so no tangents are ever computed or stored; Unity derives tangents
        /// from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// In this stub, mergeSubMeshes is ignored: every input lands in one triangle list. Vertex
        /// colors are also dropped, leaving colors as they were. Unity keeps separate submeshes
        /// when merging is off and carries vertex colors over.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var vs = new List<Vector3>(); var ns = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int off = vs.Count; var m = ci.transform;
                foreach (var v in ci.mesh.m_vertices) vs.Add(useMatrices ? m.MultiplyPoint3x4(v) : v);
                foreach (var v in ci.mesh.m_normals) ns.Add(useMatrices ? m.MultiplyVector(v).normalized : v);
                uvs.AddRange(ci.mesh.m_uv);
                foreach (var t in ci.mesh.m_triangles) tris.Add(t + off);
            }
            m_vertices = vs.ToArray(); m_normals = ns.Count == vs.Count ? ns.ToArray() : new Vector3[0]; m_uv = uvs.Count == vs.Count ? uvs.ToArray() : new Vector2[0]; m_triangles = tris.ToArray();
            RecalculateBounds();
        }
    }

    public partial class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle();
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : new AssetBundle();
        /// <summary>
        /// Never touches the file in this stub and always returns a bundle named after the path,
        /// whereas Unity returns null when the file is missing or not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => new AssetBundle { m_name = Path.GetFileName(path) };
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(GameObject));
        /// <summary>
        /// In this stub, any name the bundle does not hold yields a placeholder, built once per
        /// type and name pair and cached. LoadAllAssets and GetAllAssetNames therefore list only
        /// what has already been requested. Unity returns null for an asset the bundle does not
        /// contain.
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            string key = type.FullName + ":" + name;
            if (m_assets.TryGetValue(key, out var a)) return a;
            return m_assets[key] = Blank(name, type);
        }
        public Object[] LoadAllAssets() => new List<Object>(m_assets.Values).ToArray();
        public T[] LoadAllAssets<T>() where T : Object { var l = new List<T>(); foreach (var a in m_assets.Values) if (a is T t) l.Add(t); return l.ToArray(); }
        public string[] GetAllAssetNames() { var l = new List<string>(); foreach (var k in m_assets.Keys) { var n = k.Substring(k.IndexOf(':') + 1); if (!l.Contains(n)) l.Add(n); } return l.ToArray(); }
        /// <summary>
        /// Empty in this stub, so the bundle keeps its cached placeholders, whereas Unity frees the
        /// bundle and, when asked to, the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
        private static Object Blank(string path, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(name); StandInLoop.s_objects.Remove(go); go.m_asset = true; go.m_blank = true;
                // The blank model: one placeholder box mesh with a renderer and a box collider.
                var mesh = new Mesh { name = name, vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(.5f, 0, .5f), new Vector3(-.5f, 0, .5f), new Vector3(-.5f, 1, -.5f), new Vector3(.5f, 1, -.5f), new Vector3(.5f, 1, .5f), new Vector3(-.5f, 1, .5f) }, triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 } };
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
                go.AddComponent<BoxCollider>();
                return type == typeof(GameObject) ? go : (Object)go.GetComponent(type) ?? go.AddComponent(type);
            }
            Object o;
            if (type == typeof(Material)) o = new Material(Shader.Find(name));
            else if (type == typeof(Shader)) o = new Shader();
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { m_name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            else o = (Object)Activator.CreateInstance(type, true);
            o.m_name = name;
            return o;
        }
    }
    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandInLoop.Find<T>(typeof(T), true).ToArray();
    }

    // ---- renderers ----
    public partial class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool m_instanced;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); m_instanced = false; } }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; m_instanced = false; } }
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        private void Instance() { if (m_instanced) return; m_instanced = true; for (int i = 0; i < m_Materials.Length; i++) if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" }; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public bool forceRenderingOff { get; set; }
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        private MaterialPropertyBlock m_block;
        public void SetPropertyBlock(MaterialPropertyBlock block) { m_block = block; }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds => StandInLoop.WorldBounds(transform, BoundsMesh != null ? BoundsMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform[] bones { get; set; } = new Transform[0];
        internal override Mesh BoundsMesh => sharedMesh;
    }
    public partial class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }
    public partial class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_Positions.Length; i++) m_Positions[i] = positions[i]; }
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
    }
    public partial class TrailRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public partial struct MainModule
        {
            internal ParticleSystem m_ps;
            public MinMaxGradient startColor { get => m_ps.m_StartColor; set => m_ps.m_StartColor = value; }
        }
        [SerializeField] internal MinMaxGradient m_StartColor = Color.white;
        public MainModule main => new MainModule { m_ps = this };
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Play and Stop only flip isPlaying in this stub, with no particles emitted or simulated
        /// as Unity would.
        /// </summary>
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Empty in this stub, whereas Unity removes all live particles.
        /// </summary>
        public void Clear() { }
    }
    public partial class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; }
    }
    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }
    public partial class LODGroup : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public float size { get; set; } = 1f;
        [field: SerializeField] public Vector3 localReferencePoint { get; set; }
        [SerializeField] private LOD[] m_LODs = new LOD[0];
        public int lodCount => m_LODs.Length;
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])(lods ?? new LOD[0]).Clone();
        /// <summary>
        /// Empty in this stub, so size and localReferencePoint keep their set values, whereas Unity
        /// recomputes them from the renderers in the LODs.
        /// </summary>
        public void RecalculateBounds() { }
    }
    public partial class Camera : Behaviour
    {
        public static Camera main { get { foreach (var c in StandInLoop.Find<Camera>(typeof(Camera), false)) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; } }
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        private readonly List<(CameraEvent, CommandBuffer)> m_buffers = new List<(CameraEvent, CommandBuffer)>();
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_buffers.Remove((evt, buffer));
    }
    public partial class Animator : Behaviour
    {
        [field: SerializeField] public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Does nothing in this stub, whereas Unity sets the named trigger parameter on the
        /// controller.
        /// </summary>
        public void SetTrigger(string name) { }
    }
    public partial class AudioSource : Behaviour { [field: SerializeField] public float maxDistance { get; set; } = 500f; }
    public partial class AnimationEvent
    {
        public Object objectReferenceParameter { get; set; }
        public string stringParameter { get; set; } = "";
        public string functionName { get; set; } = "";
    }

    // ---- physics ----
    public partial struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
        private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };
        /// <summary>
        /// For a name not yet known, this stub claims the first free slot from 8 upward and returns
        /// it, so unknown names map to new layers until the 32 slots run out. Unity returns -1 for
        /// any layer name not defined in the project.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int free = -1;
            for (int i = 0; i < 32; i++) { if (s_names[i] == layerName) return i; if (s_names[i] == null && free < 0 && i >= 8) free = i; }
            if (free < 0) return -1;
            s_names[free] = layerName; return free;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        /// <summary>
        /// Because NameToLayer adds unknown names here, GetMask in this stub sets bits for them
        /// too, whereas in Unity such names add no bits.
        /// </summary>
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitBackfaces { get; set; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => 0;
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
        public static void SyncTransforms() { }
    }
    public partial class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => StandInLoop.WorldBounds(transform, LocalBounds);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }
    public partial class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public partial class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }
    public partial class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public int direction { get; set; } = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); } }
    }
    public partial class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }
    public partial class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        [field: SerializeField] public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        [field: SerializeField] public Vector3 angularVelocity { get; set; }
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public bool detectCollisions { get; set; } = true;
        [field: SerializeField] public RigidbodyConstraints constraints { get; set; }
        [field: SerializeField] public float mass { get; set; } = 1f;
        /// <summary>
        /// Empty in this stub, whereas Unity recomputes the inertia tensor from the attached
        /// colliders.
        /// </summary>
        public void ResetInertiaTensor() { }
    }
    public partial class Joint : Component { }
}
