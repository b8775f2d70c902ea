// Stand-in for Unity's rendering types (UnityEngine.CoreModule): Renderer, SpriteRenderer, Sprite, Texture, Texture2D, RenderTexture, Material, Shader, MaterialPropertyBlock, Mesh, MeshRenderer, LineRenderer, TrailRenderer, TextMesh, SortingLayer, Screen, Gizmos, Graphics; UnityEngine.Rendering enums, SortingGroup, GraphicsSettings. They keep their values and draw nothing.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] mats = new Material[0];
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        [NonSerialized] bool instanced;
        // As Unity: the first read of .material gives this renderer its own copy.
        public Material material
        {
            // The copy keeps the shared material's name, while Unity appends " (Instance)" to it.
            get { if (!instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); instanced = true; } return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }
        /// <summary>
        /// Unlike Unity, reading materials makes no per-renderer copies: it hands back a copy of
        /// the array that holds the shared materials.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// A zero-size box at the transform's position; Unity gives the world bounds of what the
        /// renderer draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(EngineGeo.Pos(this), Vector3.zero);
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock p) { block = p == null ? null : p.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock p) { p.CopyFrom(block); }
    }

    public static class SortingLayer
    {
        static readonly List<string> names = new List<string> { "Default" };
        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int i = names.IndexOf(name); if (i < 0) { names.Add(name); i = names.Count - 1; }
            return i;
        }
        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : "";
        public static int GetLayerValueFromID(int id) => id;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        Vector2 sz;
        public Vector2 size { get => sz == Vector2.zero && sprite != null ? (Vector2)sprite.bounds.size : sz; set => sz = value; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(EngineGeo.Pos(this), Vector3.zero);
                var sb = sprite.bounds; Vector3 s = EngineGeo.Scale(this);
                Vector3 c = sb.center; if (flipX) c.x = -c.x; if (flipY) c.y = -c.y;
                Vector3 ext = sb.size;
                return new Bounds(EngineGeo.Pos(this) + Vector3.Scale(c, s), new Vector3(Mathf.Abs(ext.x * s.x), Mathf.Abs(ext.y * s.y), 0f));
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Every texture format is kept as Color32, so float and half formats lose precision; the
        /// format, mipChain and linear arguments are ignored, while Unity honours them.
        /// </summary>
        Color32[] px;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = Math.Max(width, 0); base.height = Math.Max(height, 0); name = "";
            px = new Color32[base.width * base.height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(205, 205, 205, 205);
        }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.Fill(new Color32(255, 255, 255, 255)); } return white; } }
        void Fill(Color32 c) { for (int i = 0; i < px.Length; i++) px[i] = c; }
        int Idx(int x, int y)
        {
            int w = base.width, h = base.height;
            if (w == 0 || h == 0) return -1;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        public void SetPixel(int x, int y, Color c) { if (x < 0 || y < 0 || x >= base.width || y >= base.height) return; px[y * base.width + x] = c; }
        public Color GetPixel(int x, int y) { int i = Idx(x, y); return i < 0 ? Color.clear : (Color)px[i]; }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, base.width, base.height, colors);
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors)
        {
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) SetPixel(x + i, y + j, colors[j * bw + i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, base.width, base.height, colors);
        public void SetPixels32(int x, int y, int bw, int bh, Color32[] colors)
        {
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++)
            {
                int px0 = x + i, py0 = y + j;
                if (px0 >= 0 && py0 >= 0 && px0 < base.width && py0 < base.height) px[py0 * base.width + px0] = colors[j * bw + i];
            }
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        // Reads from RenderTexture.active: the blit there kept its source texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active?.content as Texture2D;
            if (src == null) return;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                SetPixel(destX + i, destY + j, src.GetPixel((int)source.x + i, (int)source.y + j));
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal Texture content;
        public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.content = null; }
        public void Release() { content = null; }
    }

    public static class Graphics
    {
        /// <summary>
        /// dest only keeps a reference to source, with no copy and no scaling to dest's size, while
        /// Unity draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.content = source; }
        /// <summary>
        /// The material is ignored, while Unity renders the blit through mat's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (ids) { if (!ids.TryGetValue(name, out int id)) { id = ids.Count + 1; ids[name] = id; } return id; }
        }
        // No shader files exist here: every name finds a shader that keeps its name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity instead gives null for a shader that is not found.
            lock (found) { if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name }; return s; }
        }
        /// <summary>
        /// Fixed at 2000 for every shader; in Unity it comes from the shader's queue.
        /// </summary>
        public int renderQueue => 2000;
        public bool isSupported => true;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        T Get<T>(int id, T def) => props.TryGetValue(id, out var v) && v is T t ? t : def;
        /// <summary>
        /// Always true whatever the name or id, while Unity answers from the shader's declared
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetFloat(string name, float v) => props[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => props[id] = v;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => props.TryGetValue(id, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public void SetInt(string name, int v) => props[Shader.PropertyToID(name)] = (float)v;
        public void SetInt(int id, int v) => props[id] = (float)v;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int v) => SetInt(name, v);
        public void SetColor(string name, Color v) => props[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color v) => props[id] = v;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get(id, id == ColorId ? Color.white : Color.clear);
        public void SetTexture(string name, Texture t) => props[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => props[id] = t;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    [Serializable]
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock o) { props.Clear(); if (o != null) foreach (var kv in o.props) props[kv.Key] = kv.Value; }
        public void Clear() => props.Clear();
        public void SetFloat(string name, float v) => props[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => props[id] = v;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color v) => props[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color v) => props[id] = v;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => props.TryGetValue(id, out var v) && v is Color c ? c : Color.clear;
        public void SetTexture(string name, Texture t) => props[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => props[id] = t;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        /// <summary>
        /// Assigning uv, colors or triangles directly keeps the caller's array and the getter hands
        /// back that same array, while Unity copies them on both set and get.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        public void Clear() { verts = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; bounds = default; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped, as are submeshes other than 0 in SetTriangles, while
        /// Unity stores them.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetTriangles(List<int> t, int submesh) { if (submesh == 0) triangles = t.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { if (submesh == 0) triangles = (int[])t.Clone(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public int positionCount { get => pts.Length; set { var n = new Vector3[Math.Max(0, value)]; Array.Copy(pts, n, Math.Min(pts.Length, n.Length)); pts = n; } }
        public void SetPosition(int i, Vector3 p) => pts[i] = p;
        public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < pts.Length; i++) pts[i] = p[i]; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthCurve.length > 0 ? widthCurve.keys[0].value * widthMultiplier : widthMultiplier; set { widthMultiplier = 1f; widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidthRaw)); } }
        public float endWidth { get => widthCurve.length > 0 ? widthCurve.keys[widthCurve.length - 1].value * widthMultiplier : widthMultiplier; set { float s = startWidth; widthMultiplier = 1f; widthCurve = new AnimationCurve(new Keyframe(0f, s), new Keyframe(1f, value)); } }
        float endWidthRaw => widthCurve.length > 0 ? widthCurve.keys[widthCurve.length - 1].value * widthMultiplier : widthMultiplier;
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetEnds(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetEnds(startColor, value); }
        void SetEnds(Color s, Color e) { var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) }, new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) }); colorGradient = g; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// No trail is recorded here: positionCount is always 0 and Clear does nothing, while Unity
        /// keeps the points the trail has passed.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with fixed starting values, while in Unity width, height and dpi are read-only
        /// and come from the display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static Rect safeArea => new Rect(0, 0, width, height);
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public abstract class RenderPipelineAsset : UnityEngine.ScriptableObject { }
    // No render pipeline asset is set: the built-in pipeline.
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline => null; }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public sealed class SortingGroup : UnityEngine.Behaviour
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => UnityEngine.SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = UnityEngine.SortingLayer.NameToID(value); }
    }
}
