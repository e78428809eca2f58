// Stand-in for the Unity engine: navigation without a real mesh. Walkable ground is found with a downward ray, and agents walk straight to their destination.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry
    {
        RenderMeshes,
        PhysicsColliders
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance,
        LowQualityObstacleAvoidance,
        MedQualityObstacleAvoidance,
        GoodQualityObstacleAvoidance,
        HighQualityObstacleAvoidance
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public bool hit { get; internal set; }
    }

    public struct NavMeshBuildSource
    {
        public Transform component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public Transform root { get; set; }
        public bool ignoreFromBuild { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal readonly List<Transform> ignored = new List<Transform>();
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public bool valid => data != null && NavMesh.active.Contains(data);

        public void Remove() => NavMesh.active.Remove(data);
    }

    public struct OffMeshLinkData
    {
        public Vector3 endPos { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// The layer mask, geometry kind and default area are ignored here, unlike Unity, which
        /// filters sources by them; every non-trigger collider whose bounds centre lies in the
        /// bounds is taken, apart from those under ignored markup roots.
        /// </summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            HashSet<Transform> ignored = new HashSet<Transform>(markups.Where(m => m.ignoreFromBuild && m.root != null).Select(m => m.root));
            NavMesh.pendingIgnored = ignored.ToList();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c.isTrigger || ignored.Any(root => c.transform.IsChildOf(root))) continue;
                if (includedWorldBounds.Contains(c.bounds.center)) results.Add(new NavMeshBuildSource { component = c.transform });
            }
        }

        /// <summary>
        /// No mesh is baked here: settings, sources, bounds and pose are ignored, and the data only
        /// carries the ignored roots from the last CollectSources, whereas Unity builds walkable
        /// polygons from the sources.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            NavMeshData data = new NavMeshData();
            data.ignored.AddRange(NavMesh.pendingIgnored);
            return data;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> active = new List<NavMeshData>();
        internal static List<Transform> pendingIgnored = new List<Transform>();

        /// <summary>
        /// The same fixed settings come back for any agent type ID, unlike Unity, which returns the
        /// settings configured for that type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new NavMeshBuildSettings { agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            active.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        internal static bool Ready => active.Count > 0;

        private static bool Ignored(Collider c) => active.Any(d => d.ignored.Any(root => root && c.transform.IsChildOf(root)));

        /// <summary>The walkable ground point under or near sourcePosition within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Ready) return false;
            float best = float.MaxValue;
            int rings = Mathf.Clamp(Mathf.CeilToInt(maxDistance), 1, 6);
            for (int ring = 0; ring <= rings; ring++)
            {
                float radius = maxDistance * ring / rings;
                int steps = ring == 0 ? 1 : 8;
                for (int i = 0; i < steps; i++)
                {
                    float angle = i * Mathf.PI * 2f / steps;
                    Vector3 probe = sourcePosition + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (!Ground(probe, maxDistance, out Vector3 ground, out Vector3 normal)) continue;
                    float distance = Vector3.Distance(ground, sourcePosition);
                    if (distance <= maxDistance && distance < best)
                    {
                        best = distance;
                        hit = new NavMeshHit { position = ground, normal = normal, distance = distance, hit = true };
                    }
                }
                if (best < float.MaxValue) return true;
            }
            return false;
        }

        private static bool Ground(Vector3 probe, float reach, out Vector3 ground, out Vector3 normal)
        {
            ground = default;
            normal = Vector3.up;
            float top = Mathf.Max(reach, 2f);
            float bestY = float.MinValue;
            foreach (RaycastHit h in Physics.RaycastAll(probe + Vector3.up * top, Vector3.down, top + reach, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.normal.y < 0.6f || Ignored(h.collider)) continue;
                // The highest surface at or below a little above the probe is the floor under it.
                if (h.point.y <= probe.y + 0.75f && h.point.y > bestY)
                {
                    bestY = h.point.y;
                    ground = h.point;
                    normal = h.normal;
                }
            }
            if (bestY == float.MinValue)
            {
                foreach (RaycastHit h in Physics.RaycastAll(probe + Vector3.up * top, Vector3.down, top + reach, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.normal.y < 0.6f || Ignored(h.collider)) continue;
                    if (bestY == float.MinValue || Mathf.Abs(h.point.y - probe.y) < Mathf.Abs(bestY - probe.y))
                    {
                        bestY = h.point.y;
                        ground = h.point;
                        normal = h.normal;
                    }
                }
            }
            return bestY != float.MinValue;
        }
    }

    /// <summary>Walks straight toward its destination on the ground; avoidance, links and areas are accepted and ignored.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 destination;
        private bool onNavMesh;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 nextPosition { get; set; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default;

        public bool isOnNavMesh
        {
            get
            {
                if (!onNavMesh && enabled && NavMesh.Ready && NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 0.6f, NavMesh.AllAreas))
                {
                    onNavMesh = true;
                    nextPosition = hit.position;
                }
                return onNavMesh && enabled && gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Measured as a flat straight line to the destination, while Unity measures along the
        /// path.
        /// </summary>
        public float remainingDistance => hasPath ? Flat(destination - nextPosition).magnitude : 0f;

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            destination = hit.position;
            hasPath = true;
            return true;
        }

        /// <summary>
        /// No path is searched: the corners are just the agent's position and the sampled target,
        /// unlike Unity, which routes along the mesh around obstacles.
        /// </summary>
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathInvalid;
            if (!isOnNavMesh || !NavMesh.SamplePosition(targetPosition, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            path.status = NavMeshPathStatus.PathComplete;
            path.corners = new[] { nextPosition, hit.position };
            return true;
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path.status == NavMeshPathStatus.PathInvalid || path.corners.Length == 0) return false;
            destination = path.corners[path.corners.Length - 1];
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) return false;
            transform.position = hit.position + Vector3.up * baseOffset;
            nextPosition = hit.position;
            onNavMesh = true;
            hasPath = false;
            return true;
        }

        /// <summary>
        /// The offset is added without keeping the agent on walkable ground, unlike Unity, which
        /// constrains Move to the navigation mesh.
        /// </summary>
        public void Move(Vector3 offset)
        {
            nextPosition += offset;
            if (updatePosition) transform.position = nextPosition + Vector3.up * baseOffset;
        }

        public void CompleteOffMeshLink() { }

        internal static void StepAll(float dt)
        {
            foreach (NavMeshAgent agent in FindObjectsByType<NavMeshAgent>(FindObjectsSortMode.None)) agent.Step(dt);
        }

        private void Step(float dt)
        {
            if (!isOnNavMesh) return;
            if (updatePosition && (transform.position - Vector3.up * baseOffset - nextPosition).sqrMagnitude > 0.0001f)
            {
                // A transform moved by script carries the agent along.
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit moved, 1f, NavMesh.AllAreas)) nextPosition = moved.position;
            }
            if (!hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 toGoal = Flat(destination - nextPosition);
            float distance = toGoal.magnitude;
            if (distance <= Mathf.Max(stoppingDistance, 0.05f))
            {
                velocity = Vector3.zero;
                if (distance <= 0.05f) hasPath = false;
                return;
            }
            // Full speed is taken at once; acceleration and autoBraking play no part here, unlike
            // Unity.
            float step = Mathf.Min(speed * dt, distance);
            Vector3 next = nextPosition + toGoal / distance * step;
            if (NavMesh.SamplePosition(next, out NavMeshHit ground, 1f, NavMesh.AllAreas)) next = ground.position;
            velocity = dt > 0f ? (next - nextPosition) / dt : Vector3.zero;
            nextPosition = next;
            if (updatePosition) transform.position = nextPosition + Vector3.up * baseOffset;
            if (updateRotation && toGoal.sqrMagnitude > 1E-06f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toGoal), angularSpeed * dt);
            }
        }
    }
}
