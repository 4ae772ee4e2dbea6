// Stand-in for Unity's MeshCollider (UnityEngine): a mesh collider, tested as the oriented box of its mesh bounds.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            if (sharedMesh == null)
            {
                shape = default;
                return false;
            }
            Vector3 scale = LossyScale;
            Bounds local = sharedMesh.bounds;
            Vector3 worldCenter = position + rotation * Vector3.Scale(local.center, scale);
            shape = PhysicsShape.Box(worldCenter, Vector3.Scale(local.extents, AbsScale(scale)), rotation);
            return true;
        }
    }
}
