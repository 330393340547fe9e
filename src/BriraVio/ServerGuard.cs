using BepInEx.Configuration;
using UnityEngine;

namespace BriraVio
{
    /// <summary>
    /// Server-side runtime guard.
    ///
    /// Binds [Protection] password in dratania.landlord.cfg. Clients (graphicsDeviceType !=
    /// Null) skip the check and run normally. A dedicated server (graphicsDeviceType == Null)
    /// runs the core only when the SHA-256 of the configured password equals PasswordHash.
    /// </summary>
    internal static class ServerGuard
    {
        /// <summary>
        /// This project holds no password for the Landlord core, so no hash is stored. The empty
        /// string equals no SHA-256 hex digest, so no password matches and a dedicated server
        /// refuses to run the core.
        /// </summary>
        private const string PasswordHash = "";
        private const string ConfigSection = "Protection";
        private const string ConfigKey = "password";

        private static ConfigEntry<string> _cfgPassword;

        public static bool Init(Plugin plugin)
        {
            _cfgPassword = plugin.Config.Bind<string>(
                ConfigSection, ConfigKey,
                "enter_password_here",
                "Server password required to run the BriraVio System on a dedicated server. " +
                "Leave as-is on game clients — this check is ignored there.");

            bool isDedicatedServer = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (!isDedicatedServer)
            {
                Plugin.Log?.LogInfo("[ServerGuard] Running on client - auth skipped");
                return true;
            }

            string provided = _cfgPassword.Value?.Trim() ?? string.Empty;
            string hash = HashPassword(provided);

            if (hash == PasswordHash)
            {
                Plugin.Log?.LogInfo("[ServerGuard] Server auth OK.");
                return true;
            }

            Plugin.Log?.LogError(
                "══════════════════════════════════════════════════\n" +
                "  INVALID PASSWORD — BriraVio System will not load.\n" +
                "  Set the correct password in:\n" +
                "  BepInEx/config/Aurora/dratania.landlord.cfg\n" +
                $"  under [{ConfigSection}] > {ConfigKey}\n" +
                "══════════════════════════════════════════════════");

            return false;
        }

        private static string HashPassword(string input)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = sha.ComputeHash(inputBytes);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
                foreach (byte b in hashBytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
