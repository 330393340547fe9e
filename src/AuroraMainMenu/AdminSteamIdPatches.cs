/*
 * Replaces Steam IDs shown in the connect panel's TextMeshPro labels with coloured ADMIN or BOT
 * tags, and renames matching entries in the game's player list. Admin IDs come from adminlist.txt,
 * loaded once on first use. Bot IDs are collected only by the GetPlayerList postfix, from players
 * named "Aurora". The connect panel therefore shows BOT tags only after a player list containing
 * such a player has been fetched. TextMeshPro is reached through reflection. Per-label caches
 * keyed by Unity instance ID let the per-frame postfix skip labels it has already masked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace AuroraMainMenu
{
    [HarmonyPatch]
    public static class AdminSteamIdPatches
    {
        /// <summary>
        /// Group 1 is the bare 17-digit ID starting with 7656, while the optional "Steam_" prefix
        /// is part of the whole match, so a replacement removes the prefix too.
        /// </summary>
        private static readonly Regex SteamIdPattern = new Regex(@"(?:Steam_)?(7656\d{13})", RegexOptions.Compiled);
        /// <summary>
        /// Filled only by GetPlayerList_Postfix and never cleared, so an ID stays a bot for the
        /// rest of the session.
        /// </summary>
        private static readonly HashSet<string> _botIds = new HashSet<string>();
        /// <summary>
        /// Text a label held before it was masked, so a reset back to the same text can be
        /// re-masked without running the regex again.
        /// </summary>
        private static readonly Dictionary<int, string> _lastSource = new Dictionary<int, string>();
        /// <summary>
        /// Text written into each label, used to recognise labels that still show the masked
        /// version.
        /// </summary>
        private static readonly Dictionary<int, string> _lastMasked = new Dictionary<int, string>();

        private static HashSet<string> _adminIds;
        private static bool _adminIdsLoaded;
        private static Type _tmpType;
        private static PropertyInfo _tmpTextProp;
        private static PropertyInfo _tmpRichTextProp;
        private static bool _tmpResolved;

        /// <summary>
        /// The flag is set before the lookup, so a missing TMPro is not searched for again and
        /// later callers see null properties.
        /// </summary>
        private static void ResolveTMP()
        {
            if (_tmpResolved) return;
            _tmpResolved = true;
            _tmpType = AccessTools.TypeByName("TMPro.TMP_Text");
            if (_tmpType != null)
            {
                _tmpTextProp = _tmpType.GetProperty("text");
                _tmpRichTextProp = _tmpType.GetProperty("richText");
            }
            Debug.Log($"[AuroraMenu] TMPro resolved: {_tmpType != null}");
        }

        private static void LoadAdminIds()
        {
            // Runs once, even when the file is missing or unreadable, leaving an empty set that is
            // never reloaded.
            if (_adminIdsLoaded) return;
            _adminIdsLoaded = true;
            _adminIds = new HashSet<string>();
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "LocalLow", "IronGate", "Valheim", "adminlist.txt");
            try
            {
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        string id = line.Trim();
                        // Lines are trimmed; blank lines and lines starting with "//" are skipped,
                        // and nothing else is checked about the format.
                        if (!string.IsNullOrEmpty(id) && !id.StartsWith("//")) _adminIds.Add(id);
                    }
                    Debug.Log($"[AuroraMenu] Loaded {_adminIds.Count} admin IDs from {path}");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AuroraMenu] Failed to read adminlist: " + e.Message);
            }
        }

        private static bool IsAdmin(string steamId)
        {
            // The null check covers calls made before LoadAdminIds has run.
            return _adminIds != null && _adminIds.Contains(steamId);
        }

        private static bool IsBot(string steamId)
        {
            return _botIds.Contains(steamId);
        }

        private static string ReplaceSteamIds(string text)
        {
            return SteamIdPattern.Replace(text, match =>
            {
                string id = match.Groups[1].Value;
                // Admin is tested first, so an ID in both sets is shown as ADMIN; an ID in neither
                // keeps the original match, prefix included.
                if (IsAdmin(id)) return "<color=#CC55FF>ADMIN</color>";
                if (IsBot(id)) return "<color=#FFB863>BOT</color>";
                return match.Value;
            });
        }

        [HarmonyPatch(typeof(ConnectPanel), "Update")]
        [HarmonyPostfix]
        public static void ConnectPanel_Update_Postfix(ConnectPanel __instance)
        {
            try
            {
                ResolveTMP();
                LoadAdminIds();
                if (_tmpType == null || _tmpTextProp == null) return;

                // The postfix runs on every panel Update, and the true argument includes inactive
                // child labels.
                foreach (Component comp in __instance.GetComponentsInChildren(_tmpType, true))
                {
                    if (comp == null) continue;
                    var text = _tmpTextProp.GetValue(comp) as string;
                    if (string.IsNullOrEmpty(text)) continue;

                    int id = comp.GetInstanceID();
                    // The label still shows the masked text written earlier, so there is nothing
                    // to do.
                    if (_lastMasked.TryGetValue(id, out var masked) && text == masked) continue;
                    // This cheap substring test skips most labels before any cache or regex work.
                    if (!text.Contains("7656")) continue;

                    // masked stays null when the first lookup failed, so this shortcut is taken
                    // only when both caches have an entry for the label.
                    if (_lastSource.TryGetValue(id, out var source) && text == source && masked != null)
                    {
                        _tmpRichTextProp?.SetValue(comp, true);
                        _tmpTextProp.SetValue(comp, masked);
                    }
                    else
                    {
                        string replaced = ReplaceSteamIds(text);
                        // Text with no known admin or bot ID is not cached, so it is checked again
                        // next frame; this lets BOT tags appear once bot IDs are learned.
                        if (replaced == text) continue;
                        _lastSource[id] = text;
                        _lastMasked[id] = replaced;
                        // Rich text is switched on so the colour tags render instead of showing as
                        // literal markup.
                        _tmpRichTextProp?.SetValue(comp, true);
                        _tmpTextProp.SetValue(comp, replaced);
                    }
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(ZNet), "GetPlayerList")]
        [HarmonyPostfix]
        public static void GetPlayerList_Postfix(ref List<ZNet.PlayerInfo> __result)
        {
            // A null list is returned as-is. Admin IDs are loaded here too, in case the connect
            // panel has not loaded them yet.
            if (__result == null) return;
            LoadAdminIds();
            try
            {
                for (int i = 0; i < __result.Count; i++)
                {
                    ZNet.PlayerInfo info = __result[i];
                    string userId = info.m_userInfo.m_id.m_userID;
                    if (string.IsNullOrEmpty(userId)) continue;

                    string name = info.m_name ?? "";
                    // The name test ignores case, is checked before admin status, and also records
                    // the ID for the connect-panel BOT tags.
                    if (name.Equals("Aurora", StringComparison.OrdinalIgnoreCase))
                    {
                        _botIds.Add(userId);
                        info.m_userInfo.m_displayName = "BOT";
                        __result[i] = info;
                    }
                    else if (IsAdmin(userId))
                    {
                        info.m_userInfo.m_displayName = "ADMIN";
                        __result[i] = info;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
