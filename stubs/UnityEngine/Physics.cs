// Stand-in for Unity's physics (not the real engine): sphere, capsule and box colliders with layers, plain
// ray/sphere casts and overlaps, and a Rigidbody that moves by its velocity and gravity each fixed step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each fixed step, Physics.Simulate moves every registered Rigidbody. Every query walks the
    /// static Collider registry through Candidates and tests each shape's signed Distance. Casts
    /// march a sphere along the ray instead of solving each shape exactly, as Unity does.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        [SerializeField] internal bool enabledValue = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial, material;
        public Collider() { all.Add(this); }
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// This gives a cube around the bounding sphere, which is larger than the tight world-space
        /// box Unity reports for most shapes.
        /// </summary>
        public Bounds bounds { get { float r = BoundingRadius(); return new Bounds(WorldCenter(), Vector3.one * r * 2f); } }
        internal virtual Vector3 WorldCenter() => transform.position;
        internal virtual float BoundingRadius() => 0f;
        /// <summary>Distance from p to the shape's surface (0 or less inside), and the closest point on the shape.</summary>
        internal virtual float Distance(Vector3 p, out Vector3 closest) { closest = WorldCenter(); return (p - closest).magnitude; }
        public Vector3 ClosestPoint(Vector3 p) { Distance(p, out var c); return c; }
        internal static float MaxScale(Transform t) { var s = t.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
        internal override Vector3 WorldCenter() => transform.TransformPoint(center);
        internal override float BoundingRadius() => radius * MaxScale(transform);
        internal override float Distance(Vector3 p, out Vector3 closest)
        {
            var c = WorldCenter(); float r = BoundingRadius();
            var d = p - c; float m = d.magnitude;
            closest = m > 1e-6f ? c + d / m * Mathf.Min(m, r) : c;
            return m - r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public Vector3 center;
        internal override Vector3 WorldCenter() => transform.TransformPoint(center);
        internal override float BoundingRadius() => Mathf.Max(radius, height * 0.5f) * MaxScale(transform);
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            // The largest axis of lossyScale sizes both the radius and the height here, while
            // Unity scales the height by the scale of the capsule's own axis.
            float scale = MaxScale(transform);
            r = radius * scale;
            float half = Mathf.Max(0f, height * 0.5f * scale - r);
            var c = WorldCenter(); var w = transform.rotation * axis;
            a = c - w * half; b = c + w * half;
        }
        internal override float Distance(Vector3 p, out Vector3 closest)
        {
            Segment(out var a, out var b, out var r);
            var ab = b - a; float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            var s = a + ab * t; var d = p - s; float m = d.magnitude;
            closest = m > 1e-6f ? s + d / m * Mathf.Min(m, r) : s;
            return m - r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;
        internal override Vector3 WorldCenter() => transform.TransformPoint(center);
        internal Vector3 HalfExtents { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f; } }
        internal override float BoundingRadius() => HalfExtents.magnitude;
        internal override float Distance(Vector3 p, out Vector3 closest)
        {
            var rot = transform.rotation; var local = Quaternion.Inverse(rot) * (p - WorldCenter()); var h = HalfExtents;
            var q = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            closest = WorldCenter() + rot * q;
            float outside = (local - q).magnitude;
            if (outside > 0f) return outside;
            return -Mathf.Min(h.x - Mathf.Abs(local.x), Mathf.Min(h.y - Mathf.Abs(local.y), h.z - Mathf.Abs(local.z)));
        }
    }


    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        public Rigidbody() { all.Add(this); }
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag;
        public bool isKinematic, useGravity = true, freezeRotation, detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Only gravity, drag and velocity move a body here. Mass, angularVelocity, freezeRotation
        /// and contacts have no effect, whereas Unity resolves collisions and rotates bodies.
        /// </summary>
        internal static void Simulate()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var body in Rigidbody.all.ToArray())
            {
                if (!body) { Rigidbody.all.Remove(body); continue; }
                if (body.isKinematic || !body.gameObject.isLiveAndActive) continue;
                if (body.useGravity) body.velocity += gravity * dt;
                if (body.drag > 0f) body.velocity *= Mathf.Clamp01(1f - body.drag * dt);
                body.transform.position += body.velocity * dt;
            }
        }

        internal static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction qti)
        {
            foreach (var c in Collider.all.ToArray())
            {
                if (!c) { if (ReferenceEquals(c, null) || c.destroyed) Collider.all.Remove(c); continue; }
                if (!c.enabled || !c.gameObject.isLiveAndActive) continue;
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal counts as Collide here, which matches Unity only while its global
                // queriesHitTriggers setting is left on, as it is by default.
                if (c.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>Marches a sphere of radius along the ray against one collider; false when it is not met within maxDistance.</summary>
        static bool Sweep(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            direction = direction.normalized;
            // A ray does not meet a collider it starts inside; a sphere overlapping at its start
            // reports a hit at distance 0 with the point left at zero, as Unity's casts do.
            if (c.Distance(origin, out _) <= radius)
            {
                if (radius <= 0f) return false;
                hit = new RaycastHit { point = Vector3.zero, normal = -direction, distance = 0f, collider = c };
                return true;
            }
            float reach = (c.WorldCenter() - origin).magnitude + c.BoundingRadius() + radius;
            float limit = Mathf.Min(maxDistance, reach);
            float t = 0f;
            // The march takes at most 256 steps of at least 1e-3 each and accepts a hit within
            // 1e-3 of the surface. Reported distances can therefore fall slightly short, and a ray
            // grazing a shape can miss it, unlike Unity's exact casts.
            for (int i = 0; i < 256 && t <= limit; i++)
            {
                var p = origin + direction * t;
                float d = c.Distance(p, out var closest) - radius;
                if (d <= 1e-3f)
                {
                    var normal = (p - closest).normalized;
                    if (normal.sqrMagnitude < 0.5f) normal = -direction;
                    hit = new RaycastHit { point = closest, normal = normal, distance = t, collider = c };
                    return true;
                }
                t += Mathf.Max(d, 1e-3f);
            }
            return false;
        }

        static RaycastHit[] SweepAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, qti)) if (Sweep(c, origin, direction, radius, maxDistance, out var hit)) hits.Add(hit);
            // Hits are sorted nearest first, an order Unity does not promise for its RaycastAll
            // and SphereCastAll results.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        static bool SweepFirst(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            var hits = SweepAll(origin, radius, direction, maxDistance, mask, qti);
            hit = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepFirst(origin, 0f, direction, out _, maxDistance, layerMask, qti);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepFirst(origin, 0f, direction, out hit, maxDistance, layerMask, qti);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepFirst(ray.origin, 0f, ray.direction, out hit, maxDistance, layerMask, qti);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepFirst(ray.origin, 0f, ray.direction, out _, maxDistance, layerMask, qti);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepAll(origin, 0f, direction, maxDistance, layerMask, qti);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepAll(ray.origin, 0f, ray.direction, maxDistance, layerMask, qti);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, qti);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, qti);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepFirst(origin, radius, direction, out hit, maxDistance, layerMask, qti);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepFirst(ray.origin, radius, ray.direction, out hit, maxDistance, layerMask, qti);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepAll(origin, radius, direction, maxDistance, layerMask, qti);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => SweepAll(ray.origin, radius, ray.direction, maxDistance, layerMask, qti);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, qti).Where(c => c.Distance(position, out _) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, qti), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
        {
            // Overlap is judged at a single box point here, so a shape touching the box away from
            // that point can be missed, where Unity tests the whole box.
            var inverse = Quaternion.Inverse(orientation);
            return Candidates(layerMask, qti).Where(c =>
            {
                // The point of the box nearest to the shape's centre, then the shape's distance to it.
                var local = inverse * (c.WorldCenter() - center);
                var q = new Vector3(Mathf.Clamp(local.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(local.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(local.z, -halfExtents.z, halfExtents.z));
                return c.Distance(center + orientation * q, out _) <= 0f;
            }).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, layerMask, qti), results);
        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
