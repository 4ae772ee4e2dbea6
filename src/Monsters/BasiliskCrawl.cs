/*
 * Shifts a crawling enemy along a short, checked step toward a goal by pointing its rigidbody's
 * follow target at a temporary waypoint. TryMove attaches or reuses one component per enemy, and
 * Route measures the body and tests the path. Route then either redirects the follow target or
 * calls Release. Each successful Route holds the redirect for 0.15 seconds. LateUpdate hands
 * control back once that time runs out or the enemy is stunned, frozen or grabbed, so callers must
 * keep calling TryMove every frame they want the crawl to continue.
 */
using UnityEngine;

namespace IncreaseHardMod.Monsters
{
    /// <summary>
    /// Ground locomotion for a low crawling monster. It gives the enemy's rigidbody mover a short
    /// waypoint toward the goal instead of the goal itself. The waypoint is accepted only when a
    /// full-width body box cast toward it is clear, the floor stays level along the way and the scan
    /// finds something overhead within reach. Otherwise the original follow target is restored.
    /// </summary>
    internal sealed class BasiliskCrawl : MonoBehaviour
    {
        private Enemy _enemy;
        /// <summary>
        /// The follow target saved when the waypoint is first created; Release puts it back.
        /// </summary>
        private Transform _original;
        private Transform _waypoint;
        /// <summary>
        /// Time until which the redirect stays valid; LateUpdate releases once Time.time reaches
        /// it.
        /// </summary>
        private float _until;

        /// <summary>
        /// Returns false without adding a component when the master-client-or-singleplayer check
        /// fails or the enemy has no usable rigidbody, otherwise reuses any existing component on
        /// the enemy.
        /// </summary>
        internal static bool TryMove(Enemy enemy, Vector3 destination, float speed)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !enemy.HasRigidbody
                || enemy.Rigidbody.rb == null) return false;
            BasiliskCrawl crawl = enemy.GetComponent<BasiliskCrawl>() ?? enemy.gameObject.AddComponent<BasiliskCrawl>();
            crawl._enemy = enemy;
            return crawl.Route(destination, speed);
        }

        private bool Route(Vector3 goal, float speed)
        {
            EnemyRigidbody body = _enemy.Rigidbody;
            // The box starts as a tiny cube at the centre of mass, so it stays valid even when no
            // collider passes the filter below.
            Bounds actual = new Bounds(body.rb.worldCenterOfMass, Vector3.one * 0.01f);
            Collider[] parts = body.GetComponentsInChildren<Collider>();
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].enabled && !parts[i].isTrigger) actual.Encapsulate(parts[i].bounds);

            // Only horizontal distance counts, capped at 4; a goal 10 units away yields a 4-unit
            // test, and one under 0.15 away releases instead of moving.
            Vector3 delta = goal - actual.center;
            delta.y = 0f;
            float distance = Mathf.Min(delta.magnitude, 4f);
            if (distance < 0.15f) { Release(); return false; }
            int clipMask = SemiFunc.LayerMaskGetVisionObstruct();
            Vector3 direction = delta.normalized;
            // The cast sweeps the whole body box, padded by 0.015 per axis, so any obstruction
            // within the step rejects it.
            if (Physics.BoxCast(actual.center, actual.extents + Vector3.one * 0.015f, direction,
                out RaycastHit wall, Quaternion.identity, distance, clipMask, QueryTriggerInteraction.Ignore))
            { Release(); return false; }

            bool ceilingAbove = false;
            float lastFloorY = actual.min.y;
            // Samples every 0.2 units, clamped to the step end; for a 4-unit step that covers 0,
            // 0.2, … 4.0.
            for (float probe = 0f; probe <= distance + 0.1f; probe += 0.2f)
            {
                Vector3 point = actual.center + direction * Mathf.Min(probe, distance);
                // Each ray starts 0.18 above the previous floor height and reaches 0.35 down, so
                // floor must exist within that band, face mostly upward (normal.y at least 0.7)
                // and differ by at most 0.15 from the last sample.
                if (!Physics.Raycast(new Vector3(point.x, lastFloorY + 0.18f, point.z),
                    Vector3.down, out RaycastHit floor, 0.35f, clipMask,
                    QueryTriggerInteraction.Ignore) || floor.normal.y < 0.7f
                    || Mathf.Abs(floor.point.y - lastFloorY) > 0.15f) { Release(); return false; }
                lastFloorY = floor.point.y;
                // The upward ray starts at the top of the body box and reaches 1.4; a single hit
                // at any sample is enough.
                ceilingAbove |= Physics.Raycast(point + Vector3.up * actual.extents.y, Vector3.up,
                    1.4f, clipMask, QueryTriggerInteraction.Ignore);
            }
            if (!ceilingAbove) { Release(); return false; }

            // The waypoint and the saved original target are set up only once per component; later
            // calls reuse them.
            if (_waypoint == null)
            {
                _original = body.followTarget;
                _waypoint = new GameObject("Basilisk low passage target").transform;
            }
            // The waypoint sits at most 0.6 ahead even when the checked step is up to 4.
            _waypoint.position = actual.center + direction * Mathf.Min(distance, 0.6f);
            _waypoint.rotation = Quaternion.LookRotation(direction);
            body.followTarget = _waypoint;
            body.OverrideFollowPosition(0.15f, speed, 20f);
            _enemy.NavMeshAgent?.Stop(0.15f);
            _until = Time.time + 0.15f;
            return true;
        }

        private void LateUpdate()
        {
            if (Time.time >= _until || _enemy == null || _enemy.IsStunned() || _enemy.FreezeTimer > 0f
                || (_enemy.HasRigidbody && _enemy.Rigidbody.grabbed)) Release();
        }

        private void Release()
        {
            // Restores only while the follow target is still this waypoint, so a target assigned
            // elsewhere is left alone; the waypoint object itself is kept for reuse.
            if (_enemy != null && _waypoint != null && _enemy.Rigidbody.followTarget == _waypoint)
            {
                _enemy.Rigidbody.followTarget = _original;
                if (_enemy.HasNavMeshAgent) _enemy.NavMeshAgent.AgentMove(_enemy.Rigidbody.rb.position);
            }
        }

        private void OnDisable() => Release();

        private void OnDestroy()
        {
            Release();
            // The waypoint is a separate scene object, so it is destroyed here along with the
            // component.
            if (_waypoint != null) Object.Destroy(_waypoint.gameObject);
        }
    }
}
