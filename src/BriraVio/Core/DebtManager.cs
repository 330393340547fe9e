/*
 * Runs on the server and checks the debt table held by TerritoryManager once a minute. It
 * announces each debtor newly marked escalated to every peer and to the debtor, and raises events
 * when a debtor escalates or when a debt is removed. A set of debtor ids records who has been
 * announced, so each escalation is broadcast once. The query helpers build lists from the same
 * table and return empty lists when no territory data exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BriraVio.Data;
using BriraVio.Network;

namespace BriraVio.Core
{
    /// <summary>
    /// Manages debt checking, vassalage escalation, and overdue handling
    /// </summary>
    public class DebtManager : MonoBehaviour
    {
        public static DebtManager Instance { get; private set; }

        private float _debtCheckTimer = 0f;
        private const float DebtCheckInterval = 60f;

        /// <summary>
        /// Debtor ids already announced. Cleanup checks them against the Debts dictionary keys, so
        /// it relies on that dictionary being keyed by player id, as IsVassalEscalated also does.
        /// </summary>
        private HashSet<long> _notifiedEscalation = new HashSet<long>();

        // Events
        public event Action<Debt> OnVassalEscalated;
        public event Action<long> OnVassalFreed;

        private void Awake()
        {
            // A duplicate destroys its own GameObject, and the first instance stays registered.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            // Clients and a missing ZNet return here, so the timer never advances off the server.
            if (ZNet.instance?.IsServer() != true) return;

            _debtCheckTimer += Time.deltaTime;
            if (_debtCheckTimer >= DebtCheckInterval)
            {
                // The timer is reset to zero rather than reduced by the interval, so any overshoot
                // is dropped. For example, 60.3 accumulated still waits a full 60 seconds for the
                // next check.
                _debtCheckTimer = 0f;
                CheckDebts();
            }
        }

        private void CheckDebts()
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            foreach (var debt in data.Debts.Values)
            {
                // An id stays in the set while its debt entry exists, even if IsEscalated later
                // turns false, so the same debt cannot be announced twice.
                if (debt.IsEscalated && !_notifiedEscalation.Contains(debt.DebtorPlayerId))
                {
                    _notifiedEscalation.Add(debt.DebtorPlayerId);

                    // Fire event
                    OnVassalEscalated?.Invoke(debt);

                    // Notify everyone that vassalage has escalated
                    string message = $"<color=#ff6600>{debt.DebtorName} has become a vassal of {debt.CreditorName}!</color>\n" +
                                    $"<color=#ff9900>{debt.VassalLootPercent}% loot redirected.</color>";

                    // Broadcast to all peers
                    foreach (var peer in ZNet.instance.GetPeers())
                    {
                        LandlordRPC.Instance?.SendNotification(peer.m_uid, message);
                    }
                    // Also notify debtor if online
                    LandlordRPC.Instance?.SendNotificationToPlayer(debt.DebtorPlayerId, message);

                    Plugin.Log.LogInfo($"Vassalage escalated for {debt.DebtorName} - debt of {debt.Amount} coins unpaid for 7 days");
                }
            }

            // Clean up notifications for debts that no longer exist
            var idsToRemove = new List<long>();
            // Ids are collected first because removing from a HashSet while enumerating it throws.
            foreach (var id in _notifiedEscalation)
            {
                if (!data.Debts.ContainsKey(id))
                    idsToRemove.Add(id);
            }
            foreach (var id in idsToRemove)
            {
                _notifiedEscalation.Remove(id);
                // The freed event fires only when the debt entry is gone entirely, not when it
                // merely stops being escalated.
                OnVassalFreed?.Invoke(id);
            }
        }

        /// <summary>
        /// Check if a player is a vassal
        /// </summary>
        public bool IsVassalEscalated(long playerId)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return false;

            if (data.Debts.TryGetValue(playerId, out var debt))
            {
                return debt.IsEscalated;
            }
            return false;
        }

        /// <summary>
        /// Get all current debts
        /// </summary>
        public List<Debt> GetAllDebts()
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return new List<Debt>();

            return new List<Debt>(data.Debts.Values);
        }

        /// <summary>
        /// Get debts for a specific landlord
        /// </summary>
        public List<Debt> GetDebtsForLandlord(long landlordId)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return new List<Debt>();

            return data.GetDebtsForLandlord(landlordId);
        }

        /// <summary>
        /// Get debtors sorted by urgency (closest to escalation first)
        /// </summary>
        public List<Debt> GetDebtorsSortedByUrgency()
        {
            var mydebts = GetAllDebts();

            // Sorts in ascending order, so the smallest time until escalation comes first.
            // List.Sort is unstable, so the order of ties is not fixed.
            mydebts.Sort((a, b) => a.TimeUntilEscalation.CompareTo(b.TimeUntilEscalation));
            return mydebts;
        }

        private void OnDestroy()
        {
            // The check keeps a destroyed duplicate from clearing the live instance.
            if (Instance == this) Instance = null;
        }
    }
}
