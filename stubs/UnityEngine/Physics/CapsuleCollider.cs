// Stand-in for Unity's CapsuleCollider (UnityEngine): a capsule collider along the X, Y or Z axis.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = LossyScale;
            Vector3 abs = AbsScale(scale);
            int axis = direction < 0 || direction > 2 ? 1 : direction;
            float along = abs[axis];
            float across = Mathf.Max(abs[(axis + 1) % 3], abs[(axis + 2) % 3]);
            float r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 localAxis = Vector3.zero;
            localAxis[axis] = 1f;
            Vector3 worldCenter = position + rotation * Vector3.Scale(center, scale);
            Vector3 offset = rotation * localAxis * half;
            shape = PhysicsShape.Capsule(worldCenter - offset, worldCenter + offset, r);
            return true;
        }
    }
}
