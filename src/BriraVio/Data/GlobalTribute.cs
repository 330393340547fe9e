using System;

namespace BriraVio.Data
{
    /// <summary>
    /// The community "Tribute to the Gods": one kill or gather target that all players share
    /// for seven days.
    /// </summary>
    [Serializable]
    public class GlobalTribute
    {
        /// <summary>
        /// How long a tribute runs before it is judged.
        /// </summary>
        public static readonly TimeSpan Duration = TimeSpan.FromDays(7);

        /// <summary>
        /// Kind of tribute (KillMonsters or GatherResources).
        /// </summary>
        public ObjectiveType Type { get; set; }

        /// <summary>
        /// Prefab to kill or offer.
        /// </summary>
        public string TargetPrefab { get; set; }

        /// <summary>
        /// Target name (for display).
        /// </summary>
        public string TargetDisplayName { get; set; }

        /// <summary>
        /// Amount required before the claimed-territory reduction.
        /// </summary>
        public int BaseRequiredAmount { get; set; }

        /// <summary>
        /// Amount contributed so far.
        /// </summary>
        public int CurrentAmount { get; set; }

        /// <summary>
        /// Start of the tribute in Unix seconds (UTC).
        /// </summary>
        public long StartTimestamp { get; set; }

        /// <summary>
        /// Create a tribute starting now.
        /// </summary>
        public GlobalTribute()
        {
            StartTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Amount required once each claimed territory has taken 1% off the base amount.
        /// Never below 1.
        /// </summary>
        /// <param name="claimedTerritories">Number of claimed territories on the map.</param>
        public int GetAdjustedRequired(int claimedTerritories)
        {
            // For example, a base of 300 with 12 claimed territories needs 300 - 36 = 264.
            int reduction = (int)((long)BaseRequiredAmount * Math.Max(0, claimedTerritories) / 100);
            return Math.Max(1, BaseRequiredAmount - reduction);
        }

        /// <summary>
        /// Check if the tribute has reached its adjusted requirement.
        /// </summary>
        /// <param name="claimedTerritories">Number of claimed territories on the map.</param>
        public bool IsComplete(int claimedTerritories)
        {
            return CurrentAmount >= GetAdjustedRequired(claimedTerritories);
        }

        /// <summary>
        /// Check if the seven days have run out.
        /// </summary>
        public bool IsExpired()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - StartTimestamp >= (long)Duration.TotalSeconds;
        }

        /// <summary>
        /// Days left until the tribute is judged (zero once expired).
        /// </summary>
        public double DaysRemaining()
        {
            double elapsedDays = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - StartTimestamp) / 86400.0;
            return Math.Max(0.0, Duration.TotalDays - elapsedDays);
        }
    }
}
