using System;
using RenriVan;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AuroraMainMenu
{
    /// <summary>
    /// Aurora Main Menu Plugin: registers the main-menu patches, the login soundtrack
    /// settings and the server connection used by the "Play Aurora" button.
    /// </summary>
    public class AuroraMenuPlugin : MonoBehaviour
    {
        public const string PluginGUID    = "com.aurora.mainmenu";
        public const string PluginName    = "Aurora Main Menu";
        public const string PluginVersion = "2.0.11";

        // The server the "Play Aurora" button joins: [Server] Address and Port in the config.
        internal static ConfigEntry<string> ServerAddressEntry;
        internal static ConfigEntry<int>    ServerPortEntry;
        public static string ServerAddress => ServerAddressEntry.Value;
        public static int    ServerPort    => ServerPortEntry.Value;

        private const string ServerPassword = "SERVER_PASSWORD";

        internal bool                    IsConnecting = false;
        internal static AuroraMenuPlugin Instance;
        internal static ManualLogSource  Logger;
        internal ConfigFile              Config;

        // Login/main-menu music level — independent of Valheim's in-game Music slider.
        internal static ConfigEntry<float> LoginVolume;
        internal static ConfigEntry<bool>  MuteLoginSoundtrack;

        private Harmony _harmony;

        // ── BepInEx Logging shims ──────────────────────────────────────────
        public void InfoLog(string msg) => Logger?.LogInfo(msg);
        public void WarnLog(string msg) => Logger?.LogWarning(msg);

        // ── Bootstrap entry point ──────────────────────────────────────────
        public void Boot(CoreContext ctx)
        {
            Logger   = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            // The second argument saves the file as soon as entries are bound, so new keys show up
            // in it.
            Config   = new ConfigFile(AuroraPaths.ConfigFile(PluginGUID + ".cfg"), true);
            Instance = this;

            ServerAddressEntry = Config.Bind("Server", "Address", "203.0.113.10", "Address of the server the \"Play Aurora\" button joins.");
            ServerPortEntry    = Config.Bind("Server", "Port", 2470, "Port of the server the \"Play Aurora\" button joins.");

            // Values outside 0 to 1 are clamped by the acceptable range.
            LoginVolume = Config.Bind("Audio", "LoginVolume", 0.5f,
                new ConfigDescription(
                    "Volume of the Aurora login/main-menu soundtrack (0.0 - 1.0). " +
                    "Independent of Valheim's in-game music slider.",
                    new AcceptableValueRange<float>(0f, 1f)));
            MuteLoginSoundtrack = Config.Bind("Audio", "MuteLoginSoundtrack", false,
                "Mute only the Aurora login soundtrack. Other menu sounds (clicks, hovers) still play.");
            // Both audio entries reapply the volume when they change, so edits take effect without
            // a restart.
            LoginVolume.SettingChanged          += (_, __) => MountainAtmospherePatches.ApplyMenuMusicVolume();
            MuteLoginSoundtrack.SettingChanged  += (_, __) => MountainAtmospherePatches.ApplyMenuMusicVolume();

            // Emergency off-switch for the custom login scene: with
            // [MainMenu] DisableMenuScene = true the scene patches are skipped
            // and Valheim's vanilla main menu is used.
            var cfgDisableMenu = Config.Bind("MainMenu", "DisableMenuScene", false,
                "Emergency off-switch for the custom Aurora main-menu scene. " +
                "Leave FALSE. Set true only if the menu ever crashes your client at startup.");

            _harmony = new Harmony(PluginGUID);
            // These three patch sets are always applied; the scene patches below depend on the
            // off-switch.
            _harmony.PatchAll(typeof(FejdStartupPatches));
            _harmony.PatchAll(typeof(LocalizationPatches));
            _harmony.PatchAll(typeof(AdminSteamIdPatches));

            // The switch is read once at boot, so a change needs a restart.
            if (!cfgDisableMenu.Value)
            {
                _harmony.PatchAll(typeof(MountainAtmospherePatches));
                _harmony.PatchAll(typeof(MusicPatches));
                _harmony.PatchAll(typeof(MenuMistPatch));

                var injectorGo = new GameObject("AuroraAudioTabInjector");
                // The injector object survives scene loads so its watcher keeps polling after the
                // menu scene unloads.
                UnityEngine.Object.DontDestroyOnLoad(injectorGo);
                injectorGo.AddComponent<AudioTabInjectorMB>();
            }
            else
            {
                Logger.LogWarning("[AuroraMenu] Custom menu scene disabled via [MainMenu] DisableMenuScene=true.");
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded. Server: {ServerAddress}:{ServerPort}");
            Logger.LogInfo("[AudioTabInjector] Polling watcher active — will inject on first AudioSettings instance.");
        }

        void OnDestroy()
        {
            // Removes every patch made under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }

        // ── Shared connection logic ────────────────────────────────────────

        internal void ConnectToServer()
        {
            Logger.LogInfo($"Connecting to {ServerAddress}:{ServerPort} (auto password)...");
            try
            {
                // Set before the join so the ShowCharacterSelection and OnCharacterStart patches
                // defer to vanilla during the connect. It is cleared here only when an exception is
                // thrown or nothing can be queued.
                IsConnecting = true;
                // Auto-supply the server password — normally typed in the Keypad screen.
                try
                {
                    // A failure to set the password is logged but does not stop the join attempt.
                    Traverse.Create(typeof(FejdStartup))
                            .Property("ServerPassword")
                            .SetValue(ServerPassword);
                }
                catch (Exception pwEx) { Logger.LogWarning("auto-password: " + pwEx.Message); }

                // Nothing is queued when the matchmaking instance is null, so IsConnecting is
                // cleared again.
                if (ZSteamMatchmaking.instance == null)
                {
                    IsConnecting = false;
                    Logger.LogError("Connection failed: matchmaking instance is not available.");
                    return;
                }
                ZSteamMatchmaking.instance.QueueServerJoin($"{ServerAddress}:{ServerPort}");
            }
            catch (Exception ex)
            {
                IsConnecting = false;
                Logger.LogError("Connection failed: " + ex.Message);
            }
        }
    }
}
