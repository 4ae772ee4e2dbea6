// Stand-in for Unity's NavMeshAgent (UnityEngine.AI): walks its transform straight to the destination each frame.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private Vector3 _position;
        private bool _placed;
        private Vector3 _destination;
        private bool _hasPath;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public Vector3 velocity { get; set; }

        public bool hasPath => _hasPath;
        /// <summary>
        /// Always false here because the destination is taken at once, while Unity's agent can
        /// report a pending path for some frames after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public bool isPathStale => false;
        public bool isOnOffMeshLink => false;
        /// <summary>
        /// Here any enabled agent on an active object counts as on the mesh, and SetDestination
        /// relies on that; Unity's agent must also stand on a baked NavMesh.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject != null && gameObject.activeInHierarchy;
        public NavMeshPathStatus pathStatus => _hasPath ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        public Vector3 destination { get => _hasPath ? _destination : Position; set => SetDestination(value); }
        public Vector3 steeringTarget => _hasPath ? _destination : Position;
        public Vector3 desiredVelocity => _hasPath && !isStopped ? (_destination - Position).normalized * speed : Vector3.zero;
        public float remainingDistance => _hasPath ? Vector3.Distance(Position, _destination) : 0f;

        public NavMeshPath path
        {
            get
            {
                var copy = new NavMeshPath();
                if (_hasPath) copy.SetStraight(Position, _destination);
                return copy;
            }
            set => SetPath(value);
        }

        public Vector3 nextPosition
        {
            get => Position;
            set
            {
                _position = value;
                _placed = true;
                if (updatePosition) transform.position = value;
            }
        }

        private Vector3 Position
        {
            get
            {
                if (!_placed || updatePosition)
                {
                    _position = transform.position;
                    _placed = true;
                }
                return _position;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            _hasPath = true;
            return true;
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path == null || path.status == NavMeshPathStatus.PathInvalid) return false;
            _destination = path.End;
            _hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            _hasPath = false;
            velocity = Vector3.zero;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(Position, targetPosition, areaMask, path);

        public bool Warp(Vector3 newPosition)
        {
            _position = newPosition;
            _placed = true;
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        public void Move(Vector3 offset) => nextPosition = Position + offset;

        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit)
        {
            Vector3 here = Position;
            Vector3 end = _hasPath ? _destination : here;
            Vector3 point = Vector3.MoveTowards(here, end, maxDistance);
            hit = new NavMeshHit { position = point, normal = Vector3.up, distance = Vector3.Distance(here, point), mask = 1, hit = false };
            return false;
        }

        /// <summary>
        /// Unlike Unity's agent, this moves in a straight line at full speed from the first frame,
        /// with no acceleration, braking, avoidance or path corners.
        /// </summary>
        private void Update()
        {
            if (!_hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 here = Position;
            Vector3 toTarget = _destination - here;
            float remaining = toTarget.magnitude;
            if (remaining <= stoppingDistance || remaining < 1E-5f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 dir = toTarget / remaining;
            float step = Mathf.Min(speed * Time.deltaTime, remaining);
            _position = here + dir * step;
            velocity = dir * speed;
            if (updatePosition) transform.position = _position;
            if (updateRotation)
            {
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (flat.sqrMagnitude > 1E-8f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
            }
        }
    }
}
