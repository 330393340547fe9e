// ============================================================
//  RENRIVAN — Discord Harmony patches
//  Features: Aurora chat, player death, Aurora event start.
// ============================================================

using HarmonyLib;
using UnityEngine;
using AuroraEventManager.Core;
using RenriVan.Episode3;

namespace RenriVan.Episode3.Integrations
{
    // ── Shout / chat ───────────────────────────────
    [HarmonyPatch(typeof(Chat), "SendText")]
    public static class Discord_Chat_SendText
    {
        /// <summary>
        /// Harmony binds type and text to the same-named parameters of Chat.SendText and runs this
        /// after the original method.
        /// </summary>
        private static void Postfix(Talker.Type type, string text)
        {
            try
            {
                if (!(Episode3Config.DiscordEnabled?.Value ?? false)) return;
                if (!(Episode3Config.DiscordChat?.Value ?? false)) return;
                if (type != Talker.Type.Shout) return;          // capital letters / Shout channel
                // The message is sent from the process that has a local player, so the webhook
                // settings used are the ones on that client.
                if (Player.m_localPlayer == null) return;       // fire once, on the sender only

                string msg = text?.Trim();
                if (string.IsNullOrEmpty(msg)) return;
                if (msg.StartsWith("/")) return;                // skip commands
                // The check is case-insensitive, so a shout such as "<COLOR=red>hi" is not posted.
                if (msg.IndexOf("<color", System.StringComparison.OrdinalIgnoreCase) >= 0) return;

                string name = Player.m_localPlayer.GetPlayerName();
                if (string.IsNullOrEmpty(name)) return;

                // The template receives the trimmed text, so leading and trailing spaces never
                // reach the feed.
                DiscordWebhook.Enqueue(DiscordMessages.Shout(name, msg));
            }
            catch { /* swallow — never break chat */ }
        }
    }

    // ── Player death ───────────────────────────────
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class Discord_Player_OnDeath
    {
        /// <summary>
        /// Runs after OnDeath for any Player instance on this process. The check below narrows it
        /// to the local player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (!(Episode3Config.DiscordEnabled?.Value ?? false)) return;
                if (!(Episode3Config.DiscordDeaths?.Value ?? false)) return;
                // The deaths of other players' instances are ignored, so each death is reported
                // only by the dying player's own client.
                if (__instance == null || __instance != Player.m_localPlayer) return;

                string name = __instance.GetPlayerName();
                if (string.IsNullOrEmpty(name)) return;

                DiscordWebhook.Enqueue(DiscordMessages.Death(name));
            }
            catch { }
        }
    }

    // ── Aurora event start (fires on server) ───────
    [HarmonyPatch(typeof(BaseEvent), "Start")]
    public static class Discord_Event_Start
    {
        /// <summary>
        /// Unlike the chat and death patches, this patch posts only when the process is the server.
        /// </summary>
        private static void Postfix(BaseEvent __instance)
        {
            try
            {
                if (!(Episode3Config.DiscordEnabled?.Value ?? false)) return;
                if (!(Episode3Config.DiscordEvents?.Value ?? false)) return;
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                // A null instance or an empty EventName ends the method without a post. Any
                // exception here is swallowed so the patched Start still returns normally.
                string name = __instance != null ? __instance.EventName : null;
                if (string.IsNullOrEmpty(name)) return;

                DiscordWebhook.Enqueue(DiscordMessages.Event(name));
            }
            catch { }
        }
    }
}
