/*
 * A server-only timer turns the shared leaderboard snapshot into rows, skipping nameless or hidden
 * entries, and overwrites one JSON file with them plus a UTC timestamp in round-trip format. Any
 * failure while building or writing is logged as a warning, and the next export is tried a minute
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Web
{
    /// <summary>
    /// Server: writes the realm leaderboard (name, union, Capital, rail pieces) from
    /// <see cref="Sync.LeaderboardSync.Snapshot"/> to <c>Episode3/leaderboard.json</c> once a minute,
    /// for the website. Hidden names are left out, as in game.
    /// </summary>
    public class LeaderboardExporter : MonoBehaviour
    {
        /// <summary>
        /// Starting at 50 makes the first export come about 10 seconds after updates begin on a
        /// server, not a full minute.
        /// </summary>
        private float _timer = 50f;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _timer += Time.deltaTime;
            if (_timer < 60f) return;
            // The timer resets before the snapshot check, so a null snapshot also waits a full
            // minute.
            _timer = 0f;
            var snap = Sync.LeaderboardSync.Snapshot;
            if (snap == null) return;
            try
            {
                var rows = new List<object>();
                foreach (var e in snap)
                {
                    if (e == null || string.IsNullOrEmpty(e.Name) || Episode3Manager.IsHidden(e.Name)) continue;
                    // An unregistered union number gives an empty union name.
                    var def = Unions.UnionRegistry.Get((Unions.UnionType)e.Union);
                    rows.Add(new { name = e.Name, union = def != null ? def.Name : "", capital = e.Capital, rail = e.RailBuilt });
                }
                string path = Path.Combine(AuroraPaths.ConfigDir, "Episode3", "leaderboard.json");
                // Creates the Episode3 folder when it is missing, and WriteAllText then replaces
                // the whole file.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(new { utc = DateTime.UtcNow.ToString("o"), players = rows }, Formatting.Indented));
            }
            catch (Exception ex) { Episode3Core.Log?.LogWarning("[LeaderboardExporter] export: " + ex.Message); }
        }
    }
}
