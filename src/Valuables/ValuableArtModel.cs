/*
 * Serializable data shapes that the JSON mesh resources, or RitualLoot's procedural builder,
 * deserialize into.
 */
using UnityEngine;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Valuables;

[System.Serializable]
internal sealed class ValuableArtModel
{
    /// <summary>
    /// Each part's material field indexes this materials array; Load rejects out-of-range values.
    /// </summary>
    public ValuableArtPart[] parts;
    public ValuableArtMaterial[] materials;
    /// <summary>
    /// Local position of the maneki_neko paw pivot inside the visual root.
    /// </summary>
    public Vector3 beckonPivot;
    public ValuableArtPhysics physics;
    public ValuableArtLiquid liquid;
    /// <summary>
    /// Each group gets a node named "Pivot " plus the group, placed at position.
    /// </summary>
    public ValuableArtPivot[] pivots;
}
[System.Serializable] internal sealed class ValuableArtPivot { public string group; public Vector3 position; }
[System.Serializable] internal sealed class ValuableArtLiquid { public float halfWidth, bottom, top, fill, power; }
[System.Serializable]
internal sealed class ValuableArtPhysics
{
    /// <summary>
    /// motionMin and motionMax are visual-space box corners that MeshBounds adds for maneki_neko.
    /// </summary>
    public Vector3 centerOfMass, motionMin, motionMax;
    public ValuableArtCollider[] colliders;
}
/// <summary>
/// Collider mesh given as vertices and a flat triangle index list.
/// </summary>
[System.Serializable] internal sealed class ValuableArtCollider { public string name; public bool moving; public Vector3[] vertices; public int[] triangles; }
[System.Serializable]
internal sealed class ValuableArtMaterial
{
    public string name, texture;
    public Color color;
    public float transmission, emission, roughness, metallic;
    public bool tint, tintEmission, multiply;
    public string emissionTexture;
    public int channel;
}
[System.Serializable]
internal sealed class ValuableArtPart
{
    public string name, group; public float phase; public int material;
    public Vector3[] vertices, normals; public Vector2[] uv; public int[] triangles;
    public ArtPose rest;
}
