/*
 * Builds one child GameObject per collider spec in the art's physics profile, each holding a
 * convex MeshCollider built from the spec's vertices and triangles. Moving specs hang under the
 * beckon pivot so they follow the paw, the rest under the root. Returns false and adds nothing
 * when the profile has no colliders.
 */
using UnityEngine;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// Adds the convex collision hulls described by the art's physics profile.
    /// </summary>
    internal static class ManekiPhysics
    {
        internal static bool Attach(GameObject root, ValuableArtInstance art)
        {
            ValuableArtPhysics profile = ValuableVisuals.Load(art.assetKey).physics;
            if (profile?.colliders == null || profile.colliders.Length == 0) return false;

            // NameToLayer gives -1 for an unknown layer, which falls back to the root's layer
            // below.
            int layer = LayerMask.NameToLayer("PhysGrabObject");
            foreach (ValuableArtCollider spec in profile.colliders)
            {
                GameObject child = new GameObject("Porcelain collision " + spec.name);
                // false keeps local values, so the spec's vertices stay relative to the chosen
                // parent.
                child.transform.SetParent(spec.moving ? art.beckonPivot : root.transform, false);
                child.layer = layer >= 0 ? layer : root.layer;
                child.AddComponent<PhysGrabObjectCollider>();
                GrabSurface.Mark(child);

                Mesh hull = new Mesh { name = "Maneki support hull " + spec.name };
                hull.vertices = spec.vertices;
                hull.triangles = spec.triangles;
                hull.RecalculateBounds();
                MeshCollider collider = child.AddComponent<MeshCollider>();
                collider.sharedMesh = hull;
                collider.convex = true;
            }
            return true;
        }
    }
}
