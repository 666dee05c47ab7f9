// Stand-in for UnityEngine physics queries: rays and sphere sweeps are tested against the box
// colliders that exist in the scene, each taken as an axis-aligned box in world space.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                // The size is scaled but never rotated, so a turned box keeps its unrotated
                // extents; Unity's collider bounds are the world box that encloses the rotated
                // collider.
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Nearest box the ray (grown by radius) enters within maxDistance.</summary>
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var go in GameObject.All)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var comp in go.Components)
                {
                    if (!(comp is Collider col) || !col.enabled || (col.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                    Bounds b = col.bounds;
                    Vector3 min = b.min - Vector3.one * radius, max = b.max + Vector3.one * radius;
                    float tEnter = 0f, tExit = maxDistance; int axis = -1;
                    bool miss = false;
                    for (int i = 0; i < 3 && !miss; i++)
                    {
                        if (Math.Abs(dir[i]) < 1e-8f) { if (origin[i] < min[i] || origin[i] > max[i]) miss = true; continue; }
                        float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                        if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                        if (t1 > tEnter) { tEnter = t1; axis = i; }
                        if (t2 < tExit) tExit = t2;
                        if (tEnter > tExit) miss = true;
                    }
                    if (miss || axis < 0 || tEnter >= best) continue;
                    best = tEnter;
                    var n = Vector3.zero; n[axis] = dir[axis] > 0f ? -1f : 1f;
                    hitInfo = new RaycastHit { point = origin + dir * tEnter - n * radius, normal = n, distance = tEnter, collider = col };
                }
            }
            return best < float.MaxValue;
        }
    }
}
