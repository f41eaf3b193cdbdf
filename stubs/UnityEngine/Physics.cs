// Stand-in for the engine's physics (UnityEngine.Physics, Collider and its kinds, Rigidbody, joints,
// RaycastHit): the rays, sphere casts and sphere and box overlaps test the scene's colliders (PhysicsQueries.cs), and so
// does the capsule overlap (PhysicsCapsule.cs); colliders hold their shapes; a non-kinematic rigidbody moves by its velocity (and gravity) at each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public static partial class Physics
    {
        const int DefaultRaycastLayers = -5;   // all but "Ignore Raycast"
        const int AllLayers = -1;
        const float Inf = float.PositiveInfinity;
        const QueryTriggerInteraction G = QueryTriggerInteraction.UseGlobal;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepAll(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(start, 0f, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(start, 0f, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepFirst(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => SweepAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => Fill(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => Fill(SweepAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = G) => OverlapAll(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = G)
        {
            var found = OverlapAll(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = G) => OverlapCapsuleAll(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = G) => OverlapBoxAll(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = G) => false;


        // Moves the live non-kinematic rigidbodies by one fixed step (called by the frame loop).
        internal static void Simulate(float dt)
        {
            foreach (var rb in Rigidbody.Live())
            {
                if (rb.isKinematic || !rb.gameObject.IsRunning) continue;
                var v = rb.velocity;
                if (rb.useGravity) v += gravity * dt;
                if (rb.drag > 0f) v *= Math.Max(0f, 1f - rb.drag * dt);
                rb.velocity = v;
                rb.transform.position += v * dt;
            }
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The shape in its own space, as a box; the kinds below give theirs.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                var t = transform; var lb = LocalBox;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = lb.extents;
                    b.Encapsulate(t.TransformPoint(lb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                }
                return b;
            }
        }
        // The nearest point of the shape (its box, in its own space) to a world point.
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            var t = transform;
            var local = t.InverseTransformPoint(position);
            return t.TransformPoint(LocalBox.ClosestPoint(local));
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var t = transform;
            var c = t.TransformPoint(center);
            var s = t.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            var d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var t = transform;
            var s = t.lossyScale;
            float r = radius * Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            float half = Math.Max(0f, height * 0.5f - radius);
            Vector3 a = t.TransformPoint(center - Axis * half), b = t.TransformPoint(center + Axis * half);
            var ab = b - a;
            float k = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            var onAxis = a + ab * k;
            var d = position - onAxis;
            return d.magnitude <= r ? position : onAxis + d.normalized * r;
        }
    }

    public partial class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public partial class Rigidbody : Component
    {
        static readonly List<Rigidbody> s_Live = new List<Rigidbody>();
        public Rigidbody() { lock (s_Live) s_Live.Add(this); }
        internal static Rigidbody[] Live()
        {
            lock (s_Live) { s_Live.RemoveAll(r => r.destroyed); return s_Live.ToArray(); }
        }

        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public partial class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
    }
}
