// Stand-in for Unity's SphereCollider (UnityEngine): a sphere collider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = LossyScale;
            Vector3 abs = AbsScale(scale);
            float s = Mathf.Max(abs.x, Mathf.Max(abs.y, abs.z));
            shape = PhysicsShape.Sphere(position + rotation * Vector3.Scale(center, scale), radius * s);
            return true;
        }
    }
}
