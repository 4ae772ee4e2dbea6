using UnityEngine;

namespace IncreaseHardMod.Visuals;

/// <summary>
/// Marks objects the mod creates itself, so that code collecting a body's renderers can leave them out.
/// </summary>
internal sealed class Decoration : MonoBehaviour
{
    /// <summary>
    /// Includes inactive parents, so a marker on a disabled parent still counts.
    /// </summary>
    internal static bool Is(Renderer renderer) => renderer != null && renderer.GetComponentInParent<Decoration>(true) != null;
}
