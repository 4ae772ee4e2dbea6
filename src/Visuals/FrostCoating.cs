/*
 * Recolours a set of player renderers with frosted copies of their materials and later puts the
 * originals back. Apply copies each mesh material, swaps the copies in and records both arrays.
 * Tick sets the frost colours on the copies, and Clear swaps the originals back and destroys the
 * copies. Apply does nothing while a coating is in place, so Clear must run before a new one is
 * applied.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

/// <summary>
/// Cosmetic frost applied locally to the player's own body.
/// </summary>
internal sealed class FrostCoating
{
    /// <summary>
    /// Per-renderer pair of the original material array and its frosted copies.
    /// </summary>
    private sealed class Slot
    {
        internal Renderer Renderer = null!;
        internal Material[] Original = null!;
        internal Material[] Iced = null!;
    }
    private readonly List<Slot> _slots = new();

    internal void Apply(Renderer[] renderers)
    {
        // Prevents a second application, which would record frosted copies as originals.
        if (_slots.Count > 0) return;
        var icon = Upgrades.UpgradeIcons.LoadTexture("ice_frost.png");
        foreach (var r in renderers)
        {
            // Skips particle, line and other non-mesh renderers; null entries also fail this type
            // test.
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            var original = r.sharedMaterials;
            var iced = new Material[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                if (original[i] == null) continue;
                // Copies leave the shared originals untouched, and null material slots stay null.
                var m = iced[i] = new Material(original[i]) { name = $"IHM Player Frost {original[i].name}" };
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", icon);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", icon);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.8f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.8f);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", icon);
                m.EnableKeyword("_EMISSION");
            }
            _slots.Add(new Slot { Renderer = r, Original = original, Iced = iced });
            r.sharedMaterials = iced;
        }
        Tick();
    }

    internal void Tick()
    {
        foreach (var slot in _slots)
            foreach (var m in slot.Iced)
            {
                if (m == null) continue;
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.32f, 0.67f, 1f));
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.32f, 0.67f, 1f));
                // The colours are fixed, with a dim blue emission, so repeated calls only set the
                // same values again.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.015f, 0.06f, 0.12f));
            }
    }

    internal void Clear()
    {
        foreach (var slot in _slots)
        {
            if (slot.Renderer != null)
            {
                var materials = slot.Renderer.sharedMaterials;
                // Restores only the slots that still hold our copy, leaving materials changed
                // elsewhere in place.
                for (int i = 0; i < materials.Length && i < slot.Iced.Length; i++)
                    if (materials[i] == slot.Iced[i]) materials[i] = slot.Original[i];
                slot.Renderer.sharedMaterials = materials;
            }
            foreach (var m in slot.Iced) if (m != null) Object.Destroy(m);
        }
        _slots.Clear();
    }
}
