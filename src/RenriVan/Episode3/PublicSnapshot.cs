using System;

namespace RenriVan.Episode3
{
    /// <summary>
    /// The public figures a player's client last reported to the server (see
    /// <see cref="Sync.LeaderboardSync"/>); kept in <see cref="PlayerRecord.Public"/> so the realm
    /// leaderboard shows players who are offline.
    /// </summary>
    [Serializable]
    public class PublicSnapshot
    {
        public int Union;

        public long Capital;

        public int RailBuilt;

        public long UpdatedTicks;
    }
}
