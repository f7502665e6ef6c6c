/*
 * Builds Unity materials and simple scene objects from code, and caches materials by name. Mat and
 * Skin return one material per name from a shared static dictionary, so a repeated name returns
 * the first material and ignores the new color, glow or texture. Box and Sphere make collider-less
 * primitives, and Ring samples a circle and passes it to Line. Model instantiates a prefab from
 * Resources/Models, removes its Animator unless the name is on an allow list, and replaces each
 * material with a cached toon or skin material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalrotec
{
    public static class Art
    {
        /// <summary>
        /// Shared by Mat, Skin and Model's toon materials under one key space, so a Mat name equal
        /// to a Skin name returns whichever material was created first.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        public static Material Mat(string name, Color color, bool glow = false)
        {
            if (cache.TryGetValue(name, out var cached)) return cached;
            // Contains is case-sensitive: "Wall stone" gets WorldStone, but "Stone wall" gets
            // Standard.
            var material = new Material(Shader.Find(name.Contains("stone") || name=="Paving" ? "Jalrotec/WorldStone" : "Standard")) { name = name, color = color };
            // Emission is 1.3 times the base color in all four channels, so (.5,.4,.2,1) gives
            // (.65,.52,.26,1.3).
            material.SetFloat("_Glossiness", .08f); if (glow) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * 1.3f); }
            cache.Add(name, material); return material;
        }
        public static Material Skin(string name, Color color, Texture texture = null)
        {
            if (cache.TryGetValue(name, out var cached)) return cached;
            var material = new Material(Shader.Find("Jalrotec/ActorSkin")) { name = name, color = color };
            // The texture is assigned only when one is given; otherwise the material keeps the
            // shader's default.
            if (texture) material.mainTexture = texture; cache.Add(name, material); return material;
        }
        public static GameObject Box(string name, Vector3 p, Vector3 size, Material mat, Transform parent = null)
        { var go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = name; go.transform.SetParent(parent, false); go.transform.localPosition = p; go.transform.localScale = size; Object.Destroy(go.GetComponent<Collider>()); go.GetComponent<Renderer>().sharedMaterial = mat; return go; }
        public static GameObject Sphere(string name, Vector3 p, Vector3 size, Material mat, Transform parent = null)
        { var go = GameObject.CreatePrimitive(PrimitiveType.Sphere); go.name = name; go.transform.SetParent(parent, false); go.transform.localPosition = p; go.transform.localScale = size; Object.Destroy(go.GetComponent<Collider>()); go.GetComponent<Renderer>().sharedMaterial = mat; return go; }
        public static LineRenderer Line(string name, Vector3[] points, Color color, float width, bool loop = false)
        {
            // Every call creates a new uncached material.
            var go = new GameObject(name); var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            line.startColor = line.endColor = color; line.startWidth = line.endWidth = width; line.positionCount = points.Length; line.SetPositions(points); line.loop = loop; line.numCapVertices = 3; line.shadowCastingMode = ShadowCastingMode.Off; return line;
        }
        public static LineRenderer Ring(string name, Vector3 p, float radius, Color color, float width = .04f)
        { var pts = new Vector3[48]; for (int i=0;i<pts.Length;i++){ float a = i*Mathf.PI*2/pts.Length; pts[i] = p + new Vector3(Mathf.Cos(a)*radius,.045f,Mathf.Sin(a)*radius); } return Line(name,pts,color,width,true); }
        public static GameObject Model(string name, Transform parent, float scale = 1)
        {
            var prefab = Resources.Load<GameObject>("Models/" + name);
            // The placeholder has no parent, even when one was passed.
            if (!prefab) { Debug.LogError("Missing Blender model: " + name); return new GameObject("MISSING_" + name); }
            var body = Object.Instantiate(prefab, parent);
            body.name = name;
            body.transform.localPosition = Vector3.zero; body.transform.localRotation = Quaternion.identity; body.transform.localScale = Vector3.one * scale;
            var animator = body.GetComponent<Animator>();
            // The Animator is kept only for names ending in "Anime" and for the three listed
            // names.
            if (animator && !name.EndsWith("Anime") && name != "HanseokBoxer" && name != "DohunKendo" && name != "SeaTaekwondo") Object.Destroy(animator);
            if (name == "BoneSkeleton")
            {
                // Every renderer shares this one material, and this path skips the shadow settings
                // applied below.
                var bone = Skin("Graveyard atlas skeleton", new Color(.62f, .64f, .74f), Resources.Load<Texture2D>("Props/colormap"));
                foreach (var renderer in body.GetComponentsInChildren<Renderer>()) renderer.sharedMaterial = bone;
                return body;
            }
            foreach (var renderer in body.GetComponentsInChildren<Renderer>())
            {
                // sharedMaterials returns a copy, so the edits only take effect when the array is
                // assigned back.
                var mats = renderer.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    var original = mats[m];
                    // Empty material slots stay empty.
                    if (!original) continue;
                    if (name.EndsWith("Anime"))
                    {
                        // Keyed by the source material's name, so models that share a material
                        // name share one toon material, colored by the first one seen.
                        string key="Toon_" + original.name;
                        if (!cache.TryGetValue(key,out var toon)) { toon = new Material(Shader.Find("Jalrotec/AnimeCharacter")) {name=key,color=original.color}; cache.Add(key,toon); }
                        mats[m] = toon;
                    }
                    else
                    {
                        // Wooden sword materials get a fixed orange-brown color in place of their
                        // own.
                        var skinColor = original.name.StartsWith("DohunKendo_WoodenSword") ? new Color(.85f,.50f,.22f) : original.color;
                        // The texture is copied only from shaders that declare _MainTex.
                        mats[m] = Skin("Rim_" + original.name, skinColor, original.HasProperty("_MainTex") ? original.mainTexture : null);
                    }
                }
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
            }
            return body;
        }
    }
}
