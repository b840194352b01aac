// Stand-in for the engine's navigation: floors (top faces on layer 8, Room) are the mesh; agents walk straight.
namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest uncovered floor point within maxDistance: a downward cast through the point, then through
        // rings of 8 points 0.5 m apart, nearest ring first, until no farther ring can win. Every floor counts as
        // walkable, so areaMask is not looked at.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            hit.distance = float.PositiveInfinity;
            for (float r = 0f; r <= maxDistance && r < hit.distance; r += 0.5f)
                for (int i = 0; i < (r > 0f ? 8 : 1); i++)
                {
                    var p = sourcePosition + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * r;
                    foreach (var h in Physics.Cast(p + Vector3.up * maxDistance, Vector3.down, 2f * maxDistance, 0f, 1 << 8, QueryTriggerInteraction.Ignore))
                    {
                        float d = Vector3.Distance(h.point, sourcePosition);
                        // 0.7 is about a 45 degree slope, the steepest floor accepted. A top face covered by
                        // another solid (floor under a wall or a raised step) is not walkable.
                        if (h.normal.y > 0.7f && d <= maxDistance && d < hit.distance && Physics.OverlapSphere(h.point + Vector3.up * 0.05f, 0f, 1 << 8, QueryTriggerInteraction.Ignore).Length == 0)
                            hit = new NavMeshHit { position = h.point, distance = d, hit = true };
                    }
                }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f;
        public bool autoBraking = true;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int areaMask = NavMesh.AllAreas;
        Vector3 target;

        public bool hasPath { get; private set; }
        public Vector3 velocity { get; private set; }
        public Vector3 destination { get => target; set => SetDestination(value); }
        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position, out _, 1f, areaMask);
        public float remainingDistance => hasPath ? Flat(target - transform.position).magnitude : 0f;

        public bool SetDestination(Vector3 target)
        {
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.status = NavMesh.SamplePosition(targetPosition, out _, 1f, areaMask) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return path.status == NavMeshPathStatus.PathComplete;
        }

        // Straight at the destination across the floor, feet kept on the floor under each step.
        void Update()
        {
            velocity = Vector3.zero;
            if (!hasPath)
                return;
            var p = transform.position;
            var d = Flat(target - p);
            float dist = d.magnitude, step = speed * Time.deltaTime;
            if (dist > stoppingDistance)
            {
                var q = p + d / dist * Mathf.Min(step, dist);
                if (NavMesh.SamplePosition(q, out var floor, 2f, areaMask))
                    q.y = floor.position.y;
                velocity = (q - p) / Time.deltaTime;
                transform.position = q;
                transform.rotation = Quaternion.LookRotation(d);
                dist -= step;
            }
            if (dist <= stoppingDistance)
                hasPath = false;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
