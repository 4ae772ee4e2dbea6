// Stand-in for Unity's BoxCollider (UnityEngine): an oriented box collider.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = LossyScale;
            Vector3 worldCenter = position + rotation * Vector3.Scale(center, scale);
            shape = PhysicsShape.Box(worldCenter, Vector3.Scale(size * 0.5f, AbsScale(scale)), rotation);
            return true;
        }
    }
}
