using System;

namespace BriraVio.Data
{
    /// <summary>
    /// Represents a ban record for a player who defaulted on debt.
    /// </summary>
    [Serializable]
    public class BanRecord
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
        /// Time the ban started (stored as ticks for serialization).
        /// </summary>
        public long BanStartTimeTicks { get; set; }

        /// <summary>
        /// Time the ban expires (stored as ticks for serialization).
        /// </summary>
        public long BanEndTimeTicks { get; set; }

        /// <summary>
        /// Time the ban started (computed from ticks).
        /// </summary>
        public DateTime BanStartTime
        {
            // ToBinary and FromBinary keep the UTC kind so expiry checks against DateTime.UtcNow
            // stay consistent.
            get => DateTime.FromBinary(BanStartTimeTicks);
            set => BanStartTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Time the ban expires (computed from ticks).
        /// </summary>
        public DateTime BanEndTime
        {
            get => DateTime.FromBinary(BanEndTimeTicks);
            set => BanEndTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Reason for the ban.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Create a new ban record.
        /// </summary>
        public BanRecord()
        {
        }

        /// <summary>
        /// Create a new ban record with values.
        /// </summary>
        /// <param name="playerId">Player's Steam ID.</param>
        /// <param name="playerName">Player's name.</param>
        /// <param name="duration">Ban duration.</param>
        /// <param name="reason">Reason for ban.</param>
        public BanRecord(long playerId, string playerName, TimeSpan duration, string reason)
        {
            PlayerId = playerId;
            PlayerName = playerName;
            BanStartTime = DateTime.UtcNow;
            // A zero duration gives a ban that is already expired; a negative one gives an end
            // before the start.
            BanEndTime = BanStartTime + duration;
            Reason = reason;
        }

        /// <summary>
        /// Check if ban has expired.
        /// </summary>
        public bool IsExpired
        {
            // The ban lifts at exactly the end time, not after it.
            get { return DateTime.UtcNow >= BanEndTime; }
        }

        /// <summary>
        /// Get time remaining in ban.
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get
            {
                TimeSpan remaining = BanEndTime - DateTime.UtcNow;
                // Clamped so an expired ban reports zero rather than negative time.
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Get formatted time remaining string.
        /// </summary>
        public string GetTimeRemainingString()
        {
            TimeSpan remaining = TimeRemaining;
            if (remaining.TotalDays >= 1)
                return $"{(int)remaining.TotalDays}d {remaining.Hours}h";
            if (remaining.TotalHours >= 1)
                return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
            // Anything under an hour, including an expired ban, shows this text; minutes are never
            // displayed.
            return "< 1h";
        }
    }
}
