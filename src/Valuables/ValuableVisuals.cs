/*
 * Loads valuable art models and builds their runtime visuals. Load returns a cached model.
 * Otherwise it builds a procedural one or deserializes and validates the newest embedded JSON
 * version, then caches it. Attach adds a ValuableArtInstance and creates the visual root, named
 * pivots, and a "Part###" mesh node per model part. Each node gets a material from Material, and
 * the result is recorded as a binding. The node names here must match what
 * ValuableArtInstance.EnsureBindings looks up later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IncreaseHardMod.Upgrades;
using IncreaseHardMod.Visuals;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace IncreaseHardMod.Valuables;

internal static class ValuableVisuals
{
    /// <summary>
    /// Static per-key cache; callers share one model instance, and keys whose load threw are not
    /// stored, so they are retried.
    /// </summary>
    static readonly Dictionary<string, ValuableArtModel> Models = new();
    internal static ValuableArtModel Load(string key)
    {
        if (Models.TryGetValue(key, out ValuableArtModel cached)) return cached;
        // Procedural models are cached without the checks applied to embedded ones.
        if (RitualLoot.IsProcedural(key)) return Models[key] = RitualLoot.Build(key);
        Assembly assembly = Assembly.GetExecutingAssembly();
        string[] names = assembly.GetManifestResourceNames();
        // Tries suffixes from v11 down to v08, so an older version is used only when no newer
        // resource for the key exists.
        string resource = names.FirstOrDefault(n => n.EndsWith(".v11_" + key + ".mesh.json", StringComparison.Ordinal))
            ?? names.FirstOrDefault(n => n.EndsWith(".v10_" + key + ".mesh.json", StringComparison.Ordinal))
            ?? names.FirstOrDefault(n => n.EndsWith(".v09_" + key + ".mesh.json", StringComparison.Ordinal))
            ?? names.FirstOrDefault(n => n.EndsWith(".v08_" + key + ".mesh.json", StringComparison.Ordinal));
        if (resource == null) throw new FileNotFoundException("Missing valuable art: " + key);
        using Stream stream = assembly.GetManifestResourceStream(resource);
        var model = JsonConvert.DeserializeObject<ValuableArtModel>(EmbeddedArt.ReadText(stream),
            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 64 });
        // A model needs at least one part and a materials array, or it is rejected.
        if (model?.parts == null || model.parts.Length == 0 || model.materials == null) throw new InvalidDataException("Empty valuable model: " + key);
        foreach (ValuableArtPart part in model.parts)
            if (part.vertices == null || part.normals?.Length != part.vertices.Length
                || part.uv?.Length != part.vertices.Length || part.triangles == null || part.triangles.Length % 3 != 0
                || part.material < 0 || part.material >= model.materials.Length)
                throw new InvalidDataException("Invalid valuable mesh: " + key);
            else foreach (int index in part.triangles) if (index < 0 || index >= part.vertices.Length) throw new InvalidDataException("Invalid valuable index");
        return Models[key] = model;
    }

    internal static ValuableArtInstance Attach(GameObject go, string key, Material native)
    {
        ValuableArtModel model = Load(key);
        var art = go.AddComponent<ValuableArtInstance>(); art.assetKey = key;
        // This name is what EnsureBindings searches for.
        GameObject root = new("IHM Valuable Visual"); root.transform.SetParent(go.transform, false);
        art.visualRoot = root.transform;
        if (key == "cannon")
        {
            art.leftWheel = Pivot(root.transform, "Left wheel pivot", new Vector3(-0.64f, 0.545f, -0.1f));
            art.rightWheel = Pivot(root.transform, "Right wheel pivot", new Vector3(0.64f, 0.545f, -0.1f));
        }
        if (key == "water_timer") art.casePivot = Pivot(root.transform, "Water watch flip pivot", new Vector3(0f, .13f, 0f));
        if (key == "maneki_neko") art.beckonPivot = Pivot(root.transform, "Beckoning paw pivot", model.beckonPivot);
        var pivots = new Dictionary<string, Transform>(StringComparer.Ordinal);
        // Empty group names are skipped, and for duplicates the first pivot wins.
        if (model.pivots != null) foreach (ValuableArtPivot pivot in model.pivots)
                if (!string.IsNullOrEmpty(pivot.group) && !pivots.ContainsKey(pivot.group))
                    pivots[pivot.group] = Pivot(root.transform, ValuableArtInstance.PivotName(pivot.group), pivot.position);
        // One material per model material, shared by all parts with the same index.
        var items = new List<ValuablePartBinding>(); var materials = model.materials.Select(m => Material(m, native)).ToArray();
        for (int index = 0; index < model.parts.Length; index++)
        {
            ValuableArtPart data = model.parts[index];
            GameObject node = new("Part" + index.ToString("D3")); node.layer = go.layer;
            node.transform.SetParent(root.transform, false); node.transform.localPosition = data.rest.position;
            var mesh = new Mesh { name = key + " " + data.name };
            // Above 65,000 vertices the mesh switches to 32-bit indices, since 16-bit indices stop
            // at 65,535.
            if (data.vertices.Length > 65_000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = data.vertices; mesh.normals = data.normals; mesh.uv = data.uv; mesh.triangles = data.triangles; mesh.RecalculateBounds();
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = node.AddComponent<MeshRenderer>(); renderer.sharedMaterial = materials[data.material];
            // Uses the same .15 transmission threshold as Material, so see-through parts cast no
            // shadow.
            if (model.materials[data.material].transmission > .15f) renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Known groups use the dedicated pivots; any other group falls back to a model pivot
            // of that name, else stays under the root.
            Transform parent = data.group == "wheel_left" ? art.leftWheel : data.group == "wheel_right" ? art.rightWheel
                : data.group == "case" ? art.casePivot : data.group == "beckoning_paw" ? art.beckonPivot : null;
            if (parent == null && data.group != null) pivots.TryGetValue(data.group, out parent);
            // worldPositionStays keeps the part where rest placed it, so its localPosition becomes
            // pivot-relative before the binding stores it.
            if (parent != null) node.transform.SetParent(parent, true);
            items.Add(new ValuablePartBinding { node = node.transform, group = data.group, phase = data.phase, rest = node.transform.localPosition });
        }
        art.bindings = items.ToArray(); return art;
    }
    static Transform Pivot(Transform parent, string name, Vector3 center)
    {
        GameObject node = new(name); node.transform.SetParent(parent, false); node.transform.localPosition = center; return node.transform;
    }
    static Material Material(ValuableArtMaterial data, Material native)
    {
        bool glass = data.transmission > .15f;
        // Glass, emissive or metallic above .4 forces Standard; other materials copy the native
        // material.
        Shader shader = glass || data.emission > 0f || data.metallic > .4f ? Shader.Find("Standard") : native != null ? native.shader : Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("No compatible valuable material shader.");
        Material material = !glass && data.emission <= 0f && data.metallic <= .4f && native != null ? new Material(native) : new Material(shader); material.name = "IHM " + data.name;
        // Clears every texture slot inherited from the native material before assigning new ones.
        foreach (string property in material.GetTexturePropertyNames()) material.SetTexture(property, null);
        Texture2D texture = string.IsNullOrEmpty(data.texture) ? Texture2D.whiteTexture : UpgradeIcons.LoadTexture(data.texture);
        if (texture == null) throw new InvalidDataException("Missing valuable texture: " + data.texture);
        texture.filterMode = FilterMode.Bilinear;
        // Textured parts use white so the texture shows unchanged; glass alpha is .15.
        Color color = string.IsNullOrEmpty(data.texture) ? data.color : Color.white;
        if (glass) color.a = .15f;
        // Covers several shader naming conventions; only properties the shader has are set.
        foreach (string property in new[] { "_BaseTexture", "_BaseMap", "_MainTex" })
            if (material.HasProperty(property)) { material.SetTexture(property, texture); material.SetTextureScale(property, Vector2.one); material.SetTextureOffset(property, Vector2.zero); }
        foreach (string property in new[] { "_Color", "_BaseColor" }) if (material.HasProperty(property)) material.SetColor(property, color);
        // Smoothness is 1 − roughness, e.g. roughness .3 gives .7.
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - data.roughness);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 1f - data.roughness);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", data.metallic);
        foreach (string property in new[] { "_TilingX", "_TilingY" }) if (material.HasProperty(property)) material.SetFloat(property, 1f);
        foreach (string property in new[] { "_OffsetX", "_OffsetY" }) if (material.HasProperty(property)) material.SetFloat(property, 0f);
        if (data.emission > 0f)
        {
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
            // Emission scales the colour, e.g. white at emission 2 gives (2, 2, 2, 2).
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * data.emission);
        }
        if (glass)
        {
            // Standard-shader transparent mode: premultiplied alpha blending, no depth writes,
            // transparent render queue 3000.
            material.SetFloat("_Mode", 3f); material.SetInt("_SrcBlend", (int)BlendMode.One); material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0); material.EnableKeyword("_ALPHAPREMULTIPLY_ON"); material.renderQueue = 3000;
        }
        return material;
    }
}
