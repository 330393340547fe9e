using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Sync
{
    /// <summary>
    /// Realm-wide leaderboard. Each client reports its own union and Capital to the server every
    /// half minute (Capital is kept per machine); the server keeps the figures in
    /// <see cref="PlayerRecord.Public"/> and sends everyone the full table in <see cref="Snapshot"/>,
    /// together with the season start, so every client sees the same Land Rush window.
    /// The server also hands out the one-time codes that link a character to Discord.
    /// </summary>
    public class LeaderboardSync : MonoBehaviour
    {
        public static LeaderboardSync Instance { get; private set; }

        /// <summary>The last table received from the server; null until the first one arrives.</summary>
        public static List<LeaderboardEntry> Snapshot;

        private const string RPC_Report   = "Aurora_LB_Report";
        private const string RPC_Snapshot = "Aurora_LB_Snapshot";
        private const string RPC_LinkReq  = "Aurora_LB_LinkReq";
        private const string RPC_LinkCode = "Aurora_LB_LinkCode";

        private const float Interval = 30f;
        private const int LinkCodeMinutes = 15;
        // No 0/O or 1/I, so a code read off the screen is typed back without mistakes.
        private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private bool _registered;
        private bool _seasonChecked;
        private float _timer = Interval - 5f;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Report, OnReport);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Snapshot, OnSnapshot);
                ZRoutedRpc.instance.Register<string>(RPC_LinkReq, OnLinkReq);
                ZRoutedRpc.instance.Register<string>(RPC_LinkCode, OnLinkCode);
            }
            if (!_registered) return;

            // The server stamps the season start on the first boot of a new world (the Land Rush begins).
            if (!_seasonChecked && IsServer && Episode3Manager.Instance != null)
            {
                _seasonChecked = true;
                _ = Events.LandRush.StartUtc;
            }

            _timer += Time.deltaTime;
            if (_timer < Interval) return;
            _timer = 0f;
            ReportLocal();
            if (IsServer) BroadcastSnapshot();
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ──────── Client → server ────────

        private static void ReportLocal()
        {
            var p = Player.m_localPlayer;
            var mgr = Episode3Manager.Instance;
            if (p == null || mgr == null || ZRoutedRpc.instance == null) return;
            var rec = mgr.FindRecord(p.GetPlayerName());
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write((int)Unions.UnionMembership.GetUnion(p));
            pkg.Write(rec?.Capital?.TotalCapital ?? 0L);
            pkg.Write(rec?.Public?.RailBuilt ?? 0);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Report, pkg);
        }

        /// <summary>Asks the server for a one-time code that links this character to a Discord profile.</summary>
        public void RequestLinkCode()
        {
            var p = Player.m_localPlayer;
            if (p == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_LinkReq, p.GetPlayerName());
        }

        // ──────── Server ────────

        private void OnReport(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            string name = pkg.ReadString();
            var union = (Unions.UnionType)pkg.ReadInt();
            long capital = pkg.ReadLong();
            int rail = pkg.ReadInt();
            var mgr = Episode3Manager.Instance;
            var rec = mgr?.GetOrCreateRecord(name);
            if (rec == null) return;
            rec.Public = new PublicSnapshot { Union = (int)union, Capital = capital, RailBuilt = rail, UpdatedTicks = DateTime.UtcNow.Ticks };
            // The server's record learns the member's union, so balance and leader checks see it.
            if (union != Unions.UnionType.None && rec.Union != union) rec.Union = union;
            mgr.MarkDirty();
        }

        private static void BroadcastSnapshot()
        {
            var mgr = Episode3Manager.Instance;
            if (mgr?.Data?.Players == null || ZRoutedRpc.instance == null) return;
            var rows = new List<LeaderboardEntry>();
            foreach (var r in mgr.Data.Players)
            {
                if (r == null || string.IsNullOrEmpty(r.PlayerName)) continue;
                rows.Add(new LeaderboardEntry
                {
                    Name = r.PlayerName,
                    Union = r.Public != null && r.Public.Union != 0 ? r.Public.Union : (int)r.Union,
                    Capital = r.Public != null ? r.Public.Capital : r.Capital?.TotalCapital ?? 0,
                    RailBuilt = r.Public?.RailBuilt ?? 0
                });
            }
            var pkg = new ZPackage();
            pkg.Write(mgr.Data.SeasonStartTicks);
            pkg.Write(rows.Count);
            foreach (var e in rows)
            {
                pkg.Write(e.Name);
                pkg.Write(e.Union);
                pkg.Write(e.Capital);
                pkg.Write(e.RailBuilt);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_Snapshot, pkg);
        }

        private void OnLinkReq(long sender, string playerName)
        {
            if (!IsServer || string.IsNullOrEmpty(playerName)) return;
            string code = "";
            for (int i = 0; i < 6; i++) code += CodeChars[UnityEngine.Random.Range(0, CodeChars.Length)];
            try
            {
                string path = Path.Combine(AuroraPaths.ConfigDir, "Episode3", "link_codes.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var list = File.Exists(path)
                    ? JsonConvert.DeserializeObject<List<LinkCode>>(File.ReadAllText(path)) ?? new List<LinkCode>()
                    : new List<LinkCode>();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expired codes and the player's older code are dropped; one live code per character.
                list.RemoveAll(c => c == null || c.ExpiresUnix <= now || string.Equals(c.Player, playerName, StringComparison.OrdinalIgnoreCase));
                list.Add(new LinkCode { Code = code, Player = playerName, ExpiresUnix = now + LinkCodeMinutes * 60 });
                File.WriteAllText(path, JsonConvert.SerializeObject(list, Formatting.Indented));
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogWarning("[LeaderboardSync] link code: " + e.Message);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_LinkCode, code);
        }

        [Serializable]
        private class LinkCode
        {
            public string Code;
            public string Player;
            public long ExpiresUnix;
        }

        // ──────── Client ────────

        private void OnSnapshot(long sender, ZPackage pkg)
        {
            long seasonStart = pkg.ReadLong();
            int n = pkg.ReadInt();
            var list = new List<LeaderboardEntry>(n);
            for (int i = 0; i < n; i++)
                list.Add(new LeaderboardEntry { Name = pkg.ReadString(), Union = pkg.ReadInt(), Capital = pkg.ReadLong(), RailBuilt = pkg.ReadInt() });
            Snapshot = list;
            var mgr = Episode3Manager.Instance;
            if (!IsServer && mgr != null && seasonStart > 0 && mgr.Data.SeasonStartTicks != seasonStart)
            {
                mgr.Data.SeasonStartTicks = seasonStart;
                mgr.MarkDirty();
            }
        }

        private void OnLinkCode(long sender, string code)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"Your link code: <color=#FFD86A>{code}</color>\n<size=14>DM it to the Aurora bot on Discord within {LinkCodeMinutes} minutes.</size>", 0, null, false);
        }

        private static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer?.m_uid ?? 0;
        }
    }
}
