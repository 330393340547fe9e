using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Dancing Ritual Event - All players must dance to clear the weather
    /// </summary>
    public class DancingRitualEvent : BaseEvent
    {
        public override string EventId => "dancing_ritual";
        public override string EventName => "Dancing Ritual";

        // Event state
        private float _eventStartTime;
        /// <summary>
        /// Players have 60 seconds to finish, checked every 2 seconds.
        /// </summary>
        private float _eventDuration = 60f; // 60 seconds to complete
        private float _lastCheckTime;

        // Track dancing players
        private HashSet<string> _dancingPlayers = new HashSet<string>();
        private bool _ritualComplete = false;

        public DancingRitualEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 5,
                MinPlayers = 3,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        public override bool CanStart()
        {
            if (!base.CanStart()) return false;
            if (!AuroraEventManagerPlugin.EnableDancingRitual.Value) return false;

            // Need at least 3 active (non-AFK) players
            int activeCount = GetActivePlayerCount();
            // Repeats the MinPlayers rule, but counts only players who are not AFK.
            return activeCount >= 3;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            _lastCheckTime = Time.time;
            _dancingPlayers.Clear();
            _ritualComplete = false;

            string msg = "<color=#FF00FF>[DANCING RITUAL]</color> The gods demand a dance! <color=#FFFF00>All active players must dance</color> to clear the weather! Use <color=#00FF00>/dance</color> emote!";
            SendEventShout(msg);

            Debug.Log("[AuroraEventManager] Dancing Ritual started");
        }

        protected override void OnEventStop()
        {
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Once complete, updates do nothing until Stop takes effect.
            if (_ritualComplete) return;

            // Check timeout
            if (Time.time - _eventStartTime >= _eventDuration)
            {
                // Ritual failed - gods are angry!
                string failedMsg = "<color=#FF00FF>[DANCING RITUAL]</color> The ritual failed! The gods are displeased...";
                SendEventShout(failedMsg);
                Stop();
                return;
            }

            // Check dancing status every 2 seconds (ZDO search is O(n) - do not call per-frame)
            if (Time.time - _lastCheckTime >= 2f)
            {
                _lastCheckTime = Time.time;
                CheckDancingStatus();
            }
        }

        /// <summary>
        /// Count how many active players are dancing and check if all are dancing
        /// </summary>
        private void CheckDancingStatus()
        {
            // The set is rebuilt on every check, so players who stop dancing no longer count.
            _dancingPlayers.Clear();
            int activeCount = 0;

            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return;

            foreach (ZNetPeer peer in peers)
            {
                if (peer == null) continue;

                // Skip AFK players - they never need to dance
                if (PlayerBehaviorTracker.Instance.IsPlayerAFK(peer.m_uid)) continue;

                activeCount++;

                if (IsPlayerDancing(peer))
                {
                    _dancingPlayers.Add(peer.m_playerName);
                }
            }

            // Victory: every active player is dancing
            if (activeCount == 0) return;

            int dancingCount = _dancingPlayers.Count;

            // Success needs every active player dancing at the same 2-second check.
            if (dancingCount >= activeCount)
            {
                _ritualComplete = true;
                ClearWeather();
                string successMsg = "<color=#FF00FF>[DANCING RITUAL]</color> <color=#00FF00>The ritual is complete!</color> The gods have blessed you with clear skies!";
                SendEventShout(successMsg);
                Stop();
            }
            else
            {
                // Progress message every 15 seconds
                float remainingTime = _eventDuration - (Time.time - _eventStartTime);
                // The message appears only when a check's remaining time, truncated, is a multiple
                // of 15. Example: 45.3s shows; 44.1s does not.
                if ((int)remainingTime % 15 == 0)
                {
                    string progressMsg = $"<color=#FF00FF>[DANCING RITUAL]</color> <color=#FFFF00>{dancingCount}/{activeCount}</color> players are dancing. Come on, shake it! ({remainingTime:F0}s left)";
                    SendEventShout(progressMsg);
                }
            }
        }

        /// <summary>
        /// Check if a player is dancing by checking ZDO emote state
        /// </summary>
        private bool IsPlayerDancing(ZNetPeer peer)
        {
            if (peer == null) return false;

            // Check player emote state
            ZDOID playerZdoID = peer.m_characterID;
            if (playerZdoID.IsNone()) return false;

            ZDO playerZdo = ZDOMan.instance?.GetZDO(playerZdoID);
            if (playerZdo == null) return false;

            // Check current animation/emote
            string currentEmote = playerZdo.GetString("emote", "");
            int emoteID = playerZdo.GetInt("emoteID", 0);

            // Dance emote IDs: "dance" or emoteID 4
            return currentEmote.ToLower().Contains("dance") || emoteID == 4;
        }

        /// <summary>
        /// Clear weather by forcing the clear environment.
        /// </summary>
        private void ClearWeather()
        {
            if (EnvMan.instance != null)
            {
                // Setting the debug environment forces clear weather. Nothing here resets it
                // afterwards.
                EnvMan.instance.m_debugEnv = "Clear";
                Debug.Log("[AuroraEventManager] Weather cleared by dancing ritual!");
            }
        }

        /// <summary>
        /// Get count of active (non-AFK) players on the server
        /// </summary>
        private int GetActivePlayerCount()
        {
            int count = 0;
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return 0;

            foreach (ZNetPeer peer in peers)
            {
                if (peer != null && !PlayerBehaviorTracker.Instance.IsPlayerAFK(peer.m_uid))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
