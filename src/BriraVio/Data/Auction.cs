using System;
using System.Collections.Generic;

namespace BriraVio.Data
{
    /// <summary>
    /// Represents an auction for a territory.
    /// </summary>
    [Serializable]
    public class Auction
    {
        /// <summary>
        /// Duration of an auction in hours.
        /// </summary>
        public static readonly TimeSpan AuctionDuration = TimeSpan.FromHours(48);

        /// <summary>
        /// Minimum bid increment (must be at least 50 Iron).
        /// </summary>
        public const int MinBidIncrement = 50;

        /// <summary>
        /// Grid X coordinate of the territory.
        /// </summary>
        public int TerritoryGridX { get; set; }

        /// <summary>
        /// Grid Y coordinate of the territory.
        /// </summary>
        public int TerritoryGridY { get; set; }

        /// <summary>
        /// Territory grid as a Vector2i (computed from X and Y).
        /// </summary>
        public Vector2i TerritoryGrid
        {
            // Each get builds a fresh Vector2i from the stored pair, so writing a component of the
            // returned value changes nothing stored; assign the whole vector instead.
            get => new Vector2i(TerritoryGridX, TerritoryGridY);
            set
            {
                TerritoryGridX = value.x;
                TerritoryGridY = value.y;
            }
        }

        /// <summary>
        /// When the auction started (stored as ticks for serialization).
        /// </summary>
        public long StartTimeTicks { get; set; }

        /// <summary>
        /// When the auction ended (stored as ticks for serialization).
        /// </summary>
        public long EndTimeTicks { get; set; }

        /// <summary>
        /// When the auction started (computed from ticks).
        /// </summary>
        public DateTime StartTime
        {
            // ToBinary keeps the DateTimeKind with the ticks, so a UTC time read back stays UTC
            // and compares correctly against DateTime.UtcNow.
            get => DateTime.FromBinary(StartTimeTicks);
            set => StartTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// When the auction ended (computed from ticks).
        /// </summary>
        public DateTime EndTime
        {
            get => DateTime.FromBinary(EndTimeTicks);
            set => EndTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Minimum bid amount.
        /// </summary>
        public int MinimumBid { get; set; }

        /// <summary>
        /// List of bids placed on this auction.
        /// </summary>
        public List<AuctionBid> Bids { get; set; } = new List<AuctionBid>();

        /// <summary>
        /// Whether the auction has been finalized.
        /// </summary>
        public bool IsFinalized { get; set; }

        /// <summary>
        /// Create a new auction.
        /// </summary>
        public Auction()
        {
            StartTime = DateTime.UtcNow;
            // A parameterless construction (including by a deserializer) always stamps now and now
            // plus 48 hours; stored ticks assigned afterwards replace these values.
            EndTime = StartTime + AuctionDuration;
            // Replaces the list from the property initializer, so a new auction never starts with
            // a null bid list.
            Bids = new List<AuctionBid>();
        }

        /// <summary>
        /// Create a new auction for a territory.
        /// </summary>
        /// <param name="grid">Territory grid coordinates.</param>
        /// <param name="minimumBid">Minimum bid amount.</param>
        public Auction(Vector2i grid, int minimumBid) : this()
        {
            TerritoryGrid = grid;
            MinimumBid = minimumBid;
        }

        /// <summary>
        /// Get the current winning bid amount (or minimum if no bids).
        /// </summary>
        public int CurrentBid
        {
            get
            {
                if (Bids.Count == 0)
                    return MinimumBid;
                // The last bid is treated as the leader; this holds because PlaceBid only appends
                // amounts at least 50 above the previous last bid.
                return Bids[Bids.Count - 1].Amount;
            }
        }

        /// <summary>
        /// Get the current winning bidder.
        /// </summary>
        public AuctionBid CurrentLeader
        {
            // Null when nobody has bid, so callers must check before reading the winner.
            get { return Bids.Count > 0 ? Bids[Bids.Count - 1] : null; }
        }

        /// <summary>
        /// Get time remaining until auction ends.
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get
            {
                TimeSpan remaining = EndTime - DateTime.UtcNow;
                // Clamped at zero so an ended auction never reports negative time.
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Check if auction has ended.
        /// </summary>
        public bool HasEnded
        {
            get { return DateTime.UtcNow >= EndTime; }
        }

        /// <summary>
        /// Get the minimum bid amount needed to outbid the current leader.
        /// </summary>
        public int MinimumValidBid
        {
            get
            {
                if (Bids.Count == 0)
                    return MinimumBid;
                // The first bid only has to meet MinimumBid; each later bid must add at least 50,
                // for example 200 then 250.
                return CurrentBid + MinBidIncrement;
            }
        }

        /// <summary>
        /// Place a bid on this auction.
        /// </summary>
        /// <param name="playerId">Player's Steam ID (as long).</param>
        /// <param name="playerName">Player's name.</param>
        /// <param name="amount">Bid amount.</param>
        /// <returns>True if bid was accepted.</returns>
        public bool PlaceBid(long playerId, string playerName, int amount)
        {
            // Bids are refused once time has run out even when finalization has not happened yet.
            if (HasEnded || IsFinalized)
                return false;

            if (amount < MinimumValidBid)
                return false;

            // The bid is stored before the extension check, so an accepted late bid is kept
            // whatever the extension does.
            Bids.Add(new AuctionBid(playerId, playerName, amount));

            // Extend auction if bid placed in last 5 minutes
            if (TimeRemaining < TimeSpan.FromMinutes(5))
            {
                // The end is reset to five minutes from now rather than extended by five minutes,
                // so repeated late bids never stack beyond that window; a bid with two minutes
                // left gives an end three minutes later than before.
                EndTime = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            }

            return true;
        }

        /// <summary>
        /// Get formatted time remaining string.
        /// </summary>
        public string GetTimeRemainingString()
        {
            TimeSpan remaining = TimeRemaining;
            // Days and remaining hours, such as 1d 5h; below a minute the text switches to a fixed
            // ending label instead of 0m.
            if (remaining.TotalDays >= 1)
                return $"{(int)remaining.TotalDays}d {remaining.Hours}h";
            if (remaining.TotalHours >= 1)
                return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
            if (remaining.TotalMinutes >= 1)
                return $"{(int)remaining.TotalMinutes}m";
            return "Ending...";
        }
    }

    /// <summary>
    /// Represents a single bid in an auction.
    /// </summary>
    [Serializable]
    public class AuctionBid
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
        /// Bid amount in Iron.
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Time the bid was placed (stored as ticks for serialization).
        /// </summary>
        public long BidTimeTicks { get; set; }

        /// <summary>
        /// Time the bid was placed (computed from ticks).
        /// </summary>
        public DateTime BidTime
        {
            get => DateTime.FromBinary(BidTimeTicks);
            set => BidTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Create a new auction bid.
        /// </summary>
        public AuctionBid()
        {
            // The bid time is stamped at construction, so a bid built through PlaceBid carries the
            // time it was accepted.
            BidTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Create a new auction bid with values.
        /// </summary>
        /// <param name="playerId">Player's Steam ID.</param>
        /// <param name="playerName">Player's name.</param>
        /// <param name="amount">Bid amount.</param>
        public AuctionBid(long playerId, string playerName, int amount) : this()
        {
            PlayerId = playerId;
            PlayerName = playerName;
            Amount = amount;
        }
    }
}
