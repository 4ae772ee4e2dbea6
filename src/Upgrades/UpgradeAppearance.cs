using System;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

/// <summary>
/// Skins a custom upgrade item with the vanilla upgrade card material, swapping in the
/// upgrade's own card texture.
/// </summary>
internal static class UpgradeAppearance
{
    /// <summary>
    /// Loads the embedded card texture, applies it to copies of the prefab's vanilla card
    /// materials and sets the item's icon to the matching embedded "Icon_" sprite.
    /// </summary>
    public static void Apply(GameObject prefab, string id, string atlasFile)
    {
        var atlas = UpgradeIcons.LoadTexture(atlasFile);
        if (atlas == null)
            return;
        // Clamp keeps the card edges from sampling the opposite border when the texture is wrapped
        // onto the mesh.
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlas.filterMode = FilterMode.Bilinear;

        ApplyCard(prefab, id, atlas);
        // Assumes the prefab carries ItemAttributes; the icon file is the card file name with an
        // "Icon_" prefix and may be null if that resource is missing.
        prefab.GetComponent<ItemAttributes>().icon = UpgradeIcons.Load("Icon_" + atlasFile);
    }

    private static Texture CardTexture(Material material)
    {
        if (material == null)
            return null;
        // Checks both the built-in and URP texture slot names, so cards are recognised under
        // either shader family.
        foreach (var slot in new[] { "_MainTex", "_BaseMap" })
        {
            if (material.HasProperty(slot))
            {
                var texture = material.GetTexture(slot);
                // Vanilla upgrade set: Upgrade_*_Albedo.
                if (texture != null
                    && texture.name.StartsWith("Upgrade_", StringComparison.OrdinalIgnoreCase)
                    && texture.name.EndsWith("_Albedo", StringComparison.OrdinalIgnoreCase))
                    return texture;
            }
        }
        return null;
    }

    private static bool IsCardMaterial(Material material) => CardTexture(material) != null;

    /// <summary>The renderer's own card art texture (for the sold card's display).</summary>
    public static Texture FindCardTexture(GameObject prefab)
    {
        // Includes inactive children; returns the first match in renderer, then slot order.
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            foreach (var material in renderer.sharedMaterials)
                if (IsCardMaterial(material))
                    return CardTexture(material);
        return null;
    }

    /// <summary>Swaps card material slots to copies carrying the given texture, any slot.</summary>
    public static void ApplyCard(GameObject prefab, string id, Texture atlas)
    {
        var done = 0;
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var materials = renderer.sharedMaterials;
            var changed = false;
            for (var i = 0; i < materials.Length; i++)
            {
                if (IsCardMaterial(materials[i]))
                {
                    // A new material per slot so the shared vanilla material that other upgrade
                    // items use is left untouched.
                    var copy = new Material(materials[i]) { name = "IHM Card " + id };
                    foreach (var slot in new[] { "_MainTex", "_BaseMap" })
                    {
                        if (copy.HasProperty(slot))
                        {
                            copy.SetTexture(slot, atlas);
                            // Scale and offset are reset so any atlas tiling on the vanilla
                            // material does not crop the new texture.
                            copy.SetTextureScale(slot, Vector2.one);
                            copy.SetTextureOffset(slot, Vector2.zero);
                        }
                    }
                    materials[i] = copy;
                    changed = true;
                    done++;
                }
            }
            if (changed)
                renderer.sharedMaterials = materials;
        }
        if (done == 0)
            Plugin.Log.LogWarning(
                $"[Icons] No vanilla upgrade-pack material found for '{id}'; keeping native appearance.");
    }
}
