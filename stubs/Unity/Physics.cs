// Stand-in for the engine's physics: colliders as world axis-aligned boxes, ray, sphere-sweep and overlap queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;

        // As in the engine: the transform of the collider's rigidbody when it has one.
        public Transform transform
        {
            get
            {
                var rb = collider.GetComponentInParent<Rigidbody>();
                return rb != null ? rb.transform : collider.transform;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        internal virtual Vector3 Half => Vector3.zero;

        public Bounds bounds
        {
            // Computed even for a disabled collider, where Unity returns an empty box.
            get
            {
                var t = transform;
                var h = Vector3.Scale(Half, t.lossyScale);
                var r = t.rotation;
                var e = Abs(r * new Vector3(h.x, 0f, 0f)) + Abs(r * new Vector3(0f, h.y, 0f)) + Abs(r * new Vector3(0f, 0f, h.z));
                return new Bounds(t.TransformPoint(center), e * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        internal override Vector3 Half => size * 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;

        // Upright along Y, the engine's default direction.
        internal override Vector3 Half => new Vector3(radius, Math.Max(height * 0.5f, radius), radius);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override Vector3 Half => Vector3.one * radius;
    }

    public static class Physics
    {
        // Every layer but 2 (Ignore Raycast), the engine's default mask.
        const int Default = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = Default, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Default, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            foreach (var h in Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction))
                if (hitInfo.collider == null || h.distance < hitInfo.distance)
                    hitInfo = h;
            return hitInfo.collider != null;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = Default, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = Default)
        {
            return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Query(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }

        static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal counts triggers in, as Unity does under its default queriesHitTriggers
            // setting, which has no counterpart in this stub.
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (1 << c.gameObject.layer & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        // Ray (radius 0) or swept sphere against every matching box, unordered. A ray starting inside a box
        // misses it; a sphere starting in overlap is reported at distance 0 with a zero point, as the engine does.
        internal static IEnumerable<RaycastHit> Cast(Vector3 o, Vector3 d, float max, float radius, int mask, QueryTriggerInteraction q)
        {
            d = d.normalized;
            foreach (var c in Query(mask, q))
            {
                var b = c.bounds;
                b.Expand(radius * 2f);
                if (!Slab(b, o, d, out float t, out var n) || t > max)
                    continue;
                if (t >= 0f)
                    yield return new RaycastHit { collider = c, distance = t, normal = n, point = radius > 0f ? c.ClosestPoint(o + d * t) : o + d * t };
                else if (radius > 0f)
                    yield return new RaycastHit { collider = c };
            }
        }

        static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };

        // Slab test: t is the entry distance (negative when the origin is inside), n the entered face's normal.
        static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.NegativeInfinity;
            n = Vector3.zero;
            float far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float lo = Vector3.Dot(b.min, Axes[i]), hi = Vector3.Dot(b.max, Axes[i]), oi = Vector3.Dot(o, Axes[i]), di = Vector3.Dot(d, Axes[i]);
                if (di == 0f)
                {
                    if (oi < lo || oi > hi)
                        return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (Math.Min(t1, t2) > t)
                {
                    t = Math.Min(t1, t2);
                    n = Axes[i] * -Math.Sign(di);
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return t <= far && far >= 0f;
        }
    }
}
