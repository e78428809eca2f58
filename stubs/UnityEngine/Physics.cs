// Stand-in for the Unity engine: colliders, physics queries, triggers, rigidbodies and the character controller.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics with analytic box, sphere and capsule shapes. Every query walks a
    /// cached list of colliders from active objects, which is rebuilt after Changed marks it stale,
    /// and ray or sphere casts test each shape in turn. Step moves rigidbodies by sweeping a
    /// sphere, then compares the overlapping trigger pairs with the previous step's set to send
    /// enter and exit messages.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's PhysicsMaterial, which carries friction and bounciness;
    /// nothing here reads sharedMaterial.
    /// </summary>
    public sealed class PhysicsMaterial : Object
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// In this stub this is always the collider's transform, whereas Unity gives the attached
        /// rigidbody's transform when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set { enabledValue = value; }
        }

        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds => new Bounds(WorldCenter, Extents * 2f);

        internal abstract Vector3 WorldCenter { get; }
        /// <summary>World half-size of the axis-aligned box around the shape.</summary>
        internal abstract Vector3 Extents { get; }
        /// <summary>Ray against the shape grown by radius; no hit when the ray starts inside.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal);
        public abstract Vector3 ClosestPoint(Vector3 position);

        internal bool Usable(QueryTriggerInteraction query) =>
            enabled && !destroyed && (!isTrigger || query != QueryTriggerInteraction.Ignore) && gameObject.activeInHierarchy;

        internal float DistanceTo(Collider other)
        {
            Vector3 p = ClosestPoint(other.WorldCenter);
            Vector3 q = other.ClosestPoint(p);
            for (int i = 0; i < 4; i++)
            {
                p = ClosestPoint(q);
                q = other.ClosestPoint(p);
            }
            return Vector3.Distance(p, q);
        }

        internal static bool CastSphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Vector3 m = origin - center;
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f) return false;
            float b = Vector3.Dot(m, direction);
            if (b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            distance = -b - Mathf.Sqrt(disc);
            normal = (origin + direction * distance - center).normalized;
            return true;
        }

        internal static bool CastCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float radius, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue;
            normal = Vector3.up;
            if ((ClosestOnSegment(origin, a, b) - origin).sqrMagnitude <= radius * radius) return false;
            bool found = false;
            if (CastSphere(origin, direction, a, radius, out float da, out Vector3 na)) { distance = da; normal = na; found = true; }
            if (CastSphere(origin, direction, b, radius, out float db, out Vector3 nb) && db < distance) { distance = db; normal = nb; found = true; }
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length > 1E-05f)
            {
                axis /= length;
                Vector3 m = origin - a;
                Vector3 dPerp = direction - axis * Vector3.Dot(direction, axis);
                Vector3 mPerp = m - axis * Vector3.Dot(m, axis);
                float qa = Vector3.Dot(dPerp, dPerp);
                float qb = Vector3.Dot(dPerp, mPerp);
                float qc = Vector3.Dot(mPerp, mPerp) - radius * radius;
                float disc = qb * qb - qa * qc;
                if (qa > 1E-08f && disc >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / qa;
                    float along = Vector3.Dot(m + direction * t, axis);
                    if (t >= 0f && along >= 0f && along <= length && t < distance)
                    {
                        distance = t;
                        Vector3 point = origin + direction * t;
                        normal = (point - (a + axis * along)).normalized;
                        found = true;
                    }
                }
            }
            return found;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1E-10f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 HalfSize
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        internal override Vector3 WorldCenter => transform.TransformPoint(center);

        internal override Vector3 Extents
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 h = HalfSize;
                Vector3 ax = r * Vector3.right * h.x, ay = r * Vector3.up * h.y, az = r * Vector3.forward * h.z;
                return new Vector3(
                    Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                    Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                    Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - WorldCenter);
            Vector3 d = inverse * direction;
            Vector3 h = HalfSize + Vector3.one * radius;
            if (Mathf.Abs(o.x) <= h.x && Mathf.Abs(o.y) <= h.y && Mathf.Abs(o.z) <= h.z) return false;
            float tMin = float.MinValue, tMax = float.MaxValue;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-09f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i];
                float t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMin < 0f) return false;
            distance = tMin;
            Vector3 local = Vector3.zero;
            local[axis] = d[axis] > 0f ? -1f : 1f;
            normal = transform.rotation * local;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Quaternion r = transform.rotation;
            Vector3 local = Quaternion.Inverse(r) * (position - WorldCenter);
            Vector3 h = HalfSize;
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return WorldCenter + r * local;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        internal override Vector3 Extents => Vector3.one * WorldRadius;

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal) =>
            CastSphere(origin, direction, WorldCenter, WorldRadius + radius, out distance, out normal);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCenter;
            return offset.magnitude <= WorldRadius ? position : WorldCenter + offset.normalized * WorldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1, 2: the X, Y or Z axis.</summary>
        public int direction { get; set; } = 1;

        internal virtual int Axis => direction;
        internal virtual Vector3 LocalCenter => center;
        internal virtual float LocalRadius => radius;
        internal virtual float LocalHeight => height;

        internal override Vector3 WorldCenter => transform.TransformPoint(LocalCenter);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = 0f;
                for (int i = 0; i < 3; i++) if (i != Axis) r = Mathf.Max(r, Mathf.Abs(s[i]));
                return LocalRadius * r;
            }
        }

        internal void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = Vector3.zero;
            axis[Axis] = 1f;
            float half = Mathf.Max(0f, LocalHeight * Mathf.Abs(transform.lossyScale[Axis]) * 0.5f - WorldRadius);
            Vector3 worldAxis = transform.rotation * axis;
            a = WorldCenter - worldAxis * half;
            b = WorldCenter + worldAxis * half;
        }

        internal override Vector3 Extents
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b);
                Vector3 half = (b - a) * 0.5f;
                return new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) + Vector3.one * WorldRadius;
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b);
            return CastCapsule(origin, direction, a, b, WorldRadius + radius, out distance, out normal);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 onAxis = ClosestOnSegment(position, a, b);
            Vector3 offset = position - onAxis;
            return offset.magnitude <= WorldRadius ? position : onAxis + offset.normalized * WorldRadius;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Stored only: this stub simulates no rotation, so constraints and angularDamping have no
        /// effect, unlike Unity.
        /// </summary>
        public RigidbodyConstraints constraints { get; set; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * Time.deltaTime; break;
                default: velocity += force / mass * Time.deltaTime; break;
            }
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 offset = transform.position - from;
            float distance = offset.magnitude;
            if (explosionRadius > 0f && distance > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
            Vector3 direction = distance > 1E-04f ? offset / distance : Vector3.up;
            AddForce(direction * explosionForce * falloff, mode);
        }

        internal void Simulate(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= 1f / (1f + linearDamping * dt);
            Vector3 move = velocity * dt;
            float length = move.magnitude;
            if (length < 1E-06f) return;
            Collider own = GetComponentInChildren<Collider>();
            Vector3 origin = own != null ? own.WorldCenter : transform.position;
            // Sweeps one sphere sized by the smallest world extent of the first collider found,
            // unlike Unity, which collides using each collider's full shape.
            float radius = own != null ? Mathf.Min(own.Extents.x, Mathf.Min(own.Extents.y, own.Extents.z)) : 0f;
            if (Physics.Cast(origin, move / length, radius, length, QueryTriggerInteraction.Ignore, transform.root, out RaycastHit hit))
            {
                transform.position += move / length * Mathf.Max(0f, hit.distance - 0.01f);
                float into = Vector3.Dot(velocity, hit.normal);
                velocity -= hit.normal * into;
                if (hit.normal.y > 0.5f) velocity *= 0.8f;
                if (velocity.magnitude < 0.05f) velocity = Vector3.zero;
            }
            else
            {
                transform.position += move;
            }
        }
    }

    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    /// <summary>A capsule moved by Move: it slides along colliders and stands on them.</summary>
    public sealed class CharacterController : CapsuleCollider
    {
        private Vector3 simulatedPosition;
        private int seenMoves = -1;

        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        internal override int Axis => 1;

        public new bool enabled
        {
            get => base.enabled;
            set
            {
                if (value && !base.enabled) seenMoves = -1;
                base.enabled = value;
            }
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            // While enabled, the controller keeps its own position: a transform change made in between is overwritten.
            if (seenMoves < 0) simulatedPosition = transform.position;
            else transform.position = simulatedPosition;
            Vector3 start = transform.position;
            CollisionFlags flags = CollisionFlags.None;
            Vector3 remaining = motion;
            bool grounded = false;
            for (int i = 0; i < 4 && remaining.sqrMagnitude > 1E-10f; i++)
            {
                float length = remaining.magnitude;
                Vector3 dir = remaining / length;
                Segment(out Vector3 a, out Vector3 b);
                float r = WorldRadius * 0.98f;
                float best = float.MaxValue;
                Vector3 normal = Vector3.up;
                foreach (Vector3 origin in new[] { a, b, (a + b) * 0.5f })
                {
                    if (Physics.Cast(origin, dir, r, length + skinWidth, QueryTriggerInteraction.Ignore, transform.root, out RaycastHit hit) && hit.distance < best)
                    {
                        best = hit.distance;
                        normal = hit.normal;
                    }
                }
                if (best == float.MaxValue)
                {
                    transform.position += remaining;
                    break;
                }
                float travel = Mathf.Max(0f, best - skinWidth);
                transform.position += dir * Mathf.Min(travel, length);
                if (normal.y > 0.6f) { grounded = true; flags |= CollisionFlags.Below; }
                else if (normal.y < -0.6f) flags |= CollisionFlags.Above;
                else flags |= CollisionFlags.Sides;
                remaining = dir * (length - Mathf.Min(travel, length));
                remaining -= normal * Vector3.Dot(remaining, normal);
            }
            isGrounded = grounded;
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            simulatedPosition = transform.position;
            seenMoves = transform.moveCount;
            return flags;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public const int AllLayers = -1;

        private static readonly List<Collider> colliders = new List<Collider>();
        private static bool dirty = true;
        private static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void Changed() { dirty = true; }

        internal static void Reset() { touching.Clear(); dirty = true; }

        private static List<Collider> All()
        {
            if (dirty)
            {
                dirty = false;
                colliders.Clear();
                foreach (GameObject go in Engine.AllGameObjects())
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (Component c in go.components)
                    {
                        if (c is Collider collider && !collider.destroyed) colliders.Add(collider);
                    }
                }
            }
            return colliders;
        }

        /// <summary>Casts a sphere (radius 0 for a ray) and returns every hit, unsorted.</summary>
        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, QueryTriggerInteraction query, Transform ignoreRoot)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            direction = direction.normalized;
            if (direction.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in All())
            {
                if (!c.Usable(query) || (ignoreRoot != null && c.transform.IsChildOf(ignoreRoot))) continue;
                if (c.Cast(origin, direction, radius, out float distance, out Vector3 normal) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + direction * distance - normal * radius, normal = normal, distance = distance, collider = c });
                }
            }
            return hits;
        }

        internal static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, QueryTriggerInteraction query, Transform ignoreRoot, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            foreach (RaycastHit h in CastAll(origin, direction, radius, maxDistance, query, ignoreRoot))
            {
                if (!found || h.distance < hit.distance) { hit = h; found = true; }
            }
            return found;
        }

        /// <summary>
        /// layerMask is ignored here and in every query below, so colliders on all layers are
        /// returned, unlike Unity, which filters by the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, 0f, maxDistance, queryTriggerInteraction, null, out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, 0f, maxDistance, queryTriggerInteraction, null, out _);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            CastAll(origin, direction, 0f, maxDistance, queryTriggerInteraction, null).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = CastAll(origin, direction, 0f, maxDistance, queryTriggerInteraction, null);
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, end - start, 0f, (end - start).magnitude, queryTriggerInteraction, null, out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, radius, maxDistance, queryTriggerInteraction, null, out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            All().Where(c => c.Usable(queryTriggerInteraction) && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        /// <summary>Moves rigidbodies, then sends OnTriggerEnter/OnTriggerExit for pairs that started or stopped overlapping.</summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody body in Engine.FindAll<Rigidbody>(false).ToArray()) body.Simulate(dt);
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            List<Collider> all = All().Where(c => c.Usable(QueryTriggerInteraction.Collide)).ToList();
            foreach (Collider trigger in all.Where(c => c.isTrigger))
            {
                Bounds tb = new Bounds(trigger.WorldCenter, trigger.Extents * 2f);
                foreach (Collider other in all)
                {
                    if (other == trigger || other.transform.root == trigger.transform.root && other.attachedRigidbody == trigger.attachedRigidbody) continue;
                    if (!Moves(trigger) && !Moves(other)) continue;
                    if (other.isTrigger && touching.Contains((other, trigger))) continue;
                    Vector3 gap = Vector3.Max(Vector3.zero, Vector3.Max(tb.min - (other.WorldCenter + other.Extents), (other.WorldCenter - other.Extents) - tb.max));
                    if (gap.sqrMagnitude > 0f || trigger.DistanceTo(other) > 1E-03f) continue;
                    now.Add((trigger, other));
                }
            }
            // Only enter and exit are sent, whereas Unity also sends OnTriggerStay each physics
            // step while a pair keeps overlapping.
            foreach (var pair in now.Where(p => !touching.Contains(p)).ToList()) Notify(pair, "OnTriggerEnter");
            foreach (var pair in touching.Where(p => !now.Contains(p)).ToList())
            {
                if (pair.Item1 && pair.Item2) Notify(pair, "OnTriggerExit");
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        private static bool Moves(Collider c) => c is CharacterController || c.attachedRigidbody != null;

        private static void Notify((Collider trigger, Collider other) pair, string message)
        {
            Send(pair.trigger, pair.other, message);
            Send(pair.other, pair.trigger, message);
        }

        private static void Send(Collider self, Collider other, string message)
        {
            if (!self || !other) return;
            List<GameObject> receivers = new List<GameObject> { self.gameObject };
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) receivers.Add(body.gameObject);
            foreach (GameObject go in receivers)
            {
                foreach (Behaviour b in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    // Disabled scripts get no message in this stub, whereas Unity also sends
                    // trigger messages to disabled MonoBehaviours.
                    if (b.isActiveAndEnabled) Engine.Send(b, message, other);
                }
            }
        }
    }
}
