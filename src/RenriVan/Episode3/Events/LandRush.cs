using System;
using System.Globalization;
using UnityEngine;

namespace RenriVan.Episode3.Events
{
    /// <summary>
    /// The Land Rush: the opening window of a season. It starts the first time a new world boots
    /// on the server (<see cref="Episode3Data.SeasonStartTicks"/>) and lasts
    /// <c>LandRush.Hours</c>, or until <c>LandRush.EndUtc</c> when that is set. While it runs,
    /// claims grow faster, border clashes are off and no haul tax is taken.
    /// </summary>
    public static class LandRush
    {
        /// <summary>UTC start of the season's rush; the server stamps it on the first boot of a new save.</summary>
        public static DateTime? StartUtc
        {
            get
            {
                var mgr = Episode3Manager.Instance;
                if (mgr == null || mgr.Data == null) return null;
                if (mgr.Data.SeasonStartTicks <= 0)
                {
                    // Only the server starts a season; clients learn its start from the server.
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) return null;
                    mgr.Data.SeasonStartTicks = DateTime.UtcNow.Ticks;
                    mgr.MarkDirty();
                    Episode3Core.Log?.LogInfo("[LandRush] New season — the Land Rush begins.");
                }
                return new DateTime(mgr.Data.SeasonStartTicks, DateTimeKind.Utc);
            }
        }

        /// <summary>End of the rush, or null when it is switched off (Hours 0 and no EndUtc).</summary>
        public static DateTime? EndUtc
        {
            get
            {
                string pinned = Episode3Config.LandRushEndUtc != null ? Episode3Config.LandRushEndUtc.Value : "";
                if (!string.IsNullOrWhiteSpace(pinned) &&
                    DateTime.TryParseExact(pinned.Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var end))
                    return end;
                float hours = Episode3Config.LandRushHours != null ? Episode3Config.LandRushHours.Value : 72f;
                var start = StartUtc;
                if (hours <= 0f || start == null) return null;
                return start.Value.AddHours(hours);
            }
        }

        public static bool Active
        {
            get
            {
                var start = StartUtc;
                var end = EndUtc;
                if (start == null || end == null) return false;
                var now = DateTime.UtcNow;
                return now >= start.Value && now < end.Value;
            }
        }

        /// <summary>Claim-speed multiplier: the configured one while the rush runs, else 1.</summary>
        public static float InfluenceMultiplier => Active && Episode3Config.LandRushInfluenceMult != null
            ? Mathf.Max(1f, Episode3Config.LandRushInfluenceMult.Value) : 1f;

        /// <summary>The rush's frenzy multiplier on earned Capital: the Land Rush multiplier while it runs, else 1.</summary>
        public static float CapitalMultiplier => InfluenceMultiplier;

        /// <summary>No haul tax is taken while the rush runs.</summary>
        public static bool HaulTaxWaived => Active;

        /// <summary>One banner line for the HUD while the rush runs; empty otherwise.</summary>
        public static string HudLine()
        {
            if (!Active) return "";
            var left = EndUtc.Value - DateTime.UtcNow;
            string time = left.TotalHours >= 24 ? $"{(int)left.TotalDays}d {left.Hours}h"
                        : left.TotalHours >= 1 ? $"{(int)left.TotalHours}h {left.Minutes}m"
                        : $"{Math.Max(1, left.Minutes)}m";
            return $"LAND RUSH — claims ×{InfluenceMultiplier:0.#} · no border clashes · no haul tax · ends in {time}";
        }
    }
}
