/*
 * Measures a valuable's visual meshes in root-local space and uses that box to place the visual
 * and set up physics. Apply moves the visual and collider children so the model is centred on x
 * and rests just above its bottom and back. It then sets the centre of mass, force grab point and
 * PhysGrabObject bounds from the shifted box.
 */
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Valuables;

internal static class ValuableLayout
{
    /// <summary>
    /// Multiplier applied only to the grab bounding box in Apply.
    /// </summary>
    internal static float Scale(string key) => key switch
    {
        "maneki_neko" => 2f,
        "centrifuge" => 1.1f,
        "ram_pair" or "graphics_card" => 1.2f,
        "robot_vacuum" => 2.2f,
        "cannon" => .85f,
        "bomb" => .8f,
        _ => 1f
    };
    internal static Bounds MeshBounds(Transform root, Transform visual)
    {
        // first makes the box start at the first real corner instead of growing from the default
        // box at the origin; with no meshes the default zero box is returned.
        bool first = true; Bounds bounds = default;
        foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh; if (mesh == null || mesh.vertexCount == 0) continue;
            Bounds local = mesh.bounds;
            // Bits of i pick each axis sign, e.g. i = 5 gives (+x, -y, +z); mapping corners
            // through world space keeps child rotation and scale.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3(((i & 1) == 0) ? -1f : 1f, ((i & 2) == 0) ? -1f : 1f, ((i & 4) == 0) ? -1f : 1f));
                corner = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                else bounds.Encapsulate(corner);
            }
        }
        // The paw moves, so its motion box corners are included too; without physics data the
        // depth just grows by .18, .09 per side.
        if (root.GetComponent<ValuableArtInstance>()?.assetKey == "maneki_neko")
        {
            ValuableArtPhysics physics = ValuableVisuals.Load("maneki_neko").physics;
            if (physics == null) bounds.Expand(new Vector3(0f, 0f, .18f));
            else for (int i = 0; i < 8; i++)
                    bounds.Encapsulate(root.InverseTransformPoint(visual.TransformPoint(new Vector3(
                        (i & 1) == 0 ? physics.motionMin.x : physics.motionMax.x,
                        (i & 2) == 0 ? physics.motionMin.y : physics.motionMax.y,
                        (i & 4) == 0 ? physics.motionMin.z : physics.motionMax.z))));
        }
        return bounds;
    }
    internal static Bounds Apply(GameObject go, ValuableArtInstance art)
    {
        Bounds b = MeshBounds(go.transform, art.visualRoot);
        // Centres x and lifts the bottom and back to .012, e.g. b.min.y = -.3 gives shift.y =
        // .312.
        Vector3 shift = new(-b.center.x, -b.min.y + 0.012f, -b.min.z + 0.012f);
        art.visualRoot.localPosition += shift;
        // Only direct children with a PhysGrabObjectCollider move with the visual, so their
        // colliders stay aligned.
        foreach (Transform child in go.transform)
            if (child != art.visualRoot && child.GetComponent<PhysGrabObjectCollider>() != null)
                child.localPosition += shift;
        b.center += shift;
        Transform com = go.transform.Find("Center of Mass");
        if (com == null) { GameObject node = new("Center of Mass"); node.transform.SetParent(go.transform, false); com = node.transform; }
        var physics = art.assetKey == "maneki_neko" ? ValuableVisuals.Load(art.assetKey).physics : null;
        // The physics centre of mass is authored in visual space and mapped to root space;
        // otherwise the box centre is used.
        Vector3 centreOfMass = physics == null ? b.center : go.transform.InverseTransformPoint(
            art.visualRoot.TransformPoint(physics.centerOfMass));
        com.localPosition = centreOfMass;
        go.GetComponent<Rigidbody>().centerOfMass = centreOfMass;
        Transform grabPoint = go.transform.Find("Force Grab Point");
        if (grabPoint != null) grabPoint.localPosition = b.center;
        PhysGrabObject grab = go.GetComponent<PhysGrabObject>();
        // e.g. cannon shrinks its grab box to .85 of the mesh size.
        grab.midPointOffset = b.center; grab.boundingBox = b.size * Scale(art.assetKey);
        return b;
    }
}
