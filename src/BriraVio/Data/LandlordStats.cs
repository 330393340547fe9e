using System;

namespace BriraVio.Data
{
    /// <summary>
    /// Lifetime landlord statistics of one player (for the leaderboard).
    /// </summary>
    [Serializable]
    public class LandlordStats
    {
        /// <summary>
        /// Player's Steam ID.
        /// </summary>
        public long PlayerId { get; set; }

        /// <summary>
        /// Player's name (for display).
        /// </summary>
        public string PlayerName { get; set; }

        /// <summary>
        /// Total income earned from tolls, debt payments and loot tax.
        /// </summary>
        public int TotalIncomeEarned { get; set; }

        /// <summary>
        /// Total amount collected from debtors.
        /// </summary>
        public int TotalDebtsCollected { get; set; }

        /// <summary>
        /// Number of territories the player has come to own.
        /// </summary>
        public int TerritoriesOwned { get; set; }

        /// <summary>
        /// Create empty stats.
        /// </summary>
        public LandlordStats()
        {
        }

        /// <summary>
        /// Create empty stats for a player.
        /// </summary>
        /// <param name="playerId">Player's Steam ID.</param>
        /// <param name="playerName">Player's name.</param>
        public LandlordStats(long playerId, string playerName)
        {
            PlayerId = playerId;
            PlayerName = playerName;
        }
    }
}
