// Stand-in for the engine's physics queries (UnityEngine.Physics casts, sphere and box overlaps): they test
// the enabled colliders of running scene objects on the asked layers, each by its own shape (box,
// sphere, capsule; a collider with no shape is not hit). A sweep advances along its direction by the
// gap to the shape's nearest point; the *All and NonAlloc casts also report colliders the sphere
// already touches at its start (distance 0, point zero), the single casts skip them, as the engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        static IEnumerable<Collider> SceneColliders(int layerMask, QueryTriggerInteraction query)
        {
            foreach (var go in GameObject.SceneObjects())
            {
                if (!go.IsRunning || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.GetComponents<Collider>())
                {
                    if (!c || !c.enabled || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                    if (c.LocalBox.size == Vector3.zero) continue;
                    yield return c;
                }
            }
        }

        // Where a sphere of this radius moving from origin along direction first touches the collider.
        static bool Sweep(Collider c, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            for (int i = 0; i < 256; i++)
            {
                var p = origin + direction * t;
                var q = c.ClosestPoint(p);
                float gap = (p - q).magnitude - radius;
                if (gap <= 1e-3f)
                {
                    hit = t <= 0f
                        ? new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -direction }
                        : new RaycastHit { collider = c, distance = t, point = q, normal = (p - q).sqrMagnitude > 1e-8f ? (p - q).normalized : Away(c, p - direction * 0.01f, direction) };
                    return true;
                }
                t += gap;
                if (t > maxDistance) return false;
            }
            return false;
        }

        // The surface's normal seen from a point just outside it (a ray's touch point is too close to give one).
        static Vector3 Away(Collider c, Vector3 outside, Vector3 direction)
        {
            var n = outside - c.ClosestPoint(outside);
            return n.sqrMagnitude > 1e-10f ? n.normalized : -direction;
        }

        static List<RaycastHit> SweepAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query, bool startOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude <= 0f) return hits;
            direction = direction.normalized;
            foreach (var c in SceneColliders(layerMask, query))
                if (Sweep(c, origin, radius, direction, maxDistance, out var hit) && (startOverlaps || hit.distance > 0f)) hits.Add(hit);
            return hits;
        }

        static bool SweepFirst(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool found = false;
            foreach (var hit in SweepAll(origin, radius, direction, maxDistance, layerMask, query, false))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static List<Collider> OverlapAll(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            foreach (var c in SceneColliders(layerMask, query))
                if ((c.ClosestPoint(position) - position).magnitude <= radius) found.Add(c);
            return found;
        }
    
        // The colliders an oriented box touches: points moved in turn to the nearest of the collider and of the box
        // meet where the two convex shapes share one.
        static List<Collider> OverlapBoxAll(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            if (orientation == default) orientation = Quaternion.identity;
            var inverse = Quaternion.Inverse(orientation);
            foreach (var c in SceneColliders(layerMask, query))
            {
                Vector3 p = center, q = p;
                for (int i = 0; i < 16; i++)
                {
                    q = c.ClosestPoint(p);
                    var local = inverse * (q - center);
                    p = center + orientation * Vector3.Max(-halfExtents, Vector3.Min(halfExtents, local));
                }
                if ((p - q).magnitude <= 1e-3f) found.Add(c);
            }
            return found;
        }
    }
}
