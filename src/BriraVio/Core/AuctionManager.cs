using System.Collections.Generic;
using UnityEngine;
using BriraVio.Data;

namespace BriraVio.Core
{
    /// <summary>
    /// Manages territory auctions - bidding on claimed permits.
    /// Players can bid coins to claim the territory.
    /// </summary>
    public class AuctionManager : MonoBehaviour
    {
        public static AuctionManager Instance { get; private set; }
        
        // Events
        public event System.Action<Auction> OnAuctionStarted;
        public event System.Action<Auction> OnAuctionEnded;
        public event System.Action<Auction, AuctionBid> OnBidPlaced;
        
        private void Awake()
        {
            // A second AuctionManager destroys its whole GameObject, keeping the first instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        #region Public API
        
        /// <summary>
        /// Get all active auctions.
        /// </summary>
        public List<Auction> GetActiveAuctions()
        {
            var data = TerritoryManager.Instance?.Data;
            // When territory data isn't loaded, this returns an empty list rather than null.
            if (data == null) return new List<Auction>();
            
            return data.GetActiveAuctions();
        }
        
        /// <summary>
        /// Get auction for a specific grid position.
        /// </summary>
        public Auction GetAuction(Vector2i gridPos)
        {
            return TerritoryManager.Instance?.Data?.GetAuction(gridPos);
        }
        
        /// <summary>
        /// Place a bid on an auction.
        /// </summary>
        public BidResult PlaceBid(long playerId, string playerName, Vector2i gridPos, int bidAmount)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null)
                return new BidResult(false, "System unavailable");
            
            var auction = data.GetAuction(gridPos);
            
            // Validate auction exists
            if (auction == null)
                return new BidResult(false, "No auction found for this territory");
            
            // Validate auction is still active
            if (auction.HasEnded)
                return new BidResult(false, "This auction has ended");
            
            // Validate bid amount
            int minBid = auction.MinimumValidBid;
            // A bid equal to MinimumValidBid is accepted.
            if (bidAmount < minBid)
                return new BidResult(false, $"Minimum bid is {minBid} coins");
            
            // Check player's current permit count
            int currentPermitCount = 0;
            // A player with no entry is treated as owning zero permits.
            if (!data.PlayerPermitCounts.TryGetValue(playerId, out currentPermitCount))
                currentPermitCount = 0;
            
            int maxSlots = data.GetMaxTerritories(playerId);
            
            // Only permits already owned count against the slot limit. Auctions the player is
            // currently leading are not counted.
            if (currentPermitCount >= maxSlots)
                return new BidResult(false, $"You already own {currentPermitCount} territories (max {maxSlots}). No free slots!");
            
            // Check if another player is the current leader
            var currentLeader = auction.CurrentLeader;
            // The outgoing leader is refunded before the new bid is recorded.
            if (currentLeader != null && currentLeader.PlayerId != playerId)
            {
                // Refund the previous leader
                RefundBidder(currentLeader.PlayerId, currentLeader.Amount);
            }
            
            // Also refund if this player is raising their own leading bid in this auction
            foreach (var prevBid in auction.Bids)
            {
                // A player raising their own leading bid gets the old amount back, so they pay
                // only the new bid in full. The break keeps it to one refund.
                if (prevBid.PlayerId == playerId && currentLeader != null && currentLeader.PlayerId == playerId)
                {
                    RefundBidder(playerId, currentLeader.Amount);
                    break;
                }
            }
            
            // Place the bid
            if (!auction.PlaceBid(playerId, playerName, bidAmount))
                return new BidResult(false, "Failed to place bid");
            
            // Mark data dirty to save
            TerritoryManager.Instance?.MarkDirty();
            
            // Notify
            var newLeader = auction.CurrentLeader;
            // The leader is read after PlaceBid, so listeners and the broadcast see the bid just
            // placed.
            OnBidPlaced?.Invoke(auction, newLeader);
            
            // Broadcast to other players
            Network.LandlordRPC.Instance?.BroadcastAuctionBid(auction, newLeader);
            
            return new BidResult(true, $"Bid placed: {bidAmount} coins");
        }
        
        /// <summary>
        /// Refund coins to a player who was outbid.
        /// Sends a coin refund RPC to the bidder's peer.
        /// </summary>
        private void RefundBidder(long playerId, int amount)
        {
            // Find the player if they're online
            if (ZNet.instance != null)
            {
                // A refund only reaches a player whose Player object is owned by a connected peer.
                // The first match returns, so exactly one coin RPC is sent.
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    foreach (var player in Player.GetAllPlayers())
                    {
                        if (player.GetPlayerID() == playerId && player.GetOwner() == peer.m_uid)
                        {
                            // Send refund RPC
                            var pkg = new ZPackage();
                            // The package carries only the amount as an int, which the
                            // "BriraVio_GiveCoins" handler has to read.
                            pkg.Write(amount);
                            ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, "BriraVio_GiveCoins", pkg);
                            
                            Network.LandlordRPC.Instance?.SendNotification(peer.m_uid, $"<color=green>Auction refund: {amount} coins</color>");
                            
                            Plugin.Log.LogInfo($"Refunded {amount} coins to player {playerId}");
                            return;
                        }
                    }
                }
            }
            
            // This is reached when no online match was found. Nothing is stored for later, so the
            // coins are not returned.
            Plugin.Log.LogWarning($"Cannot refund {amount} to player {playerId} — not online");
        }
        
        /// <summary>
        /// Get bid history for an auction.
        /// </summary>
        public List<AuctionBid> GetBidHistory(Vector2i gridPos)
        {
            var auction = GetAuction(gridPos);
            if (auction == null) return new List<AuctionBid>();
            
            // This returns a copy, so callers cannot change the auction's own bid list.
            return new List<AuctionBid>(auction.Bids);
        }
        
        /// <summary>
        /// Get auctions player is currently leading.
        /// </summary>
        public List<Auction> GetPlayerLeadingAuctions(long playerId)
        {
            var result = new List<Auction>();
            var auctions = GetActiveAuctions();
            
            foreach (var auction in auctions)
            {
                // A null leader yields null here, which never matches a player ID.
                if (auction.CurrentLeader?.PlayerId == playerId)
                    result.Add(auction);
            }
            
            return result;
        }
        
        /// <summary>
        /// Get auctions player is outbid in.
        /// </summary>
        public List<Auction> GetPlayerOutbidAuctions(long playerId)
        {
            var result = new List<Auction>();
            var auctions = GetActiveAuctions();
            
            foreach (var auction in auctions)
            {
                // An auction with no leader also passes this test, but it is only added if the
                // player has a bid in it.
                if (auction.CurrentLeader?.PlayerId != playerId)
                {
                    // Check if player has any bids in this auction
                    foreach (var bid in auction.Bids)
                    {
                        if (bid.PlayerId == playerId)
                        {
                            result.Add(auction);
                            break;
                        }
                    }
                }
            }
            
            return result;
        }
        
        #endregion
        
        #region Helpers
        
        private Player GetPlayerById(long playerId)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player.GetPlayerID() == playerId)
                    return player;
            }
            return null;
        }
        
        private void OnDestroy()
        {
            // Instance is only cleared when it is this object, so a destroyed duplicate does not
            // unset the live one.
            if (Instance == this)
                Instance = null;
        }
        
        #endregion
    }
}
