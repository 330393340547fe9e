using System;
using System.Collections.Generic;
using BriraVio.Utils;

namespace BriraVio.Data
{
    /// <summary>
    /// Represents a claimed territory (one Voronoi region of the grid).
    /// </summary>
    [Serializable]
    public class Territory
    {
        /// <summary>
        /// Grid X coordinate (region id).
        /// </summary>
        public int GridX { get; set; }

        /// <summary>
        /// Grid Y coordinate (region id).
        /// </summary>
        public int GridY { get; set; }

        /// <summary>
        /// Grid position as a Vector2i (computed from X and Y).
        /// </summary>
        public Vector2i GridPosition
        {
            // Each get builds a fresh Vector2i; assign the whole vector to change the position.
            get => new Vector2i(GridX, GridY);
            set
            {
                GridX = value.x;
                GridY = value.y;
            }
        }

        /// <summary>
        /// Owner's Steam ID.
        /// </summary>
        public long OwnerPlayerId { get; set; }

        /// <summary>
        /// Owner's name (for display).
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// Name given at claim time or by the owner's rename.
        /// </summary>
        public string CustomName { get; set; }

        /// <summary>
        /// Name shown to players: the custom name, or the generated name of the cell.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(CustomName))
                    return CustomName;
                return TerritoryNaming.GenerateTerritoryName(GridPosition, BiomeComposition, HasMerchant, HasPOI);
            }
        }

        // ===== Times (stored as ticks for serialization) =====

        /// <summary>
        /// Time the territory was claimed (stored as ticks for serialization).
        /// </summary>
        public long ClaimTimeTicks { get; set; }

        /// <summary>
        /// Start of the current rent cycle (stored as ticks for serialization).
        /// </summary>
        public long LastUpkeepTimeTicks { get; set; }

        /// <summary>
        /// Last passive income payout (stored as ticks for serialization).
        /// </summary>
        public long LastPassiveIncomeTicks { get; set; }

        /// <summary>
        /// Last loot tax change (stored as ticks for serialization; 0 = never).
        /// </summary>
        public long LastLootTaxChangeTicks { get; set; }

        /// <summary>
        /// Last rename (stored as ticks for serialization; 0 = never).
        /// </summary>
        public long LastRenameTicks { get; set; }

        /// <summary>
        /// Last PvP toggle (stored as ticks for serialization; 0 = never).
        /// </summary>
        public long LastPvPToggleTicks { get; set; }

        /// <summary>
        /// End of the auction while the territory is in auction (stored as ticks for serialization).
        /// </summary>
        public long AuctionEndTimeTicks { get; set; }

        /// <summary>
        /// Time the territory was claimed (computed from ticks).
        /// </summary>
        public DateTime ClaimTime
        {
            get => DateTime.FromBinary(ClaimTimeTicks);
            set => ClaimTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Start of the current rent cycle (computed from ticks).
        /// </summary>
        public DateTime LastUpkeepTime
        {
            get => DateTime.FromBinary(LastUpkeepTimeTicks);
            set => LastUpkeepTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Last passive income payout (computed from ticks).
        /// </summary>
        public DateTime LastPassiveIncomeTime
        {
            get => DateTime.FromBinary(LastPassiveIncomeTicks);
            set => LastPassiveIncomeTicks = value.ToBinary();
        }

        /// <summary>
        /// Last loot tax change (computed from ticks).
        /// </summary>
        public DateTime LastLootTaxChangeTime
        {
            get => DateTime.FromBinary(LastLootTaxChangeTicks);
            set => LastLootTaxChangeTicks = value.ToBinary();
        }

        /// <summary>
        /// Last rename (computed from ticks).
        /// </summary>
        public DateTime LastRenameTime
        {
            get => DateTime.FromBinary(LastRenameTicks);
            set => LastRenameTicks = value.ToBinary();
        }

        /// <summary>
        /// Last PvP toggle (computed from ticks).
        /// </summary>
        public DateTime LastPvPToggleTime
        {
            get => DateTime.FromBinary(LastPvPToggleTicks);
            set => LastPvPToggleTicks = value.ToBinary();
        }

        /// <summary>
        /// End of the auction (computed from ticks).
        /// </summary>
        public DateTime AuctionEndTime
        {
            get => DateTime.FromBinary(AuctionEndTimeTicks);
            set => AuctionEndTimeTicks = value.ToBinary();
        }

        // ===== State =====

        /// <summary>
        /// Whether the territory is unlocked (earns income, pays rent).
        /// </summary>
        public bool IsUnlocked { get; set; }

        /// <summary>
        /// Income collected and not yet withdrawn, in coins.
        /// </summary>
        public int AccumulatedIncome { get; set; }

        /// <summary>
        /// Whether the region holds a point of interest.
        /// </summary>
        public bool HasPOI { get; set; }

        /// <summary>
        /// Whether the region holds a merchant (toll doubled).
        /// </summary>
        public bool HasMerchant { get; set; }

        /// <summary>
        /// Whether visitors are forced into PvP here.
        /// </summary>
        public bool IsPvPEnabled { get; set; }

        /// <summary>
        /// Percentage of picked-up loot that goes to the owner's vault.
        /// </summary>
        public int LootTaxPercent { get; set; }

        /// <summary>
        /// Whether the owner is Emperor (no rent).
        /// </summary>
        public bool IsEmperorTerritory { get; set; }

        /// <summary>
        /// Prestige level; each level adds 100% to the toll.
        /// </summary>
        public int Prestige { get; set; }

        /// <summary>
        /// Whether the owner abandoned the territory (or lost it to upkeep).
        /// </summary>
        public bool IsAbandoned { get; set; }

        /// <summary>
        /// Whether the territory is being auctioned.
        /// </summary>
        public bool IsInAuction { get; set; }

        /// <summary>
        /// Highest bid so far while in auction.
        /// </summary>
        public int HighestBid { get; set; }

        /// <summary>
        /// Steam ID of the highest bidder.
        /// </summary>
        public long HighestBidderId { get; set; }

        /// <summary>
        /// Name of the highest bidder (for display).
        /// </summary>
        public string HighestBidderName { get; set; }

        /// <summary>
        /// Whether this rent cycle's objectives are all done.
        /// </summary>
        public bool RentPaidForCycle { get; set; }

        // ===== Collections =====

        /// <summary>
        /// Unique piece names built in the territory.
        /// </summary>
        public List<string> UniquePiecesPlaced { get; set; }

        /// <summary>
        /// Biome (as int) → percentage of the region (0-100).
        /// </summary>
        public Dictionary<int, float> BiomeComposition { get; set; }

        /// <summary>
        /// Player IDs exempt from toll and loot tax here.
        /// </summary>
        public List<long> Guardians { get; set; }

        /// <summary>
        /// The first open objective (legacy single-objective field).
        /// </summary>
        public TerritoryObjective CurrentObjective { get; set; }

        /// <summary>
        /// Rent objectives of the current cycle.
        /// </summary>
        public List<TerritoryObjective> Objectives { get; set; }

        /// <summary>
        /// Territory vault (migrated to player vaults since data version 9).
        /// </summary>
        public List<VaultItem> Vault { get; set; }

        /// <summary>
        /// Create an empty territory.
        /// </summary>
        public Territory()
        {
            CustomName = "";
            UniquePiecesPlaced = new List<string>();
            BiomeComposition = new Dictionary<int, float>();
            Guardians = new List<long>();
            Objectives = new List<TerritoryObjective>();
            Vault = new List<VaultItem>();
        }

        /// <summary>
        /// Create a territory claimed now by a player.
        /// </summary>
        /// <param name="gridPosition">Region id.</param>
        /// <param name="ownerId">Owner's Steam ID.</param>
        /// <param name="ownerName">Owner's name.</param>
        public Territory(Vector2i gridPosition, long ownerId, string ownerName) : this()
        {
            GridPosition = gridPosition;
            OwnerPlayerId = ownerId;
            OwnerName = ownerName;
            // The passive income clock starts at the claim, so no back pay is owed.
            ClaimTime = DateTime.UtcNow;
            LastUpkeepTime = DateTime.UtcNow;
            LastPassiveIncomeTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Toll for crossing this territory: the biome-based toll (doubled for a merchant)
        /// multiplied by 1 + Prestige.
        /// </summary>
        public int CalculateToll()
        {
            int baseToll = GridUtils.CalculateToll(BiomeComposition, HasMerchant);
            // Level 1 = 2x, up to level 5 = 6x.
            return baseToll * (1 + Math.Max(0, Prestige));
        }

        /// <summary>
        /// Owner and guardians pay no toll or loot tax here.
        /// </summary>
        /// <param name="playerId">Player's Steam ID.</param>
        public bool IsExemptFromToll(long playerId)
        {
            if (playerId == OwnerPlayerId) return true;
            return Guardians != null && Guardians.Contains(playerId);
        }

        /// <summary>
        /// Check if every rent objective is done (false when there are none).
        /// </summary>
        public bool AreAllObjectivesComplete()
        {
            if (Objectives == null || Objectives.Count == 0) return false;
            foreach (var objective in Objectives)
            {
                if (objective != null && !objective.IsComplete) return false;
            }
            return true;
        }

        /// <summary>
        /// Name of the biome covering most of the territory.
        /// </summary>
        public string GetDominantBiomeName()
        {
            return BiomeUtils.GetBiomeName(BiomeUtils.GetDominantBiome(BiomeComposition));
        }
    }
}
