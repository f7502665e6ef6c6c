// Stand-in for Unity's rendering types: meshes, materials, shaders, textures, renderers, lights,
// cameras, line and text renderers, colliders and the render settings. It is not Unity and draws no
// pixels: each holds what the code sets and gives it back, a camera renders its background colour,
// and bounds, mesh combining and baking do the real vertex arithmetic.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom = 4 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }
}

namespace Unity.Collections
{
    /// <summary>A managed array standing in for Unity's native one.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void CopyTo(T[] array) => System.Array.Copy(items, array, items.Length);
        public T[] ToArray() => (T[])items.Clone();
    }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum CameraClearFlags { Skybox = 1, SolidColor, Depth, Nothing }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20, RGB = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, DefaultHDR = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Material skybox { get; set; }
    }
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static float shadowDistance { get; set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        /// <summary>No shader runs without a GPU; the stand-in's never do.</summary>
        public bool isSupported => false;
        internal Shader(string name, IEnumerable<string> properties) { this.name = name; foreach (var p in properties) this.properties.Add(p); }
        // Unity's built-in shaders belong to the stand-in; the project's own are placeholders under Assets/Shaders.
        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var shader)) return shader;
            if (name == "Standard") shader = new Shader(name, new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic" });
            else if (name == "Sprites/Default") shader = new Shader(name, new[] { "_Color", "_MainTex" });
            else shader = Resources.FindShader(name);
            if (shader != null) found[name] = shader;
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        internal static Material Default => defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" });
        static Material defaultMaterial;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.values) values[p.Key] = p.Value; foreach (var k in source.keywords) keywords.Add(k); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Here a property also counts as present once any value has been set under its name, even
        /// if the shader lacks it; Unity's HasProperty asks only the material's shader.
        /// </summary>
        public bool HasProperty(string property) => values.ContainsKey(property) || (shader && shader.properties.Contains(property));
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetInt(string property, int value) => values[property] = (float)value;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : v is Vector4 w ? (Color)w : property == "_Color" ? Color.white : Color.clear;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public Vector4 GetVector(string property) => values.TryGetValue(property, out var v) ? v is Color c ? (Vector4)c : v is Vector4 w ? w : Vector4.zero : Vector4.zero;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public Vector4 GetVector(string property) => values.TryGetValue(property, out var v) && v is Vector4 w ? w : Vector4.zero;
        public void Clear() => values.Clear();
        internal MaterialPropertyBlock Copy() { var copy = new MaterialPropertyBlock(); foreach (var p in values) copy.values[p.Key] = p.Value; return copy; }
        internal void CopyTo(MaterialPropertyBlock target) { target.values.Clear(); foreach (var p in values) target.values[p.Key] = p.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        // Pixels are kept as one colour until something writes them one by one.
        internal Color fill = Color.clear;
        internal Color[] pixels;
        internal Color Pixel(int x, int y) => pixels == null ? fill : pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        internal void CopyFrom(Texture source)
        {
            if (source.pixels == null || (source.width == width && source.height == height)) { fill = source.fill; pixels = (Color[])source.pixels?.Clone(); return; }
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) pixels[y * width + x] = source.Pixel(x * source.width / width, y * source.height / height);
        }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; fill = new Color(0.804f, 0.804f, 0.804f, 1f); }
        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4) { name = "UnityWhite", fill = Color.white });
        public Color[] GetPixels() { var all = new Color[width * height]; for (int i = 0; i < all.Length; i++) all[i] = pixels == null ? fill : pixels[i]; return all; }
        public Color32[] GetPixels32() => Array.ConvertAll(GetPixels(), c => (Color32)c);
        /// <summary>
        /// Apply does nothing in this stub, since pixels are only held in memory; Unity's Apply
        /// uploads the pixels changed on the CPU side to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        void Expand() { if (pixels != null) return; pixels = new Color[width * height]; for (int i = 0; i < pixels.Length; i++) pixels[i] = fill; }
        /// <summary>Copies from RenderTexture.active, whose lower-left corner is pixel (0,0).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (from == null) { fill = Screen.Shown; pixels = null; return; }
            if (from.pixels == null && source.width >= width && source.height >= height) { fill = from.fill; pixels = null; return; }
            Expand();
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = from.Pixel((int)source.x + x, (int)source.y + y);
        }
        /// <summary>
        /// The byte array is handed over as a T[], so the cast only fits byte-sized element types;
        /// Unity's version views the same raw bytes as elements of any struct T.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct => new Unity.Collections.NativeArray<T>((T[])(object)GetRawTextureData());
        public byte[] GetRawTextureData()
        {
            // Every format other than RGB24 is laid out here as four bytes per pixel in r, g, b, a
            // order, with no mip levels; Unity's raw data follows the texture format, so Alpha8
            // has one byte per pixel, RGBAFloat sixteen and ARGB32 puts alpha first.
            int channels = format == TextureFormat.RGB24 ? 3 : 4;
            var data = new byte[width * height * channels];
            if (pixels == null)
            {
                // One colour: write one pixel, then double the filled span until the buffer is full.
                Color32 f = fill; data[0] = f.r; data[1] = f.g; data[2] = f.b; if (channels == 4) data[3] = f.a;
                for (int done = channels; done < data.Length; done *= 2) Array.Copy(data, 0, data, done, Math.Min(done, data.Length - done));
                return data;
            }
            for (int i = 0, n = width * height; i < n; i++)
            {
                Color32 c = pixels == null ? fill : pixels[i];
                data[i * channels] = c.r; data[i * channels + 1] = c.g; data[i * channels + 2] = c.b; if (channels == 4) data[i * channels + 3] = c.a;
            }
            return data;
        }
        /// <summary>A real PNG of the pixels, rows written top first.</summary>
        public byte[] EncodeToPNG()
        {
            int channels = format == TextureFormat.RGB24 ? 3 : 4;
            var raw = GetRawTextureData();
            var rows = new MemoryStream();
            using (var z = new ZLibStream(rows, CompressionLevel.Fastest, true))
                for (int y = height - 1; y >= 0; y--) { z.WriteByte(0); z.Write(raw, y * width * channels, width * channels); }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height); header[8] = 8; header[9] = (byte)(channels == 3 ? 2 : 6);
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", rows.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head); s.Write(data);
            uint crc = 0xffffffff;
            foreach (var b in new ArraySegment<byte>(head, 4, 4)) crc = Crc(crc, b);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4]; BigEndian(tail, 0, crc ^ 0xffffffff); s.Write(tail);
        }
        static uint Crc(uint crc, byte b) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1; return crc; }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public bool useMipMap;
        public RenderTextureFormat colorFormat;
        public RenderTextureDescriptor(int width, int height) { this.width = width; this.height = height; depthBufferBits = 0; msaaSamples = 1; useMipMap = false; colorFormat = RenderTextureFormat.Default; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureDescriptor descriptor { get; private set; }
        public override int width { get => descriptor.width; protected set { } }
        public override int height { get => descriptor.height; protected set { } }
        public RenderTexture(RenderTextureDescriptor descriptor) { this.descriptor = descriptor; }
        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height) { depthBufferBits = depth }) { }
        /// <summary>
        /// Each call builds a new texture and ReleaseTemporary destroys it at once; Unity keeps
        /// released temporaries in a pool and may hand back an existing one with a matching
        /// descriptor.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor descriptor) => new RenderTexture(descriptor);
        public static RenderTexture GetTemporary(int width, int height, int depth = 0) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture texture) => DestroyImmediate(texture);
        public void Release() { pixels = null; }
        public bool Create() => true;
    }

    public static class Graphics
    {
        /// <summary>Copies the source; a material's passes are shader programs, which the stand-in does not run.</summary>
        public static void Blit(Texture source, RenderTexture destination) => Copy(source, destination);
        public static void Blit(Texture source, RenderTexture destination, Material material, int pass = -1) => Copy(source, destination);
        static void Copy(Texture source, RenderTexture destination) { if (destination == null) Screen.Present(source); else if (source != null) destination.CopyFrom(source); }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false) { fill = Screen.Shown };
        public static void CaptureScreenshot(string path) { var t = CaptureScreenshotAsTexture(); File.WriteAllBytes(path, t.EncodeToPNG()); }
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }
        public bool dynamic { get; set; }
        internal readonly HashSet<char> characters = new HashSet<char>();
        public bool HasCharacter(char c) => characters.Contains(c);
        /// <summary>
        /// The size argument is ignored and the font's character set starts empty, so HasCharacter
        /// is false for every character; Unity's dynamic fonts render glyphs at the requested size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname, dynamic = true, material = new Material(Shader.Find("Sprites/Default")) { name = "Font Material" } };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => CreateDynamicFontFromOSFont(fontnames.Length > 0 ? fontnames[0] : "Arial", size);
    }

    public sealed class CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        Vector3[] normalArray = new Vector3[0];
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        /// <summary>The one bone that moves each vertex (the placeholders weight each vertex to a single bone).</summary>
        internal int[] boneIndices;
        public bool isReadable { get; private set; } = true;
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => vertexArray.Length;
        public int[] triangles { get { var all = new List<int>(); foreach (var s in submeshes) all.AddRange(s); return all.ToArray(); } set { submeshes.Clear(); submeshes.Add((int[])value.Clone()); } }
        public int subMeshCount { get => submeshes.Count; set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); } }
        public Bounds bounds { get; set; }
        public void SetTriangles(int[] indices, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); submeshes[submesh] = (int[])indices.Clone(); }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var face = Vector3.Cross(vertexArray[s[i + 1]] - vertexArray[s[i]], vertexArray[s[i + 2]] - vertexArray[s[i]]);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalArray = n;
        }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        /// <summary>Merges the meshes, each moved by its matrix, one submesh per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var parts = new List<int[]>(); var merged = new List<int>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                int offset = v.Count;
                foreach (var p in c.mesh.vertexArray) v.Add(c.transform.MultiplyPoint3x4(p));
                foreach (var d in c.mesh.normalArray) n.Add(c.transform.MultiplyVector(d).normalized);
                var indices = Array.ConvertAll(c.mesh.submeshes[Mathf.Clamp(c.subMeshIndex, 0, c.mesh.submeshes.Count - 1)], i => i + offset);
                if (mergeSubMeshes) merged.AddRange(indices); else parts.Add(indices);
            }
            vertexArray = v.ToArray(); normalArray = n.Count == v.Count ? n.ToArray() : new Vector3[0];
            submeshes.Clear();
            if (mergeSubMeshes) submeshes.Add(merged.ToArray()); else submeshes.AddRange(parts);
            if (submeshes.Count == 0) submeshes.Add(new int[0]);
            RecalculateBounds();
        }

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>A unit cube's eight corners stand for every primitive: enough for bounds and combining.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            mesh = Box(type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one);
            mesh.name = type.ToString();
            return primitives[type] = mesh;
        }
        internal static Mesh Box(Vector3 size)
        {
            var h = size * 0.5f; var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { vertices = v };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materialArray = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Here a renderer counts as visible whenever it is enabled and its object is active;
        /// Unity's isVisible is true only when some camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => materialArray.Length > 0 ? materialArray[0] : null; set { if (materialArray.Length == 0) materialArray = new Material[1]; else materialArray = (Material[])materialArray.Clone(); materialArray[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materialArray.Clone(); set => materialArray = (Material[])value.Clone(); }
        // Unity hands each renderer its own copies on first access to material(s).
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        bool instanced;
        void Instance() { if (instanced) return; instanced = true; materialArray = Array.ConvertAll(materialArray, m => m ? new Material(m) { name = m.name + " (Instance)" } : m); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (block != null) block.CopyTo(properties); else properties.Clear(); }
        internal virtual Bounds LocalBounds() { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : new Bounds(); }
        /// <summary>The world box around the mesh's local bounds moved by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds(); var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal override void CopyInto() { instanced = false; block = block?.Copy(); }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        internal override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : new Bounds();
        /// <summary>Skins each vertex by its bone: the bone's current matrix times its bind pose, into this renderer's space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            var source = sharedMesh; if (!source) return;
            var v = source.vertices; var toLocal = transform.worldToLocalMatrix;
            var weights = source.boneIndices;
            for (int i = 0; i < v.Length; i++)
            {
                int bone = weights != null && i < weights.Length ? weights[i] : -1;
                if (bone >= 0 && bone < bones.Length && bones[bone] && bone < source.bindposes.Length)
                    v[i] = toLocal.MultiplyPoint3x4(bones[bone].localToWorldMatrix.MultiplyPoint3x4(source.bindposes[bone].MultiplyPoint3x4(v[i])));
            }
            mesh.vertices = v; mesh.triangles = source.triangles;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < points.Length && i < positions.Length; i++) points[i] = positions[i]; }
        internal override Bounds LocalBounds() { if (points.Length == 0) return new Bounds(); var b = new Bounds(points[0], Vector3.zero); foreach (var p in points) b.Encapsulate(p); return b; }
        internal override void CopyInto() { base.CopyInto(); points = (Vector3[])points.Clone(); }
    }

    [RequireComponent(typeof(MeshRenderer))] // as Unity's TextMesh, which draws through its MeshRenderer
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
    }

    /// <summary>
    /// These colliders carry no shape, size, bounds or enabled flag, and nothing tests against
    /// them; Unity's colliders take part in physics and raycasts.
    /// </summary>
    public class Collider : Component { }
    public sealed class BoxCollider : Collider { }
    public sealed class SphereCollider : Collider { }
    public sealed class MeshCollider : Collider { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowBias { get; set; }
        public float shadowNormalBias { get; set; }
        public LightShadowResolution shadowResolution { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        internal static Camera[] allCameras { get { var list = new List<Camera>(PlayerLoop.All<Camera>()); list.RemoveAll(c => !c.enabled); return list.ToArray(); } }
        Matrix4x4? projection;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get => aspectValue ?? (targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height); set => aspectValue = value; }
        float? aspectValue;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Matrix4x4 projectionMatrix
        {
            get => projection ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => projection = value;
        }
        public void ResetProjectionMatrix() => projection = null;
        /// <summary>View space looks down -z, as in OpenGL: the camera's transform with z flipped.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0 ? 1e-5f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        /// <summary>Renders nothing but the background: the frame is cleared to its colour and handed through OnRenderImage.</summary>
        public void Render()
        {
            var frame = new RenderTexture(targetTexture ? targetTexture.width : Screen.width, targetTexture ? targetTexture.height : Screen.height, 24) { fill = clearFlags == CameraClearFlags.SolidColor ? backgroundColor : RenderSettings.skybox ? RenderSettings.skybox.GetColor("_Horizon") : backgroundColor };
            foreach (var b in GetComponents<MonoBehaviour>())
                if (b.isActiveAndEnabled && PlayerLoop.HasMethod(b, "OnRenderImage")) { var next = new RenderTexture(frame.descriptor); b.Send("OnRenderImage", frame, next); frame = next; }
            if (targetTexture) targetTexture.CopyFrom(frame); else Screen.Present(frame);
        }
    }
}
