// Stand-in for the engine's physics (UnityEngine.Physics, colliders, Rigidbody, joints): real ray queries against
// box, sphere and capsule colliders with layer masks and trigger rules; a body that is not kinematic falls and
// moves with its velocity until it meets a solid collider.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        private const float Inf = float.PositiveInfinity;
        private const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal counts triggers as Collide, which matches Unity's default, but there is no
            // Physics.queriesHitTriggers switch to change it.
            bool triggers = q == QueryTriggerInteraction.Collide || q == Global;
            return colliders.ToArray().Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        // Every collider the ray meets within maxDistance, nearest first.
        private static RaycastHit[] Sweep(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in d.sqrMagnitude > 0.5f ? Candidates(mask, q) : new Collider[0])
            {
                if (c.Cast(origin, d, out float t, out Vector3 n) && t <= maxDistance) hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        private static bool First(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) => First(Sweep(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Hits come back sorted nearest first here; Unity does not sort RaycastAll results.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) => Sweep(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Moves each body as a single point along its velocity: its own collider shape, its mass
        /// and any layer collision settings play no part. A body that meets a solid collider stops
        /// dead just off the contact point, unlike Unity's full collision response with bounce,
        /// friction and resting contact.
        /// </summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in bodies.ToArray().Where(b => b.Live && !b.isKinematic))
            {
                rb.velocity += rb.useGravity ? gravity * dt : Vector3.zero;
                Vector3 move = rb.velocity * dt, from = rb.transform.position;
                if (move.sqrMagnitude < 1e-14f) continue;
                RaycastHit block = Sweep(from, move, move.magnitude, AllLayers, QueryTriggerInteraction.Ignore).FirstOrDefault(h => h.collider.attachedRigidbody != rb);
                rb.transform.position = block.collider ? block.point + block.normal * 0.001f : from + move;
                if (block.collider) rb.velocity = Vector3.zero;
            }
        }
    }

    public class Collider : Component
    {
        public Collider()
        {
            Physics.colliders.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject.GetComponentsInParent<Rigidbody>(true).FirstOrDefault();

        // Enabled on an active object and not waiting for Destroy (itself or an ancestor).
        internal bool Live
        {
            get
            {
                bool live = enabled && !m_Destroyed && !m_DestroyPending && m_GameObject != null && m_GameObject.activeInHierarchy;
                for (Transform t = transform; live && t != null; t = t.m_Parent) live = !t.gameObject.m_DestroyPending;
                return live;
            }
        }

        internal override void Teardown(bool wasActive)
        {
            base.Teardown(wasActive);
            Physics.colliders.Remove(this);
        }

        // Casts a ray from o along unit d; t is the distance at first contact.
        // A ray that starts inside the collider does not hit it, as in the engine.
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal static bool SphereHit(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r, disc = b * b - cc;
            t = -b - Mathf.Sqrt(Mathf.Max(0f, disc));
            bool hit = cc > 0f && disc >= 0f && t >= 0f;
            normal = hit ? (o + d * t - c) / r : Vector3.zero;
            return hit;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 C => transform.TransformPoint(center);
        private float R => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 normal) => SphereHit(o, d, C, R, out t, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // The world segment between the cap centres and the world radius.
        private void Segment(out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            Vector3 half = transform.TransformDirection(axis) * Mathf.Max(0f, height * Mathf.Abs(s[direction]) * 0.5f - r), c = transform.TransformPoint(center);
            p0 = c - half;
            p1 = c + half;
        }

        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b) => (b - a).sqrMagnitude < 1e-12f ? a : a + (b - a) * Mathf.Clamp01(Vector3.Dot(p - a, b - a) / (b - a).sqrMagnitude);

        // The side of the cylinder first, then the two end spheres.
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            Segment(out Vector3 p0, out Vector3 p1, out float r);
            t = float.MaxValue;
            normal = Vector3.zero;
            if ((o - OnSegment(o, p0, p1)).sqrMagnitude <= r * r) return false;
            float len = (p1 - p0).magnitude;
            Vector3 a = len > 1e-6f ? (p1 - p0) / len : Vector3.zero, m = o - p0, dp = d - a * Vector3.Dot(d, a), mp = m - a * Vector3.Dot(m, a);
            float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), disc = qb * qb - qa * (mp.sqrMagnitude - r * r);
            if (len > 1e-6f && qa > 1e-10f && disc >= 0f)
            {
                float tc = (-qb - Mathf.Sqrt(disc)) / qa, s = Vector3.Dot(m + d * tc, a);
                if (tc >= 0f && s >= 0f && s <= len)
                {
                    t = tc;
                    normal = (mp + dp * tc).normalized;
                }
            }
            foreach (Vector3 end in new[] { p0, p1 })
            {
                if (SphereHit(o, d, end, r, out float ts, out Vector3 ns) && ts < t)
                {
                    t = ts;
                    normal = ns;
                }
            }
            return t < float.MaxValue;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the box's own space.
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = float.MinValue;
            normal = Vector3.zero;
            Vector3 s = transform.lossyScale, lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformVector(d);
            float tmax = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float h = size[i] * 0.5f, mn = center[i] - h - lo[i], mx = center[i] + h - lo[i];
                if (Mathf.Abs(ld[i]) < 1e-12f)
                {
                    if (mn > 0f || mx < 0f) return false;
                    continue;
                }
                float t1 = Mathf.Min(mn / ld[i], mx / ld[i]), t2 = Mathf.Max(mn / ld[i], mx / ld[i]);
                if (t1 > t)
                {
                    t = t1;
                    axis = i;
                }
                tmax = Mathf.Min(tmax, t2);
                if (t > tmax) return false;
            }
            if (axis < 0 || t < 0f) return false;
            Vector3 n = Vector3.zero;
            n[axis] = (ld[axis] > 0f ? -1f : 1f) / (s[axis] != 0f ? s[axis] : 1f);
            normal = (transform.rotation * n).normalized;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Rigidbody()
        {
            Physics.bodies.Add(this);
        }

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        internal bool Live => !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override void Teardown(bool wasActive)
        {
            base.Teardown(wasActive);
            Physics.bodies.Remove(this);
        }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    /// <summary>
    /// Joints only store their settings here and nothing ties the two bodies together, unlike
    /// Unity, where a joint constrains their motion.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
    }
}
