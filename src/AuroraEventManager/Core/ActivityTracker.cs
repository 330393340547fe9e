using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Server side: counts the minutes each player is online and not AFK during the week, and once
    /// a week (ActivityCrate PayoutDay/PayoutHour, server local time) pays every active player
    /// into their Activity Crate. Counts and the last payout time persist in
    /// AuroraEventManager/activity_tracker.txt, so a restart keeps the week's progress.
    /// </summary>
    public class ActivityTracker : MonoBehaviour
    {
        private static ActivityTracker _instance;

        // Reward per full hour of activity in the week; less than an hour pays nothing.
        private const string PayoutItem = "Coins";
        private const int PayoutPerActiveHour = 100;
        private const float SampleIntervalSeconds = 60f;

        private Dictionary<string, int> _activeMinutes = new Dictionary<string, int>(); // lower-case name -> minutes this week
        private long _lastPayoutTicks;
        private float _sampleTimer;
        private string _dataFilePath;

        public static void Initialize()
        {
            if (ZNet.instance?.IsServer() != true) return;
            if (_instance != null) return;

            GameObject obj = new GameObject("AEM_ActivityTracker");
            UnityEngine.Object.DontDestroyOnLoad(obj);
            _instance = obj.AddComponent<ActivityTracker>();
        }

        private void Awake()
        {
            string configDir = Path.Combine(Paths.ConfigPath, "AuroraEventManager");
            Directory.CreateDirectory(configDir);
            _dataFilePath = Path.Combine(configDir, "activity_tracker.txt");
            LoadData();
            Debug.Log($"[AuroraEventManager] ActivityTracker initialized. {_activeMinutes.Count} players tracked this week.");
        }

        private void Update()
        {
            if (ZNet.instance?.IsServer() != true) return;

            _sampleTimer += Time.deltaTime;
            if (_sampleTimer < SampleIntervalSeconds) return;
            _sampleTimer = 0f;

            // With the crate system disabled nothing is counted and nothing is paid.
            if (AuroraEventManagerPlugin.EnableActivityCrate != null && !AuroraEventManagerPlugin.EnableActivityCrate.Value)
                return;

            SampleActivity();
            CheckPayout(DateTime.Now);
        }

        /// <summary>
        /// One minute for every online player who is not AFK: the host's own player (not in
        /// GetPeers) and every peer.
        /// </summary>
        private void SampleActivity()
        {
            var names = new HashSet<string>();
            if (Player.m_localPlayer != null)
            {
                string host = Player.m_localPlayer.GetPlayerName();
                if (!string.IsNullOrEmpty(host)) names.Add(host.ToLower().Trim());
            }
            var peers = ZNet.instance?.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer == null || string.IsNullOrEmpty(peer.m_playerName) || peer.m_playerName == "Unknown") continue;
                    if (PlayerBehaviorTracker.Instance.IsPlayerAFK(peer.m_uid)) continue;
                    names.Add(peer.m_playerName.ToLower().Trim());
                }
            }
            if (names.Count == 0) return;

            foreach (var key in names)
            {
                _activeMinutes.TryGetValue(key, out int minutes);
                _activeMinutes[key] = minutes + 1;
            }
            SaveData();
        }

        /// <summary>The latest payout moment (configured weekday and hour) at or before now.</summary>
        private static DateTime LastPayoutMoment(DateTime now)
        {
            int day = Mathf.Clamp(AuroraEventManagerPlugin.ActivityCratePayoutDay?.Value ?? 0, 0, 6);
            int hour = Mathf.Clamp(AuroraEventManagerPlugin.ActivityCratePayoutHour?.Value ?? 18, 0, 23);
            int daysBack = ((int)now.DayOfWeek - day + 7) % 7;
            DateTime moment = now.Date.AddDays(-daysBack).AddHours(hour);
            return moment <= now ? moment : moment.AddDays(-7);
        }

        /// <summary>
        /// Pays once per payout moment. The first run only starts the clock, so a fresh server does
        /// not pay out at once.
        /// </summary>
        private void CheckPayout(DateTime now)
        {
            if (_lastPayoutTicks <= 0)
            {
                _lastPayoutTicks = now.Ticks;
                SaveData();
                return;
            }
            if (_lastPayoutTicks >= LastPayoutMoment(now).Ticks) return;

            var crate = ActivityCrateManager.Instance;
            if (crate == null) return;

            int paid = 0;
            foreach (var kvp in _activeMinutes)
            {
                int hours = kvp.Value / 60;
                if (hours <= 0) continue;
                crate.AddItemToCrate(kvp.Key, PayoutItem, hours * PayoutPerActiveHour);
                paid++;
                Debug.Log($"[AuroraEventManager] Weekly activity payout: {kvp.Key} ({kvp.Value} min) gets {hours * PayoutPerActiveHour}x {PayoutItem}");
            }

            _activeMinutes.Clear();
            _lastPayoutTicks = now.Ticks;
            SaveData();

            Debug.Log($"[AuroraEventManager] Weekly activity payout done: {paid} players paid");
            if (paid > 0)
            {
                RewardHandler.SendGlobalMessage("<color=#FFD700>[ACTIVITY CRATE]</color> The weekly activity rewards are in! " +
                    "Every active viking's share waits in their <color=#FFD700>Activity Crate</color>.");
            }
        }

        private void SaveData()
        {
            try
            {
                var lines = new List<string> { "#lastpayout|" + _lastPayoutTicks };
                lines.AddRange(_activeMinutes.Select(kvp => $"{kvp.Key}|{kvp.Value}"));
                File.WriteAllLines(_dataFilePath, lines);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] Activity save failed: {ex.Message}");
            }
        }

        private void LoadData()
        {
            try
            {
                if (!File.Exists(_dataFilePath)) return;

                foreach (string line in File.ReadAllLines(_dataFilePath))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length != 2) continue;

                    if (parts[0] == "#lastpayout")
                    {
                        long.TryParse(parts[1], out _lastPayoutTicks);
                        continue;
                    }
                    if (int.TryParse(parts[1], out int minutes) && minutes > 0)
                        _activeMinutes[parts[0].ToLower().Trim()] = minutes;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] Activity load failed: {ex.Message}");
            }
        }
    }
}
