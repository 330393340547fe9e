/*
 * Replaces the main menu's "Start Game" label with "Play Aurora" and reroutes character selection
 * so that picking a character joins the configured server instead of opening vanilla world
 * selection. Update_Postfix renames the button while the main menu is visible, and Alt+W sets a
 * debug flag that lets character start fall through to vanilla. The three FejdStartup prefixes
 * share the static _pendingCharSelect and _debugBypass flags and the plugin's IsConnecting flag,
 * and the back button resets all three. Each prefix defers to vanilla when
 * AuroraMenuPlugin.Instance is null.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AuroraMainMenu
{
    [HarmonyPatch]
    public static class LocalizationPatches
    {
        [HarmonyPatch(typeof(Localization), "TranslateSingleId")]
        [HarmonyPostfix]
        public static void TranslateSingleId_Postfix(ref string __result, string locaId)
        {
            // Matches on the translated text, not on locaId, so any id whose translation reads
            // "Start Game" in any letter case becomes "Play Aurora"; null results are left alone.
            if (__result != null && __result.Equals("Start Game", StringComparison.OrdinalIgnoreCase))
            {
                __result = "Play Aurora";
            }
        }
    }

    // ─── Harmony Patches ──────────────────────────────────────────────────

    [HarmonyPatch]
    public static class FejdStartupPatches
    {
        // Cached reflection handles so Update() does no per-frame type lookup.
        private static Type            _cachedTmpType;
        private static System.Reflection.PropertyInfo _cachedTextProp;
        private static System.Reflection.MethodInfo    _cachedSetText;
        /// <summary>
        /// Set after the first lookup attempt even if TMP_Text was not found, so the lookup is
        /// never retried and renaming stays off for the session.
        /// </summary>
        private static bool            _typesResolved;

        // Set when the custom character screen is shown, so the next
        // ShowCharacterSelection call runs vanilla. Cleared on the back button.
        private static bool _pendingCharSelect;
        /// <summary>
        /// Set by Alt+W and read by OnCharacterStart_Prefix; only the back-button prefix clears it.
        /// </summary>
        private static bool _debugBypass;

        [HarmonyPatch(typeof(FejdStartup), "Update")]
        [HarmonyPostfix]
        public static void Update_Postfix(FejdStartup __instance)
        {
            // Both the debug shortcut and the renaming run only while the main menu object is
            // active.
            if (__instance.m_mainMenu == null || !__instance.m_mainMenu.activeInHierarchy)
                return;

            // DEBUG — Alt + W
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && Input.GetKeyDown(KeyCode.W))
            {
                _debugBypass = true;
                UnityEngine.Debug.Log("[AuroraMenu] DEBUG — Alt+W: bypassing Aurora server, opening character + world selection.");
                try
                {
                    // The reflected call goes through the patched method, so with
                    // _pendingCharSelect false the prefix below shows the custom character screen
                    // and sets the flag.
                    AccessTools.Method(typeof(FejdStartup), "ShowCharacterSelection")
                               ?.Invoke(__instance, null);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[AuroraMenu] DEBUG bypass invoke failed: {ex.Message}");
                }
                // Skips renaming for this frame only; the label is checked again on the next
                // frame.
                return;
            }

            // Force 'Start Game' → 'Play Aurora': resolve types once, then a cheap
            // cached lookup per frame.
            try
            {
                if (!_typesResolved)
                {
                    _cachedTmpType = AccessTools.TypeByName("TMPro.TMP_Text");
                    _cachedTextProp = _cachedTmpType?.GetProperty("text");
                    _cachedSetText  = _cachedTmpType?.GetMethod("SetText", new[] { typeof(string) });
                    _typesResolved  = true;
                }
                if (_cachedTmpType == null || _cachedTextProp == null)
                    return;

                // Passing true includes inactive buttons, so a hidden button is renamed before it
                // appears.
                var buttons = __instance.m_mainMenu.GetComponentsInChildren<UnityEngine.UI.Button>(true);

                foreach (var btn in buttons)
                {
                    var text = btn.GetComponentInChildren(_cachedTmpType, true);
                    if (text == null) continue;

                    // A missing or non-string text becomes an empty string, which never matches.
                    string txt = (_cachedTextProp.GetValue(text) as string)?.Trim() ?? "";
                    if (txt.Equals("Start Game", StringComparison.OrdinalIgnoreCase) ||
                        txt.Equals("Start game", StringComparison.OrdinalIgnoreCase))
                    {
                        // SetText is preferred when it was found; otherwise the text property
                        // setter is used.
                        if (_cachedSetText != null) _cachedSetText.Invoke(text, new object[] { "Play Aurora" });
                        else                        _cachedTextProp.SetValue(text, "Play Aurora");

                        // Destroys every component on the label or any of its ancestors whose type
                        // name contains "Localize", so no localization component is left there to
                        // reapply the original label.
                        foreach (var mb in text.gameObject.GetComponentsInParent<MonoBehaviour>(true))
                        {
                            if (mb.GetType().Name.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) >= 0)
                                UnityEngine.Object.DestroyImmediate(mb);
                        }
                        // Stops after the first matching button, so at most one label is renamed
                        // per frame.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[AuroraMenu] Update_Postfix rename error: " + ex.Message);
            }
        }

        // The first ShowCharacterSelection call opens the character screen directly
        // and sets _pendingCharSelect; the next call clears it and runs vanilla.
        [HarmonyPatch(typeof(FejdStartup), "ShowCharacterSelection")]
        [HarmonyPrefix]
        public static bool ShowCharacterSelection_Prefix(FejdStartup __instance)
        {
            var plugin = AuroraMenuPlugin.Instance;
            if (plugin == null) return true;
            // While a join is under way vanilla ShowCharacterSelection runs unchanged.
            if (plugin.IsConnecting) return true;

            // The flag alternates: the first call sets it and opens the custom screen; the next
            // call clears it and lets vanilla run, and the call after that opens the custom screen
            // again.
            if (_pendingCharSelect)
            {
                _pendingCharSelect = false;
                return true;
            }

            _pendingCharSelect = true;
            UnityEngine.Debug.Log("[AuroraMenu] Play Aurora clicked -> showing character selection");

            __instance.m_characterSelectScreen.SetActive(true);
            __instance.m_mainMenu.SetActive(false);
            // A failure to refresh the list is only logged; the character screen stays shown
            // either way.
            try
            {
                AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList")
                           ?.Invoke(__instance, null);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[AuroraMenu] UpdateCharacterList: {ex.Message}");
            }
            // False skips vanilla ShowCharacterSelection entirely for this call.
            return false;
        }

        // ── OnCharacterStart: server connect ──────────────────────────────────

        [HarmonyPatch(typeof(FejdStartup), "OnCharacterStart")]
        [HarmonyPrefix]
        public static bool OnCharacterStart_Prefix(FejdStartup __instance)
        {
            // Checked before the Instance lookup, so debug mode routes to vanilla even without a
            // plugin instance.
            if (_debugBypass)
            {
                UnityEngine.Debug.Log("[AuroraMenu] DEBUG — character start: routing to vanilla (single-player world selection).");
                return true;
            }

            var plugin = AuroraMenuPlugin.Instance;
            if (plugin == null) return true;
            if (plugin.IsConnecting) return true;

            try
            {
                UnityEngine.Debug.Log("[AuroraMenu] Character selected, connecting to Aurora server...");

                // With no valid selection vanilla OnCharacterStart handles the click.
                PlayerProfile profile = GetSelectedProfile(__instance);
                if (profile == null)
                {
                    UnityEngine.Debug.LogWarning("[AuroraMenu] No character selected.");
                    return true;
                }

                // Uses the screen's stored file source when it has one and falls back to Local
                // otherwise.
                object fileSourceObj = Traverse.Create(__instance).Field("m_profileFileSource").GetValue();
                if (fileSourceObj != null)
                    Game.SetProfile(profile.GetFilename(), (FileHelpers.FileSource)fileSourceObj);
                else
                    Game.SetProfile(profile.GetFilename(), FileHelpers.FileSource.Local);
                    
                // Hidden before the join so the screen is not left up during the connect.
                __instance.m_characterSelectScreen.SetActive(false);

                plugin.ConnectToServer();
                // A join that could not even be queued clears the flag; the character screen is
                // shown again so the player can retry or go back.
                if (!plugin.IsConnecting) __instance.m_characterSelectScreen.SetActive(true);
                // Vanilla start is skipped whether or not the join was queued.
                return false; 
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[AuroraMenu] OnCharacterStart_Prefix error: {ex}");
                // Any failure before the connect hands control back to vanilla.
                return true;
            }
        }

        // ── Back button from character select ────────────────────────────
        [HarmonyPatch(typeof(FejdStartup), "OnSelelectCharacterBack")]
        [HarmonyPrefix]
        public static bool OnSelectCharacterBack_Prefix(FejdStartup __instance)
        {
            var plugin = AuroraMenuPlugin.Instance;
            if (plugin == null) return true;
            // Both flags are reset here, so the next Play Aurora click shows the custom screen
            // again and leaves debug mode; going back also cancels a join under way.
            _pendingCharSelect = false;
            _debugBypass       = false;
            plugin.IsConnecting = false;

            __instance.m_characterSelectScreen.SetActive(false);
            __instance.m_mainMenu.SetActive(true);
            UnityEngine.Debug.Log("[AuroraMenu] Returned to main menu from character selection.");
            // Skipping vanilla leaves the screen switch above as the only back handling.
            return false;
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private static PlayerProfile GetSelectedProfile(FejdStartup instance)
        {
            try
            {
                var traverse        = Traverse.Create(instance);
                var profilesObj     = traverse.Field("m_profiles").GetValue() as System.Collections.IList;
                int profileIndex    = traverse.Field("m_profileIndex").GetValue<int>();
                // A missing list or an index outside 0..Count-1 returns null, as does an element
                // that is not a PlayerProfile.
                if (profilesObj != null && profileIndex >= 0 && profileIndex < profilesObj.Count)
                    return profilesObj[profileIndex] as PlayerProfile;
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[AuroraMenu] GetSelectedProfile error: " + ex.Message); }
            return null;
        }

    }
}
