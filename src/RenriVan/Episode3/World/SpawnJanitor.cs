/*
 * On the server, while the janitor setting is on, it sweeps every 30 seconds around the first
 * StartTemple location found. Each sweep removes every networked object within the configured
 * radius unless Protected spares it. Update times the sweeps, and Sweep finds the temple through
 * TryGetTemple, builds the keep set from the config and destroys whatever is left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.World
{
    /// <summary>
    /// Server-side: keeps <c>SpawnJanitor.Radius</c> metres (clamped 3-40) around the world-spawn
    /// temple clear of everything except players, tombstones, loose items, tames, admbuild
    /// landmarks (<see cref="AdminBuild.LandmarkKey"/>), the StartTemple, Aurora* prefabs and the
    /// prefabs listed in <c>SpawnJanitor.KeepPrefabs</c>.
    /// </summary>
    public class SpawnJanitor : MonoBehaviour
    {
        private const float SweepSeconds = 30f;
        private const string TempleName = "StartTemple";
        private const string TombstoneName = "Player_tombstone";

        private float _timer;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Episode3Config.SpawnJanitorEnabled == null || !Episode3Config.SpawnJanitorEnabled.Value) return;
            _timer += Time.deltaTime;
            if (_timer < SweepSeconds) return;
            // The timer is set back to zero rather than reduced by 30, so one long frame never
            // causes two sweeps in a row; a sweep that throws still waits a full 30 seconds before
            // the next one.
            _timer = 0f;
            try { Sweep(); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[SpawnJanitor] sweep failed: " + e.Message); }
        }

        /// <summary>One pass around the spawn temple. Returns how many objects were removed.</summary>
        public int Sweep()
        {
            if (!TryGetTemple(out Vector3 temple)) return 0;
            // Settings outside the range are pulled in, so 100 becomes 40 and 1 becomes 3.
            float radius = Mathf.Clamp(Episode3Config.SpawnJanitorRadius.Value, 3f, 40f);
            // The keep set ignores case and always holds the temple's own name.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { TempleName };
            // A setting of "Bench, ,Fire" adds Bench and Fire, and blank entries are dropped.
            foreach (var s in (Episode3Config.SpawnJanitorKeep.Value ?? "").Split(','))
                if (!string.IsNullOrEmpty(s.Trim())) keep.Add(s.Trim());

            int removed = 0;
            foreach (var nview in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                if (nview == null) continue;
                var go = nview.gameObject;
                // The distance is measured in three dimensions, so height above or below the
                // temple also counts.
                if (Vector3.Distance(go.transform.position, temple) > radius) continue;
                if (Protected(go, nview, keep)) continue;
                Episode3Core.Log?.LogInfo($"[SpawnJanitor] removed '{Utils.GetPrefabName(go)}' at spawn.");
                // With a valid network view, ownership is claimed before the view destroys the
                // object; otherwise the object is destroyed as a plain game object.
                if (nview.IsValid()) { nview.ClaimOwnership(); nview.Destroy(); }
                else UnityEngine.Object.Destroy(go);
                removed++;
            }
            return removed;
        }

        private static bool Protected(GameObject go, ZNetView nview, HashSet<string> keep)
        {
            string name = Utils.GetPrefabName(go) ?? "";
            // The keep list and the Aurora prefix ignore case, but the tombstone name must match
            // exactly.
            if (keep.Contains(name) || name.StartsWith("Aurora", StringComparison.OrdinalIgnoreCase)) return true;
            if (name == TombstoneName) return true;
            if (go.GetComponent<Player>() != null || go.GetComponent<ItemDrop>() != null) return true;
            var ch = go.GetComponent<Character>();
            if (ch != null && ch.IsTamed()) return true;
            var zdo = nview.GetZDO();
            // An object with no data, or with the landmark flag unset, is not spared.
            return zdo != null && zdo.GetBool(AdminBuild.LandmarkKey, false);
        }

        private static bool TryGetTemple(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            // The first location instance named StartTemple wins. Without the zone system or such
            // a location, Sweep removes nothing and returns 0.
            foreach (var kv in ZoneSystem.instance.m_locationInstances)
            {
                if (kv.Value.m_location != null && kv.Value.m_location.m_prefabName == TempleName)
                {
                    pos = kv.Value.m_position;
                    return true;
                }
            }
            return false;
        }
    }
}
