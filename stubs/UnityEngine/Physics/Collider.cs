// Stand-in for Unity's Collider (UnityEngine): a shape on a GameObject that physics queries test against.
namespace UnityEngine
{
    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        public bool providesContacts { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }

        /// <summary>
        /// Unlike Unity, whose getter gives this collider its own copy of a shared material, this
        /// stub only creates a material when sharedMaterial is null and otherwise returns the
        /// shared one itself, so edits made through it reach every collider that shares it.
        /// </summary>
        public PhysicsMaterial material
        {
            get
            {
                if (sharedMaterial == null) sharedMaterial = new PhysicsMaterial(name + " (Instance)");
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody => gameObject != null ? GetComponentInParent<Rigidbody>() : null;

        public Bounds bounds => TryGetShape(out PhysicsShape shape) ? shape.Bounds : new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => TryGetShape(out PhysicsShape shape) ? shape.ClosestPoint(position) : position;

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!TryGetShape(out PhysicsShape shape)) return false;
            if (!shape.Raycast(ray.origin, ray.direction, maxDistance, 0f, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit(this, ray.GetPoint(distance), normal, distance);
            return true;
        }

        internal bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            if (t == null)
            {
                shape = default;
                return false;
            }
            return TryGetShape(t.position, t.rotation, out shape);
        }

        // The world shape as it would stand with the transform at position and rotation.
        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal Vector3 LossyScale => transform != null ? transform.lossyScale : Vector3.one;

        internal static Vector3 AbsScale(Vector3 v) => new Vector3(System.Math.Abs(v.x), System.Math.Abs(v.y), System.Math.Abs(v.z));
    }
}
