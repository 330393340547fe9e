using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AuroraProjectButter
{
    // ==================== GHOST PLAYER INJECTOR ====================
    // Client side of the server's ghost players. A ghost heard in chat is remembered, and kept in
    // the player list (F2 menu + map pins) even when the list the server sends lacks it.
    internal static class GhostPlayerInjector
    {
        // Same prefix as the server-side ghost entries' user ids.
        private const string GhostUserIdPrefix = "Ghost_";
        private static readonly HashSet<string> _ghosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static FieldInfo _playersField;

        internal static string GhostUserId(string name) => GhostUserIdPrefix + name;

        public static void RememberGhost(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (_ghosts.Add(name))
            {
                GhostUserIDRegistry.Register(GhostUserId(name));
                if (ButterPlugin.VerboseLogging?.Value == true)
                    ButterPlugin.Logger?.LogInfo($"[GhostPlayerInjector] Remembered ghost '{name}'");
            }
            Inject(ZNet.instance);
        }

        // Adds every remembered ghost that the player list lacks, and registers the user id of
        // each ghost entry that is already in it.
        internal static int Inject(ZNet znet)
        {
            List<ZNet.PlayerInfo> players = GetPlayers(znet);
            if (players == null || _ghosts.Count == 0) return 0;
            int added = 0;
            foreach (string name in _ghosts)
            {
                int index = players.FindIndex(p => string.Equals(p.m_name, name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    GhostUserIDRegistry.Register(players[index].m_userInfo.m_id.m_userID);
                    continue;
                }
                players.Add(MakeEntry(name));
                added++;
            }
            if (added > 0 && ButterPlugin.VerboseLogging?.Value == true)
                ButterPlugin.Logger?.LogInfo($"[GhostPlayerInjector] Injected {added} ghost(s) into the player list");
            return added;
        }

        // A ghost the server's list didn't carry stands beside the local player, as the server's
        // ghosts follow a real player.
        private static ZNet.PlayerInfo MakeEntry(string name)
        {
            Vector3 pos = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position + new Vector3(3f, 0f, 0f)
                : Vector3.zero;
            var info = new ZNet.PlayerInfo
            {
                m_name = name,
                m_host = "",
                m_characterID = ZDOID.None,
                m_position = pos
            };
            info.m_userInfo.m_id = new Splatform.PlatformUserID(GhostUserId(name));
            info.m_userInfo.m_displayName = name;
            return info;
        }

        private static List<ZNet.PlayerInfo> GetPlayers(ZNet znet)
        {
            if (znet == null) return null;
            try
            {
                if (_playersField == null)
                    _playersField = typeof(ZNet).GetField("m_players", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_playersField?.GetValue(znet) is List<ZNet.PlayerInfo> players) return players;
            }
            catch { }
            return znet.GetPlayerList();
        }

        // ==================== PATCH: player list received ====================
        // The server's list replaces the client's; the remembered ghosts are put back into it.
        [HarmonyPatch(typeof(ZNet), "RPC_PlayerList")]
        internal static class ZNet_RPC_PlayerList_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(ZNet __instance)
            {
                try { Inject(__instance); }
                catch (Exception e) { ButterPlugin.Logger?.LogWarning("[GhostPlayerInjector] Failed: " + e.Message); }
            }
        }

        // ==================== POLLER ====================
        // Fallback for a player list rebuilt without going through RPC_PlayerList: checks it every 2 s.
        internal class GhostInjectorMB : MonoBehaviour
        {
            private const float Interval = 2f;
            private float _next;

            private void Update()
            {
                if (Time.realtimeSinceStartup < _next) return;
                _next = Time.realtimeSinceStartup + Interval;
                try { Inject(ZNet.instance); }
                catch (Exception e) { ButterPlugin.Logger?.LogWarning("[GhostPlayerInjector] Poll failed: " + e.Message); }
            }
        }
    }
}
