// Stand-in for Unity's NavMesh (UnityEngine.AI): the level's ground is walkable, one open plain with no walls or edges between its points.
namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest ground point (the top of a solid collider that no body carries) straight
        // above or below the source, within maxDistance of it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.zero, distance = float.PositiveInfinity, hit = false };
            foreach (RaycastHit ground in Physics.RaycastAll(sourcePosition + Vector3.up * maxDistance, Vector3.down,
                maxDistance * 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                float distance = Vector3.Distance(sourcePosition, ground.point);
                if (ground.collider.attachedRigidbody == null && distance <= maxDistance && distance < hit.distance)
                    hit = new NavMeshHit { position = ground.point, normal = Vector3.up, distance = distance, mask = 1, hit = true };
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        // Nothing on the plain blocks a straight walk, so the ray reaches its target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1, hit = false };
            return false;
        }

        // The plain has no edges.
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.zero, distance = float.PositiveInfinity, hit = false };
            return false;
        }

        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : areaName == "Not Walkable" ? 1 : areaName == "Jump" ? 2 : -1;
    }
}
