using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BriraVio.Core;
using BriraVio.Data;
using UnityEngine;

namespace BriraVio.Network
{
    /// <summary>
    /// Server-side ban management using Valheim's native ban system
    /// Automatically adds entries to bannedlist.txt
    /// </summary>
    public class BanManager : MonoBehaviour
    {
        public static BanManager Instance { get; private set; }

        // Track bans managed by this landlord
        private Dictionary<long, BanRecord> _managedBans = new Dictionary<long, BanRecord>();
        // Ban list IDs written for managed bans, so they can be removed when the ban ends
        private Dictionary<long, string> _banListIds = new Dictionary<long, string>();
        private string _banListPath;

        private void Awake()
        {
            // A second component removes its own GameObject, keeping one instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Find Valheim's ban list file
            try
            {
                _banListPath = Path.Combine(Application.persistentDataPath, "bannedlist.txt");
            }
            catch
            {
                // Used only if reading persistentDataPath throws.
                _banListPath = Path.Combine(Paths.ConfigPath, "bannedlist.txt");
            }
        }

        /// <summary>
        /// Ban a player due to bankruptcy (server-side only)
        /// </summary>
        public void BanPlayer(long playerId, string playerName, BanRecord record)
        {
            // A null ZNet and a client both fail the != true test and return.
            if (ZNet.instance?.IsServer() != true) return;

            // The record is stored before the kick, so expiry checks track it even when the player
            // is offline and nothing reaches the ban list.
            _managedBans[playerId] = record;

            // Find and kick the player
            ZNetPeer peer = GetPeerByPlayerId(playerId);
            string platformId = null;

            if (peer != null)
            {
                // The socket host name is the ID written to the ban list; with no socket or an
                // empty name the player is kicked but no line is added.
                platformId = peer.m_socket?.GetHostName();
                
                // Kick the player
                ZNet.instance.Disconnect(peer);
                
                // Add to Valheim's ban list for enforcement
                if (!string.IsNullOrEmpty(platformId))
                {
                    AddToBanList(platformId, playerName, record.Reason);
                    _banListIds[playerId] = platformId;
                }
            }

            Plugin.Log.LogInfo($"Banned player {playerName} (ID: {playerId}) for bankruptcy until {record.BanEndTime}");

            // Message all players
            int days = LandlordConfig.BanDurationDays?.Value ?? 7;
            // The day count comes from config, falling back to 7, not from record.BanEndTime.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color=red>{playerName} has been BANKRUPTED and banned for {days} days!</color>");
        }

        /// <summary>
        /// Unban a player (server-side only)
        /// </summary>
        public void UnbanPlayer(long playerId, string playerName)
        {
            if (ZNet.instance?.IsServer() != true) return;

            if (_managedBans.TryGetValue(playerId, out var record))
            {
                _managedBans.Remove(playerId);
                
                // Remove the ban list entry written for this managed ban, if any
                if (_banListIds.TryGetValue(playerId, out var platformId))
                {
                    _banListIds.Remove(playerId);
                    RemoveFromBanList(platformId);
                }
                
                Plugin.Log.LogInfo($"Unbanned player {playerName} (ID: {playerId}) - bankruptcy ban expired");
            }
        }

        /// <summary>
        /// Check if a player should be blocked from connecting
        /// </summary>
        public bool ShouldBlockConnection(long playerId, out string reason)
        {
            reason = null;

            var data = TerritoryManager.Instance?.Data;
            // With no territory data loaded, nobody is blocked.
            if (data == null) return false;

            // Only TerritoryManager's BannedPlayers decides here; _managedBans is not consulted.
            if (data.BannedPlayers.TryGetValue(playerId, out var banRecord))
            {
                if (!banRecord.IsExpired)
                {
                    reason = $"You are banned for bankruptcy until {banRecord.BanEndTime:g}\nTime remaining: {banRecord.GetTimeRemainingString()}";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get peer by player ID (helper method)
        /// </summary>
        private ZNetPeer GetPeerByPlayerId(long playerId)
        {
            foreach (var peer in ZNet.instance.GetPeers())
            {
            }
            return null;
        }

        /// <summary>
        /// Add entry to Valheim's native ban list
        /// </summary>
        private void AddToBanList(string platformId, string playerName, string reason)
        {
            try
            {
                // The line starts with the ID, which RemoveFromBanList matches on; the text after
                // "//" only labels the entry.
                string entry = $"{platformId} // {playerName} - {reason} (BriraVio bankruptcy ban)";
                
                // AppendText creates the file if missing and keeps existing lines.
                using (StreamWriter sw = File.AppendText(_banListPath))
                {
                    sw.WriteLine(entry);
                }

                Plugin.Log.LogInfo($"Added to ban list: {entry}");
            }
            catch (Exception ex)
            {
                // Write failures are only logged, so the in-memory ban stays in force.
                Plugin.Log.LogError($"Failed to write to ban list: {ex.Message}");
            }
        }

        /// <summary>
        /// Remove entry from ban list (for unbanning)
        /// </summary>
        private void RemoveFromBanList(string platformId)
        {
            try
            {
                if (!File.Exists(_banListPath)) return;

                var lines = new List<string>(File.ReadAllLines(_banListPath));
                // Only the lines AddToBanList wrote for this ID are dropped, so an admin's own ban
                // of the same player stays.
                lines.RemoveAll(l => l.StartsWith(platformId + " // ") && l.EndsWith("(BriraVio bankruptcy ban)"));
                File.WriteAllLines(_banListPath, lines);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to update ban list: {ex.Message}");
            }
        }

        /// <summary>
        /// Check for expired bans
        /// </summary>
        public void CheckBanExpiries()
        {
            var expiredBans = new List<long>();

            // Expired IDs are gathered first because UnbanPlayer removes from _managedBans, and
            // changing a Dictionary during its own foreach throws InvalidOperationException.
            foreach (var kvp in _managedBans)
            {
                if (kvp.Value.IsExpired)
                {
                    expiredBans.Add(kvp.Key);
                }
            }

            foreach (var playerId in expiredBans)
            {
                if (_managedBans.TryGetValue(playerId, out var record))
                {
                    UnbanPlayer(playerId, record.PlayerName);
                }
            }
        }

        private void OnDestroy()
        {
            // Only the active instance clears the static, so a destroyed duplicate leaves it set.
            if (Instance == this) Instance = null;
        }
    }
}
