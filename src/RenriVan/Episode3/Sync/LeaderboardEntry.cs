using System;

namespace RenriVan.Episode3.Sync
{
    /// <summary>One realm-leaderboard row as the server sends it.</summary>
    [Serializable]
    public class LeaderboardEntry
    {
        public string Name;

        public int Union;

        public long Capital;

        public int RailBuilt;
    }
}
