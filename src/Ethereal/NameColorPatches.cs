/*
 * Turns the Ethereal table into visuals and hooks the game: it builds rich-text coloured names,
 * with Rainbow cycling its hue over time, and registers the RPCs when ZNet starts. Auras are
 * applied after short delays on spawn and refreshed from the local player's Update. While the
 * colour menu is open, input is blocked and the cursor kept free, and listed players' shout texts
 * are tinted. Every patch reads EtherealPlugin's shared static table and menu flag, and colour
 * lookups by name ignore case.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Ethereal
{
    public static class NameColorPatches
    {
        // Coral color for ethereal shouts
        public static readonly Color EtherealShoutColor = new Color(1.0f, 0.35f, 0f);

        /// <summary>
        /// Returns the name unchanged when it is empty, unlisted or set to "None"; otherwise it
        /// wraps the name in a color tag. For Rainbow the hue is Time.time*0.3 mod 1, so the cycle
        /// repeats about every 3.33 s; at t=2 s the hue is 0.6. The colour is fixed per call, so it
        /// only animates if the caller calls again.
        /// </summary>
        public static string GetColoredName(string originalName)
        {
            if (string.IsNullOrEmpty(originalName)) return originalName;

            var playerData = EtherealPlugin.GetEtherealData(originalName);
            if (playerData == null || playerData.SelectedColor == "None")
            {
                return originalName;
            }

            Color color = EtherealPlugin.GetAuraColor(playerData.SelectedColor);

            if (playerData.SelectedColor == "Rainbow")
            {
                float hue = Time.time * 0.3f % 1f;
                color = Color.HSVToRGB(hue, 0.8f, 1f);
            }

            string hex = EtherealPlugin.ColorToHex(color);
            return $"<color=#{hex}>{originalName}</color>";
        }

        /// <summary>
        /// Only color tags are removed and the text between them stays, so
        /// "&lt;color=#...&gt;Name&lt;/color&gt;" becomes "Name". Other rich-text tags are left
        /// alone.
        /// </summary>
        public static string StripColorTags(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string pattern = @"<color=[^>]+>|</color>";
            return Regex.Replace(text, pattern, "");
        }

        public static string GetEtherealShoutColorHex()
        {
            return EtherealPlugin.ColorToHex(EtherealShoutColor);
        }

        // Helper to colorize player names in UI text components
        public static void ColorizeTextComponent(Text textComponent)
        {
            // Text that already holds a color tag is skipped, so calling this on every refresh
            // never nests tags.
            if (textComponent == null) return;

            string text = textComponent.text;
            if (string.IsNullOrEmpty(text) || text.Contains("<color=")) return;

            // Check if text contains any ethereal player names
            foreach (var kvp in EtherealPlugin.EtherealPlayers)
            {
                if (kvp.Value.SelectedColor == "None") continue;

                if (text.Contains(kvp.Key))
                {
                    string coloredName = GetColoredName(kvp.Key);
                    textComponent.text = text.Replace(kvp.Key, coloredName);
                    textComponent.supportRichText = true;
                    break;
                }
            }
        }

        // Simpler string-based colorization
        public static string ColorizeString(string text)
        {
            // Uses the same rules as ColorizeTextComponent but returns the result instead of
            // writing to a Text component.
            if (string.IsNullOrEmpty(text) || text.Contains("<color=")) return text;

            foreach (var kvp in EtherealPlugin.EtherealPlayers)
            {
                if (kvp.Value.SelectedColor == "None") continue;

                if (text.Contains(kvp.Key))
                {
                    return text.Replace(kvp.Key, GetColoredName(kvp.Key));
                }
            }

            return text;
        }
    }

    // Network patches
    [HarmonyPatch]
    public static class NetworkPatches
    {
        /// <summary>
        /// RPC handlers are registered once ZNet has started; if ZRoutedRpc.instance is still null,
        /// RegisterRPCs only logs a warning.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Start"), HarmonyPostfix]
        public static void ZNet_Start_Postfix()
        {
            EtherealPlugin.RegisterRPCs();
        }

        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            try
            {
                string playerName = __instance.GetPlayerName();
                EtherealPlugin.Log.LogInfo($"Player spawned: {playerName} (local: {__instance == Player.m_localPlayer})");

                // Request data from server immediately when local player spawns
                if (__instance == Player.m_localPlayer)
                {
                    // Only the local player's spawn pulls the table, so other players spawning do
                    // not resend the request.
                    EtherealPlugin.RequestDataFromServer();
                }

                // Apply aura to the spawning player
                var data = EtherealPlugin.GetEtherealData(playerName);
                if (data != null && data.SelectedColor != "None")
                {
                    EtherealPlugin.Log.LogInfo($"Applying aura to {playerName} on spawn");
                    // The aura is applied after 0.5 s through a coroutine on the spawned player,
                    // and only when the stored colour is not "None".
                    __instance.StartCoroutine(ApplyAuraDelayed(__instance, data.SelectedColor));
                }

                // Also apply auras to all other players who might already exist
                if (__instance == Player.m_localPlayer)
                {
                    // After 2 s every loaded player gets an aura, covering players who existed
                    // before the local spawn.
                    __instance.StartCoroutine(ApplyAllAurasDelayed());
                }
            }
            catch (Exception ex)
            {
                EtherealPlugin.Log.LogError($"Error in OnSpawned: {ex.Message}");
            }
        }

        static System.Collections.IEnumerator ApplyAuraDelayed(Player player, string colorName)
        {
            yield return new WaitForSeconds(0.5f);
            // Unity's overloaded null check skips a player destroyed during the wait.
            if (player != null)
            {
                AuraManager.ApplyAura(player, colorName);
            }
        }

        static System.Collections.IEnumerator ApplyAllAurasDelayed()
        {
            yield return new WaitForSeconds(2f); // Wait for all players to load
            EtherealPlugin.Log.LogInfo("Applying auras to all players after spawn");
            AuraManager.ApplyAurasToAllPlayers();
        }

        [HarmonyPatch(typeof(Player), "OnDestroy"), HarmonyPrefix]
        public static void Player_OnDestroy_Prefix(Player __instance)
        {
            // Runs before the original OnDestroy, so the aura is removed while the player object
            // still exists.
            AuraManager.RemoveAura(__instance);
        }
    }

    // Update loop patch
    [HarmonyPatch(typeof(Player), "Update")]
    public static class PlayerUpdatePatch
    {
        /// <summary>
        /// These static timestamps are shared across all Player instances; only the local player's
        /// Update advances them.
        /// </summary>
        private static float _lastUpdate;
        private static float _lastAuraCheck;

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player drives the shared aura work, so it runs once per pass no
            // matter how many players exist. The 0.1 s throttle caps it at about ten runs per
            // second.
            if (__instance != Player.m_localPlayer) return;
            if (Time.time - _lastUpdate < 0.1f) return;
            _lastUpdate = Time.time;

            // Update all auras every 0.1 seconds
            AuraManager.UpdateAllAuras();

            // Clean up auras for players who left
            AuraManager.CleanupDeadAuras();

            // Periodically check and apply auras to all players (every 2 seconds)
            if (Time.time - _lastAuraCheck > 2f)
            {
                // The full reapply runs at most every 2 s, for example at t=2.05 s and then not
                // before t=4.05 s.
                _lastAuraCheck = Time.time;
                AuraManager.ApplyAurasToAllPlayers();
            }
        }
    }

    // Patch to block player controls when menu is shown
    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class Player_TakeInput_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance, ref bool __result)
        {
            if (EtherealPlugin.ShowColorMenu)
            {
                __result = false;
                // Returning false skips the original TakeInput, and __result=false reports that
                // the player takes no input while the menu is open.
                return false;
            }
            return true;
        }
    }

    // Patch to force cursor visible when menu is open
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class GameCamera_UpdateMouseCapture_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (EtherealPlugin.ShowColorMenu)
            {
                // Runs after the camera sets mouse capture, so while the menu is open this
                // overrides any lock it just applied.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }

    // Patch to make sure cursor is visible
    [HarmonyPatch(typeof(Menu), "IsVisible")]
    public static class Menu_IsVisible_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            if (EtherealPlugin.ShowColorMenu)
            {
                // While the colour menu is open, every caller of Menu.IsVisible is told a menu is
                // showing.
                __result = true;
            }
        }
    }

    // Patch for shout colors
    [HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
    public static class Chat_RPC_ChatMessage_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(ref string text, ref int type)
        {
            try
            {
                // Only shouts are considered, and text and type are never changed here.
                if (type != (int)Talker.Type.Shout) return;
                if (Player.m_localPlayer == null) return;

                string playerName = Player.m_localPlayer.GetPlayerName();
                var playerData = EtherealPlugin.GetEtherealData(playerName);

                // The check uses the local player's entry, not the sender's, and only writes a log
                // line.
                if (playerData != null && playerData.SelectedColor != "None")
                {
                    EtherealPlugin.Log.LogInfo($"Ethereal player {playerName} is shouting");
                }
            }
            catch (Exception ex)
            {
                EtherealPlugin.Log.LogWarning($"Error in RPC_ChatMessage patch: {ex.Message}");
            }
        }
    }

    // Patch for shout display
    [HarmonyPatch(typeof(Chat), "UpdateWorldTexts")]
    public static class Chat_UpdateWorldTexts_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Chat __instance)
        {
            // Chat's private m_worldTexts list is read by reflection on every call. For each
            // entry, m_type, m_name and either m_textMeshField or m_text are looked up. Shouts
            // from listed players with a colour have the text object's color property set to the
            // shout colour after Chat's own update. Every exception is swallowed.
            try
            {
                var fieldInfo = typeof(Chat).GetField("m_worldTexts",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fieldInfo == null) return;

                var worldTexts = fieldInfo.GetValue(__instance) as System.Collections.IList;
                if (worldTexts == null) return;

                foreach (var chatInstance in worldTexts)
                {
                    var typeField = chatInstance.GetType().GetField("m_type");
                    var textField = chatInstance.GetType().GetField("m_textMeshField") ?? chatInstance.GetType().GetField("m_text");
                    var nameField = chatInstance.GetType().GetField("m_name");

                    // Entries lacking a type or name field are skipped; a missing text field still
                    // lets the loop reach the colour step, where it is skipped.
                    if (typeField == null || nameField == null) continue;

                    var type = typeField.GetValue(chatInstance);
                    if (type == null) continue;

                    if ((int)type != (int)Talker.Type.Shout)
                        continue;

                    string name = nameField.GetValue(chatInstance) as string;
                    if (string.IsNullOrEmpty(name)) continue;

                    var playerData = EtherealPlugin.GetEtherealData(name);
                    if (playerData == null || playerData.SelectedColor == "None") continue;

                    // Apply coral color to text
                    if (textField != null)
                    {
                        var textMesh = textField.GetValue(chatInstance);
                        if (textMesh != null)
                        {
                            // Set the text's color property
                            var colorProperty = textMesh.GetType().GetProperty("color");
                            if (colorProperty != null)
                            {
                                colorProperty.SetValue(textMesh, NameColorPatches.EtherealShoutColor);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Silently ignore errors
            }
        }
    }
}
