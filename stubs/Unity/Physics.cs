// Stands in for Unity's physics queries: box colliders with world bounds, and rays and
// lines cast against the enabled colliders of active objects whose layer is in the mask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
        // Distance along a unit ray from outside to where it enters the shape; null when it misses.
        internal abstract float? Enter(Vector3 origin, Vector3 dir);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f;
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        // Slab test in the box's own space; the distance is measured back in world space.
        internal override float? Enter(Vector3 origin, Vector3 dir)
        {
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + dir) - o, e = size * 0.5f;
            o -= center;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > e[i]) return null; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            return tmin > 0 && tmin <= tmax ? tmin : null;
        }
    }

    public static class Physics
    {
        // Every hit along the ray up to maxDistance, nearest first.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float maxDistance, int mask)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (GameObject g in StubEngine.objects)
            {
                if (!g.activeInHierarchy || (mask & (1 << g.layer)) == 0) continue;
                foreach (Collider c in g.GetComponents<Collider>())
                {
                    if (!c.enabled) continue;
                    float? t = c.Enter(origin, dir);
                    if (t != null && t.Value <= maxDistance)
                        hits.Add(new RaycastHit { collider = c, distance = t.Value, point = origin + dir * t.Value });
                }
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        /// <summary>
        /// Results come back nearest first, and q is ignored because colliders here have no trigger
        /// flag; Unity gives RaycastNonAlloc hits in no set order and honours trigger settings.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>
        /// Like the other casts here, the default mask of -1 also includes the Ignore Raycast
        /// layer, which Unity's default, Physics.DefaultRaycastLayers, leaves out.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);
    }

    // Valheim's layer table (the names the code asks for, at the game's numbers).
    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece",
            "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small",
            "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string s in names) { int l = NameToLayer(s); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
