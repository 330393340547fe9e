/*
 * Runs a server-side PvP duel matchmaker that handles one duel at a time. A client's routed
 * "AEM_DuelRequest" RPC reaches RPC_OnDuelRequest, which looks up the sender's position and passes
 * it to OnPlayerRequestDuel. The first requester opens a search, and a second, different requester
 * completes the pair, so StartDuel teleports both to a fixed arena point and turns on immunity.
 * Update then runs a 30-second preparation countdown, lifts immunity and polls both players'
 * health until EndDuel hands out rewards, sends the players back and clears state through
 * ResetDuel. Initialize must run on the server before any request is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// PvP Duel System - Players can request to duel another player
    /// </summary>
    public class PvPDuelEvent : MonoBehaviour
    {
        /// <summary>
        /// Holds the single live instance. Initialize will not create a second one, and Shutdown
        /// nulls it so Initialize can run again.
        /// </summary>
        private static PvPDuelEvent _instance;

        private static readonly Vector3 ColosseumPosition = new Vector3(-4591, 105, -16783);
        private static readonly string[] RewardItems = { "Coins", "Ruby", "Amber", "AmberPearl", "SilverNecklace", "SurtlingCore", "Crystal" };

        /// <summary>
        /// Seconds a lone requester waits for an opponent before CancelSearch drops the request.
        /// </summary>
        private const float SEARCH_TIMEOUT = 120f;
        private const float PREP_TIME = 30f;
        /// <summary>
        /// Multiplied by 60 to give a 3600-second cooldown. It is also the divisor that turns
        /// cooldown seconds into the minutes shown to players.
        /// </summary>
        private const float COOLDOWN_MINUTES = 60f;

        private bool _isSearching = false;
        private bool _isDueling = false;
        private float _searchStartTime;
        private float _prepStartTime;
        /// <summary>
        /// Starting far in the past puts Time.time minus this well over 3600, so the first request
        /// finds no cooldown. ResetDuel(false) restores this value to skip the cooldown.
        /// </summary>
        private float _lastDuelEndTime = -999999f;

        private DuelParticipant _player1;
        private DuelParticipant _player2;

        /// <summary>
        /// One flag per countdown number, so each number is announced only once even though Update
        /// runs every frame. StartDuel clears them for the next duel.
        /// </summary>
        private bool _announcedCountdown3 = false;
        private bool _announcedCountdown2 = false;
        private bool _announcedCountdown1 = false;
        private bool _duelStarted = false;

        public static PvPDuelEvent Instance => _instance;

        public static void Initialize()
        {
            if (_instance != null) return;
            // Only the server creates the component, so clients never register the request
            // handler.
            if (ZNet.instance?.IsServer() != true) return;

            var go = new GameObject("AEM_PvPDuel");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<PvPDuelEvent>();

            try
            {
                // Register duel request RPC handler on server
                ZRoutedRpc.instance.Register<string>("AEM_DuelRequest", RPC_OnDuelRequest);
                Debug.Log("[AuroraEventManager] PvP Duel system initialized.");
            }
            catch (Exception ex)
            {
                // A failed registration is only logged. The instance stays assigned, so a later
                // Initialize returns early and does not retry.
                Debug.Log("[AuroraEventManager] Duel RPC registration: " + ex.Message);
            }
        }

        public static void Shutdown()
        {
            if (_instance != null)
            {
                Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        /// <summary>
        /// RPC handler for duel requests from clients
        /// </summary>
        private static void RPC_OnDuelRequest(long senderUID, string playerName)
        {
            // Requests that arrive before Initialize or after Shutdown are dropped. A null
            // EnablePvPDuel entry counts as enabled.
            if (_instance == null) return;
            // SpecialEvents/EnablePvPDuel off: "pvp?" requests are ignored.
            if (AuroraEventManagerPlugin.EnablePvPDuel != null && !AuroraEventManagerPlugin.EnablePvPDuel.Value) return;

            // The position comes from the sender's character ZDO, found by peer UID. If the peer
            // or its ZDO is missing, the position stays Vector3.zero and is still stored as the
            // return point.
            Vector3 playerPos = Vector3.zero;
            var peers = ZNet.instance?.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer != null && peer.m_uid == senderUID)
                    {
                        var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                        if (zdo != null)
                        {
                            playerPos = zdo.GetPosition();
                        }
                        break;
                    }
                }
            }

            // The name is the RPC argument as sent, while the UID and the position come from the
            // server's own lookup.
            _instance.OnPlayerRequestDuel(playerName, senderUID, playerPos);
        }

        private void Update()
        {
            if (ZNet.instance?.IsServer() != true) return;

            if (_isSearching && !_isDueling)
            {
                if (Time.time - _searchStartTime > SEARCH_TIMEOUT)
                {
                    CancelSearch();
                }
            }

            // Both fighters must be set. EndDuel clears them, which stops this block from the next
            // frame on.
            if (_isDueling && _player1 != null && _player2 != null)
            {
                float elapsed = Time.time - _prepStartTime;
                if (elapsed < PREP_TIME)
                {
                    float remaining = PREP_TIME - elapsed;
                    // Each branch covers a one-second band of the remaining time; for example, 2.5
                    // s left matches only the "3..." branch. The flags stop repeats on later
                    // frames in the same band.
                    if (remaining <= 3 && remaining > 2 && !_announcedCountdown3)
                    {
                        AnnounceGlobal("<color=#FFFF00>[DUEL]</color> 3...");
                        _announcedCountdown3 = true;
                    }
                    else if (remaining <= 2 && remaining > 1 && !_announcedCountdown2)
                    {
                        AnnounceGlobal("<color=#FFFF00>[DUEL]</color> 2...");
                        _announcedCountdown2 = true;
                    }
                    else if (remaining <= 1 && !_announcedCountdown1)
                    {
                        AnnounceGlobal("<color=#FFFF00>[DUEL]</color> 1...");
                        _announcedCountdown1 = true;
                    }
                }
                else if (!_duelStarted)
                {
                    _duelStarted = true;
                    AnnounceGlobal("<color=#FF0000>[DUEL BEGINS]</color> " + _player1.Name + " vs " + _player2.Name + " - FIGHT!");
                    SetPlayerImmunity(_player1.UID, false);
                    SetPlayerImmunity(_player2.UID, false);
                }

                if (_duelStarted)
                {
                    // Polled every frame once the fight begins, until a death ends the duel.
                    CheckForWinner();
                }
            }
        }

        public void OnPlayerRequestDuel(string playerName, long playerUID, Vector3 playerPosition)
        {
            Debug.Log($"[AuroraEventManager] Duel request from {playerName} (UID: {playerUID})");

            // The cooldown is checked before the in-progress and search states, so for an hour
            // after a duel every request gets only the cooldown message.
            float timeSinceDuel = Time.time - _lastDuelEndTime;
            float remainingCooldown = (COOLDOWN_MINUTES * 60f) - timeSinceDuel;

            if (remainingCooldown > 0)
            {
                // Turns seconds into whole minutes, rounded up: 1830 s left gives 30.5, shown as
                // 31.
                int minutes = Mathf.CeilToInt(remainingCooldown / COOLDOWN_MINUTES);
                RewardHandler.SendMessageToPlayer(playerUID, $"<color=#FFFF00>[DUEL]</color> Duel is on cooldown. {minutes} minutes remaining.");
            }
            else if (_isDueling)
            {
                RewardHandler.SendMessageToPlayer(playerUID, "<color=#FFFF00>[DUEL]</color> A duel is already in progress!");
            }
            else if (_isSearching)
            {
                // A repeat request from the searcher's own UID is refused. Any other UID completes
                // the pair and starts the duel at once.
                if (_player1 != null && _player1.UID == playerUID)
                {
                    RewardHandler.SendMessageToPlayer(playerUID, "<color=#FFFF00>[DUEL]</color> You are already looking for an opponent!");
                }
                else
                {
                    _player2 = new DuelParticipant { Name = playerName, UID = playerUID, OriginalPosition = playerPosition };
                    StartDuel();
                }
            }
            else
            {
                // With nothing running, the requester opens the search, and the SEARCH_TIMEOUT
                // clock in Update starts now.
                _player1 = new DuelParticipant { Name = playerName, UID = playerUID, OriginalPosition = playerPosition };
                _isSearching = true;
                _searchStartTime = Time.time;
                AnnounceGlobal("<color=#FFFF00>[DUEL]</color> <color=#00FFFF>" + playerName + "</color> is looking for a duel opponent! Shout 'pvp?' to accept!");
                Debug.Log("[AuroraEventManager] Duel search started by " + playerName);
            }
        }

        private void StartDuel()
        {
            _isSearching = false;
            _isDueling = true;
            _prepStartTime = Time.time;
            _duelStarted = false;
            _announcedCountdown3 = false;
            _announcedCountdown2 = false;
            _announcedCountdown1 = false;

            AnnounceGlobal("<color=#FF00FF>[DUEL MATCHED]</color> " + _player1.Name + " vs " + _player2.Name + "! Teleporting to Colosseum...");

            // Both fighters land at the fixed arena point, 10 units apart on x, before immunity is
            // sent.
            TeleportPlayer(_player1.UID, ColosseumPosition);
            TeleportPlayer(_player2.UID, ColosseumPosition + new Vector3(10, 0, 0));

            // Enable immunity during 30s preparation period (server-side)
            SetPlayerImmunity(_player1.UID, true);
            SetPlayerImmunity(_player2.UID, true);

            AnnounceGlobal("<color=#FFFF00>[DUEL]</color> 30 second preparation! Immunity active!");

            Debug.Log("[AuroraEventManager] Duel started: " + _player1.Name + " vs " + _player2.Name);
        }

        private void CancelSearch()
        {
            if (_player1 != null)
            {
                AnnounceGlobal("<color=#FFFF00>[DUEL]</color> Search timed out. No opponent found for " + _player1.Name + ".");
            }
            // Passing false clears the cooldown, so a search that found no opponent does not block
            // the next request.
            ResetDuel(false);
            Debug.Log("[AuroraEventManager] Duel search timed out");
        }

        private void CheckForWinner()
        {
            // Both fighters are checked in the same frame, so deaths in the same frame count as a
            // draw rather than a win for whichever was checked first.
            bool p1Dead = IsPlayerDead(_player1.UID);
            bool p2Dead = IsPlayerDead(_player2.UID);

            if (p1Dead && p2Dead)
            {
                EndDuel(null, null, true);
            }
            else if (p1Dead)
            {
                EndDuel(_player2, _player1, false);
            }
            else if (p2Dead)
            {
                EndDuel(_player1, _player2, false);
            }
        }

        private bool IsPlayerDead(long uid)
        {
            var peers = ZNet.instance?.GetPeers();
            // A missing peer list or a fighter whose peer is gone counts as dead, so a disconnect
            // ends the duel as a loss for that player.
            if (peers == null) return true;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_uid == uid)
                {
                    var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                    // If the peer exists but its character ZDO is not found, the player counts as
                    // alive. A ZDO with no health value reads as 100.
                    if (zdo != null)
                    {
                        // Check player health from ZDO
                        float health = zdo.GetFloat("health", 100f);
                        return health <= 0;
                    }
                    return false;
                }
            }
            return true;
        }

        private void EndDuel(DuelParticipant winner, DuelParticipant loser, bool isDraw)
        {
            _isDueling = false;
            // The end time is set before ResetDuel(true), which keeps it and so starts the
            // 60-minute cooldown.
            _lastDuelEndTime = Time.time;

            if (isDraw)
            {
                AnnounceGlobal("<color=#FFFF00>[DUEL]</color> It's a DRAW! Both warriors fell!");
                // A draw gives no reward. Both fighters are sent back to where they stood when
                // they made their requests.
                if (_player1 != null) TeleportPlayer(_player1.UID, _player1.OriginalPosition);
                if (_player2 != null) TeleportPlayer(_player2.UID, _player2.OriginalPosition);
            }
            else if (winner != null && loser != null)
            {
                AnnounceGlobal("<color=#00FF00>[VICTORY]</color> " + winner.Name + " has defeated " + loser.Name + "!");
                GiveWinnerReward(winner);
                TeleportPlayer(winner.UID, winner.OriginalPosition);
                TeleportPlayer(loser.UID, loser.OriginalPosition);
                // Consolation prize: +1 Revive Potion
                StartCoroutine(AnnounceLoserDelayed(loser));
            }

            ResetDuel(true);
            Debug.Log("[AuroraEventManager] Duel ended");
        }

        /// <summary>
        /// Keeps its own reference to the loser, so nulling the fighter fields in ResetDuel does
        /// not affect it. It runs on this component, so destroying the component in Shutdown drops
        /// a prize that is still pending.
        /// </summary>
        private System.Collections.IEnumerator AnnounceLoserDelayed(DuelParticipant loser)
        {
            yield return new WaitForSeconds(10f);
            AnnounceGlobal("<color=#FF6600>[DEFEATED]</color> " + loser.Name + " receives a consolation prize: 1x Revive Potion!");
            GiveItemToPlayer(loser.UID, "RevivePotion", 1);
        }

        private void GiveWinnerReward(DuelParticipant winner)
        {
            // Each entry in RewardItems has equal odds. Range(10, 51) excludes 51, so the amount
            // is 10 to 50.
            string rewardItem = RewardItems[UnityEngine.Random.Range(0, RewardItems.Length)];
            int amount = UnityEngine.Random.Range(10, 51);
            GiveItemToPlayer(winner.UID, rewardItem, amount);
            RewardHandler.SendMessageToPlayer(winner.UID, $"<color=#FFD700>[REWARD]</color> You received {amount}x {rewardItem}!");
        }

        private void GiveItemToPlayer(long uid, string prefabName, int amount)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc != null)
            {
                // Routed to the client with this UID under "AEM_GiveItem". Nothing is sent while
                // ZRoutedRpc.instance is null.
                rpc.InvokeRoutedRPC(uid, "AEM_GiveItem", prefabName, amount);
            }
        }

        private void TeleportPlayer(long uid, Vector3 position)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AEM_DuelTeleportPos", position);
        }

        private void SetPlayerImmunity(long uid, bool enable)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AEM_DuelImmunity", enable);
        }

        private void ResetDuel(bool applyCooldown)
        {
            _isSearching = false;
            _isDueling = false;
            _duelStarted = false;
            _player1 = null;
            _player2 = null;

            if (!applyCooldown)
            {
                // Uses the same far-past value as the field's initial one, so the cooldown reads
                // as expired.
                _lastDuelEndTime = -999999f;
            }
        }

        private void AnnounceGlobal(string message)
        {
            RewardHandler.SendGlobalMessage(message);
        }

        public float GetCooldownMinutesRemaining()
        {
            float timeSinceDuel = Time.time - _lastDuelEndTime;
            float remainingCooldown = (COOLDOWN_MINUTES * 60f) - timeSinceDuel;
            // Not rounded, unlike the request message: 1830 s left returns 30.5, and once 3600 s
            // have passed the result is clamped to 0.
            return Mathf.Max(0, remainingCooldown / COOLDOWN_MINUTES);
        }

        public bool IsActive => _isSearching || _isDueling;
    }

    /// <summary>
    /// Plain data for one fighter. OriginalPosition is captured when the request is handled and is
    /// used as the return point after the duel.
    /// </summary>
    public class DuelParticipant
    {
        public string Name;
        public long UID;
        public Vector3 OriginalPosition;
    }
}
