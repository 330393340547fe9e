using BepInEx.Configuration;
using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// Server-side runtime guard.
    ///
    /// When the game is running as a dedicated server (graphicsDeviceType == Null),
    /// the plugin requires a password stored in BepInEx\config\com.aurora.berserkir.cfg.
    /// If the password is missing or wrong the plugin disables itself immediately.
    ///
    /// Clients (graphicsDeviceType != Null) skip the check entirely and run normally.
    ///
    /// To set up a server:
    ///   1. Start the server once to generate BepInEx/config/com.aurora.berserkir.cfg
    ///   2. Open the file and set the server password under [Protection] > password
    ///   3. Restart the server
    /// </summary>
    public static class ServerGuard
    {
        /// <summary>
        /// The configured value is compared, after trimming, against this exact string with a
        /// case-sensitive match.
        /// </summary>
        private const string CorrectPassword = "CHANGE_ME";

        // ── Config ──────────────────────────────────────────────────────────

        private const string ConfigSection = "Protection";
        private const string ConfigKey     = "password";

        /// <summary>
        /// Holds the bound entry; it is null until Init runs.
        /// </summary>
        private static ConfigEntry<string> _cfgPassword;

        // ── Entry point ─────────────────────────────────────────────────────

        public static void Init(BerserkPlugin plugin)
        {
            // Always bind the config entry so it appears in the .cfg file.
            _cfgPassword = plugin.Config.Bind(
                ConfigSection,
                ConfigKey,
                "enter_password_here",
                "Server password required to run Berserkir on a dedicated server. " +
                "Leave as-is on game clients — this check is ignored there.");

            // ── Client check ────────────────────────────────────────────────
            // Dedicated servers run with graphicsDeviceType == Null.
            // Any player's game (or single-player) uses a real GPU type.
            if (!IsDedicatedServer()) return;

            // ── Server check ────────────────────────────────────────────────
            string entered = (_cfgPassword.Value ?? string.Empty).Trim();

            // The default "enter_password_here" never passes unless the constant is set to that
            // same value.
            if (entered == CorrectPassword)
            {
                BerserkPlugin.Log.LogInfo("[Berserkir] Server auth OK. Welcome, Dratania's chosen.");
            }
            else
            {
                BerserkPlugin.Log.LogError(
                    "[Berserkir] ══════════════════════════════════════════════════\n" +
                    "[Berserkir]  INVALID PASSWORD — Berserkir will not load.\n" +
                    "[Berserkir]  Set the correct password in:\n" +
                    "[Berserkir]  BepInEx/config/com.aurora.berserkir.cfg\n" +
                    $"[Berserkir]  under [{ConfigSection}] > {ConfigKey}\n" +
                    "[Berserkir] ══════════════════════════════════════════════════");
                // Reached only on a dedicated server with a non-matching value. The plugin is
                // switched off straight after the error is logged.
                plugin.DisablePlugin();
            }
        }

        // ── Helpers ─────────────────────────────────────────────────────────

        /// <summary>True only on a dedicated server; clients return false immediately.</summary>
        private static bool IsDedicatedServer()
        {
            // This relies on a headless process reporting a Null graphics device. Single-player
            // and clients report a real device and skip the check.
            return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        }
    }
}
