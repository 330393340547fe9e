using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.World
{
    /// <summary>
    /// Server-side loot cleanup (LootJanitor config). Dropped items never expire in Valheim, so
    /// every sweep removes loose ground items older than <c>TtlMinutes</c> and, where more than
    /// <c>ClusterCap</c> loose items lie within ~8 m of each other, the oldest beyond the cap.
    /// Only loose <see cref="ItemDrop"/> objects are looked at: tombstones, container contents and
    /// equipped items are not ItemDrops in the world and are never touched.
    /// </summary>
    public class LootJanitor : MonoBehaviour
    {
        // An item's first sighting (UTC ticks) is kept in its ZDO, so its age survives a restart.
        private const string SeenKey = "aurora_janitor_seen";
        private const float SweepSeconds = 60f;
        private const float ClusterRadius = 8f;

        private float _timer;
        private readonly Dictionary<int, long> _seenNoZdo = new Dictionary<int, long>();

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Episode3Config.LootJanitorEnabled == null || !Episode3Config.LootJanitorEnabled.Value) return;
            _timer += Time.deltaTime;
            if (_timer < SweepSeconds) return;
            _timer = 0f;
            try { Sweep(); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[LootJanitor] sweep failed: " + e.Message); }
        }

        /// <summary>One pass: age out old loot, then cap the clusters. Returns how many items were removed.</summary>
        public int Sweep()
        {
            long now = DateTime.UtcNow.Ticks;
            long ttl = TimeSpan.FromMinutes(Mathf.Max(1, Episode3Config.LootTtlMinutes.Value)).Ticks;
            int cap = Mathf.Max(1, Episode3Config.LootClusterCap.Value);

            var items = new List<KeyValuePair<ItemDrop, long>>();
            foreach (var drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                if (drop == null || drop.transform.parent != null) continue;   // loose items only
                items.Add(new KeyValuePair<ItemDrop, long>(drop, FirstSeen(drop, now)));
            }

            int aged = 0, capped = 0;
            var kept = new List<KeyValuePair<ItemDrop, long>>();
            // Newest first: an item is kept while fewer than ClusterCap newer kept items lie near it.
            items.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var it in items)
            {
                if (now - it.Value > ttl) { Remove(it.Key); aged++; continue; }
                Vector3 pos = it.Key.transform.position;
                int near = 0;
                foreach (var k in kept)
                    if (Vector3.Distance(k.Key.transform.position, pos) <= ClusterRadius) near++;
                if (near >= cap) { Remove(it.Key); capped++; continue; }
                kept.Add(it);
            }
            if (aged + capped > 0)
                Episode3Core.Log?.LogInfo($"[LootJanitor] removed {aged} expired and {capped} over-cap loose item(s).");
            return aged + capped;
        }

        private long FirstSeen(ItemDrop drop, long now)
        {
            var zdo = drop.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                long seen = zdo.GetLong(SeenKey, 0L);
                if (seen == 0L) { seen = now; zdo.Set(SeenKey, seen); }
                return seen;
            }
            int id = drop.GetInstanceID();
            if (!_seenNoZdo.TryGetValue(id, out long t)) _seenNoZdo[id] = t = now;
            return t;
        }

        private void Remove(ItemDrop drop)
        {
            _seenNoZdo.Remove(drop.GetInstanceID());
            var nview = drop.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); nview.Destroy(); }
            else UnityEngine.Object.Destroy(drop.gameObject);
        }
    }
}
