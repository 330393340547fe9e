/*
 * Runs a three-phase fishing contest that OnEventUpdate drives from one deadline field. During a
 * two-minute registration, players who shout GO are recorded along with where they stand. They are
 * then teleported near a fixed spot for a 30-second countdown, and are then given five minutes in
 * which OnPlayerCaughtFish tallies their catches. Each phase method sets _phase and _phaseEndTime,
 * and the update switch compares the remaining time against announcement marks before handing over
 * to the next phase method. At the end the top counts are announced, the top two receive crate
 * items, players are teleported back to their saved positions, and the event stops.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Fishing Tournament - Multi-phase event with registration, preparation, and fishing
    /// </summary>
    public class FishingTournamentEvent : BaseEvent
    {
        public override string EventId => "fishing_tournament";
        public override string EventName => "Fishing Tournament";

        /// <summary>
        /// Ended is both the starting value and the value after a stop, so the chat and catch
        /// handlers ignore input outside a running tournament.
        /// </summary>
        private enum TournamentPhase { Registration, Preparation, Fishing, Ended }
        private TournamentPhase _phase = TournamentPhase.Ended;
        private float _phaseEndTime;
        /// <summary>
        /// Remaining time seen by the previous update, kept so each announcement mark is detected
        /// on the one update that crosses it.
        /// </summary>
        private float _lastTimeLeft;
        
        /// <summary>
        /// A player gets an entry only on their first counted catch, so registrants who catch
        /// nothing never appear in the ranking.
        /// </summary>
        private Dictionary<string, int> _fishCaught = new Dictionary<string, int>();
        /// <summary>
        /// Filled at registration; a player whose character data could not be found gets no entry
        /// and is not teleported back at the end.
        /// </summary>
        private Dictionary<string, Vector3> _originalPositions = new Dictionary<string, Vector3>();
        private HashSet<string> _registeredPlayers = new HashSet<string>();

        private const float REGISTRATION_TIME = 120f; // 2 minutes
        private const float PREP_TIME = 30f; // 30 seconds
        private const float FISHING_TIME = 300f; // 5 minutes

        // Fishing spot position
        private static readonly Vector3 FishingSpotPosition = new Vector3(-7171f, 32f, 9920f);

        public FishingTournamentEvent()
        {
        }

        protected override void OnEventStart()
        {
            // All three collections are reset so nothing carries over from an earlier run of the
            // same event object.
            _fishCaught.Clear();
            _originalPositions.Clear();
            _registeredPlayers.Clear();
            _phase = TournamentPhase.Registration;
            // Time.time is in seconds, so a start at 500 sets the registration deadline to 620.
            _phaseEndTime = Time.time + REGISTRATION_TIME;

            string message = $"<color=#00BFFF>[FISHING TOURNAMENT]</color> <color=#FFD700>Fishing Tournament</color> registration is now OPEN! <color=#FFFF00>SHOUT 'GO' to register!</color> Registration closes in <color=#FF6600>2 minutes!</color>";
            
            SendEventShout(message);
            Debug.Log($"[AuroraEventManager] Fishing Tournament registration started");
        }

        protected override void OnEventUpdate()
        {
            // With a deadline of 620 and Time.time at 561, timeLeft is 59.
            float timeLeft = _phaseEndTime - Time.time;
            // The last update's timeLeft: each mark fires on the one update that crosses it.
            float before = _lastTimeLeft; _lastTimeLeft = timeLeft;

            switch (_phase)
            {
                case TournamentPhase.Registration:
                    // For example, before = 60.2 and timeLeft = 59.9 fires the notice; on the next
                    // update before is 59.9, so it does not repeat.
                    if (timeLeft <= 60f && before > 60f)
                    {
                        SendEventShout("<color=#00BFFF>[FISHING]</color> 1 minute left to register! SHOUT 'GO' to join!");
                    }
                    if (timeLeft <= 0f)
                    {
                        // At least two registrants are needed; otherwise the tournament is
                        // cancelled without teleporting anyone.
                        if (_registeredPlayers.Count < 2)
                        {
                            SendEventShout("<color=#00BFFF>[FISHING]</color> Not enough participants. Tournament cancelled.");
                            // The return skips the rest of this update once the event has been
                            // stopped.
                            Stop();
                            return;
                        }
                        // After the phase changes, the next update's before still holds this
                        // update's non-positive value, so no mark can fire on the first update of
                        // a new phase.
                        StartPreparation();
                    }
                    break;

                case TournamentPhase.Preparation:
                    if (timeLeft <= 10f && before > 10f)
                    {
                        SendEventShout("<color=#00BFFF>[FISHING]</color> 10 seconds until tournament begins!");
                    }
                    // Each countdown number has its own crossing test, so a single long update
                    // that jumps past several marks sends each of those shouts.
                    if (timeLeft <= 3f && before > 3f) SendEventShout("<color=#FFFF00>[FISHING]</color> 3...");
                    if (timeLeft <= 2f && before > 2f) SendEventShout("<color=#FFFF00>[FISHING]</color> 2...");
                    if (timeLeft <= 1f && before > 1f) SendEventShout("<color=#FFFF00>[FISHING]</color> 1...");
                    if (timeLeft <= 0f)
                    {
                        StartFishing();
                    }
                    break;

                case TournamentPhase.Fishing:
                    // Same crossing pattern as registration, with marks at 60 and 30 seconds
                    // before the end of fishing.
                    if (timeLeft <= 60f && before > 60f)
                    {
                        SendEventShout("<color=#00BFFF>[FISHING]</color> 1 minute remaining!");
                    }
                    if (timeLeft <= 30f && before > 30f)
                    {
                        SendEventShout("<color=#00BFFF>[FISHING]</color> 30 seconds remaining!");
                    }
                    if (timeLeft <= 0f)
                    {
                        // EndTournament ranks the players, rewards them, teleports them back and
                        // stops the event.
                        EndTournament();
                    }
                    break;
            }
        }

        protected override void OnEventStop()
        {
            // Forcing Ended here means late chat messages and catch reports are ignored even when
            // the event is stopped from outside.
            _phase = TournamentPhase.Ended;
        }

        public override void OnPlayerChat(string playerName, string message)
        {
            // Registration is accepted only in its own phase.
            if (_phase != TournamentPhase.Registration) return;

            // The message is trimmed and upper-cased before an exact comparison, so " go " counts
            // but "go now" does not; a null message gives null and is ignored.
            string upperMsg = message?.Trim()?.ToUpper();
            if (upperMsg == "GO")
            {
                // A repeated GO is ignored silently, with no second announcement and no second
                // saved position.
                if (_registeredPlayers.Contains(playerName)) return;

                _registeredPlayers.Add(playerName);
                // The spot recorded at registration is the one the player returns to when the
                // tournament ends.
                SavePlayerPosition(playerName);
                SendEventShout($"<color=#00BFFF>[FISHING]</color> <color=#FFFF00>{playerName}</color> registered! ({_registeredPlayers.Count} participants)");
                Debug.Log($"[AuroraEventManager] {playerName} registered for fishing tournament");
            }
        }

        /// <summary>
        /// Public entry point for catch reports; it counts only during the Fishing phase and only
        /// for registered names.
        /// </summary>
        public void OnPlayerCaughtFish(string playerName)
        {
            if (_phase != TournamentPhase.Fishing) return;
            if (!_registeredPlayers.Contains(playerName)) return;

            // Creates the entry at zero so that the increment below yields 1 on the first catch.
            if (!_fishCaught.ContainsKey(playerName))
                _fishCaught[playerName] = 0;

            _fishCaught[playerName]++;
            SendEventShout($"<color=#00BFFF>[FISHING]</color> <color=#FFFF00>{playerName}</color> caught a fish! (Total: {_fishCaught[playerName]})");
            Debug.Log($"[AuroraEventManager] {playerName} caught fish #{_fishCaught[playerName]}");
        }

        private void SavePlayerPosition(string playerName)
        {
            // The player is matched by display name against connected peers, and the search stops
            // at the first peer with that name.
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                {
                    ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                    if (zdo != null)
                    {
                        _originalPositions[playerName] = zdo.GetPosition();
                        Debug.Log($"[AuroraEventManager] Saved position for {playerName}: {_originalPositions[playerName]}");
                    }
                    // The search ends at the matching peer even when its character data is
                    // missing, and in that case no position is stored.
                    break;
                }
            }
        }

        private void StartPreparation()
        {
            _phase = TournamentPhase.Preparation;
            // The preparation deadline is 30 seconds from now.
            _phaseEndTime = Time.time + PREP_TIME;

            // Teleport all registered players to fishing spot
            foreach (string playerName in _registeredPlayers)
            {
                // Add random offset so players don't overlap
                Vector3 spawnPos = FishingSpotPosition + Random.insideUnitSphere * 5f;
                // insideUnitSphere scaled by 5 moves each player up to 5 units from the spot in
                // any direction, vertical included.
                RewardHandler.TeleportPlayerByName(playerName, spawnPos);
            }

            SendEventShout($"<color=#00BFFF>[FISHING TOURNAMENT]</color> <color=#FFD700>{_registeredPlayers.Count} participants</color> teleported to fishing spot! " +
                          $"<color=#FFFF00>30 seconds to prepare!</color> Equip your bait and find a spot!");
            Debug.Log($"[AuroraEventManager] Fishing tournament preparation started with {_registeredPlayers.Count} players");
        }

        private void StartFishing()
        {
            _phase = TournamentPhase.Fishing;
            // Fishing lasts 300 seconds from the moment this runs.
            _phaseEndTime = Time.time + FISHING_TIME;

            SendEventShout("<color=#00FF00>[FISHING TOURNAMENT BEGINS!]</color> You have <color=#FFD700>5 minutes</color> to catch as many fish as possible! GO!");
            Debug.Log("[AuroraEventManager] Fishing tournament started!");
        }

        private void EndTournament()
        {
            // Setting Ended first stops any catch report that arrives during the wrap-up from
            // changing the counts.
            _phase = TournamentPhase.Ended;

            // Rank players by fish caught
            var sortedFish = _fishCaught.OrderByDescending(x => x.Value).ToList();

            SendEventShout("<color=#00BFFF>[FISHING TOURNAMENT ENDED!]</color>");

            // The ranking is empty when no registered player caught a fish; the return teleport
            // still runs afterwards.
            if (sortedFish.Count == 0)
            {
                SendEventShout("<color=#00BFFF>[FISHING]</color> No fish were caught! Better luck next time!");
            }
            else
            {
                // Rank 1
                var first = sortedFish[0];
                // OrderByDescending is stable, so tied counts keep the order the dictionary yields
                // them in.
                SendEventShout($"<color=#FFD700>1ST PLACE:</color> <color=#FFFF00>{first.Key}</color> with {first.Value} fish! Wins <color=#FFD700>3x Gold Ingot</color>!");
                // The crate is keyed by the lower-cased, trimmed player name.
                string normalized1 = first.Key.ToLower().Trim();
                ActivityCrateManager.Instance?.AddItemToCrate(normalized1, "GoldIngot", 3);

                // Second place needs at least two players with catches; third place is announced
                // but gets no item.
                if (sortedFish.Count >= 2)
                {
                    // Rank 2
                    var second = sortedFish[1];
                    SendEventShout($"<color=#C0C0C0>2ND PLACE:</color> <color=#FFFF00>{second.Key}</color> with {second.Value} fish! Wins <color=#00FF00>1x Veridium</color>!");
                    string normalized2 = second.Key.ToLower().Trim();
                    ActivityCrateManager.Instance?.AddItemToCrate(normalized2, "Veridium", 1);
                }

                if (sortedFish.Count >= 3)
                {
                    // Rank 3
                    var third = sortedFish[2];
                    SendEventShout($"<color=#CD7F32>3RD PLACE:</color> <color=#FFFF00>{third.Key}</color> with {third.Value} fish!");
                }
            }

            // Teleport all back
            foreach (var kvp in _originalPositions)
            {
                // Every player with a saved position is sent back, including those who caught
                // nothing.
                RewardHandler.TeleportPlayerByName(kvp.Key, kvp.Value);
            }

            SendEventShout("<color=#00BFFF>[FISHING]</color> All participants have been returned to their original locations. Check your <color=#00FFFF>Activity Crate</color> for rewards!");

            // Stop runs OnEventStop, which sets Ended again.
            Stop();
        }

        /// <summary>
        /// Triggering also requires HasMinPlayers(2), which matches the two-registrant minimum
        /// checked when registration closes.
        /// </summary>
        public override bool CanTrigger() => base.CanTrigger() && HasMinPlayers(2);
    }
}
