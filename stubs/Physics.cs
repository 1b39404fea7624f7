/*
 * Stand-in for the Unity engine's physics (UnityEngine): sphere colliders on live objects, rays
 * that return hits sorted by distance, and a capsule overlap test. Spheres are the only shape.
 */
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 World => transform.position + center;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        static Collider[] Live(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();

        /// <summary>Fills the array with the nearest hits first and returns how many it holds.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Live(layerMask, triggers).Select(c =>
            {
                // The ray meets the sphere where |origin + t·direction − centre| = radius.
                Vector3 offset = ray.origin - c.World;
                float b = Vector3.Dot(offset, ray.direction), q = Vector3.Dot(offset, offset) - c.radius * c.radius;
                float root = b * b - q;
                float t = root < 0 ? -1 : -b - MathF.Sqrt(root);
                if (root >= 0 && t < 0) t = 0;
                return new RaycastHit { collider = c, distance = t, point = ray.origin + ray.direction * t };
            }).Where(h => h.distance >= 0 && h.distance <= maxDistance).OrderBy(h => h.distance).Take(results.Length).ToArray();
            hits.CopyTo(results, 0);
            return hits.Length;
        }

        /// <summary>True when any sphere comes within the radius of the segment from start to end.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Live(layerMask, triggers).Any(c =>
            {
                Vector3 axis = end - start;
                float along = Math.Clamp(Vector3.Dot(c.World - start, axis) / Math.Max(Vector3.Dot(axis, axis), 1e-6f), 0f, 1f);
                return Vector3.Distance(start + axis * along, c.World) <= radius + c.radius;
            });
    }
}
