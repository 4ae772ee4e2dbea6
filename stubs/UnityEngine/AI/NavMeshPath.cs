// Stand-in for Unity's NavMeshPath and NavMeshPathStatus (UnityEngine.AI): corners of a computed path.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2,
    }

    public sealed class NavMeshPath
    {
        private Vector3[] _corners = new Vector3[0];

        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        public Vector3[] corners => (Vector3[])_corners.Clone();

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, count);
            return count;
        }

        public void ClearCorners()
        {
            _corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }

        /// <summary>
        /// Sets a path of just its two ends, marked complete, with nothing between them, where
        /// Unity's computed paths bend at corners along the navmesh.
        /// </summary>
        internal void SetStraight(Vector3 from, Vector3 to)
        {
            _corners = new[] { from, to };
            status = NavMeshPathStatus.PathComplete;
        }

        internal float Length
        {
            get
            {
                float length = 0f;
                for (int i = 1; i < _corners.Length; i++) length += Vector3.Distance(_corners[i - 1], _corners[i]);
                return length;
            }
        }

        internal Vector3 End => _corners.Length > 0 ? _corners[_corners.Length - 1] : Vector3.zero;
    }
}
