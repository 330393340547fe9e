/*
 * Provides a base for short "free teleport" events plus five subclasses that each supply a
 * location label, fixed world coordinates and a config toggle. On start, the base announces the
 * offer and records the start time. During the 15-second window, each player who chats exactly
 * "GO" (any case, surrounding spaces ignored) is recorded once, teleported and announced. The
 * update timer then stops the event, and stopping shouts how many names were recorded before
 * notifying EventManagerCore that the event ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    // ==================== Teleport Events Base Class ====================
    public abstract class BaseTeleportEvent : BaseEvent
    {
        protected abstract string LocationName { get; }
        protected abstract Vector3 TeleportPosition { get; }

        private float _eventStartTime;
        /// <summary>
        /// Used for both the timeout and the announcement text, so changing it keeps the two
        /// consistent.
        /// </summary>
        private float _eventDuration = 15f;
        /// <summary>
        /// Tracks names that already said GO, so repeats in the same window are ignored. It is
        /// cleared on each start so a name can travel again in the next event.
        /// </summary>
        private HashSet<string> _teleportedPlayers = new HashSet<string>();

        public BaseTeleportEvent()
        {
            // Every subclass inherits this config: a global event with weight 9, a minimum of 1
            // player and no target player.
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
            _eventStartTime = Time.time;
            _teleportedPlayers.Clear();

            string announcement = $"<color=#00FFFF>[FREE TELEPORT]</color> Free teleport to <color=#FFD700>{LocationName}</color>! " +
                                  $"<color=#FFFF00>SHOUT 'GO' to travel!</color> You have <color=#FF6600>{_eventDuration} seconds!</color>";
            SendEventShout(announcement);

            Debug.Log($"[AuroraEventManager] Free Teleport to {LocationName} started");
        }

        protected override void OnEventStop()
        {
            // The count is the number of recorded names. A name is recorded even when
            // TeleportPlayer finds no matching peer.
            SendEventShout($"<color=#00FFFF>[FREE TELEPORT]</color> Teleport to {LocationName} has ended. {_teleportedPlayers.Count} vikings traveled!");
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            if (Time.time - _eventStartTime >= _eventDuration)
            {
                Stop();
            }
        }

        public override void OnPlayerChat(string playerName, string message)
        {
            // Trimming and upper-casing let "go", " Go " and "GO" all match.
            string upperMessage = message.Trim().ToUpperInvariant();

            // Any other text, such as "GO!" or "go now", fails the exact comparison.
            if (upperMessage == "GO" && !_teleportedPlayers.Contains(playerName))
            {
                // The name is recorded and announced before the teleport lookup, whether or not a
                // peer is found.
                _teleportedPlayers.Add(playerName);
                TeleportPlayer(playerName, TeleportPosition);

                string msg = $"<color=#00FFFF>[TELEPORT]</color> <color=#FFFF00>{playerName}</color> has teleported to <color=#FFD700>{LocationName}</color>!";
                SendEventShout(msg);

                Debug.Log($"[AuroraEventManager] Teleported {playerName} to {LocationName} at {TeleportPosition}");
            }
        }

        /// <summary>
        /// Finds the first connected peer whose player name matches exactly, case-sensitively, and
        /// teleports that peer by its uid through RewardHandler. If there is no ZNet instance or no
        /// match, it returns without moving anyone.
        /// </summary>
        private void TeleportPlayer(string playerName, Vector3 position)
        {
            if (ZNet.instance == null) return;
            var peers = ZNet.instance.GetPeers();
            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                {
                    RewardHandler.TeleportPlayer(peer.m_uid, position);
                    return;
                }
            }
        }
    }

    // ==================== Teleport Haldor Event ====================
    public class TeleportHaldorEvent : BaseTeleportEvent
    {
        public override string EventId => "teleport_haldor";
        public override string EventName => "Free Teleport to Haldor";

        protected override string LocationName => "Haldor the Trader";
        /// <summary>
        /// A fixed world position, returned as a new vector on every read.
        /// </summary>
        protected override Vector3 TeleportPosition => new Vector3(1613f, 40f, -3722f);

        /// <summary>
        /// Combines the base start conditions with this location's own toggle, so each destination
        /// can be disabled on its own.
        /// </summary>
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableTeleportHaldor.Value;
        }
    }

    // ==================== Teleport Hildir Event ====================
    public class TeleportHildirEvent : BaseTeleportEvent
    {
        public override string EventId => "teleport_hildir";
        public override string EventName => "Free Teleport to Hildir";

        protected override string LocationName => "Hildir the Merchant";
        protected override Vector3 TeleportPosition => new Vector3(512f, 50f, 1472f);

        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableTeleportHildir.Value;
        }
    }

    // ==================== Teleport Chokepoint A Event ====================
    public class TeleportChokepointAEvent : BaseTeleportEvent
    {
        public override string EventId => "teleport_chokepoint_a";
        public override string EventName => "Free Teleport to Chokepoint A";

        protected override string LocationName => "Chokepoint A";
        protected override Vector3 TeleportPosition => new Vector3(389f, 35f, -389f);

        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableTeleportChokepointA.Value;
        }
    }

    // ==================== Teleport Chokepoint B Event ====================
    public class TeleportChokepointBEvent : BaseTeleportEvent
    {
        public override string EventId => "teleport_chokepoint_b";
        public override string EventName => "Free Teleport to Chokepoint B";

        protected override string LocationName => "Chokepoint B";
        protected override Vector3 TeleportPosition => new Vector3(356f, 31f, 5099f);

        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableTeleportChokepointB.Value;
        }
    }

    // ==================== Teleport Chokepoint C Event ====================
    public class TeleportChokepointCEvent : BaseTeleportEvent
    {
        public override string EventId => "teleport_chokepoint_c";
        public override string EventName => "Free Teleport to Chokepoint C";

        protected override string LocationName => "Chokepoint C";
        protected override Vector3 TeleportPosition => new Vector3(389f, 46f, -3644f);

        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableTeleportChokepointC.Value;
        }
    }
}
