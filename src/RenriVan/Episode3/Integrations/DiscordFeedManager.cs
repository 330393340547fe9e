// ============================================================
//  RENRIVAN — Discord Feed Manager
//  Server-side: watches peer list and emits login/logout events.
// ============================================================

using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.Integrations
{
    /// <summary>
    /// Polls the server's peer list every four seconds and compares connected uids with the uids
    /// seen before. A uid that newly appears enqueues a login message, and a uid that has vanished
    /// enqueues a logout message.
    /// </summary>
    public class DiscordFeedManager : MonoBehaviour
    {
        private static bool Enabled => Episode3Config.DiscordEnabled?.Value ?? false;

        /// <summary>
        /// Time.time at which the next scan may run. It starts at 0, so the first Update scans at
        /// once.
        /// </summary>
        private float _next;
        // uid -> last known display name
        private readonly Dictionary<long, string> _online = new Dictionary<long, string>();
        private bool _primed; // skip spamming joins for peers already connected when plugin loads

        private void Update()
        {
            // The throttle is set before the config checks, so even while the feature is disabled
            // the checks run at most once every four seconds.
            if (Time.time < _next) return;
            _next = Time.time + 4f;

            if (!Enabled || !(Episode3Config.DiscordLogins?.Value ?? false)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            var peers = ZNet.instance.GetPeers();
            var currentIds = new HashSet<long>();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    // A peer with an empty player name is not added to currentIds. If its uid was
                    // already in _online, the pass below treats it as gone and posts a logout for
                    // it.
                    if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                    currentIds.Add(peer.m_uid);
                    if (!_online.ContainsKey(peer.m_uid))
                    {
                        // The name recorded at first sighting is the one the logout message later
                        // uses.
                        _online[peer.m_uid] = peer.m_playerName;
                        // On the first scan _primed is false, so peers already connected are
                        // recorded silently instead of each producing a login post.
                        if (_primed)
                            DiscordWebhook.Enqueue(DiscordMessages.Login(peer.m_playerName));
                    }
                }
            }

            if (_online.Count > 0)
            {
                // Departed uids are collected first and removed afterwards, because removing
                // entries from _online while enumerating it would throw.
                List<long> gone = null;
                foreach (var kv in _online)
                    if (!currentIds.Contains(kv.Key)) (gone ??= new List<long>()).Add(kv.Key);

                if (gone != null)
                {
                    foreach (var uid in gone)
                    {
                        string name = _online[uid];
                        _online.Remove(uid);
                        if (_primed)
                            DiscordWebhook.Enqueue(DiscordMessages.Logout(name));
                    }
                }
            }

            // Set after the first full pass, even if no peers were connected. Every later arrival
            // or departure is then announced.
            _primed = true;
        }
    }
}
