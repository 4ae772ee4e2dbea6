using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// The physics questions the unstuck guard asks: is an item pinned, would a pose be free, can
/// the puller see a point, and how deep an item must sit in the world to count as embedded.
/// </summary>
internal static class UnstuckGeometry
{
    /// <summary>
    /// True when two contact normals push against each other (more than 120 degrees apart), so
    /// the item is squeezed between opposite surfaces.
    /// </summary>
    internal static bool Opposed(List<Vector3> normals)
    {
        for (var i = 0; i < normals.Count; i++)
            for (var j = i + 1; j < normals.Count; j++)
                if (Vector3.Dot(normals[i], normals[j]) < -0.5f)
                    return true;
        return false;
    }

    /// <summary>
    /// Whether the item's solid colliders, moved with the root to this pose, overlap nothing that
    /// <paramref name="blocks"/> counts.
    /// </summary>
    internal static bool IsClear(Transform root, Collider[] colliders, Vector3 position, Quaternion rotation,
        Func<Collider, bool> blocks)
    {
        Quaternion turn = rotation * Quaternion.Inverse(root.rotation);
        foreach (var col in colliders)
        {
            if (col == null || col.isTrigger || !col.enabled)
                continue;
            Bounds b = col.bounds;
            Vector3 center = position + turn * (b.center - root.position);
            // A slight shrink keeps resting contact with a floor from counting as an overlap.
            foreach (var other in Physics.OverlapBox(center, b.extents * 0.9f, turn, ~0, QueryTriggerInteraction.Ignore))
                if (blocks(other))
                    return false;
        }
        return true;
    }

    /// <summary>Whether nothing that <paramref name="blocks"/> counts lies between eye and point.</summary>
    internal static bool Visible(Vector3 eye, Vector3 point, Func<Collider, bool> blocks)
    {
        Vector3 toward = point - eye;
        float distance = toward.magnitude;
        if (distance < 0.001f)
            return true;
        foreach (var hit in Physics.RaycastAll(eye, toward / distance, distance, ~0, QueryTriggerInteraction.Ignore))
            if (blocks(hit.collider))
                return false;
        return true;
    }

    /// <summary>
    /// The penetration that counts as embedded while pulling: a quarter of the item's smallest
    /// side, between 3 cm and the 12 cm used at rest.
    /// </summary>
    internal static float PullEmbedDepth(Vector3 size) =>
        Mathf.Clamp(Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.25f, 0.03f, 0.12f);
}
