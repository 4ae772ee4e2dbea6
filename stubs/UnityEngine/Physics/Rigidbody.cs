// Stand-in for Unity's Rigidbody (UnityEngine): velocities and mass, forces applied to velocity, pose mirrored on the transform.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private float _mass = 1f;
        private bool _sleeping;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public float mass
        {
            get => _mass;
            set => _mass = Mathf.Max(1E-07f, value);
        }

        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;

        public float drag
        {
            get => linearDamping;
            set => linearDamping = value;
        }

        public float angularDrag
        {
            get => angularDamping;
            set => angularDamping = value;
        }

        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1E+16f;
        public float maxDepenetrationVelocity { get; set; } = 1E+32f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float sleepThreshold { get; set; } = 0.005f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// MovePosition, MoveRotation and Move set the pose at once in this stub; Unity applies
        /// them during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;

        public void MoveRotation(Quaternion rot) => rotation = rot;

        public void Move(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Sleep() => _sleeping = true;

        public void WakeUp() => _sleeping = false;

        public bool IsSleeping() => _sleeping;

        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;

        public void ResetInertiaTensor() => inertiaTensor = Vector3.one;

        // Velocity change that a force of the given mode produces over one physics step.
        private Vector3 VelocityChange(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return force / _mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
                case ForceMode.Impulse: return force / _mass;
                default: return force;
            }
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // The velocity changes at once here. Unity gathers forces and applies them in the next
            // physics step, so velocity read straight after AddForce differs from Unity.
            linearVelocity += VelocityChange(force, mode);
            _sleeping = false;
        }

        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));

        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);

        public void AddRelativeForce(Vector3 force) => AddForce(transform.rotation * force);

        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.rotation * force, mode);

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            // Torque is divided by mass like a force. Unity uses the inertia tensor, so spin rates
            // here differ from Unity's.
            Vector3 change = VelocityChange(torque, mode);
            angularVelocity = Vector3.ClampMagnitude(angularVelocity + change, maxAngularVelocity);
            _sleeping = false;
        }

        public void AddTorque(float x, float y, float z) => AddTorque(new Vector3(x, y, z));

        public void AddTorque(float x, float y, float z, ForceMode mode) => AddTorque(new Vector3(x, y, z), mode);

        public void AddRelativeTorque(Vector3 torque) => AddTorque(transform.rotation * torque);

        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.rotation * torque, mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
            => AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0f, ForceMode.Force);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier)
            => AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, ForceMode.Force);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 center = worldCenterOfMass;
            Vector3 source = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 delta = center - source;
            float distance = delta.magnitude;
            if (explosionRadius > 0f && (center - explosionPosition).magnitude > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - Mathf.Clamp01((center - explosionPosition).magnitude / explosionRadius) : 1f;
            Vector3 dir = distance > 1E-6f ? delta / distance : Vector3.up;
            AddForce(dir * (explosionForce * falloff), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));

        // Sweeps every collider of this body and reports what the others would touch.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new System.Collections.Generic.List<RaycastHit>();
            foreach (Collider own in GetComponentsInChildren<Collider>())
            {
                if (own.attachedRigidbody != this || !own.enabled || own.isTrigger || !own.TryGetShape(out PhysicsShape shape)) continue;
                hits.AddRange(Physics.SweepHits(shape, direction, maxDistance, Physics.AllLayers, queryTriggerInteraction, this));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SweepTestAll(direction, maxDistance, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            bool any = false;
            Bounds total = default;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != this) continue;
                if (!any) total = c.bounds;
                else total.Encapsulate(c.bounds);
                any = true;
            }
            return any ? total.ClosestPoint(position) : this.position;
        }
    }
}
