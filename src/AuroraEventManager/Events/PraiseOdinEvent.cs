/*
 * Gives players 60 seconds to shout a message containing "praise odin". Each player is accepted
 * once, and RewardHandler is asked to convert that player's ores, addressed by their peer uid.
 * OnEventUpdate stops the event once the duration has passed since _eventStartTime. OnEventStop
 * announces how many players were blessed and reports the end to EventManagerCore.
 */
using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Praise Odin - Ore smelting event
    /// 60 seconds to shout "Praise Odin" to convert all ores to ingots
    /// </summary>
    public class PraiseOdinEvent : BaseEvent
    {
        public override string EventId => "praise_odin";
        public override string EventName => "Praise Odin";

        private float _eventStartTime;
        /// <summary>
        /// Length of the window in seconds.
        /// </summary>
        private float _eventDuration = 60f;
        /// <summary>
        /// Names already accepted; their count picks the closing message.
        /// </summary>
        private HashSet<string> _praisedPlayers = new HashSet<string>();

        public PraiseOdinEvent()
        {
            // A global event with weight 9 that needs no target player.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 9,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        public override bool CanStart()
        {
            // Also needs the plugin's EnablePraiseOdin setting to be on.
            return base.CanStart() && AuroraEventManagerPlugin.EnablePraiseOdin.Value;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            _praisedPlayers.Clear();

            string message = "<color=#FFD700>[PRAISE ODIN]</color> Odin watches over you! <color=#FFFF00>SHOUT 'Praise Odin'</color> within <color=#FF6600>60 seconds</color> to instantly smelt all ores in your inventory!";
            
            SendEventShout(message);

            Debug.Log("[AuroraEventManager] Praise Odin event started");
        }

        protected override void OnEventStop()
        {
            int praisedCount = _praisedPlayers.Count;
            
            // A count of zero selects the disappointed message instead of the blessing count.
            if (praisedCount > 0)
            {
                SendEventShout($"<color=#FFD700>[PRAISE ODIN]</color> Odin has blessed <color=#FFFF00>{praisedCount}</color> vikings with his forge magic!");
            }
            else
            {
                SendEventShout("<color=#FFD700>[PRAISE ODIN]</color> None praised Odin... The Allfather is disappointed.");
            }

            // Notify core that event ended
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Check if time is up
            if (Time.time - _eventStartTime >= _eventDuration)
            {
                // With a start at 100, this stops on the first update at or after Time.time 160.
                Stop();
            }
        }

        // Called when a player shouts "Praise Odin"
        public override void OnPlayerChat(string playerName, string message)
        {
            // The duplicate check happens before any parsing, so a blessed player's later messages
            // are ignored.
            if (_praisedPlayers.Contains(playerName)) return;
            
            string lowerMsg = message.ToLower().Trim();
            if (lowerMsg.Contains("praise odin") || lowerMsg.Contains("praise odinn") || lowerMsg == "praise odin!")
            {
                // The name is recorded before the lookup, so it stays used even when no peer with
                // that name is found.
                _praisedPlayers.Add(playerName);
                
                // Find player and queue RPC ore conversion
                ConvertOresForPlayer(playerName);
                
                SendEventShout($"<color=#FFD700>[PRAISE ODIN]</color> <color=#FFFF00>{playerName}</color> has been blessed! All ores transmuted to ingots!");
            }
        }

        private void ConvertOresForPlayer(string playerName)
        {
            // Get player's UID from network peers
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return;
            
            foreach (var peer in peers)
            {
                // The first peer whose display name matches gets the request, which is sent by uid
                // and not by name.
                if (peer != null && peer.m_playerName == playerName)
                {
                    // Queue RPC to the client
                    RewardHandler.ConvertOresForPlayer(peer.m_uid);
                    Debug.Log($"[AuroraEventManager] Sent ore conversion RPC to {playerName}");
                    break;
                }
            }
        }

        // Ore to Ingot conversion (using Valheim internal names)
        private static readonly Dictionary<string, string> OreToIngot = new Dictionary<string, string>
        {
            { "CopperOre", "Copper" },
            { "TinOre", "Tin" },
            { "IronScrap", "Iron" },
            { "SilverOre", "Silver" },
            { "BlackMetalScite", "BlackMetal" },
            { "FlametalOreNew", "FlametalNew" },
            { "FlametalOre", "Flametal" }
        };
    }
}
