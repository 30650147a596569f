// Stand-in for the engine's physics (UnityEngine): sphere and box colliders placed through their
// transforms, ray, sphere and capsule casts and overlaps computed from the scene, rigidbodies
// integrated in each fixed step, and OnCollisionEnter when a body comes to touch a collider.
// No physics engine is rebuilt: shapes are plain, contacts push the body out and stop it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// ShapeOf turns each sphere or box collider into one world-space shape that the queries and
    /// the fixed step both use. CastAll tests every live collider that passes the mask and trigger
    /// filter, and Nearest picks the closest hit from that list. Simulate moves each non-kinematic
    /// body and pushes it out of what it overlaps. OnCollisionEnter is raised only for pairs that
    /// are absent from s_touching, the set of pairs touching in the previous step, which each step
    /// then replaces.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>The other body, or null for a static collider.</summary>
        public Rigidbody rigidbody { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Physics.ShapeOf(this).Bounds;
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public class FixedJoint : Component
    {
        /// <summary>
        /// Simulate never reads this, so the two bodies move independently in this stub, unlike
        /// Unity, where a FixedJoint holds them together.
        /// </summary>
        public Rigidbody connectedBody;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        /// <summary>
        /// Never read here: every body moves in discrete steps, so a fast body can pass through
        /// thin colliders whatever mode is set.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode;
        [NonSerialized] public Vector3 velocity;
        [NonSerialized] public Vector3 angularVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The rotation is set at once in this stub, whereas Unity applies MoveRotation during the
        /// next physics step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => rotation = rot;

        private Vector3 Change(Vector3 v, ForceMode mode)
        {
            float m = Mathf.Max(1e-6f, mass), dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: return v * (dt / m);
                case ForceMode.Acceleration: return v * dt;
                case ForceMode.Impulse: return v / m;
                default: return v;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) velocity += Change(force, mode);
        }

        /// <summary>Torque about the centre, with a plain inertia equal to the mass.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(at - position, force), mode);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();
        private static readonly HashSet<(int, int)> s_ignoredLayers = new HashSet<(int, int)>();
        private static HashSet<(int, int)> s_touching = new HashSet<(int, int)>();

        internal static void ResetWorld()
        {
            s_ignoredPairs.Clear();
            s_ignoredLayers.Clear();
            s_touching.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        private static (int, int) Pair(Object a, Object b) =>
            a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) s_ignoredPairs.Add(Pair(a, b)); else s_ignoredPairs.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignoredPairs.Contains(Pair(a, b));

        /// <summary>The project's collision matrix: colliders on these layers never touch (queries still see them).</summary>
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
        {
            var key = (Math.Min(a, b), Math.Max(a, b));
            if (ignore) s_ignoredLayers.Add(key); else s_ignoredLayers.Remove(key);
        }

        // ---- shapes ----------------------------------------------------------

        internal struct Shape
        {
            public bool Sphere;
            public Vector3 C, H;
            public float R;
            public Quaternion Q;

            public Bounds Bounds
            {
                get
                {
                    if (Sphere) return new Bounds(C, Vector3.one * (2f * R));
                    Vector3 e = Vector3.zero;
                    foreach (Vector3 axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                    {
                        Vector3 a = Q * axis;
                        float h = axis.x * H.x + axis.y * H.y + axis.z * H.z;
                        e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)) * h;
                    }
                    return new Bounds(C, e * 2f);
                }
            }

            public Vector3 Closest(Vector3 p)
            {
                if (Sphere) { Vector3 d = p - C; return d.magnitude <= R ? p : C + d.normalized * R; }
                Vector3 l = Quaternion.Inverse(Q) * (p - C);
                return C + Q * new Vector3(Mathf.Clamp(l.x, -H.x, H.x), Mathf.Clamp(l.y, -H.y, H.y), Mathf.Clamp(l.z, -H.z, H.z));
            }
        }

        internal static Shape ShapeOf(Collider c)
        {
            Transform t = c.transform;
            Vector3 s = t.lossyScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            var shape = new Shape { C = t.TransformPoint(c.center), Q = t.rotation };
            if (c is SphereCollider sc) { shape.Sphere = true; shape.R = sc.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)); }
            else shape.H = Vector3.Scale(s, ((BoxCollider)c).size) * 0.5f;
            return shape;
        }

        // A ray (or, inflated by a radius, a sphere) from o along unit d; inside = it starts overlapping.
        private static bool Cast(Shape s, Vector3 o, Vector3 d, float inflate, float max, out float t, out Vector3 n, out bool inside)
        {
            t = 0f; n = -d; inside = false;
            if (s.Sphere)
            {
                float r = s.R + inflate;
                Vector3 m = o - s.C;
                float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - r * r;
                if (c <= 0f) { inside = true; return true; }
                float disc = b * b - c;
                if (disc < 0f) return false;
                t = -b - Mathf.Sqrt(disc);
                if (t < 0f || t > max) return false;
                n = (o + d * t - s.C).normalized;
                return true;
            }
            Quaternion inv = Quaternion.Inverse(s.Q);
            Vector3 lo = inv * (o - s.C), ld = inv * d, h = s.H + Vector3.one * inflate;
            float[] po = { lo.x, lo.y, lo.z }, pd = { ld.x, ld.y, ld.z }, ph = { h.x, h.y, h.z };
            if (Math.Abs(lo.x) <= h.x && Math.Abs(lo.y) <= h.y && Math.Abs(lo.z) <= h.z) { inside = true; return true; }
            float tmin = float.MinValue, tmax = float.MaxValue;
            int axis = 0; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(pd[i]) < 1e-9f) { if (Math.Abs(po[i]) > ph[i]) return false; continue; }
                float t1 = (-ph[i] - po[i]) / pd[i], t2 = (ph[i] - po[i]) / pd[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; sign = pd[i] > 0f ? -1f : 1f; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max) return false;
            t = tmin;
            n = s.Q * new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }

        private static bool Usable(Collider c, int mask, QueryTriggerInteraction q) =>
            c.enabled && c.gameObject.activeInHierarchy && ((mask >> c.gameObject.layer) & 1) != 0 &&
            !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        // Every hit of a sphere of this radius (0 = a ray); with reportInside, what it starts in counts at distance 0, point zero.
        private static List<RaycastHit> CastAll(Vector3 o, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool reportInside)
        {
            Vector3 d = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in EngineHost.Live<Collider>())
            {
                if (!Usable(c, mask, q)) continue;
                Shape s = ShapeOf(c);
                if (!Cast(s, o, d, radius, max, out float t, out Vector3 n, out bool inside)) continue;
                if (inside)
                {
                    if (reportInside) hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -d });
                    continue;
                }
                Vector3 at = o + d * t;
                hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = radius > 0f ? s.Closest(at) : at });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Nearest(CastAll(origin, 0f, direction, maxDistance, layerMask, q, false), out hit);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            CastAll(origin, 0f, direction, maxDistance, layerMask, q, false).ToArray();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            CastAll(origin, radius, direction, maxDistance, layerMask, q, true).ToArray();

        /// <summary>Swept as spheres along the segment between the capsule's two centres; what it starts in is not hit.</summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hit,
            float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var inside = new HashSet<Collider>();
            // The capsule is approximated by seven spheres along its segment, so a collider that
            // slips between two samples is missed, unlike Unity's exact capsule sweep.
            for (int i = 0; i <= 6; i++)
                foreach (RaycastHit h in CastAll(Vector3.Lerp(point1, point2, i / 6f), radius, direction, maxDistance, layerMask, q, true))
                    if (h.distance <= 0f && h.point == Vector3.zero) inside.Add(h.collider); else hits.Add(h);
            hits.RemoveAll(h => inside.Contains(h.collider));
            return Nearest(hits, out hit);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (Collider c in EngineHost.Live<Collider>())
            {
                if (n >= results.Length) break;
                if (Usable(c, layerMask, q) && (ShapeOf(c).Closest(position) - position).magnitude <= radius) results[n++] = c;
            }
            return n;
        }

        // ---- simulation ------------------------------------------------------

        // How far a overlaps b, with the normal pointing from b toward a.
        private static bool Penetration(Shape a, Shape b, out Vector3 n, out float depth, out Vector3 point)
        {
            n = Vector3.up; depth = 0f; point = b.Closest(a.C);
            if (a.Sphere && b.Sphere)
            {
                Vector3 d = a.C - b.C;
                depth = a.R + b.R - d.magnitude;
                if (d.sqrMagnitude > 1e-12f) n = d.normalized;
                point = b.C + n * b.R;
                return depth > 0f;
            }
            if (a.Sphere || b.Sphere)
            {
                Shape sphere = a.Sphere ? a : b, box = a.Sphere ? b : a;
                Vector3 q = box.Closest(sphere.C), d = sphere.C - q;
                if (d.sqrMagnitude > 1e-12f) { n = d.normalized; depth = sphere.R - d.magnitude; }
                else
                {
                    Vector3 l = Quaternion.Inverse(box.Q) * (sphere.C - box.C);
                    Vector3 gap = box.H - new Vector3(Math.Abs(l.x), Math.Abs(l.y), Math.Abs(l.z));
                    int axis = gap.x < gap.y ? (gap.x < gap.z ? 0 : 2) : (gap.y < gap.z ? 1 : 2);
                    float g = axis == 0 ? gap.x : axis == 1 ? gap.y : gap.z;
                    float sgn = Mathf.Sign(axis == 0 ? l.x : axis == 1 ? l.y : l.z);
                    n = box.Q * new Vector3(axis == 0 ? sgn : 0f, axis == 1 ? sgn : 0f, axis == 2 ? sgn : 0f);
                    depth = sphere.R + g;
                }
                point = q;
                if (!a.Sphere) n = -n;
                return depth > 0f;
            }
            // two boxes: separating axes
            Vector3[] ax = { a.Q * Vector3.right, a.Q * Vector3.up, a.Q * Vector3.forward };
            Vector3[] bx = { b.Q * Vector3.right, b.Q * Vector3.up, b.Q * Vector3.forward };
            float[] ha = { a.H.x, a.H.y, a.H.z }, hb = { b.H.x, b.H.y, b.H.z };
            var axes = new List<Vector3>(ax.Concat(bx));
            foreach (Vector3 u in ax) foreach (Vector3 v in bx) axes.Add(Vector3.Cross(u, v));
            Vector3 between = a.C - b.C;
            depth = float.MaxValue;
            foreach (Vector3 raw in axes)
            {
                if (raw.sqrMagnitude < 1e-8f) continue;
                Vector3 L = raw.normalized;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(ax[i], L)) * ha[i]; rb += Math.Abs(Vector3.Dot(bx[i], L)) * hb[i]; }
                float overlap = ra + rb - Math.Abs(Vector3.Dot(between, L));
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; n = Vector3.Dot(between, L) >= 0f ? L : -L; }
            }
            return true;
        }

        private static bool Solid(Collider c) => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy;

        /// <summary>One fixed step: bodies integrated and moved, then pushed out of what they touch.</summary>
        internal static void Simulate(float dt)
        {
            Collider[] colliders = EngineHost.Live<Collider>().Where(Solid).ToArray();
            var touching = new HashSet<(int, int)>();
            foreach (Rigidbody rb in EngineHost.Live<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                rb.position += rb.velocity * dt;
                float w = rb.angularVelocity.magnitude;
                // Angular velocity is never damped or changed by contacts here, whereas Unity
                // slows it by the body's angular drag, which is non-zero by default.
                if (w > 1e-6f) rb.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, rb.angularVelocity) * rb.rotation;
                foreach (Collider own in colliders.Where(c => c.attachedRigidbody == rb))
                    foreach (Collider other in colliders)
                    {
                        Rigidbody otherRb = other.attachedRigidbody;
                        if (otherRb == rb || s_ignoredPairs.Contains(Pair(own, other))) continue;
                        int la = own.gameObject.layer, lb = other.gameObject.layer;
                        if (s_ignoredLayers.Contains((Math.Min(la, lb), Math.Max(la, lb)))) continue;
                        if (!Penetration(ShapeOf(own), ShapeOf(other), out Vector3 n, out float depth, out Vector3 point)) continue;
                        Vector3 relative = rb.velocity - (otherRb != null ? otherRb.velocity : Vector3.zero);
                        // This body alone takes the whole correction, whatever the other body's
                        // mass, unlike Unity's solver, which shares it between two dynamic bodies.
                        rb.position += n * depth;
                        float into = Vector3.Dot(rb.velocity, n);
                        if (into < 0f) rb.velocity -= n * into;
                        var key = Pair(own, other);
                        touching.Add(key);
                        if (s_touching.Contains(key)) continue;
                        Notify(rb.gameObject, new Collision { relativeVelocity = relative, rigidbody = otherRb,
                            contacts = new[] { new ContactPoint { point = point, normal = n } } });
                        Notify(otherRb != null ? otherRb.gameObject : other.gameObject, new Collision { relativeVelocity = relative,
                            rigidbody = rb, contacts = new[] { new ContactPoint { point = point, normal = -n } } });
                    }
            }
            s_touching = touching;
        }

        /// <summary>
        /// Only OnCollisionEnter is sent in this stub, and triggers never raise anything; Unity
        /// also sends OnCollisionStay, OnCollisionExit and the trigger messages.
        /// </summary>
        private static void Notify(GameObject go, Collision collision)
        {
            foreach (MonoBehaviour mb in go.m_components.OfType<MonoBehaviour>().ToArray())
                if (mb.isActiveAndEnabled) EngineHost.Send(mb, "OnCollisionEnter", collision);
        }
    }
}
