// Stand-in for the Unity engine's graphics: meshes, renderers, materials, shaders, textures, particles, lights, asset bundles, volumes and HDRP fog, UI and TextMeshPro, all plain holders of what is set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity graphics, particle, volume, UI and TextMeshPro types that the host
    /// program touches, keeping what is set in plain fields and dictionaries and drawing nothing.
    /// Meshes, textures and render textures hold their data in arrays, so Texture2D.ReadPixels,
    /// Graphics.Blit and ImageConversion.LoadImage only move or size those arrays. Renderers,
    /// materials, asset bundles and volume profiles build blank objects on demand, and per-object
    /// settings are copied on clone through AfterClone.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Disc = 4 }

    public sealed class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _t = new int[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => _v.Length;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])_t.Clone(); set => _t = (int[])value.Clone(); }
        public void Clear() { _v = new Vector3[0]; _n = new Vector3[0]; _uv = new Vector2[0]; _t = new int[0]; bounds = default; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> n) => _n = n.ToArray();
        public void SetNormals(Vector3[] n) => normals = n;
        /// <summary>
        /// Only UV channel 0 is kept in this stub, unlike Unity, which stores several UV channels;
        /// data for any other channel is dropped.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        /// <summary>
        /// The submesh and calculateBounds arguments are ignored here, and bounds are not
        /// recalculated even when calculateBounds is true, unlike Unity's SetTriangles.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => _t = t.ToArray();
        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true) => triangles = t;
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            for (int i = 0; i + 2 < _t.Length; i += 3)
            {
                int a = _t[i], b = _t[i + 1], c = _t[i + 2];
                if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                var f = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        // Small shapes with the primitives' sizes: a 10 m plane, unit quad, cube and sphere.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Plane: m.vertices = new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) }; m.triangles = new[] { 0, 2, 1, 1, 2, 3 }; break;
                case PrimitiveType.Quad: m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) }; m.triangles = new[] { 0, 2, 1, 1, 2, 3 }; break;
                // The sphere is a six-vertex octahedron of radius 0.5 in this stub, unlike Unity's
                // smooth UV sphere of the same size.
                case PrimitiveType.Sphere:
                    m.vertices = new[] { new Vector3(.5f, 0, 0), new Vector3(-.5f, 0, 0), new Vector3(0, .5f, 0), new Vector3(0, -.5f, 0), new Vector3(0, 0, .5f), new Vector3(0, 0, -.5f) };
                    m.triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 };
                    break;
                default:
                    // Every type but Plane, Quad, Sphere and Cube falls here and becomes a box 1
                    // wide and 2 tall (h = 1), unlike Unity's rounded capsule and cylinder.
                    float h = type == PrimitiveType.Cube ? .5f : 1f, r = .5f;
                    var v = new Vector3[8];
                    for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) != 0 ? r : -r, (i & 2) != 0 ? h : -h, (i & 4) != 0 ? r : -r);
                    m.vertices = v;
                    m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                    break;
            }
            m.RecalculateNormals();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        bool _instanced;
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { _mats = _mats.Length == 0 ? new Material[1] : (Material[])_mats.Clone(); _mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])value.Clone(); }
        // Unity's per-renderer copy, made on first use.
        public Material material
        {
            get
            {
                if (!_instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; _instanced = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _instanced = true; }
        }
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds { get { var m = BoundsMesh; return m != null ? Collider.WorldBox(transform, m.bounds.center, m.bounds.size) : new Bounds(transform.position, Vector3.zero); } }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => _blocks[materialIndex] = properties?.Copy();
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; protected override Mesh BoundsMesh => sharedMesh; }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> _f = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _c = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _t = new Dictionary<string, Texture>();
        public bool isEmpty => _f.Count + _c.Count + _t.Count == 0;
        public void Clear() { _f.Clear(); _c.Clear(); _t.Clear(); }
        public void SetFloat(string name, float value) => _f[name] = value;
        public void SetColor(string name, Color value) => _c[name] = value;
        public void SetTexture(string name, Texture value) => _t[name] = value;
        public float GetFloat(string name) => _f.TryGetValue(name, out var v) ? v : 0f;
        public Color GetColor(string name) => _c.TryGetValue(name, out var v) ? v : default;
        public Texture GetTexture(string name) => _t.TryGetValue(name, out var v) ? v : null;
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock o)
        {
            foreach (var kv in o._f) _f[kv.Key] = kv.Value;
            foreach (var kv in o._c) _c[kv.Key] = kv.Value;
            foreach (var kv in o._t) _t[kv.Key] = kv.Value;
        }
    }

    // Every shader the code asks for exists; its property names are what the host lists in properties.
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        public readonly HashSet<string> properties = new HashSet<string>();
        Shader() { }
        public static Shader Find(string name)
        {
            lock (_byName)
            {
                // Unity's Shader.Find returns null for a name it cannot find. This stub instead
                // creates and caches a shader for any name.
                if (!_byName.TryGetValue(name, out var s) || s == null) _byName[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, float> _f = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _c = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _t = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> _scale = new Dictionary<string, Vector2>(), _offset = new Dictionary<string, Vector2>();
        List<string> _kw = new List<string>();

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._f) _f[kv.Key] = kv.Value;
            foreach (var kv in source._c) _c[kv.Key] = kv.Value;
            foreach (var kv in source._t) _t[kv.Key] = kv.Value;
            foreach (var kv in source._scale) _scale[kv.Key] = kv.Value;
            foreach (var kv in source._offset) _offset[kv.Key] = kv.Value;
            _kw = new List<string>(source._kw);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public string[] shaderKeywords { get => _kw.ToArray(); set => _kw = value.Distinct().ToList(); }
        public void EnableKeyword(string keyword) { if (!_kw.Contains(keyword)) _kw.Add(keyword); }
        public void DisableKeyword(string keyword) => _kw.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _kw.Contains(keyword);
        // A property exists when it has been set on the material or its shader lists it.
        public bool HasProperty(string name) => _f.ContainsKey(name) || _c.ContainsKey(name) || _t.ContainsKey(name)
            || (shader != null && shader.properties.Contains(name));
        public void SetFloat(string name, float value) => _f[name] = value;
        public float GetFloat(string name) => _f.TryGetValue(name, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => _c[name] = value;
        public Color GetColor(string name) => _c.TryGetValue(name, out var v) ? v : default;
        public void SetTexture(string name, Texture value) => _t[name] = value;
        public Texture GetTexture(string name) => _t.TryGetValue(name, out var v) ? v : null;
        public void SetTextureScale(string name, Vector2 value) => _scale[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => _offset[name] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    // Holds its top-level pixels until Apply(..., makeNoLongerReadable: true) lets them go.
    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public TextureFormat format;
        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color[width * height];
        }
        Color[] Readable => pixels ?? throw new UnityException("Texture '" + name + "' is not readable.");
        /// <summary>
        /// Mip levels above 0 are ignored in this stub, and only the shorter of the two arrays'
        /// lengths is copied, whereas Unity writes the given mip level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel = 0) { if (miplevel == 0) Array.Copy(colors, Readable, Math.Min(colors.Length, Readable.Length)); }
        public void SetPixels32(Color32[] colors, int miplevel = 0) { if (miplevel == 0) for (int i = 0; i < Math.Min(colors.Length, Readable.Length); i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32(int miplevel = 0) => Readable.Select(c => (Color32)c).ToArray();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) pixels = null; }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; return true; }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            var px = Readable;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx >= width || dy >= height) continue;
                    px[dy * width + dx] = rt != null && rt.pixels != null && sx < rt.width && sy < rt.height ? rt.pixels[sy * rt.width + sx] : default;
                }
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;
        public static RenderTexture active { get; set; }
        RenderTexture() { }
        /// <summary>
        /// The depth, format and readWrite arguments are ignored in this stub, and every call gives
        /// a new texture, whereas Unity hands out pooled textures that ReleaseTemporary returns to
        /// the pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture { width = width, height = height, pixels = new Color[width * height] };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Copies the source's pixels when it still has them (same size), else leaves the target blank.
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.pixels = new Color[dest.width * dest.height];
            if (source is Texture2D t && t.pixels != null && t.pixels.Length == dest.pixels.Length) Array.Copy(t.pixels, dest.pixels, t.pixels.Length);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    public static class ImageConversion
    {
        // Reads a PNG's size from its IHDR chunk; the pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is accepted here, so JPG data returns false, although Unity's
            // LoadImage also decodes JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.Reinitialize(w, h);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, colorTemperature = 6570f;
        public bool useColorTemperature;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    // A loaded bundle keeps its bytes; each asset asked for is a blank object of the asked type with that name.
    public class AssetBundle : Object
    {
        public byte[] bytes;
        readonly Dictionary<(string, Type), Object> _assets = new Dictionary<(string, Type), Object>();
        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.Length == 0 ? null : new AssetBundle { bytes = ms.ToArray() };
        }
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var b = File.ReadAllBytes(path);
            return b.Length == 0 ? null : new AssetBundle { bytes = b, name = Path.GetFileName(path) };
        }
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            // Unity's LoadAsset returns null for a name or type the bundle lacks. This stub never
            // does and caches the made object per name and type pair.
            if (_assets.TryGetValue((name, type), out var known) && known != null) return known;
            Object o;
            if (type == typeof(GameObject) || type == typeof(Object)) o = Blank(name);
            else if (typeof(Component).IsAssignableFrom(type)) o = new GameObject(name, new Transform(), false).AddComponent(type);
            else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 44100, 1, 44100, false);
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(2, 2) { name = name };
            else if (type == typeof(Material)) o = new Material(Shader.Find("HDRP/Lit")) { name = name };
            else { o = (Object)Activator.CreateInstance(type, true); o.name = name; }
            return _assets[(name, type)] = o;
        }
        public void Unload(bool unloadAllLoadedObjects) { }
        // A placeholder bundle is text; a line "Name: Comp, Comp" gives that blank object those components.
        GameObject Blank(string name)
        {
            var go = new GameObject(name, new Transform(), false);
            var line = System.Text.Encoding.UTF8.GetString(bytes ?? new byte[0]).Split('\n').FirstOrDefault(l => l.StartsWith(name + ":"));
            if (line != null)
                foreach (var c in line.Substring(name.Length + 1).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    go.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + c, true));
            return go;
        }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Unity's modules write straight into their system; here they are the system's own settings objects.
        public class Module { public bool enabled; internal Module Copy() => (Module)MemberwiseClone(); }
        public class MainModule : Module
        {
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool playOnAwake = true, loop = true;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public int maxParticles = 1000;
        }
        public class EmissionModule : Module { }
        public class ShapeModule : Module { public ParticleSystemShapeType shapeType; public float radius = 1f, angle = 25f; }
        public class NoiseModule : Module { public MinMaxCurve strength = 1f, scrollSpeed = 0f; public float frequency = 0.5f; }
        public class SizeOverLifetimeModule : Module { public MinMaxCurve size = 1f; }
        public class ColorOverLifetimeModule : Module { public MinMaxGradient color = new MinMaxGradient(Color.white); }

        MainModule _main = new MainModule { enabled = true };
        EmissionModule _emission = new EmissionModule { enabled = true };
        ShapeModule _shape = new ShapeModule { enabled = true };
        NoiseModule _noise = new NoiseModule();
        SizeOverLifetimeModule _size = new SizeOverLifetimeModule();
        ColorOverLifetimeModule _colour = new ColorOverLifetimeModule();
        public MainModule main => _main;
        public EmissionModule emission => _emission;
        public ShapeModule shape => _shape;
        public NoiseModule noise => _noise;
        public SizeOverLifetimeModule sizeOverLifetime => _size;
        public ColorOverLifetimeModule colorOverLifetime => _colour;
        internal override void AfterClone()
        {
            _main = (MainModule)_main.Copy(); _emission = (EmissionModule)_emission.Copy(); _shape = (ShapeModule)_shape.Copy();
            _noise = (NoiseModule)_noise.Copy(); _size = (SizeOverLifetimeModule)_size.Copy(); _colour = (ColorOverLifetimeModule)_colour.Copy();
        }

        bool _playing;
        // What was asked of it, for the host to see.
        public int particleCount { get; private set; }
        public int plays, emitted;
        public bool isPlaying => _playing && gameObject.activeInHierarchy;
        IEnumerable<ParticleSystem> With(bool children) => children ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in With(withChildren)) { p._playing = true; p.plays++; } }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in With(withChildren)) { p._playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0; }
        }
        public void Clear(bool withChildren = true) { foreach (var p in With(withChildren)) p.particleCount = 0; }
        public void Emit(int count) { emitted += count; particleCount = Math.Min(_main.maxParticles, particleCount + count); }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Material trailMaterial;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }

    public abstract class VolumeParameter { internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone(); }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public bool overrideState;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> p) => p.value;
        public override string ToString() => value?.ToString();
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        internal IEnumerable<System.Reflection.FieldInfo> ParameterFields => GetType().GetFields().Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType));
        internal override void AfterClone()
        {
            foreach (var f in ParameterFields) if (f.GetValue(this) is VolumeParameter p) f.SetValue(this, p.Copy());
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty;
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // Unity's VolumeProfile.Add throws when the profile already holds a component of that
            // type. This stub appends another one, and TryGet then finds only the first.
            var c = CreateInstance<T>();
            if (overrides) foreach (var f in c.ParameterFields) f.FieldType.GetField("overrideState").SetValue(f.GetValue(c), true);
            components.Add(c);
            isDirty = true;
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority, weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FogColorMode { ConstantColor, SkyColor }

    public class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new VolumeParameter<bool>(false);
        public VolumeParameter<FogColorMode> colorMode = new VolumeParameter<FogColorMode>(FogColorMode.SkyColor);
        public VolumeParameter<Color> color = new VolumeParameter<Color>(new Color(0.5f, 0.5f, 0.5f)), tint = new VolumeParameter<Color>(Color.white),
            albedo = new VolumeParameter<Color>(Color.white);
        public VolumeParameter<float> meanFreePath = new VolumeParameter<float>(400f), baseHeight = new VolumeParameter<float>(0f),
            maximumHeight = new VolumeParameter<float>(50f);
        public VolumeParameter<bool> enableVolumetricFog = new VolumeParameter<bool>(false);
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath, anisotropy;
        public Vector3 size;
        public LocalVolumetricFogArtistParameters(Color color, float meanFreePath, float anisotropy)
        { albedo = color; this.meanFreePath = meanFreePath; this.anisotropy = anisotropy; size = Vector3.one; }
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f, 0f);
    }

    public class HDAdditionalLightData : MonoBehaviour { public float intensity; }
    public class HDProbe : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { public Texture texture; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public bool enableWordWrapping = true;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
