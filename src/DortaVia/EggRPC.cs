/*
 * Keeps the server's count of eggs found per player and tier and mirrors it to every client
 * through routed RPCs. A client calls ReportEggFound or RequestStatsFromServer. The server handler
 * loads the saved file once, updates its dictionary, writes the file back and sends the whole
 * table to everyone or to the asker. Each receiver then replaces its EggStats copy in OnStats.
 * Handlers are registered from Update and before each send, once per routed-RPC instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RenriVan;
using UnityEngine;

namespace DortaVia
{
    /// <summary>
    /// Routed RPCs of the egg hunt. A client reports each egg it finds to the server; the server
    /// counts the eggs per player and tier, saves them in the config folder and sends the stats
    /// to every client (or to one client that asks for them).
    /// </summary>
    public class EggRPC : MonoBehaviour
    {
        public static EggRPC Instance { get; private set; }

        private const string RPC_EggFound = "DortaVia_EggFound";
        private const string RPC_RequestStats = "DortaVia_RequestStats";
        private const string RPC_Stats = "DortaVia_Stats";
        private const string StatsFileName = "aurora.dortavia.eggstats.json";

        /// <summary>Server only: player id -> eggs per tier.</summary>
        private readonly Dictionary<long, EggPlayerStats> _serverStats = new Dictionary<long, EggPlayerStats>();
        /// <summary>
        /// Set before the first load attempt, so a missing or unreadable file is not retried and
        /// the dictionary keeps whatever it already holds for the session.
        /// </summary>
        private bool _serverLoaded;
        // Registration is per routed-RPC instance, so a new one (a new session) gets the handlers too.
        private ZRoutedRpc _registeredOn;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update() => EnsureRegistered();

        private void EnsureRegistered()
        {
            // Checking the stored instance makes registration happen once per routed-RPC instance,
            // so calling this every frame costs only this check.
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(RPC_EggFound, OnEggFound);
            ZRoutedRpc.instance.Register<ZPackage>(RPC_RequestStats, OnRequestStats);
            ZRoutedRpc.instance.Register<ZPackage>(RPC_Stats, OnStats);
        }

        /// <summary>Client: tells the server that this player found an egg of the given tier.</summary>
        public void ReportEggFound(long playerId, string playerName, int tier)
        {
            // Registering first lets this machine also take the stats reply that follows.
            EnsureRegistered();
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(playerId);
            pkg.Write(playerName ?? "");
            pkg.Write(tier);
            // OnEggFound ignores the call on every machine that is not the server, so only the
            // server counts it.
            ZRoutedRpc.instance.InvokeRoutedRPC(RPC_EggFound, pkg);
        }

        /// <summary>Client: asks the server for the current stats.</summary>
        public void RequestStatsFromServer()
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(RPC_RequestStats, new ZPackage());
        }

        private void OnEggFound(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();
            int tier = pkg.ReadInt();
            // Tiers outside 0..2 are dropped, which keeps the EggsByTier index below in range; a
            // tier of 3, for example, returns here.
            if (tier < (int)EggTier.Painted || tier > (int)EggTier.Golden) return;

            // Loading the saved stats before the first change keeps the save below from
            // overwriting earlier finds with only this session's counts.
            LoadServerStats();
            if (!_serverStats.TryGetValue(playerId, out var stats))
            {
                stats = new EggPlayerStats { PlayerId = playerId };
                _serverStats[playerId] = stats;
            }
            // An empty name keeps the name stored earlier.
            if (!string.IsNullOrEmpty(playerName)) stats.PlayerName = playerName;
            stats.EggsByTier[tier]++;
            Plugin.Log?.LogInfo($"EggRPC: {stats.PlayerName} found a {EggItems.DisplayNames[tier]} (total {EggStats.GetPlayerTotalEggs(stats)})");

            SaveServerStats();
            // Sending the full table after every find keeps all clients' leaderboards in step.
            SendStats(ZRoutedRpc.Everybody);
        }

        private void OnRequestStats(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            LoadServerStats();
            SendStats(sender);
        }

        private void OnStats(long sender, ZPackage pkg)
        {
            // Reads in the same order SendStats writes: the player count, then each player's id,
            // name and tier counts.
            int count = pkg.ReadInt();
            var list = new List<EggPlayerStats>(count);
            for (int i = 0; i < count; i++)
            {
                var stats = new EggPlayerStats { PlayerId = pkg.ReadLong(), PlayerName = pkg.ReadString() };
                // Reads as many counts as the default EggsByTier holds (3), matching the three
                // that SendStats writes per player.
                for (int t = 0; t < stats.EggsByTier.Length; t++) stats.EggsByTier[t] = pkg.ReadInt();
                list.Add(stats);
            }
            EggStats.SetStats(list);
        }

        private void SendStats(long target)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(_serverStats.Count);
            foreach (var stats in _serverStats.Values)
            {
                pkg.Write(stats.PlayerId);
                pkg.Write(stats.PlayerName ?? "");
                // Exactly three counts are written per player, padded with 0 when the array is
                // null or short, so the reader's fixed layout holds.
                for (int t = 0; t < 3; t++) pkg.Write(stats.EggsByTier != null && t < stats.EggsByTier.Length ? stats.EggsByTier[t] : 0);
            }
            // The target is ZRoutedRpc.Everybody after a find, or the sender's id after a request.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RPC_Stats, pkg);
        }

        private static string StatsPath => AuroraPaths.ConfigFile(StatsFileName);

        private void LoadServerStats()
        {
            if (_serverLoaded) return;
            _serverLoaded = true;
            try
            {
                if (!File.Exists(StatsPath)) return;
                var list = JsonConvert.DeserializeObject<List<EggPlayerStats>>(File.ReadAllText(StatsPath));
                if (list == null) return;
                foreach (var stats in list)
                {
                    if (stats == null) continue;
                    // Tier arrays that are null or not three long are resized to 3 and keep their
                    // leading counts; for example [4,1] becomes [4,1,0] and [1,2,3,9] becomes
                    // [1,2,3].
                    if (stats.EggsByTier == null || stats.EggsByTier.Length != 3)
                    {
                        var fixedTiers = new int[3];
                        if (stats.EggsByTier != null) Array.Copy(stats.EggsByTier, fixedTiers, Math.Min(3, stats.EggsByTier.Length));
                        stats.EggsByTier = fixedTiers;
                    }
                    // If the file lists a PlayerId twice, the later entry wins.
                    _serverStats[stats.PlayerId] = stats;
                }
                Plugin.Log?.LogInfo($"EggRPC: loaded egg stats of {_serverStats.Count} player(s) from {StatsPath}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"EggRPC: failed to load egg stats: {ex.Message}");
            }
        }

        private void SaveServerStats()
        {
            try
            {
                // Rewrites the whole table on each find, stored as a list of player entries.
                File.WriteAllText(StatsPath, JsonConvert.SerializeObject(_serverStats.Values.ToList(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"EggRPC: failed to save egg stats: {ex.Message}");
            }
        }
    }
}
