// Stands in for the engine's physics queries (UnityEngine): colliders with one real trunk
// shape (an upright capsule), rays cast against them, and layers by name.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// A collider with no shape of its own, such as MeshCollider here, is never hit by a ray
        /// and its bounds are a point at its position; in the engine it is hit on its real shape.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { hit = default(RaycastHit); return false; }
    }

    // Named by the mod; no shape of its own here.
    public class MeshCollider : Collider
    {
        public bool convex;
    }

    // Upright: its axis is the part's y axis, scaled by the part's scale, never turned.
    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;

        private void World(out Vector3 mid, out float r, out float half)
        {
            Vector3 s = transform.lossyScale;
            mid = transform.localToWorldMatrix.MultiplyPoint3x4(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            half = Math.Max(height * Math.Abs(s.y) * 0.5f, r);
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 mid, out float r, out float half);
                return new Bounds(mid, new Vector3(r * 2f, half * 2f, r * 2f));
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            World(out Vector3 mid, out float r, out float half);
            float lo = mid.y - half + r, hi = mid.y + half - r;
            Vector3 o = ray.origin - mid, d = ray.direction;
            float best = float.MaxValue;
            // The round side: where the ray meets the upright cylinder between the two caps.
            float a = d.x * d.x + d.z * d.z, b = 2f * (o.x * d.x + o.z * d.z), c = o.x * o.x + o.z * o.z - r * r;
            if (a > 1e-9f && b * b - 4f * a * c >= 0f)
            {
                float t = (-b - (float)Math.Sqrt(b * b - 4f * a * c)) / (2f * a);
                float y = ray.origin.y + d.y * t;
                if (t >= 0f && y >= lo && y <= hi) best = t;
            }
            // The caps: half spheres above and below.
            for (int cap = 0; cap < 2; cap++)
            {
                float capY = cap == 0 ? lo : hi;
                Vector3 oc = ray.origin - new Vector3(mid.x, capY, mid.z);
                float bb = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
                if (bb * bb - cc < 0f) continue;
                float t = -bb - (float)Math.Sqrt(bb * bb - cc);
                float y = ray.origin.y + d.y * t;
                if (t >= 0f && t < best && (cap == 0 ? y <= lo : y >= hi)) best = t;
            }
            if (best > maxDistance) return false;
            hit.distance = best;
            hit.point = ray.GetPoint(best);
            hit.collider = this;
            return true;
        }
    }

    public static class Physics
    {
        // The nearest hit among active, enabled colliders on the mask's layers.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            var ray = new Ray(origin, direction);
            foreach (GameObject go in GameObject.s_all)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                    if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                    {
                        hitInfo = hit;
                        found = true;
                    }
                }
            }
            return found;
        }
    }

    public struct LayerMask
    {
        // The layers by number, as the game names them.
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[2] = "Ignore Raycast";
            s_names[9] = "character";
            s_names[10] = "piece";
            s_names[11] = "terrain";
            s_names[12] = "item";
            s_names[15] = "static_solid";
            s_names[16] = "Default_small";
            s_names[28] = "vehicle";
            s_names[29] = "viewblock";
        }

        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }
}
