// Stand-in for UnityEngine.PhysicsModule: sphere and box colliders on a layer, and a ray cast that
// really intersects them, honours the layer mask and returns the hits nearest first.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        /// <summary>Offset of the shape's centre from the transform position.</summary>
        public Vector3 center { get; set; }

        /// <summary>Distance along a unit ray to where it enters the shape; a ray starting inside misses.</summary>
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, out float distance);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 offset = origin - (transform.position + center);
            float along = Vector3.Dot(offset, direction);
            float discriminant = along * along - (offset.sqrMagnitude - radius * radius);
            distance = discriminant < 0f ? -1f : -along - MathF.Sqrt(discriminant);
            return distance >= 0f;
        }
    }

    /// <summary>An axis-aligned box.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 min = transform.position + center - size * 0.5f, max = transform.position + center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (direction[axis] == 0f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) { distance = -1f; return false; }
                    continue;
                }
                float enter = (min[axis] - origin[axis]) / direction[axis], leave = (max[axis] - origin[axis]) / direction[axis];
                near = MathF.Max(near, MathF.Min(enter, leave));
                far = MathF.Min(far, MathF.Max(enter, leave));
            }
            distance = near;
            return near <= far && near >= 0f;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public enum QueryTriggerInteraction { Ignore = 1 }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new();

        /// <summary>
        /// queryTriggerInteraction is ignored, since no collider in this stub is a trigger.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
                                          float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 ray = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders)
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 && collider.Intersect(origin, ray, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = distance });
            // Sorting puts the nearest first, so a full results buffer keeps the nearest hits;
            // Unity's RaycastNonAlloc returns hits in no set order, and which ones fit is not
            // defined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }
    }
}
