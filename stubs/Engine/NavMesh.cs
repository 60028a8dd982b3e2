// Stands in for Unity's navigation mesh: the host lays walkable boxes, and sampling returns the
// nearest point inside them. Paths are straight lines between two walkable ends.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        /// <summary>
        /// Unity also has PathPartial between these two, so PathInvalid is 1 here rather than
        /// Unity's 2, and no partial path is ever reported.
        /// </summary>
        PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshPath
    {
        private Vector3[] points = new Vector3[0];

        public Vector3[] corners
        {
            // A copy, as Unity hands out.
            get { return (Vector3[])points.Clone(); }
            internal set { points = value; }
        }

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // How close to the navmesh both ends of a path (and an agent) must be.
        private const float EndTolerance = 0.5f;

        private static readonly List<(Bounds box, int area)> walkable = new List<(Bounds, int)>();

        // Host API: lays a walkable box of the given area (0 = Walkable).
        public static void AddWalkableBox(Bounds box, int area = 0)
        {
            walkable.Add((box, area));
        }

        // Host API: removes every walkable box.
        public static void Clear()
        {
            walkable.Clear();
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity),
                distance = Mathf.Infinity
            };
            foreach ((Bounds box, int area) in walkable)
            {
                if ((areaMask & (1 << area)) == 0)
                {
                    continue;
                }
                Vector3 closest = box.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(closest, sourcePosition);
                if (distance <= maxDistance && distance < hit.distance)
                {
                    hit = new NavMeshHit { position = closest, normal = Vector3.up, distance = distance, mask = 1 << area, hit = true };
                }
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (SamplePosition(sourcePosition, out NavMeshHit start, EndTolerance, areaMask)
                && SamplePosition(targetPosition, out NavMeshHit end, EndTolerance, areaMask))
            {
                path.corners = new[] { start.position, end.position };
                path.status = NavMeshPathStatus.PathComplete;
                return true;
            }
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }

        internal static bool SampleNear(Vector3 position, int areaMask, out NavMeshHit hit)
        {
            return SamplePosition(position, out hit, EndTolerance, areaMask);
        }
    }

    /// <summary>
    /// Only the area mask, Warp and isOnNavMesh exist here, so the agent never moves itself, unlike
    /// Unity's NavMeshAgent, which steers toward a destination.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        public int areaMask = NavMesh.AllAreas;

        public bool isOnNavMesh
        {
            get { return NavMesh.SampleNear(transform.position, areaMask, out NavMeshHit _); }
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SampleNear(newPosition, areaMask, out NavMeshHit hit))
            {
                return false;
            }
            transform.position = hit.position;
            return true;
        }
    }
}
