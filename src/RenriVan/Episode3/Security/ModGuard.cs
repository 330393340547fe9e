using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenriVan.Episode3.Security
{
    /// <summary>
    /// Plug-in allowlist (Security config). Every client reports the GUIDs of its loaded plug-ins
    /// once it is in the world; the server allows its own plug-ins plus
    /// <c>ModGuardExtraAllowed</c>. A client with plug-ins outside that list, or one that has not
    /// reported within <c>ModGuardGraceSeconds</c> of connecting, is kicked when
    /// <c>ModGuardKick</c> is on and only logged otherwise (audit mode).
    /// </summary>
    public class ModGuard : MonoBehaviour
    {
        private const string RPC_Report = "Aurora_ModGuard_Report";
        private const string RPC_Kicked = "Aurora_ModGuard_Kicked";

        private bool _registered;
        private bool _reported;
        private float _timer;

        // server: when each peer was first seen, and which peers have reported
        private readonly Dictionary<long, float> _firstSeen = new Dictionary<long, float>();
        private readonly HashSet<long> _done = new HashSet<long>();

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void Update()
        {
            if (Episode3Config.ModGuardEnabled == null || !Episode3Config.ModGuardEnabled.Value) return;
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<string>(RPC_Report, OnReport);
                ZRoutedRpc.instance.Register<string>(RPC_Kicked, OnKicked);
            }
            if (!_registered || ZNet.instance == null) return;

            if (!IsServer)
            {
                // A client reports once, as soon as its player is in the world.
                if (!_reported && Player.m_localPlayer != null && ZNet.instance.GetServerPeer() != null)
                {
                    _reported = true;
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, RPC_Report, string.Join(",", LoadedPluginGuids()));
                }
                return;
            }

            _timer += Time.deltaTime;
            if (_timer < 1f) return;
            _timer = 0f;
            CheckUnreported();
        }

        /// <summary>GUIDs of every BepInEx plug-in class in the loaded assemblies.</summary>
        public static List<string> LoadedPluginGuids()
        {
            var list = new List<string>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                catch { continue; }
                foreach (var t in types)
                {
                    object[] attrs;
                    try { attrs = t.GetCustomAttributes(typeof(BepInEx.BepInPlugin), false); } catch { continue; }
                    foreach (BepInEx.BepInPlugin a in attrs)
                        if (!string.IsNullOrEmpty(a.GUID) && !list.Contains(a.GUID)) list.Add(a.GUID);
                }
            }
            return list;
        }

        /// <summary>The server's allowlist: its own plug-ins plus the configured extras.</summary>
        public static HashSet<string> Allowed()
        {
            var set = new HashSet<string>(LoadedPluginGuids(), StringComparer.OrdinalIgnoreCase);
            foreach (var s in (Episode3Config.ModGuardExtraAllowed?.Value ?? "").Split(','))
                if (!string.IsNullOrEmpty(s.Trim())) set.Add(s.Trim());
            return set;
        }

        private void CheckUnreported()
        {
            var peers = ZNet.instance.GetPeers();
            var live = new HashSet<long>(peers.Select(p => p.m_uid));
            // Peers that left are forgotten, so a reconnect starts a fresh grace period.
            foreach (var gone in _firstSeen.Keys.Where(k => !live.Contains(k)).ToList()) { _firstSeen.Remove(gone); _done.Remove(gone); }
            float grace = Mathf.Max(0, Episode3Config.ModGuardGraceSeconds.Value);
            foreach (var peer in peers.ToList())
            {
                if (!_firstSeen.TryGetValue(peer.m_uid, out float t)) { _firstSeen[peer.m_uid] = Time.time; continue; }
                if (_done.Contains(peer.m_uid) || Time.time - t < grace) continue;
                _done.Add(peer.m_uid);
                Violation(peer, $"no mod report within {grace:0} s");
            }
        }

        private void OnReport(long sender, string guids)
        {
            if (!IsServer) return;
            var peer = ZNet.instance.GetPeers().Find(p => p.m_uid == sender);
            if (peer == null) return;
            _done.Add(sender);
            var allowed = Allowed();
            var bad = (guids ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && !allowed.Contains(s)).ToList();
            if (bad.Count == 0) { Episode3Core.Log?.LogInfo($"[ModGuard] {peer.m_playerName}: plug-ins approved."); return; }
            Violation(peer, "unapproved plug-ins: " + string.Join(", ", bad));
        }

        private static void Violation(ZNetPeer peer, string reason)
        {
            bool kick = Episode3Config.ModGuardKick == null || Episode3Config.ModGuardKick.Value;
            Episode3Core.Log?.LogWarning($"[ModGuard] {peer.m_playerName} ({peer.m_uid}): {reason}" + (kick ? " — kicked." : " (audit only)."));
            if (!kick) return;
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, RPC_Kicked, reason);
            ZNet.instance.Disconnect(peer);
        }

        private void OnKicked(long sender, string reason)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#FF6666>Kicked by the server's mod guard:</color> " + reason, 0, null);
        }
    }
}
