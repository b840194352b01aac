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

        // Casts down through p from maxDistance above to maxDistance below; the floor nearest p wins.
        // Every floor counts as walkable, so areaMask is not looked at.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            hit.distance = float.PositiveInfinity;
            foreach (var h in Physics.Cast(sourcePosition + Vector3.up * maxDistance, Vector3.down, 2f * maxDistance, 0f, 1 << 8, QueryTriggerInteraction.Ignore))
            {
                float d = Mathf.Abs(h.point.y - sourcePosition.y);
                // 0.7 is about a 45 degree slope, the steepest floor accepted.
                if (h.normal.y > 0.7f && d < hit.distance)
                    hit = new NavMeshHit { position = h.point, distance = d, hit = true };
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
