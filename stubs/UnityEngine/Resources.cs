// Stand-in for Unity's Resources. It is not Unity: it reads the project's blank placeholder art,
// one plain-text JSON file an asset under Assets/Resources (shaders under Assets/Shaders), by the
// file's ending: .prefab a GameObject hierarchy, .anim an animation clip, .audio a silent clip,
// .texture a flat texture, .font a font, .mat a material that several prefabs share, .asset a
// ScriptableObject. The same asset comes back as the same object; a missing path or another type
// gives null or an empty array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Only files with these seven placeholder endings are read, whereas Unity's Resources.Load
    /// serves any imported asset type, such as images, sound files or models.
    /// </summary>
    public static class Resources
    {
        static string root;
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        static readonly string[] endings = { ".prefab", ".anim", ".audio", ".texture", ".font", ".mat", ".asset" };

        /// <summary>The Assets folder: the nearest one above the working directory or the program.</summary>
        public static string Root
        {
            get
            {
                if (root != null) return root;
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                        if (Directory.Exists(Path.Combine(d.FullName, "Assets", "Resources"))) return root = Path.Combine(d.FullName, "Assets");
                return root = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
            // Unity's Resources has no settable root. Setting one here also empties the cache, so
            // later loads build fresh objects.
            set { root = value; loaded.Clear(); }
        }
        internal static void Reset() => loaded.Clear();

        public static T Load<T>(string path) where T : Object
        {
            foreach (var ending in endings)
            {
                // Only the single Assets/Resources folder under Root is searched. Unity merges
                // every folder named Resources anywhere under Assets.
                var file = Path.Combine(Root, "Resources", path + ending);
                if (File.Exists(file) && Asset(file) is T found) return found;
            }
            return null;
        }
        public static Object Load(string path) => Load<Object>(path);
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            var folder = Path.Combine(Root, "Resources", path);
            var files = endings.Select(e => folder + e).Where(File.Exists).ToList();
            if (Directory.Exists(folder)) files.AddRange(Directory.GetFiles(folder).Where(f => endings.Contains(Path.GetExtension(f))).OrderBy(f => f, StringComparer.Ordinal));
            foreach (var file in files) if (Asset(file) is T asset) found.Add(asset);
            return found.ToArray();
        }

        static Object Asset(string file)
        {
            file = Path.GetFullPath(file);
            if (loaded.TryGetValue(file, out var asset) && asset) return asset;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var e = doc.RootElement; var name = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file))
            {
                case ".prefab": asset = Prefab(e, name); break;
                case ".anim": asset = new AnimationClip { name = Text(e, "name", name), length = Number(e, "length", 1f) }; break;
                case ".audio":
                    int rate = (int)Number(e, "frequency", 22050), channels = (int)Number(e, "channels", 1);
                    asset = AudioClip.Deferred(name, (int)(Number(e, "length", 1f) * rate), channels, rate); break;
                case ".texture": asset = new Texture2D((int)Number(e, "width", 4), (int)Number(e, "height", 4)) { name = name, fill = ColorOf(e, "color", Color.white) }; break;
                case ".font": asset = new Font { name = name, material = MaterialOf(e.TryGetProperty("material", out var m) ? m : default, name + " material") }; break;
                case ".mat": asset = MaterialOf(e, name); break;
                case ".asset": asset = Scriptable(e, name); break;
            }
            return loaded[file] = asset;
        }

        /// <summary>A project shader placeholder: the ShaderLab name and the properties it declares.</summary>
        internal static Shader FindShader(string name)
        {
            var folder = Path.Combine(Root, "Shaders");
            if (!Directory.Exists(folder)) return null;
            foreach (var file in Directory.GetFiles(folder, "*.shader"))
            {
                var text = File.ReadAllText(file);
                var head = Regex.Match(text, "Shader\\s+\"([^\"]+)\"");
                if (!head.Success || head.Groups[1].Value != name) continue;
                return new Shader(name, Regex.Matches(text, "(?m)^\\s*(_\\w+)\\s*\\(").Select(p => p.Groups[1].Value));
            }
            return null;
        }

        static string Text(JsonElement e, string key, string fallback) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;
        static float Number(JsonElement e, string key, float fallback) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;
        static float[] Numbers(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetSingle()).ToArray() : null;
        static Vector3 VectorOf(JsonElement e, string key, Vector3 fallback) { var n = Numbers(e, key); return n == null ? fallback : new Vector3(n[0], n[1], n[2]); }
        static Color ColorOf(JsonElement e, string key, Color fallback) { var n = Numbers(e, key); return n == null ? fallback : new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f); }
        static Vector3 V(JsonElement a) { var n = a.EnumerateArray().Select(x => x.GetSingle()).ToArray(); return new Vector3(n[0], n[1], n[2]); }

        static Material MaterialOf(JsonElement e, string fallbackName)
        {
            var m = new Material(Shader.Find(Text(e, "shader", "Standard"))) { name = Text(e, "name", fallbackName) };
            m.color = ColorOf(e, "color", Color.white);
            return m;
        }
        // A material is written in place, or named by the Resources path of a shared .mat placeholder.
        static Material[] Materials(JsonElement c) => c.TryGetProperty("materials", out var list) ? list.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? Reference(x, typeof(Material)) as Material : MaterialOf(x, "Material")).ToArray() : new Material[0];

        // A mesh is a box ({"box": size, "center": c}), a list of such boxes ("parts", each with its
        // own "bone" and "submesh") or explicit "vertices"/"triangles"; "bone" or "bones" weight its vertices.
        static Mesh MeshOf(JsonElement e, string name)
        {
            Mesh mesh;
            if (e.TryGetProperty("parts", out var boxes))
            {
                var v = new List<Vector3>(); var bones = new List<int>(); var groups = new List<List<int>>();
                foreach (var part in boxes.EnumerateArray())
                {
                    var box = Mesh.Box(VectorOf(part, "box", Vector3.one)); var center = VectorOf(part, "center", Vector3.zero); int k = (int)Number(part, "submesh", 0);
                    while (groups.Count <= k) groups.Add(new List<int>());
                    groups[k].AddRange(box.triangles.Select(i => i + v.Count));
                    v.AddRange(box.vertices.Select(p => p + center)); bones.AddRange(Enumerable.Repeat((int)Number(part, "bone", 0), box.vertexCount));
                }
                mesh = new Mesh { vertices = v.ToArray() }; mesh.boneIndices = bones.ToArray();
                for (int i = 0; i < groups.Count; i++) mesh.SetTriangles(groups[i].ToArray(), i);
            }
            else if (e.TryGetProperty("vertices", out var vs))
            {
                mesh = new Mesh { vertices = vs.EnumerateArray().Select(V).ToArray() };
                mesh.triangles = e.TryGetProperty("triangles", out var ts) ? ts.EnumerateArray().Select(x => x.GetInt32()).ToArray() : new int[0];
            }
            else
            {
                mesh = Mesh.Box(VectorOf(e, "box", Vector3.one));
                var center = VectorOf(e, "center", Vector3.zero);
                mesh.vertices = mesh.vertices.Select(v => v + center).ToArray();
            }
            if (e.TryGetProperty("submeshes", out var parts))
            {
                var groups = parts.EnumerateArray().Select(p => p.EnumerateArray().Select(x => x.GetInt32()).ToArray()).ToArray();
                mesh.subMeshCount = groups.Length; for (int i = 0; i < groups.Length; i++) mesh.SetTriangles(groups[i], i);
            }
            if (e.TryGetProperty("bones", out var weights)) mesh.boneIndices = weights.EnumerateArray().Select(x => x.GetInt32()).ToArray();
            else if (e.TryGetProperty("bone", out var one)) mesh.boneIndices = Enumerable.Repeat(one.GetInt32(), mesh.vertexCount).ToArray();
            mesh.RecalculateNormals(); mesh.name = Text(e, "name", name);
            return mesh;
        }

        // A prefab lives outside the scene, as an inactive hierarchy that Instantiate clones.
        static GameObject Prefab(JsonElement e, string name)
        {
            var skins = new List<(SkinnedMeshRenderer renderer, string[] bones, string rootBone)>();
            var go = Node(e, name, null, skins);
            foreach (var (renderer, bones, rootBone) in skins)
            {
                var all = go.GetComponentsInChildren<Transform>(true);
                Transform Bone(string n) => all.FirstOrDefault(t => t.name == n) ?? throw new InvalidDataException(name + ": no bone " + n);
                renderer.bones = bones.Select(Bone).ToArray();
                if (rootBone != null) renderer.rootBone = Bone(rootBone);
                // Each bind pose takes a point of the renderer's space into the bone's space at rest.
                renderer.sharedMesh.bindposes = renderer.bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
            }
            return go;
        }
        static GameObject Node(JsonElement e, string fallback, Transform parent, List<(SkinnedMeshRenderer, string[], string)> skins)
        {
            var go = new GameObject(Text(e, "name", fallback), true);
            var t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = VectorOf(e, "position", Vector3.zero);
            t.localRotation = Quaternion.Euler(VectorOf(e, "rotation", Vector3.zero));
            t.localScale = VectorOf(e, "scale", Vector3.one);
            if (e.TryGetProperty("components", out var components))
                foreach (var c in components.EnumerateArray())
                {
                    var type = Text(c, "type", "");
                    switch (type)
                    {
                        case "MeshFilter": go.AddComponent<MeshFilter>().sharedMesh = MeshOf(c.GetProperty("mesh"), go.name); break;
                        case "MeshRenderer": go.AddComponent<MeshRenderer>().sharedMaterials = Materials(c); break;
                        case "SkinnedMeshRenderer":
                            var skin = go.AddComponent<SkinnedMeshRenderer>();
                            skin.sharedMesh = MeshOf(c.GetProperty("mesh"), go.name); skin.sharedMaterials = Materials(c);
                            skins.Add((skin, c.TryGetProperty("bones", out var b) ? b.EnumerateArray().Select(x => x.GetString()).ToArray() : new string[0], Text(c, "rootBone", null)));
                            break;
                        case "Animator": go.AddComponent<Animator>(); break;
                        case "ParticleSystem": go.AddComponent<ParticleSystem>(); break;
                        case "ParticleSystemRenderer": var p = go.AddComponent<ParticleSystemRenderer>(); p.sharedMaterials = Materials(c); p.renderMode = ParticleSystemRenderMode.Billboard; break;
                        default: throw new InvalidDataException("Placeholder component not known to the stand-in: " + type);
                    }
                }
            if (e.TryGetProperty("children", out var children)) foreach (var child in children.EnumerateArray()) Node(child, "Child", t, skins);
            return go;
        }

        // A ScriptableObject of the named type; a string stands for an asset at that Resources path.
        static ScriptableObject Scriptable(JsonElement e, string name)
        {
            var typeName = Text(e, "type", "");
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null) ?? throw new InvalidDataException("No type " + typeName);
            var asset = (ScriptableObject)Activator.CreateInstance(type); asset.name = name;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!e.TryGetProperty(field.Name, out var v)) continue;
                if (field.FieldType.IsArray) { var element = field.FieldType.GetElementType(); var items = v.EnumerateArray().Select(x => Reference(x, element)).ToArray(); var a = Array.CreateInstance(element, items.Length); for (int i = 0; i < items.Length; i++) a.SetValue(items[i], i); field.SetValue(asset, a); }
                else field.SetValue(asset, Reference(v, field.FieldType));
            }
            return asset;
        }
        static object Reference(JsonElement v, Type type)
        {
            var path = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (path == null) return null;
            var load = typeof(Resources).GetMethod(nameof(Load), 1, new[] { typeof(string) }).MakeGenericMethod(type);
            return load.Invoke(null, new object[] { path }) ?? throw new InvalidDataException("Missing placeholder " + path);
        }
    }
}
