using System;
using System.Collections.Generic;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Per-character union membership. The union is stored on the character itself
    /// (<c>Player.m_customData</c>), so it travels with the character; the shared
    /// <see cref="Episode3Manager"/> record is the fallback and the copy other players see.
    /// </summary>
    public static class UnionMembership
    {
        private const string Key = "aurora_union";

        /// <summary>The local player's union, or None when there is no local player.</summary>
        public static UnionType LocalUnion => GetUnion(Player.m_localPlayer);

        /// <summary>
        /// The character's union. Null-safe: a missing player is None. A character without a
        /// stored union (such as another player's character) falls back to the union in its
        /// Episode3Manager record, then to the realm leaderboard.
        /// </summary>
        public static UnionType GetUnion(Player p)
        {
            if (p == null) return UnionType.None;
            if (p.m_customData != null && p.m_customData.TryGetValue(Key, out var s) &&
                Enum.TryParse<UnionType>(s, out var u) && Enum.IsDefined(typeof(UnionType), u))
                return u;
            string name = p.GetPlayerName();
            var rec = Episode3Manager.Instance?.GetUnion(name) ?? UnionType.None;
            if (rec != UnionType.None) return rec;
            var row = Sync.LeaderboardSync.Snapshot?.Find(e => e != null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            return row != null ? (UnionType)row.Union : UnionType.None;
        }

        /// <summary>Stores the union on the character. Callers mirror it into Episode3Manager.</summary>
        public static void SetUnion(Player p, UnionType union)
        {
            if (p == null) return;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            if (union == UnionType.None) p.m_customData.Remove(Key);
            else p.m_customData[Key] = union.ToString();
        }
    }
}
