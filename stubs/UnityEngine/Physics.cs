// Stand-in for Unity: colliders, Rigidbody and Physics queries (overlap by distance to the collider's transform, raycasts hit nothing).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The stand-in's colliders have no shape: the closest point is the collider's position.
        public Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Collider collider { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        private static IEnumerable<Collider> Within(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            float r2 = radius * radius;
            foreach (var o in Object.LiveOf(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // Only the collider's position counts, not its size. A box collider 2 units wide
                // whose centre sits 1.5 from the query point is missed by OverlapSphere with
                // radius 1, whereas Unity reports any collider whose shape reaches into the
                // sphere.
                if ((c.transform.position - position).sqrMagnitude <= r2) yield return c;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, -1);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Within(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (var c in Within(position, radius, layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
    }

    public struct LayerMask
    {
        // Fixed name -> index table for the layer names the code asks for.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "UI", 5 }, { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 },
            { "static_solid", 15 }, { "character_net", 17 }, { "character_ghost", 18 },
        };

        public static int NameToLayer(string layerName) => layerName != null && s_layers.TryGetValue(layerName, out var l) ? l : -1;

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
