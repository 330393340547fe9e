using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Generic base for emote-driven global events.
    /// When the event starts, all real human players are prompted to perform a specific emote
    /// within a time window. The event completes when every real (non-ghost) player has been
    /// detected performing the emote. Ghost Aurora players are excluded entirely.
    /// On failure (timeout), no reward is granted and the event ends.
    /// </summary>
    public abstract class BaseEmoteEvent : BaseEvent
    {
        /// <summary>Set of player names who have completed the required emote during this event window.</summary>
        public static readonly HashSet<string> ActiveEmoters = new HashSet<string>();

        /// <summary>The emote code expected from players (e.g. "dance", "vibe"). Null when no emote event is active.</summary>
        public static string ActiveEmoteCode = null;

        /// <summary>The currently active emote event instance, if any.</summary>
        public static BaseEmoteEvent ActiveEvent = null;

        protected abstract string EmoteCode { get; }
        protected abstract float EventDuration { get; }
        protected abstract string StartAnnouncement { get; }
        protected abstract string SuccessAnnouncement { get; }
        protected abstract string FailAnnouncement { get; }

        protected float _startTime;
        protected bool _completed = false;

        /// <summary>Called when all real players have performed the emote. Subclasses grant the reward.</summary>
        protected abstract void OnAllEmotesCompleted(List<string> playerNames);

        protected override void OnEventStart()
        {
            // Time.time is seconds since the game started, so the timeout below compares against
            // this value rather than wall-clock time.
            _startTime = Time.time;
            _completed = false;
            // The emoter set, code and instance are static and shared by every emote event, so
            // each start has to reset them or names from an earlier event would count.
            ActiveEmoters.Clear();
            ActiveEmoteCode = EmoteCode;
            ActiveEvent = this;

            SendEventShout(StartAnnouncement);
            Debug.Log($"[AuroraEventManager] {EventName} started, listening for emote '{EmoteCode}'");
        }

        protected override void OnEventStop()
        {
            // Clearing the statics here is what stops the chat and emote hooks from recording
            // names after the event ends, since they all check ActiveEmoteCode first.
            ActiveEmoters.Clear();
            ActiveEmoteCode = null;
            ActiveEvent = null;
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Once completion has fired, later frames skip everything, so the reward and success
            // shout are never sent twice.
            if (_completed) return;

            // Poll emote state for remote players (remote players' ZDOs may update without
            // triggering the local StartEmote patch on this client).
            CheckEmoteZDOs();

            // The list is rebuilt every frame, so players joining mid-event must also emote, and
            // players leaving drop out of the requirement.
            List<string> realPlayers = GetRealPlayerNames();

            // If there is at least one real player online and all of them have emoted, complete.
            if (realPlayers.Count > 0)
            {
                bool allEmoted = true;
                foreach (var name in realPlayers)
                {
                    if (!ActiveEmoters.Contains(name))
                    {
                        allEmoted = false;
                        break;
                    }
                }
                if (allEmoted)
                {
                    _completed = true;
                    OnAllEmotesCompleted(realPlayers);
                    SendEventShout(SuccessAnnouncement);
                    Stop();
                    return;
                }
            }

            // This check runs after the success check, so a group that finishes on the final frame
            // still counts as a success.
            if (Time.time - _startTime >= EventDuration)
            {
                SendEventShout(FailAnnouncement);
                Stop();
            }
        }

        /// <summary>
        /// Iterates through real network peers and reads their local player character
        /// ZDO "emote" string. This is the primary detection path for remote players.
        /// </summary>
        private void CheckEmoteZDOs()
        {
            // Peers carry no usable entries until networking is up; a null list simply skips the
            // poll for this frame.
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return;

            foreach (var peer in peers)
            {
                if (peer == null) continue;
                if (string.IsNullOrEmpty(peer.m_playerName)) continue;
                if (IsGhostName(peer.m_playerName)) continue;
                // Names already recorded skip the ZDO lookup, so each player costs at most one
                // successful check per event.
                if (ActiveEmoters.Contains(peer.m_playerName)) continue;

                var peerZDO = ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (peerZDO == null) continue;

                string emote = peerZDO.GetString("emote", "");
                // The match is a case-insensitive substring test, so any emote string containing
                // the code counts, for example "dance" inside a longer name.
                if (!string.IsNullOrEmpty(emote) && emote.ToLower().Contains(EmoteCode.ToLower()))
                {
                    ActiveEmoters.Add(peer.m_playerName);
                    Debug.Log($"[AuroraEventManager] {EventName}: {peer.m_playerName} performed emote '{emote}'");
                }
            }

            // Also check the local player character directly for faster detection.
            if (Player.m_localPlayer != null)
            {
                // The local character is read from its own ZNetView because the host player has no
                // peer entry of its own.
                string localName = Player.m_localPlayer.GetPlayerName();
                if (!string.IsNullOrEmpty(localName) && !IsGhostName(localName) && !ActiveEmoters.Contains(localName))
                {
                    var localZDO = Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO();
                    if (localZDO != null)
                    {
                        string emote = localZDO.GetString("emote", "");
                        if (!string.IsNullOrEmpty(emote) && emote.ToLower().Contains(EmoteCode.ToLower()))
                        {
                            ActiveEmoters.Add(localName);
                        }
                    }
                }
            }
        }

        /// <summary>Returns true if the given name is a ghost Aurora clone (should be ignored by this event).</summary>
        protected static bool IsGhostName(string name)
        {
            // Empty names are not treated as ghosts; the callers reject them separately.
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Equals("Aurora", StringComparison.OrdinalIgnoreCase)) return true;
            // Any name starting with "Aurora", in any case, is excluded, which also covers the
            // exact "Aurora" tested just above.
            if (name.StartsWith("Aurora", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Collects all connected real human player names (excluding ghost Aurora clones).</summary>
        protected static List<string> GetRealPlayerNames()
        {
            var names = new List<string>();

            // Local character first
            if (Player.m_localPlayer != null)
            {
                string localName = Player.m_localPlayer.GetPlayerName();
                // The local player goes in first; the Contains check below keeps that name from
                // being added again when a peer reports the same name.
                if (!string.IsNullOrEmpty(localName) && !IsGhostName(localName)) names.Add(localName);
            }

            var peers = ZNet.instance?.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                    if (IsGhostName(peer.m_playerName)) continue;
                    if (!names.Contains(peer.m_playerName)) names.Add(peer.m_playerName);
                }
            }
            return names;
        }

        /// <summary>
        /// Externally callable notifier invoked from emote detection hooks.
        /// Records that the given player has performed the expected emote for the active event.
        /// </summary>
        public static void NotifyEmote(string playerName, string emote)
        {
            // Both fields are checked because hooks can fire between events, when the code and
            // instance are null.
            if (ActiveEvent == null || ActiveEmoteCode == null) return;
            if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(emote)) return;
            if (IsGhostName(playerName)) return;

            // Uses the same substring rule as the ZDO poll, so hook and poll agree on what counts
            // as the emote.
            if (!emote.ToLower().Contains(ActiveEmoteCode.ToLower())) return;
            // Adding to a HashSet makes repeat emotes by the same player harmless.
            ActiveEmoters.Add(playerName);
            Debug.Log($"[AuroraEventManager] NotifyEmote: {playerName} -> {emote}");
        }
    }

    // ==================== Dance of Dratania Event ====================
    public class DanceOfDrataniaEvent : BaseEmoteEvent
    {
        public override string EventId => "dance_of_dratania";
        public override string EventName => "Dratania's Circle";

        protected override string EmoteCode => "dance";
        protected override float EventDuration => 90f;

        protected override string StartAnnouncement =>
            $"<color=#ffd700>[DRATANIA'S CIRCLE]</color> <color=#ff88ff>Dratania the Golden</color> descends upon the realm! All vikings — type <color=#00ff00>/dance</color> or use the emote wheel (Dance) within <color=#ff6600>{EventDuration} seconds</color> to earn her blessing: <color=#ffb6c1>+1 hour of Rested</color>!";

        protected override string SuccessAnnouncement =>
            $"<color=#ffd700>[DRATANIA'S CIRCLE]</color> The Vanir goddess is pleased! All vikings receive her blessing — <color=#ffb6c1>+1 hour of Rested</color>. Dance in her halls forever!";

        protected override string FailAnnouncement =>
            $"<color=#ffd700>[DRATANIA'S CIRCLE]</color> Not all vikings joined the dance. <color=#ff88ff>Dratania</color> turns away, disappointed.";

        public DanceOfDrataniaEvent()
        {
            // Weight is this event's relative share when events are picked at random; MinPlayers 1
            // lets it run with a single viking.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 7,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        public override bool CanStart()
        {
            if (!base.CanStart()) return false;
            // A missing config entry is treated as enabled, unlike the blessing events, which read
            // Value directly.
            if (AuroraEventManagerPlugin.EnableDanceEvent != null &&
                !AuroraEventManagerPlugin.EnableDanceEvent.Value) return false;
            return true;
        }

        protected override void OnAllEmotesCompleted(List<string> playerNames)
        {
            // 3600 seconds is the one hour of Rested promised in the announcements.
            RewardHandler.SendBlessingToAllPlayers("Rested", 3600f);
            Debug.Log($"[AuroraEventManager] DanceOfDratania: blessing granted to {playerNames.Count} vikings");
        }
    }

    // ==================== Dance with Dvergr Event ====================
    public class VibeWithDvergrEvent : BaseEmoteEvent
    {
        public override string EventId => "vibe_with_dvergr";
        public override string EventName => "Dwarven Work Song";

        protected override string EmoteCode => "vibe";
        protected override float EventDuration => 90f;

        protected override string StartAnnouncement =>
            $"<color=#ffd700>[DWARVEN WORK SONG]</color> The <color=#00ffff>Dvergr craftsmen</color> beckon from their mountain halls! All vikings — type <color=#00ff00>/vibe</color> in chat within <color=#ff6600>{EventDuration} seconds</color> to share their song: <color=#ffb6c1>+30 minutes of Comfort (Rested)</color>!";

        protected override string SuccessAnnouncement =>
            $"<color=#ffd700>[DWARVEN WORK SONG]</color> The Dvergr hum in harmony! Every viking gains <color=#ffb6c1>+30 minutes of Comfort</color>, added on top of their current Rested. Vibe on, warriors!";

        protected override string FailAnnouncement =>
            $"<color=#ffd700>[DWARVEN WORK SONG]</color> The <color=#00ffff>Dvergr</color> shake their heads and return to their halls.";

        public VibeWithDvergrEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 7,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        public override bool CanStart()
        {
            if (!base.CanStart()) return false;
            if (AuroraEventManagerPlugin.EnableVibeEvent != null &&
                !AuroraEventManagerPlugin.EnableVibeEvent.Value) return false;
            return true;
        }

        protected override void OnAllEmotesCompleted(List<string> playerNames)
        {
            // 1800 seconds is the thirty minutes the announcements promise.
            RewardHandler.SendBlessingToAllPlayers("Rested", 1800f);
            Debug.Log($"[AuroraEventManager] VibeWithDvergr: +30min Comfort granted to {playerNames.Count} vikings");
        }
    }

    // ==================== Emote Detection Hooks ====================

    /// <summary>
    /// [HarmonyPatch] Detects emote starts on the local player. This is the most direct
    /// client-side detection path because Player.StartEmote fires immediately when the
    /// local player triggers a game emote (either via chat command or the emote wheel).
    /// </summary>
    [HarmonyPatch(typeof(Player), "StartEmote")]
    public static class Player_StartEmote_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance, string emote)
        {
            // Exceptions are logged and swallowed so a failure here never interrupts the game's
            // own emote handling.
            try
            {
                if (__instance == null || string.IsNullOrEmpty(emote)) return;
                string playerName = __instance.GetPlayerName();
                BaseEmoteEvent.NotifyEmote(playerName, emote);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AuroraEventManager] Player_StartEmote_Patch error: {e.Message}");
            }
        }
    }

    /// <summary>
    /// [HarmonyPatch] Detects emote commands typed directly into the terminal (/dance, /vibe).
    /// Terminal command execution happens on the local client, so we can close the event loop
    /// even before the emote hook fires.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
    public static class Terminal_TryRunCommand_EmoteListener
    {
        [HarmonyPostfix]
        public static void Postfix(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                // Trimming the slash before lowercasing lets both "dance" and "/Dance" through to
                // the prefix test.
                string cleaned = text.Trim().TrimStart('/').ToLowerInvariant();
                if (string.IsNullOrEmpty(cleaned)) return;

                // If no emote event is running, nothing to do.
                if (BaseEmoteEvent.ActiveEmoteCode == null) return;
                // This is a prefix match, so "/dance2" or "/dancefloor" also counts, unlike the
                // chat hooks, which need the whole first word to match.
                if (!cleaned.StartsWith(BaseEmoteEvent.ActiveEmoteCode.ToLowerInvariant())) return;
                if (Player.m_localPlayer == null) return;

                string localName = Player.m_localPlayer.GetPlayerName();
                // The event code is passed instead of the typed text so NotifyEmote's substring
                // check always passes.
                BaseEmoteEvent.NotifyEmote(localName, BaseEmoteEvent.ActiveEmoteCode);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AuroraEventManager] Terminal_TryRunCommand_EmoteListener error: {e.Message}");
            }
        }
    }

    /// <summary>
    /// [HarmonyPatch] Detects emote commands sent through the in-game chat interface (/dance, /vibe).
    /// Chat.SendText is the entry point used by the local client for both slash commands and
    /// regular chat messages.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "SendText")]
    public static class Chat_SendText_EmoteListener
    {
        [HarmonyPostfix]
        public static void Postfix(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                string trimmed = text.Trim();
                // Plain chat lines without a slash are ignored here; only slash commands can count
                // as the emote.
                if (!trimmed.StartsWith("/")) return;

                // Only the first word is compared, so "/dance now" matches "dance".
                string cmd = trimmed.Substring(1).ToLowerInvariant().Split(' ')[0];
                if (BaseEmoteEvent.ActiveEmoteCode == null) return;
                if (cmd != BaseEmoteEvent.ActiveEmoteCode.ToLowerInvariant()) return;
                if (Player.m_localPlayer == null) return;

                string localName = Player.m_localPlayer.GetPlayerName();
                BaseEmoteEvent.NotifyEmote(localName, BaseEmoteEvent.ActiveEmoteCode);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AuroraEventManager] Chat_SendText_EmoteListener error: {e.Message}");
            }
        }
    }

    /// <summary>
    /// [HarmonyPatch] Server-side detection of emote commands arriving via the chat RPC.
    /// This covers the multiplayer case where /dance or /vibe is typed by a remote client and
    /// forwarded to the server through RPC_ChatMessage.  The local hooks above only fire on the
    /// client that typed the command; this postfix runs on the server for every incoming chat
    /// message so that the event can complete even when the emote originated remotely.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
    public static class Chat_RPC_ChatMessage_ServerEmoteListener
    {
        [HarmonyPostfix]
        public static void Postfix(long sender, Vector3 position, int type, UserInfo userInfo, string text)
        {
            try
            {
                // Only run on the server frame (session authority).
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (BaseEmoteEvent.ActiveEmoteCode == null) return;
                if (string.IsNullOrEmpty(text)) return;

                // Normalise: strip leading slash, trim whitespace.
                string cleaned = text.Trim();
                // Unlike the local chat hook, the slash is optional here, so a plain "dance"
                // message also counts.
                if (cleaned.StartsWith("/")) cleaned = cleaned.Substring(1);
                string cmd = cleaned.ToLowerInvariant().Split(' ')[0];
                if (cmd != BaseEmoteEvent.ActiveEmoteCode.ToLowerInvariant()) return;

                // The sender's display name is used, which has to match the peer name that
                // GetRealPlayerNames checks against.
                string senderName = userInfo?.Name;
                if (string.IsNullOrEmpty(senderName)) return;

                BaseEmoteEvent.NotifyEmote(senderName, BaseEmoteEvent.ActiveEmoteCode);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AuroraEventManager] Chat_RPC_ChatMessage_ServerEmoteListener error: {e.Message}");
            }
        }
    }
}
