/*
 * Tracks players who owe a debt, recording their wards and positions so their creditors can see
 * them on the minimap. On the server, Update scans all private areas every 30 seconds for ones
 * placed by a debtor and sends them to each creditor, sends debtor positions every 2 seconds, and
 * a new debt triggers an immediate scan. On every instance, Update rebuilds minimap pins each
 * frame from two caches, which are filled by the server scans or by ReceiveDebtorWards and
 * ReceiveDebtorPosition. Pins are keyed "ward_{debtorId}_{index}" and "debtor_{debtorId}", and
 * CleanupStalePins and OnDebtPaid parse these keys to remove pins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BriraVio.Data;
using BriraVio.Core;
using BriraVio.Network;

namespace BriraVio.Core
{
    /// <summary>
    /// Scene singleton; a second instance destroys its own GameObject in Awake.
    /// </summary>
    public class DebtorTracker : MonoBehaviour
    {
        public static DebtorTracker Instance { get; private set; }

        /// <summary>
        /// Maps a debtor's player ID to that debtor's wards; each server scan rebuilds it from
        /// scratch.
        /// </summary>
        private Dictionary<long, List<WardLocation>> _debtorWards = new Dictionary<long, List<WardLocation>>();
        /// <summary>
        /// Maps a debtor's player ID to their last known position. Entries stay until the debt is
        /// paid, and LastUpdate decides whether they are shown.
        /// </summary>
        private Dictionary<long, DebtorPosition> _debtorPositions = new Dictionary<long, DebtorPosition>();
        /// <summary>
        /// Minimap pins this component created, by key; only pins listed here are ever moved or
        /// removed.
        /// </summary>
        private Dictionary<string, Minimap.PinData> _mapPins = new Dictionary<string, Minimap.PinData>();
        private float _wardScanTimer = 0f;
        private float _positionUpdateTimer = 0f;

        // Intervals
        private const float WardScanInterval = 30f;
        /// <summary>
        /// A position pin is hidden once its update is 10 seconds old, which is about five missed
        /// broadcasts at this interval.
        /// </summary>
        private const float PositionUpdateInterval = 2f;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Subscribe to debt events
            if (TollManager.Instance != null)
            {
                // Subscribes only if TollManager already exists at Start. Otherwise new or paid
                // debts trigger neither a scan nor pin cleanup from here.
                TollManager.Instance.OnDebtCreated += OnDebtCreated;
                TollManager.Instance.OnDebtPaid += OnDebtPaid;
            }
        }

        private void Update()
        {
            // Server-side: periodically scan for debtor ward locations
            if (ZNet.instance?.IsServer() == true)
            {
                // Each timer resets to zero instead of subtracting the interval, so time left over
                // from a long frame is dropped.
                _wardScanTimer += Time.deltaTime;
                if (_wardScanTimer >= WardScanInterval)
                {
                    _wardScanTimer = 0f;
                    ScanDebtorWards();
                }

                _positionUpdateTimer += Time.deltaTime;
                if (_positionUpdateTimer >= PositionUpdateInterval)
                {
                    _positionUpdateTimer = 0f;
                    BroadcastDebtorPositions();
                }
            }

            // Client-side: update minimap pins (none without a local player)
            UpdateMinimapPins();
        }

        private void ScanDebtorWards()
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            // The cache is cleared before the early return, so cached wards are dropped once no
            // debts remain.
            _debtorWards.Clear();
            var debtorIds = new HashSet<long>(data.Debts.Keys);
            if (debtorIds.Count == 0) return;

            // Enumerate all private areas in the world
            PrivateArea[] areas = UnityEngine.Object.FindObjectsOfType<PrivateArea>();
            // FindObjectsOfType returns only active, loaded objects, so wards in unloaded areas
            // are missed until a later scan finds them loaded.
            foreach (var area in areas)
            {
                if (area == null) continue;

                Piece piece = area.GetComponent<Piece>();
                if (piece == null) continue;

                long creatorId = piece.GetCreator();
                // A creator ID of zero means the piece has no owning player, so it is skipped.
                if (creatorId == 0) continue;

                if (debtorIds.Contains(creatorId))
                {
                    if (!_debtorWards.ContainsKey(creatorId))
                        _debtorWards[creatorId] = new List<WardLocation>();

                    // IsEnabled is always set to true here; the ward's actual state is not read.
                    var ward = new WardLocation
                    {
                        Position = area.transform.position,
                        IsEnabled = true,
                        WardName = area.m_name ?? "Ward"
                    };
                    _debtorWards[creatorId].Add(ward);
                }
            }

            // Sync ward data to all landlords tracking these debtors
            SyncWardDataToLandlords();
        }

        private void SyncWardDataToLandlords()
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            foreach (var debt in data.Debts.Values)
            {
                // Debts whose debtor has no wards found send nothing, so that creditor keeps
                // whatever list it last received.
                if (_debtorWards.TryGetValue(debt.DebtorPlayerId, out var wards))
                {
                    // Broadcast to landlord
                    LandlordRPC.Instance?.SendDebtorWardLocations(
                        debt.CreditorPlayerId,
                        debt.DebtorPlayerId,
                        debt.DebtorName,
                        wards);
                }
            }
        }

        private void BroadcastDebtorPositions()
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            // The keys of Debts are used as debtor player IDs, so each debtor maps to a single
            // debt and a single creditor.
            var debtorIds = new HashSet<long>(data.Debts.Keys);
            if (debtorIds.Count == 0) return;

            // Get all player positions
            var allPlayers = Player.GetAllPlayers();
            foreach (var player in allPlayers)
            {
                long playerId = player.GetPlayerID();
                if (debtorIds.Contains(playerId))
                {
                    // Find the debt to get landlord ID
                    var debt = data.Debts[playerId];

                    // LastUpdate comes from this machine's UTC clock, and the receiver compares it
                    // with its own clock to judge freshness.
                    var pos = new DebtorPosition
                    {
                        PlayerId = playerId,
                        PlayerName = player.GetPlayerName(),
                        Position = player.transform.position,
                        LastUpdate = DateTime.UtcNow
                    };

                    // Cache locally
                    _debtorPositions[playerId] = pos;

                    // Send to landlord
                    LandlordRPC.Instance?.SendDebtorPosition(debt.CreditorPlayerId, pos);
                }
            }
        }

        public void ReceiveDebtorWards(long debtorId, string debtorName, List<WardLocation> wards)
        {
            // Replaces, rather than merges, the cached list for that debtor.
            _debtorWards[debtorId] = wards;
            Plugin.Log.LogInfo($"Received {wards.Count} ward locations for debtor {debtorName}");
        }

        public void ReceiveDebtorPosition(DebtorPosition position)
        {
            _debtorPositions[position.PlayerId] = position;
        }

        private void UpdateMinimapPins()
        {
            if (Minimap.instance == null) return;

            // Without a local player, as on a dedicated server, no pins are managed.
            long playerId = Player.m_localPlayer?.GetPlayerID() ?? 0;
            if (playerId == 0) return;

            // Get my debts as a landlord
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            var myDebts = data.GetDebtsForLandlord(playerId);
            // When the local player is owed nothing as a landlord, every tracked pin is removed.
            if (myDebts.Count == 0)
            {
                ClearAllPins();
                return;
            }

            var activeDebtorIds = new HashSet<long>();
            foreach (var debt in myDebts)
            {
                activeDebtorIds.Add(debt.DebtorPlayerId);
            }

            // Update ward pins
            foreach (var kvp in _debtorWards)
            {
                if (!activeDebtorIds.Contains(kvp.Key)) continue;

                // Looks up the debt only to get the debtor's name for the pin label.
                var debt = myDebts.Find(d => d.DebtorPlayerId == kvp.Key);
                if (debt == null) continue;

                int wardIndex = 0;
                foreach (var ward in kvp.Value)
                {
                    // Keys are based on the list index, so pins are matched to wards by their
                    // position in the list, not by identity.
                    string pinKey = $"ward_{kvp.Key}_{wardIndex}";
                    UpdateOrCreatePin(pinKey, ward.Position, Minimap.PinType.Icon3, $"{debt.DebtorName}'s Ward", true);
                    wardIndex++;
                }
            }

            // Update position pins
            foreach (var kvp in _debtorPositions)
            {
                if (!activeDebtorIds.Contains(kvp.Key)) continue;

                var pos = kvp.Value;
                string pinKey = $"debtor_{kvp.Key}";

                // Only show if position is recent
                if ((DateTime.UtcNow - pos.LastUpdate).TotalSeconds < 10)
                {
                    // The pin shows while the position is under 10 seconds old; the 2-second
                    // broadcasts normally keep it fresh.
                    UpdateOrCreatePin(pinKey, pos.Position, Minimap.PinType.Icon4, $"[DEBTOR] {pos.PlayerName}", false);
                }
                else
                {
                    RemovePin(pinKey);
                }
            }

            // Clean up stale pins
            CleanupStalePins(activeDebtorIds);
        }

        private void UpdateOrCreatePin(string key, Vector3 position, Minimap.PinType type, string name, bool isWard)
        {
            // An existing pin is only moved; its label and type stay as they were when it was
            // created.
            if (_mapPins.TryGetValue(key, out var existingPin))
            {
                // Update position
                existingPin.m_pos = position;
            }
            else
            {
                // Create new pin
                var pin = Minimap.instance.AddPin(position, type, name, false, false);
                // The new pin is stored only if AddPin returned one, so a failed add is tried
                // again on the next frame.
                if (pin != null)
                {
                    _mapPins[key] = pin;
                }
            }
        }

        private void RemovePin(string key)
        {
            if (_mapPins.TryGetValue(key, out var pin))
            {
                Minimap.instance?.RemovePin(pin);
                _mapPins.Remove(key);
            }
        }

        private void ClearAllPins()
        {
            foreach (var pin in _mapPins.Values)
            {
                Minimap.instance?.RemovePin(pin);
            }
            _mapPins.Clear();
        }

        private void CleanupStalePins(HashSet<long> activeDebtorIds)
        {
            var keysToRemove = new List<string>();

            foreach (var key in _mapPins.Keys)
            {
                // Extract debtor ID from key
                string[] parts = key.Split('_');
                // Both key formats put the debtor ID in the second segment, so "ward_42_0" and
                // "debtor_42" both parse to 42. Keys that fail to parse are never removed here.
                if (parts.Length >= 2 && long.TryParse(parts[1], out long debtorId))
                {
                    if (!activeDebtorIds.Contains(debtorId))
                    {
                        keysToRemove.Add(key);
                    }
                }
            }

            foreach (var key in keysToRemove)
            {
                RemovePin(key);
            }
        }

        public List<WardLocation> GetDebtorWards(long debtorId)
        {
            // When nothing is cached, a new empty list is returned, so adding to it does not
            // change the cache.
            return _debtorWards.TryGetValue(debtorId, out var wards) ? wards : new List<WardLocation>();
        }

        public DebtorPosition GetDebtorPosition(long debtorId)
        {
            return _debtorPositions.TryGetValue(debtorId, out var pos) ? pos : null;
        }

        public List<DebtorTrackingData> GetAllTrackedDebtors(long landlordId)
        {
            var result = new List<DebtorTrackingData>();
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return result;

            // Builds one entry per debt owed to the landlord, with an empty ward list and a null
            // position where nothing is cached.
            var debts = data.GetDebtsForLandlord(landlordId);
            foreach (var debt in debts)
            {
                var tracking = new DebtorTrackingData
                {
                    Debt = debt,
                    Wards = GetDebtorWards(debt.DebtorPlayerId),
                    CurrentPosition = GetDebtorPosition(debt.DebtorPlayerId)
                };
                result.Add(tracking);
            }

            return result;
        }

        private void OnDebtCreated(Debt debt)
        {
            // Trigger immediate ward scan
            if (ZNet.instance?.IsServer() == true)
            {
                // Only the server scans; clients rely on the ward lists sent to them.
                ScanDebtorWards();
            }
        }

        /// <summary>
        /// Runs on any instance that subscribed. It drops the debtor's cached wards and position
        /// and removes their pins at once, without waiting for CleanupStalePins.
        /// </summary>
        private void OnDebtPaid(Debt debt)
        {
            // Clear tracking for this debtor
            _debtorWards.Remove(debt.DebtorPlayerId);
            _debtorPositions.Remove(debt.DebtorPlayerId);

            // Remove pins
            var keysToRemove = new List<string>();
            foreach (var key in _mapPins.Keys)
            {
                // The "_{id}_" check matches ward keys, and the trailing "_{id}" check matches the
                // position key.
                if (key.Contains($"_{debt.DebtorPlayerId}_") || key.EndsWith($"_{debt.DebtorPlayerId}"))
                {
                    keysToRemove.Add(key);
                }
            }
            foreach (var key in keysToRemove)
            {
                RemovePin(key);
            }
        }

        private void OnDestroy()
        {
            // Pins are removed first so none are left on the map after this component is gone.
            ClearAllPins();

            if (TollManager.Instance != null)
            {
                TollManager.Instance.OnDebtCreated -= OnDebtCreated;
                TollManager.Instance.OnDebtPaid -= OnDebtPaid;
            }

            // Clears the singleton only if it points here, so destroying a duplicate leaves the
            // live instance registered.
            if (Instance == this) Instance = null;
        }
    }

    [Serializable]
    public class WardLocation
    {
        public Vector3 Position;
        public bool IsEnabled;
        public string WardName;
    }

    /// <summary>
    /// Snapshot of a debtor's location; UpdateMinimapPins uses LastUpdate to decide whether the
    /// position pin is shown.
    /// </summary>
    [Serializable]
    public class DebtorPosition
    {
        public long PlayerId;
        public string PlayerName;
        public Vector3 Position;
        public DateTime LastUpdate;
    }

    /// <summary>
    /// Combined view of one debt with its cached wards and position, as returned by
    /// GetAllTrackedDebtors.
    /// </summary>
    public class DebtorTrackingData
    {
        public Debt Debt;
        public List<WardLocation> Wards;
        public DebtorPosition CurrentPosition;
    }
}
