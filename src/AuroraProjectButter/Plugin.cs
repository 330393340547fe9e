using RenriVan;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AuroraProjectButter
{
    // ==================== GHOST USER ID REGISTRY ====================
    // Static registry so the Harmony patch can check without needing a Plugin reference.
    internal static class GhostUserIDRegistry
    {
        private static readonly HashSet<string> _ids = new HashSet<string>(System.StringComparer.Ordinal);
        public static void Register(string userId) { if (!string.IsNullOrEmpty(userId)) _ids.Add(userId); }
        public static bool IsGhost(string userId) => !string.IsNullOrEmpty(userId) && _ids.Contains(userId);
    }

    // ==================== PATCH: nested <color> fix ====================
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new System.Type[] {
        typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool)
    })]
    internal static class Terminal_AddString_NestedColorFix
    {
        [HarmonyPrefix]
        public static bool Prefix(Terminal __instance, Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp)
        {
            if (string.IsNullOrEmpty(text)) return true;
            if (text.IndexOf("<color", System.StringComparison.OrdinalIgnoreCase) < 0) return true;

            ZNet.PlayerInfo info;
            if (!ZNet.TryGetPlayerByPlatformUserID(user, out info)) return true; // unknown player: let original handle it

            string rawName = info.m_name;
            string safeName = CensorShittyWords.FilterUGC(rawName, UGCType.CharacterName, user, 0L);

            // Preserve timestamp exactly as original AddString would have it
            string prefix = timestamp ? "[" + System.DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "] " : "";
            string msg = prefix + "<color=orange>" + safeName + "</color>: " + text;
            __instance.AddString(msg);

            return false; // skip original
        }
    }

    // ==================== PATCH: skip RelationsManager.CheckPermissionAsync for ghost users ====================
    [HarmonyPatch(typeof(RelationsManager), nameof(RelationsManager.CheckPermissionAsync))]
    internal static class RelationsManager_CheckPermissionAsync_GhostFilter
    {
        [HarmonyPrefix]
        public static bool Prefix(Splatform.PlatformUserID user, System.Action<bool> onResult)
        {
            if (GhostUserIDRegistry.IsGhost(user.m_userID))
            {
                onResult?.Invoke(true); // the caller still gets its answer: ghosts are allowed
                return false; // skip permission check for ghosts
            }
            return true;
        }
    }

    // ==================== GHOST CHAT: known name list ====================
    // Players whose name is in this list get their messages shown as local-only
    // Terminal/Chat output and the original RPC_ChatMessage is skipped.
    internal static class GhostChatBypass
    {
        public static ConfigEntry<string> PermanentGhostName;

        public static bool IsKnownGhostName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string permName = PermanentGhostName?.Value ?? "Aurora";
            if (name.Equals(permName, System.StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 0; i < KnownGhostNames.Length; i++)
                if (KnownGhostNames[i].Equals(name, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static readonly string[] KnownGhostNames = new string[]
        {
            // ── Viking/Norse given names ──────────────────────────────────
            "Bjorn","Sigrid","Ragnar","Freya","Leif","Astrid","Ulf","Ingrid",
            "Thorstein","Gudrun","Ivar","Helga","Sven","Thyra","Erik","Hilda",
            "Harald","Runa","Olaf","Solveig","Gunnar","Eira","Knut","Liv",
            "Torbjorn","Sigrun","Vidar","Brynhild","Arne","Dagny","Halfdan",
            "Ylva","Fenrir","Saga","Ketil","Alva","Hakon","Jorunn","Styrbjorn",
            "Tove","Bjarke","Revna","Grim","Embla","Thorgrim","Nanna","Oddvar",
            "Sif","Skjold","Idun","Bragi","Sigyn","Baldur","Hermod","Magni",
            "Modi","Vali","Forseti","Thrud","Eir","Gefjon","Skadi","Ran","Aegir",
            // ── Typical Viking/gaming warrior nicknames ───────────────────
            "Ironside","Stormborn","Shieldmaiden","Ravenclaw","Wolfsbane",
            "Frostbite","Shadowmere","Nighthawk","Stonewall","Firebrand",
            "Dawnbreaker","Thunderstrike","Ashwalker","Bonecrusher","Grimjaw",
            "Bloodraven","Warhammer","Duskblade","Starforger","Voidwalker",
            // ── Viking-server-style gamer names ───────────────────────────
            "xNordicVibes","TrollSlayer99","MeadLord","VikingChad","SkadiMain",
            "OdinFan42","NeckHunter","GreydwarfGang","LoxRider","RuneMaster",
            "DraugrDave","FulingKing","BossHunter","TreePuncher","CoinHoarder",
            "IronPickAxe","SerpentBait","MushroomGuy","ThistleQueen","HoneyBear",
            // ── Generic gamer first names ──────────────────────────
            "Magnus","Elara","Rorik","Keira","Thandor","Lyra","Draven",
            "Nova","Caspian","Ember","Orion","Wren","Axel","Ivy","Zeke",
            "Mira","Knox","Sage"
        };
    }

    // ==================== PATCH: ghost chat capture ====================
    // When a chat message from a ghost-named player arrives on a client, it is shown
    // as a local Terminal line and the original RPC handler is skipped.
    [HarmonyPatch(typeof(Chat), nameof(Chat.RPC_ChatMessage))]
    internal static class Chat_RPC_ChatMessage_GhostPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Chat __instance, long sender, Vector3 position, int type, UserInfo userInfo, string text)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) return true;
            string senderName = userInfo?.Name ?? "";
            if (!GhostChatBypass.IsKnownGhostName(senderName)) return true;

            // Remember this sender as a ghost.
            GhostPlayerInjector.RememberGhost(senderName);

            try
            {
                Talker.Type talkerType = (Talker.Type)type;
                string displayText = $"<color=orange>{senderName}</color>: {text}";

                ((Terminal)__instance).AddString(displayText);

                // Chat.RPC_ChatMessage normally resets m_hideTimer so the chat panel stays visible.
                // We skip the original, so reset it manually — otherwise the panel fades after a few seconds.
                try
                {
                    var f = typeof(Chat).GetField("m_hideTimer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (f != null) f.SetValue(__instance, 0f);
                }
                catch { }

                if (Player.m_localPlayer != null && talkerType != Talker.Type.Ping)
                {
                    try
                    {
                        Vector3 pos = position;
                        if (pos == Vector3.zero) pos = Player.m_localPlayer.transform.position + Vector3.up * 2.5f;
                        var ai = typeof(Chat).GetMethod("AddInworldText",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (ai != null)
                        {
                            var aiParams = ai.GetParameters();
                            if (aiParams.Length == 6) ai.Invoke(__instance, new object[] { null, sender, pos, talkerType, userInfo, text });
                        }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex) { ButterPlugin.Logger?.LogWarning("[GhostChatBypass] Failed: " + ex.Message); }

            return false; // suppress original
        }
    }
}
