using System.Collections.Generic;
using System.Linq;

namespace DortaVia
{
    /// <summary>
    /// One player's eggs found, counted per tier (index = EggTier value).
    /// </summary>
    public class EggPlayerStats
    {
        public long PlayerId;
        public string PlayerName;
        public int[] EggsByTier = new int[3];
    }

    /// <summary>
    /// This machine's copy of the egg stats, as last sent by the server. EggHUD shows it.
    /// </summary>
    public static class EggStats
    {
        private static readonly List<EggPlayerStats> _stats = new List<EggPlayerStats>();

        /// <summary>
        /// Replaces the whole copy with the list the server sent.
        /// </summary>
        internal static void SetStats(List<EggPlayerStats> stats)
        {
            _stats.Clear();
            if (stats != null) _stats.AddRange(stats);
        }

        /// <summary>
        /// Every player with their eggs, most eggs first.
        /// </summary>
        public static List<EggPlayerStats> GetLeaderboard()
        {
            return _stats.OrderByDescending(GetPlayerTotalEggs).ToList();
        }

        public static int GetPlayerTotalEggs(EggPlayerStats stats)
        {
            if (stats?.EggsByTier == null) return 0;
            return stats.EggsByTier.Sum();
        }
    }
}
