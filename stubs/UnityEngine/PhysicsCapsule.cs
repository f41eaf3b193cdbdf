// Stand-in for the engine's capsule and box overlaps (UnityEngine.Physics.OverlapCapsule, OverlapBox, CheckBox): the
// scene's colliders on the asked layers whose shape comes within the radius of the capsule's segment, or touches the
// turned box.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        static List<Collider> OverlapCapsuleAll(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var axis = point1 - point0;
            return OverlapConvex(point0, p => point0 + axis * (axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - point0, axis) / axis.sqrMagnitude) : 0f),
                radius, layerMask, query);
        }

        // (A zero orientation, the parameter's default, is no turn.)
        static List<Collider> OverlapBoxAll(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            var turn = orientation.Equals(default(Quaternion)) ? Quaternion.identity : orientation;
            var back = Quaternion.Inverse(turn);
            return OverlapConvex(center, p => center + turn * Vector3.Min(Vector3.Max(back * (p - center), -halfExtents), halfExtents),
                1e-3f, layerMask, query);
        }

        // The colliders within the radius of a convex shape given by its nearest point to any point: the nearest points
        // of the shape and each (convex) collider are found by turns.
        static List<Collider> OverlapConvex(Vector3 start, Func<Vector3, Vector3> nearest, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            foreach (var c in SceneColliders(layerMask, query))
            {
                var s = start;
                var q = c.ClosestPoint(s);
                for (int i = 0; i < 16; i++)
                {
                    s = nearest(q);
                    q = c.ClosestPoint(s);
                }
                if ((q - s).magnitude <= radius) found.Add(c);
            }
            return found;
        }
    }
}
