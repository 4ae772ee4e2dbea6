// Stand-in for Unity's RaycastHit (UnityEngine): what a physics cast reports.
namespace UnityEngine
{
    public struct RaycastHit
    {
        private Vector3 _point;
        private Vector3 _normal;
        private float _distance;
        private Collider _collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            _collider = collider;
            _point = point;
            _normal = normal;
            _distance = distance;
            barycentricCoordinate = Vector3.zero;
            triangleIndex = -1;
            textureCoord = Vector2.zero;
        }

        public Vector3 point { get => _point; set => _point = value; }
        public Vector3 normal { get => _normal; set => _normal = value; }
        public float distance { get => _distance; set => _distance = value; }
        public Collider collider => _collider;
        public int colliderInstanceID => _collider != null ? _collider.GetInstanceID() : 0;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null) return body.transform;
                return _collider != null ? _collider.transform : null;
            }
        }

        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get; private set; }
        public Vector2 textureCoord { get; private set; }
        public Vector2 textureCoord2 => textureCoord;
        public Vector2 lightmapCoord => textureCoord;
    }
}
