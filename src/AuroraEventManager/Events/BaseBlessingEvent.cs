using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Base class for all boss power blessing events.
    /// Uses BaseEvent system with 10% chance for all players, 90% for random player.
    /// Uses RPC to apply status effects to other players (client-authoritative fix).
    /// </summary>
    public abstract class BaseBlessingEvent : BaseEvent
    {
        private const float ALL_PLAYERS_CHANCE = 0.1f; // 10% chance
        
        protected abstract string BlessingName { get; }
        protected abstract string StatusEffectName { get; }
        protected abstract float Duration { get; }
        protected abstract Color AnnouncementColor { get; }
        
        public BaseBlessingEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 9,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }
        
        protected override void OnEventStart()
        {
            // 10% chance to apply to ALL players, 90% chance to single random player
            bool applyToAll = Random.value < ALL_PLAYERS_CHANCE;
            
            if (applyToAll)
            {
                ApplyToAllPlayers();
            }
            else
            {
                ApplyToRandomPlayer();
            }
            
            // Event is instant - end immediately
            Stop();
        }
        
        protected override void OnEventStop()
        {
            EventManagerCore.Instance?.OnEventEnded(this);
        }
        
        protected override void OnEventUpdate()
        {
            // Event is instant, no update needed
        }
        
        /// <summary>
        /// Apply blessing to all online players via RPC
        /// </summary>
        private void ApplyToAllPlayers()
        {
            string colorHex = ColorUtility.ToHtmlStringRGB(AnnouncementColor);
            string msg = $"<color=#FFD700>[BLESSING]</color> <color=#{colorHex}>{BlessingName}</color> has been bestowed upon <color=#00FF00>ALL VIKINGS</color>!";
            
            SendEventShout(msg);
            
            // Send RPC to apply status effect to all players
            ApplyBlessingViaRPC(true, 0);
            
            Debug.Log($"[AuroraEventManager] Applied {BlessingName} to ALL players via RPC");
        }
        
        /// <summary>
        /// Apply blessing to a single random player via RPC
        /// </summary>
        private void ApplyToRandomPlayer()
        {
            // Get available players via ZNet
            var players = GetAllPlayerInfos();
            
            // With no peers the event ends silently, with no shout or blessing.
            if (players.Count == 0)
            {
                return;
            }
            
            // Pick random target
            var target = players[Random.Range(0, players.Count)];
            string playerName = target.Name;
            long playerUID = target.UID;
            
            string colorHex = ColorUtility.ToHtmlStringRGB(AnnouncementColor);
            string msg = $"<color=#FFD700>[BLESSING]</color> <color=#{colorHex}>{BlessingName}</color> has been bestowed upon <color=#FFFF00>{playerName}</color>!";
            
            SendEventShout(msg);
            
            // Apply blessing to the target via RPC
            ApplyBlessingViaRPC(false, playerUID);
            
            Debug.Log($"[AuroraEventManager] Applied {BlessingName} to {playerName} (UID: {playerUID}) via RPC");
        }
        
        /// <summary>
        /// Apply blessing via RPC to specific target(s)
        /// Uses RewardHandler's RPC-based approach for client-authoritative status effects
        /// </summary>
        protected virtual void ApplyBlessingViaRPC(bool toAll, long playerUID)
        {
            // An empty effect name skips the RPC but still leaves the shout already sent.
            if (string.IsNullOrEmpty(StatusEffectName))
            {
                Debug.LogWarning($"[AuroraEventManager] No status effect name for {BlessingName}");
                return;
            }
            
            if (toAll)
            {
                RewardHandler.SendBlessingToAllPlayers(StatusEffectName, Duration);
            }
            else
            {
                RewardHandler.SendBlessingToPlayer(playerUID, StatusEffectName, Duration);
            }
        }
        
        /// <summary>
        /// Get info about all online players (name and UID)
        /// </summary>
        private System.Collections.Generic.List<PlayerInfo> GetAllPlayerInfos()
        {
            var result = new System.Collections.Generic.List<PlayerInfo>();
            
            if (ZNet.instance == null) return result;
            
            var peers = ZNet.instance.GetPeers();
            foreach (var peer in peers)
            {
                // A peer with uid 0 is skipped, since a blessing could not be addressed to it.
                if (peer != null && peer.m_uid != 0)
                {
                    result.Add(new PlayerInfo { Name = peer.m_playerName, UID = peer.m_uid });
                }
            }
            
            return result;
        }
        
        private struct PlayerInfo
        {
            public string Name;
            public long UID;
        }
    }
}
