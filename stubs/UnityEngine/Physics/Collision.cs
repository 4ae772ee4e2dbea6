// Stand-in for Unity's Collision and ContactPoint (UnityEngine): contact reports passed to OnCollision* messages.
namespace UnityEngine
{
    public struct ContactPoint
    {
        private Vector3 _point;
        private Vector3 _normal;
        private Vector3 _impulse;
        private float _separation;
        private Collider _thisCollider;
        private Collider _otherCollider;

        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation = 0f)
        {
            _point = point;
            _normal = normal;
            _impulse = Vector3.zero;
            _separation = separation;
            _thisCollider = thisCollider;
            _otherCollider = otherCollider;
        }

        public Vector3 point => _point;
        public Vector3 normal => _normal;
        /// <summary>
        /// Always zero in this stub, because the constructor sets it so; Unity reports the impulse
        /// applied at this contact.
        /// </summary>
        public Vector3 impulse => _impulse;
        public float separation => _separation;
        public Collider thisCollider => _thisCollider;
        public Collider otherCollider => _otherCollider;
    }

    public class Collision
    {
        private readonly Collider _collider;
        private readonly Vector3 _relativeVelocity;
        private readonly Vector3 _impulse;
        private readonly ContactPoint[] _contacts;

        public Collision()
        {
            _contacts = new ContactPoint[0];
        }

        // Host hook: the example and tests build a collision to hand to OnCollision* messages.
        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 impulse, params ContactPoint[] contacts)
        {
            _collider = collider;
            _relativeVelocity = relativeVelocity;
            _impulse = impulse;
            _contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider => _collider;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
        public Rigidbody body => rigidbody;
        public Transform transform => rigidbody != null ? rigidbody.transform : _collider != null ? _collider.transform : null;
        public GameObject gameObject => _collider != null ? _collider.gameObject : null;
        public Vector3 relativeVelocity => _relativeVelocity;
        public Vector3 impulse => _impulse;
        public int contactCount => _contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])_contacts.Clone();

        public ContactPoint GetContact(int index) => _contacts[index];

        public int GetContacts(ContactPoint[] contacts)
        {
            int count = System.Math.Min(contacts.Length, _contacts.Length);
            System.Array.Copy(_contacts, contacts, count);
            return count;
        }
    }
}
