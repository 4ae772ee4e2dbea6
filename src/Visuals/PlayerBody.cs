using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals;

/// <summary>
/// A player's visible body meshes, without held items, the mod's own decorations, or stray renderers far from the body.
/// </summary>
internal static class PlayerBody
{
    // In metres: how far a renderer's centre may lie from the body's middle, and how large it may be.
    private const float MaxDistance = 1.6f;
    private const float MaxSize = 3f;

    internal static List<Renderer> Renderers(PlayerAvatar avatar, out Bounds bounds)
    {
        List<Renderer> renderers = new();
        Vector3 at = avatar.transform.position + Vector3.up * 0.8f;
        // Fallback bounds when nothing is found: 0.8 m above the avatar's feet, 0.6 wide and
        // MaxDistance tall.
        bounds = new Bounds(at, new Vector3(0.6f, MaxDistance, 0.6f));
        if (avatar.playerAvatarVisuals == null) return renderers;
        bool any = false;
        foreach (Renderer r in avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>())
        {
            // Only mesh renderers count; particle, line and other renderer types are skipped.
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            if (!r.enabled || !r.gameObject.activeInHierarchy || Decoration.Is(r)) continue;
            // Held items sit under the avatar's visuals and are left out.
            if (r.GetComponentInParent<ItemAttributes>() != null) continue;

            Bounds b = r.bounds;

            // Renderers far from the body or unusually large would drag the bounds away from it.
            if ((b.center - at).sqrMagnitude > MaxDistance * MaxDistance) continue;
            if (b.size.magnitude > MaxSize) continue;

            renderers.Add(r);
            // The first kept renderer replaces the fallback bounds instead of being merged with
            // it.
            if (!any) { bounds = b; any = true; } else bounds.Encapsulate(b);
        }
        return renderers;
    }
}
