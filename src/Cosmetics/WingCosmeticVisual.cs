/*
 * Builds the visible pieces of a cosmetic at runtime, from a model asset loaded by key, under the
 * object's "Visuals" child. Meshes and materials are baked once per key and shared through a
 * static cache. Build runs from Awake and again from a Harmony prefix on Cosmetic.Setup, and the
 * HasParts check turns the second call into a no-op. Each part gets a mesh, a renderer, a
 * PlayerMaterial marker and, depending on its material data, a channel tag or registration with a
 * CosmeticCloth. Pivots other than cape drive a CosmeticMotion. Materials reuse the shader of a
 * Hurtable material taken from a non-modded cosmetic prefab, then fall back to Shader.Find, then
 * to Standard.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using IncreaseHardMod.Valuables;
using IncreaseHardMod.Upgrades;

namespace IncreaseHardMod.Cosmetics;

internal sealed class WingCosmeticVisual : MonoBehaviour
{
    public string modelKey;
    public SemiFunc.CosmeticType cosmeticType = SemiFunc.CosmeticType.Special;

    /// <summary>
    /// Keyed by modelKey with ordinal comparison. Every instance with the same key renders the same
    /// Mesh and Material objects, and DontUnloadUnusedAsset keeps them alive between uses.
    /// </summary>
    static readonly Dictionary<string, (Mesh[] meshes, Material[] materials)> Cache = new(StringComparer.Ordinal);
    static readonly int Albedo = Shader.PropertyToID("_AlbedoColor");
    static readonly int AlbedoTex = Shader.PropertyToID("_AlbedoTexture");
    static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    static readonly int EmissionTex = Shader.PropertyToID("_EmissionTexture");
    static readonly int NormalTex = Shader.PropertyToID("_NormalTexture");
    static readonly int SmoothTex = Shader.PropertyToID("_SmoothnessTexture");
    /// <summary>
    /// The lookup runs once per process: after _searched is set, a null result is returned again
    /// without retrying.
    /// </summary>
    static Material _hurtable;
    static bool _searched;

    /// <summary>
    /// Only the message is logged. A failed build leaves no "Part 000", so the Setup prefix will
    /// try again.
    /// </summary>
    void Awake()
    { try { Build(); } catch (Exception e) { Plugin.Log?.LogError($"[Cosmetics] Wing visuals failed for {modelKey}: {e.Message}"); } }

    // Build once per prefab instance, and run before Cosmetic.Setup.
    void Build()
    {
        var visual = transform.Find("Visuals");
        // A "Part 000" under Visuals or under one of its pivots means this instance already has
        // its parts, which keeps Build idempotent across Awake and the Setup prefix.
        if (visual == null || string.IsNullOrEmpty(modelKey) || HasParts(visual)) return;
        var asset = ValuableVisuals.Load(modelKey);
        // The asset is still loaded on a cache hit, because part groups, rest positions and
        // material indices below are read from it.
        if (!Cache.TryGetValue(modelKey, out var baked))
        {
            var meshes = new Mesh[asset.parts.Length];
            for (int i = 0; i < meshes.Length; i++)
            {
                var part = asset.parts[i];
                var mesh = new Mesh { name = modelKey + " " + part.name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                mesh.vertices = part.vertices; mesh.normals = part.normals; mesh.uv = part.uv; mesh.triangles = part.triangles;
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                meshes[i] = mesh;
            }
            var materials = new Material[asset.materials.Length];
            for (int i = 0; i < materials.Length; i++) materials[i] = MakeMaterial(asset.materials[i]);
            // Meshes keep asset.parts order and materials keep asset.materials order, so part i
            // uses baked.meshes[i] and baked.materials[piece.material].
            baked = Cache[modelKey] = (meshes, materials);
        }

        var pivots = new Dictionary<string, Transform>(StringComparer.Ordinal);
        if (asset.pivots != null) foreach (var data in asset.pivots)
        {
            // No pivot is made for the crown group, so crown parts find no pivot and stay directly
            // under Visuals.
            if (data.group == "crown") continue;
            var pivot = new GameObject("Pivot " + data.group).transform;
            pivot.SetParent(visual, false);
            pivot.localPosition = data.position;
            pivots[data.group] = pivot;
        }
        CosmeticCloth cloth = null;
        for (int i = 0; i < asset.parts.Length; i++)
        {
            var piece = asset.parts[i];
            // D3 gives "Part 000", "Part 001" and so on. The first name is the marker HasParts
            // looks for.
            var part = new GameObject("Part " + i.ToString("D3")) { layer = gameObject.layer };
            part.transform.SetParent(visual, false);
            part.transform.localPosition = piece.rest.position;
            // Reparenting with worldPositionStays keeps the rest position. Pivots only get a
            // localPosition, so a part resting at (0,1,0) under a pivot at (0,0.5,0) ends with
            // local position (0,0.5,0).
            if (piece.group != null && pivots.TryGetValue(piece.group, out var pivot)) part.transform.SetParent(pivot, true);
            var filter = part.AddComponent<MeshFilter>();
            filter.sharedMesh = baked.meshes[i];
            bool flowing = piece.group == "cape";
            // Cape parts short-circuit the test and keep 0.345. Null or static parts use whatever
            // weight Seam writes, but only when Seam returns true for this key and material name.
            float weight = 0.345f;
            if (flowing || ((piece.group == null || piece.group == "static") && CosmeticCloth.Seam(modelKey, asset.materials[piece.material].name, out weight)))
            {
                // At most one CosmeticCloth per object, added only when the first qualifying part
                // appears.
                cloth ??= gameObject.AddComponent<CosmeticCloth>();
                // The last argument is 0.045 for bride_veil and 0.016 for every other key.
                cloth.Add(filter, piece.rest.position, weight, modelKey == "bride_veil" ? 0.045f : 0.016f);
            }
            part.AddComponent<MeshRenderer>().sharedMaterial = baked.materials[piece.material];
            var marker = part.AddComponent<PlayerMaterial>();
            marker.cosmeticType = cosmeticType; marker.tintable = asset.materials[piece.material].tint;
            var materialData = asset.materials[piece.material];
            marker.tintType = materialData.tintEmission ? PlayerMaterial.TintType.Emission : PlayerMaterial.TintType.Color;
            if (materialData.channel > 0)
            {
                var tag = part.AddComponent<CostumeChannelTag>();
                // The channel is capped at CostumeChannels.Extra, and the tag is optional when the
                // material is not tintable.
                tag.channel = Mathf.Min(materialData.channel, CostumeChannels.Extra); tag.optional = !materialData.tint;
                tag.natural = materialData.color; tag.emission = materialData.emission;
            }
        }
        if (pivots.Count > 0)
        {
            var motion = gameObject.AddComponent<CosmeticMotion>();
            // The cape pivot is left out of motion, while its parts were handed to the cloth
            // above. The component is still added when cape is the only pivot.
            foreach (var pivot in pivots) if (pivot.Key != "cape") motion.Add(pivot.Value, pivot.Key);
        }
    }

    /// <summary>
    /// Looks one level deep because the first part may have been reparented under a pivot.
    /// </summary>
    static bool HasParts(Transform visual)
    {
        if (visual.Find("Part 000") != null) return true;
        foreach (Transform child in visual) if (child.Find("Part 000") != null) return true;
        return false;
    }

    /// <summary>
    /// Returns the first shared material on a non-modded cosmetic prefab whose shader name contains
    /// Hurtable and which has _AlbedoTexture. Assets with a null assetId also count as non-modded.
    /// Only its shader is used by MakeMaterial.
    /// </summary>
    static Material Template()
    {
        if (_searched) return _hurtable;
        _searched = true;
        try
        {
            var all = MetaManager.instance != null ? MetaManager.instance.cosmeticAssets : null;
            if (all != null) foreach (var asset in all)
                if (asset != null && asset.prefab != null && asset.prefab.IsValid() &&
                    (asset.assetId == null || !asset.assetId.StartsWith("modded:", StringComparison.Ordinal)) &&
                    asset.prefab.Prefab is GameObject prefab && prefab != null)
                foreach (var child in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var material = child.sharedMaterial;
                    if (material != null && material.shader != null && material.shader.name.Contains("Hurtable") &&
                        material.HasProperty(AlbedoTex)) return _hurtable = material;
                }
        }
        catch (Exception e) { Plugin.Log?.LogWarning($"[Cosmetics] Vanilla material lookup failed: {e.Message}"); }
        // Reached when the scan finds nothing or throws.
        var shader = Shader.Find("Hurtable/Hurtable");
        if (shader != null) return _hurtable = new Material(shader);
        Plugin.Log?.LogWarning("[Cosmetics] Hurtable shader not found; wings use Standard.");
        return null;
    }

    static Material MakeMaterial(ValuableArtMaterial data)
    {
        var template = Template();
        // Textures are set to repeat and bilinear on whatever LoadTexture returns.
        var art = string.IsNullOrEmpty(data.texture) ? null : UpgradeIcons.LoadTexture(data.texture);
        if (art != null) { art.wrapMode = TextureWrapMode.Repeat; art.filterMode = FilterMode.Bilinear; }
        var emission = string.IsNullOrEmpty(data.emissionTexture) ? null : UpgradeIcons.LoadTexture(data.emissionTexture);
        if (emission != null) { emission.wrapMode = TextureWrapMode.Repeat; emission.filterMode = FilterMode.Bilinear; }
        var baseTexture = art != null ? art : Texture2D.whiteTexture;
        // Without a texture, or with tint or multiply set, the data color is applied. Otherwise
        // white leaves the texture unchanged.
        Color tint = (string.IsNullOrEmpty(data.texture) || data.tint || data.multiply) ? data.color : Color.white;
        Material material;
        if (template != null)
        {
            material = new Material(template.shader) { name = "IHM cosmetic " + data.name };
            material.SetTexture(AlbedoTex, baseTexture);
            material.SetColor(Albedo, tint);
            if (material.HasProperty(SmoothTex)) material.SetTexture(SmoothTex, Texture2D.blackTexture);
            // Roughness 0.3 gives smoothness 0.7. Out-of-range values are clamped to 0..1.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", Mathf.Clamp01(1f - data.roughness));
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", data.metallic);
            // Without its own emission texture, the albedo texture (or white) is reused as the
            // emission mask.
            if (material.HasProperty(EmissionTex)) material.SetTexture(EmissionTex, emission != null ? emission : baseTexture);
            // The color operator scales all four channels, so tint (1,0.5,0,1) with emission 2
            // gives (2,1,0,2). Zero or negative emission gives black.
            material.SetColor(Emission, data.emission > 0f ? tint * data.emission : Color.black);
        }
        else
        {
            material = new Material(Shader.Find("Standard")) { name = "IHM cosmetic " + data.name };
            material.mainTexture = baseTexture; material.color = tint;
            // Unlike the template path, glossiness here is not clamped.
            material.SetFloat("_Glossiness", 1f - data.roughness); material.SetFloat("_Metallic", data.metallic);
            if (data.emission > 0f) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", tint * data.emission); }
        }
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return material;
    }

    [HarmonyPatch(typeof(Cosmetic), nameof(Cosmetic.Setup))]
    private static class BuildBeforeSetup
    {
        /// <summary>
        /// Cosmetics without this component skip the call through the null-conditional operator.
        /// </summary>
        static void Prefix(Cosmetic __instance) => __instance.GetComponent<WingCosmeticVisual>()?.Build();
    }
}
