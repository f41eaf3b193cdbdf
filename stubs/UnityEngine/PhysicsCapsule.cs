// Stand-in for the engine's capsule overlap (UnityEngine.Physics.OverlapCapsule): the scene's colliders on the asked
// layers whose shape comes within the radius of the capsule's segment.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        static List<Collider> OverlapCapsuleAll(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            var axis = point1 - point0;
            foreach (var c in SceneColliders(layerMask, query))
            {
                // The nearest points of the segment and the (convex) shape, found by turns.
                var s = point0;
                var q = c.ClosestPoint(s);
                for (int i = 0; i < 16; i++)
                {
                    float k = axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(q - point0, axis) / axis.sqrMagnitude) : 0f;
                    s = point0 + axis * k;
                    q = c.ClosestPoint(s);
                }
                if ((q - s).magnitude <= radius) found.Add(c);
            }
            return found;
        }
    }
}
