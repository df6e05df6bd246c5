// Stand-in for the Unity engine (UnityEngine): physics colliders, bodies and queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Here this is always the collider's own transform, while Unity gives the transform of the
        /// Rigidbody the hit collider is attached to, when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual bool IsSphere => false;
        internal virtual Vector3 ShapeCenter => Vector3.zero;
        internal virtual Vector3 ShapeSize => Vector3.zero;   // a box's size, or a sphere's radius in x

        static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal Vector3 WorldCenter => transform.TransformPoint(ShapeCenter);
        internal Vector3 WorldHalf => Vector3.Scale(ShapeSize * 0.5f, Abs(transform.lossyScale));
        internal float WorldRadius
        {
            get { var s = Abs(transform.lossyScale); return ShapeSize.x * Math.Max(s.x, Math.Max(s.y, s.z)); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Vector3 ShapeCenter => center;
        internal override Vector3 ShapeSize => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override bool IsSphere => true;
        internal override Vector3 ShapeCenter => center;
        internal override Vector3 ShapeSize => new(radius, 0, 0);
    }

    // Queried as the box around its capsule.
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// A writable field in this stub, while Unity's CharacterController.velocity is read-only
        /// and comes from the controller's own movement.
        /// </summary>
        public Vector3 velocity;
        internal override Vector3 ShapeCenter => center;
        internal override Vector3 ShapeSize => new(2 * radius, Math.Max(height, 2 * radius), 2 * radius);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        /// <summary>
        /// Read-only here, unlike Unity, where Physics.gravity can be set.
        /// </summary>
        public static Vector3 gravity { get; } = new(0, -9.81f, 0);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // The nearest collider the ray enters; colliders the ray starts inside are not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool any = false;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (Sweep(c, origin, dir, maxDistance, 0, out float t, out Vector3 n) != 1) continue;
                if (any && t >= hitInfo.distance) continue;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c };
            }
            return any;
        }

        // Every collider the swept sphere touches; one it already overlaps counts at distance 0 with point zero.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                int r = Sweep(c, origin, dir, maxDistance, radius, out float t, out Vector3 n);
                if (r == 0) hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0, collider = c });
                else if (r == 1) hits.Add(new RaycastHit { point = ClosestPoint(c, origin + dir * t), normal = n, distance = t, collider = c });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if ((ClosestPoint(c, position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Axis(int i, float s) => i == 0 ? new(s, 0, 0) : i == 1 ? new(0, s, 0) : new(0, 0, s);

        // The closest point of the collider to p (p itself when inside).
        static Vector3 ClosestPoint(Collider c, Vector3 p)
        {
            var centre = c.WorldCenter;
            if (c.IsSphere)
            {
                var d = p - centre;
                return d.magnitude <= c.WorldRadius ? p : centre + d.normalized * c.WorldRadius;
            }
            var rot = c.transform.rotation;
            var l = Quaternion.Inverse(rot) * (p - centre);
            var h = c.WorldHalf;
            l = new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
            return centre + rot * l;
        }

        // A ray (the shape grown by `inflate`) against one collider: -1 miss, 0 starts inside, 1 enters at t with normal n.
        static int Sweep(Collider c, Vector3 origin, Vector3 dir, float max, float inflate, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            var centre = c.WorldCenter;
            if (c.IsSphere)
            {
                float R = c.WorldRadius + inflate;
                var oc = origin - centre;
                float cc = oc.sqrMagnitude - R * R;
                if (cc <= 0) return 0;
                float b = Vector3.Dot(oc, dir), disc = b * b - cc;
                if (disc < 0) return -1;
                t = -b - MathF.Sqrt(disc);
                if (t < 0 || t > max) return -1;
                n = (origin + dir * t - centre).normalized;
                return 1;
            }
            var rot = c.transform.rotation;
            var inv = Quaternion.Inverse(rot);
            // Growing the box by the sphere radius on each axis treats the swept sphere as a cube
            // near edges and corners. A sphere cast can therefore hit close to a box corner where
            // Unity's exact sweep would miss.
            Vector3 o = inv * (origin - centre), d = inv * dir, h = c.WorldHalf + Vector3.one * inflate;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0; float sign = 1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(o, i), di = At(d, i), hi = At(h, i);
                if (Math.Abs(oi) > hi) inside = false;
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > hi) return -1; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (Math.Min(t1, t2) > tmin) { tmin = Math.Min(t1, t2); axis = i; sign = di > 0 ? -1 : 1; }
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            if (inside) return 0;
            if (tmin > tmax || tmax < 0 || tmin > max) return -1;
            t = tmin;
            n = rot * Axis(axis, sign);
            return 1;
        }
    }
}
