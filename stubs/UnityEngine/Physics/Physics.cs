// Stand-in for UnityEngine.Physics (Unity is not available here): ray and box casts tested against
// the world bounds of enabled colliders on active objects; pairs told to ignore each other are kept.
// Nothing is simulated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static readonly HashSet<(Collider, Collider)> s_Ignored = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        #region ignore

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                s_Ignored.Add((collider1, collider2));
                s_Ignored.Add((collider2, collider1));
            }
            else
            {
                s_Ignored.Remove((collider1, collider2));
                s_Ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_Ignored.Contains((collider1, collider2));

        #endregion

        #region raycasts

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit along the ray.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // Every collider shape is tested by its axis-aligned bounds, so a ray can hit the
                // empty corners around a sphere, capsule or rotated box, where Unity's exact
                // shapes would give a miss or a farther hit.
                if (HitBounds(c, ray, maxDistance, out RaycastHit hit))
                    hits.Add(hit);
            }

            // Hits here are sorted by distance, but Unity leaves the order of RaycastAll and
            // RaycastNonAlloc results undefined, so code that takes the first entry as the nearest
            // can work here and fail in Unity.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction), results);

        #endregion

        #region box casts

        /// <summary>Sweeps the box (its rotated extents as an axis-aligned box) along the direction; the nearest hit, not one the box overlaps at the start.</summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Sweep(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        /// <summary>
        /// Every hit, nearest first; as in Unity, a collider the box overlaps at the start is hit at
        /// distance 0, its normal against the sweep and its point zero.
        /// </summary>
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction, true);

        static RaycastHit[] Sweep(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, bool startOverlaps)
        {
            Bounds box = Renderer.WorldBounds(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(Vector3.zero, orientation, Vector3.one));
            var ray = new Ray(center, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // The swept box meets the collider's box where the ray from its center meets the box grown by its extents.
                Bounds grown = c.bounds;
                grown.extents += box.extents;
                if (!grown.IntersectRay(ray, out float distance) || distance < 0f && !startOverlaps || distance > maxDistance)
                    continue;
                if (distance < 0f)
                {
                    hits.Add(new RaycastHit { m_Collider = c, distance = 0f, normal = -ray.direction });
                    continue;
                }

                Vector3 at = ray.GetPoint(distance);
                hits.Add(new RaycastHit
                {
                    m_Collider = c,
                    distance = distance,
                    point = c.bounds.ClosestPoint(at),
                    normal = FaceNormal(grown, at)
                });
            }

            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(BoxCastAll(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction), results);

        #endregion

        static int Fill(RaycastHit[] hits, RaycastHit[] results)
        {
            int n = Mathf.Min(hits.Length, results.Length);
            System.Array.Copy(hits, results, n);
            return n;
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return Object.FindObjectsOfType<Collider>().Where(c =>
                c.IsQueryable && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        /// <summary>A ray that starts inside the box does not hit it, as in Unity.</summary>
        internal static bool HitBounds(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds b = c.bounds;
            if (!b.IntersectRay(ray, out float distance) || distance < 0f || distance > maxDistance)
                return false;
            Vector3 point = ray.GetPoint(distance);
            hit = new RaycastHit { m_Collider = c, distance = distance, point = point, normal = FaceNormal(b, point) };
            return true;
        }

        /// <summary>The outward normal of the box face the point lies on.</summary>
        static Vector3 FaceNormal(Bounds b, Vector3 point)
        {
            Vector3 d = point - b.center, e = b.extents;
            int axis = 0;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float r = e[i] > 0f ? Mathf.Abs(d[i]) / e[i] : float.PositiveInfinity;
                if (r > best)
                {
                    best = r;
                    axis = i;
                }
            }

            Vector3 n = Vector3.zero;
            n[axis] = d[axis] >= 0f ? 1f : -1f;
            return n;
        }
    }
}
