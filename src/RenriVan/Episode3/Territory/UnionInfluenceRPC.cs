/*
 * A MonoBehaviour that registers seven routed RPC handlers on the first Update after ZRoutedRpc
 * exists, then acts by role. On the server it loads zones once, then broadcasts every zone as JSON
 * whenever UnionInfluence.Revision has moved past the last revision sent and at least a second has
 * gone by. A client sends one snapshot request once its local player exists and then relies on the
 * broadcasts. Each request method writes a ZPackage in a fixed field order that its server handler
 * reads back in the same order; rename and admin replies come back as plain strings shown
 * top-left.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Territory
{
    /// <summary>
    /// Network side of <see cref="UnionInfluence"/>. The server loads the zone file and is the
    /// only one that changes zones: influence earned by building, founder renames and admin grants
    /// arrive here as requests; after every change the whole zone set goes out to the clients
    /// (<see cref="UnionInfluence.ApplyZoneSnapshot"/>). It also shows the realm announcements
    /// sent as "Aurora_Delve_Info".
    /// </summary>
    public class UnionInfluenceRPC : MonoBehaviour
    {
        public static UnionInfluenceRPC Instance { get; private set; }

        /// <summary>
        /// Handlers are matched by these names, so both ends must use the same strings.
        /// </summary>
        private const string RPC_Add      = "Aurora_Infl_Add";
        private const string RPC_Rename   = "Aurora_Infl_Rename";
        private const string RPC_AdminAdd = "Aurora_Infl_AdminAdd";
        private const string RPC_Result   = "Aurora_Infl_Result";
        private const string RPC_Snapshot = "Aurora_Infl_Snapshot";
        private const string RPC_SnapReq  = "Aurora_Infl_SnapReq";
        private const string RPC_Info     = "Aurora_Delve_Info";

        private bool _registered;
        private bool _loaded;
        private bool _requested;
        /// <summary>
        /// Starts at -1, so unless Revision is itself -1, the server broadcasts once its first
        /// second has passed.
        /// </summary>
        private int _sentRevision = -1;
        private float _sendTimer;

        /// <summary>
        /// OnDestroy clears Instance only if it still points here, so destroying a second copy
        /// cannot null out the live one.
        /// </summary>
        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void Update()
        {
            // Registration waits for ZRoutedRpc, because this Update can run before networking
            // exists; the flag makes it happen once.
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Add, OnAdd);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Rename, OnRename);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_AdminAdd, OnAdminAdd);
                ZRoutedRpc.instance.Register<string>(RPC_Result, OnResult);
                ZRoutedRpc.instance.Register<string>(RPC_Snapshot, OnSnapshot);
                ZRoutedRpc.instance.Register<string>(RPC_SnapReq, OnSnapReq);
                ZRoutedRpc.instance.Register<string>(RPC_Info, OnInfo);
            }
            if (!_registered) return;

            if (IsServer)
            {
                // The zone file is named after the world, so it is read once the world is up.
                if (!_loaded)
                {
                    _loaded = true;
                    UnionInfluence.Load();
                }
                // Changes are pushed at most once a second.
                _sendTimer += Time.deltaTime;
                // The timer keeps counting while nothing changes, so a change after a quiet spell
                // goes out on the next frame. Two revision bumps within 0.3 s of a send produce
                // one later snapshot carrying both.
                if (_sentRevision != UnionInfluence.Revision && _sendTimer >= 1f)
                {
                    _sendTimer = 0f;
                    // The revision is recorded before sending, so a send that throws is not
                    // retried until Revision changes again.
                    _sentRevision = UnionInfluence.Revision;
                    SendSnapshot(ZRoutedRpc.Everybody);
                }
            }
            else if (!_requested && Player.m_localPlayer != null && ZNet.instance != null)
            {
                // The flag is set before the call, so each client requests a snapshot only once.
                _requested = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_SnapReq, "");
            }
        }

        // ──────── Client API ────────

        /// <summary>Sends influence earned (or, negative, taken back) at a position to the server.</summary>
        public void RequestAdd(Vector3 pos, Unions.UnionType union, float amount)
        {
            var p = Player.m_localPlayer;
            // Negative amounts pass through, because refunds for torn-down pieces use them.
            if (p == null || union == Unions.UnionType.None || amount == 0f || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write((int)union);
            pkg.Write(amount);
            pkg.Write(p.GetPlayerName());
            // Field order pos, int, float, string must match the reads in OnAdd.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Add, pkg);
        }

        /// <summary>The founder asks to rename a zone; the server checks founder and name.</summary>
        public void RequestRename(string zoneId, string name)
        {
            var p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(zoneId) || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(zoneId);
            pkg.Write(name ?? "");
            pkg.Write(p.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Rename, pkg);
        }

        /// <summary>Admin grant of influence to a player's biggest zone (/addinfluence).</summary>
        public void RequestAdminAdd(string player, float amount)
        {
            if (string.IsNullOrEmpty(player) || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(player);
            pkg.Write(amount);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_AdminAdd, pkg);
        }

        // ──────── Server ────────

        private void OnAdd(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            Vector3 pos = pkg.ReadVector3();
            var union = (Unions.UnionType)pkg.ReadInt();
            float amount = pkg.ReadSingle();
            string player = pkg.ReadString();
            // The server applies its own config, so influence requests are dropped whenever the
            // server has influence disabled.
            if (Episode3Config.InfluenceEnabled != null && !Episode3Config.InfluenceEnabled.Value) return;
            UnionInfluence.AddInfluence(pos, union, amount, player);
        }

        private void OnRename(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            string zoneId = pkg.ReadString();
            string name = pkg.ReadString();
            string player = pkg.ReadString();
            // Rename returns null on success, and then nothing is sent back to the sender.
            string error = UnionInfluence.Rename(zoneId, player, name);
            if (error != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_Result, error);
        }

        private void OnAdminAdd(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            string player = pkg.ReadString();
            float amount = pkg.ReadSingle();
            // The result string is both logged and returned to the sender, whatever it says.
            string result = UnionInfluence.AdminAddInfluence(player, amount);
            Episode3Core.Log?.LogInfo("[Influence] admin grant: " + result);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_Result, result);
        }

        private void OnSnapReq(long sender, string _)
        {
            // Answers only the requester; changes reach everybody through Update.
            if (IsServer) SendSnapshot(sender);
        }

        private static void SendSnapshot(long target)
        {
            try
            {
                // The zones are copied into a List so they serialize as the same type OnSnapshot
                // deserializes. Exceptions are logged rather than thrown, so Update keeps running.
                var zones = new List<InfluenceZone>(UnionInfluence.Zones);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RPC_Snapshot, JsonConvert.SerializeObject(zones));
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Influence] snapshot send: " + e.Message); }
        }

        // ──────── Client ────────

        private void OnSnapshot(long sender, string json)
        {
            // The server already holds the authoritative zones.
            if (IsServer) return;
            try { UnionInfluence.ApplyZoneSnapshot(JsonConvert.DeserializeObject<List<InfluenceZone>>(json)); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Influence] snapshot apply: " + e.Message); }
        }

        private void OnResult(long sender, string msg)
        {
            // Empty replies are ignored.
            if (string.IsNullOrEmpty(msg)) return;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg, 0, null, false);
        }

        private void OnInfo(long sender, string msg)
        {
            // Announcements show only while a local player exists.
            if (string.IsNullOrEmpty(msg) || Player.m_localPlayer == null) return;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false);
        }

        private static long ServerId()
        {
            // 0 is returned when no network or server peer is known yet.
            if (ZNet.instance == null) return 0;
            // On a host this is its own UID, so the host's own requests go to its own handlers.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer?.m_uid ?? 0;
        }
    }
}
