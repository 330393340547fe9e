/*
 * Opens a 15-second window in which any player who shouts GO is teleported once to a fixed Academy
 * coordinate. OnEventStart clears the list of travellers and opens the window. OnEventUpdate stops
 * the event once the deadline passes, and OnEventStop closes the window and announces how many
 * players went.
 */
using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Free Teleport to Academy - Type 'GO' to teleport to Academy
    /// </summary>
    public class FreeTeleportAcademyEvent : BaseEvent
    {
        public override string EventId => "teleport_academy";
        public override string EventName => "Free Teleport to Academy";

        /// <summary>
        /// Absolute Time.time deadline, set when the event starts.
        /// </summary>
        private float _eventEndTime;
        /// <summary>
        /// Names of players already teleported; its count is reported when the event stops.
        /// </summary>
        private HashSet<string> _teleportedPlayers = new HashSet<string>();
        /// <summary>
        /// Gates the chat handler; it is true only between start and stop.
        /// </summary>
        private bool _isAccepting = false;

        // Academy position
        private static readonly Vector3 AcademyPosition = new Vector3(-8528f, 1073f, 15875f);

        public FreeTeleportAcademyEvent()
        {
        }

        protected override void OnEventStart()
        {
            _teleportedPlayers.Clear();
            _eventEndTime = Time.time + 15f; // 15 second window
            _isAccepting = true;

            string message = "<color=#00FFFF>[FREE TELEPORT]</color> Free teleport to <color=#FFD700>Academy</color>! <color=#FFFF00>SHOUT 'GO' to travel!</color> You have <color=#FF6600>15 seconds!</color>";
            
            SendEventShout(message);
            Debug.Log($"[AuroraEventManager] Free Teleport to Academy started");
        }

        protected override void OnEventUpdate()
        {
            // Checked on every update, so the event stops on the first update at or after the
            // deadline.
            if (Time.time >= _eventEndTime)
            {
                Stop();
            }
        }

        protected override void OnEventStop()
        {
            // The window closes before the announcement, so GO messages after stop are ignored.
            _isAccepting = false;
            
            string message = $"<color=#00FFFF>[FREE TELEPORT]</color> Teleport to Academy has ended. {_teleportedPlayers.Count} vikings traveled!";
            SendEventShout(message);
        }

        public override void OnPlayerChat(string playerName, string message)
        {
            if (!_isAccepting) return;
            
            string upperMsg = message?.Trim()?.ToUpper();
            // The message is trimmed and upper-cased, then compared exactly, so only a bare "go"
            // in any case is accepted; null is ignored.
            if (upperMsg == "GO")
            {
                // Each name travels at most once per window.
                if (_teleportedPlayers.Contains(playerName)) return;
                
                _teleportedPlayers.Add(playerName);
                RewardHandler.TeleportPlayerByName(playerName, AcademyPosition);
                Debug.Log($"[AuroraEventManager] Teleported {playerName} to Academy");
            }
        }

        /// <summary>
        /// Also requires HasMinPlayers(1).
        /// </summary>
        public override bool CanTrigger() => base.CanTrigger() && HasMinPlayers(1);
    }

}
