using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using BriraVio.Core;
using BriraVio.Network;
using BriraVio.UI;

namespace BriraVio
{
    /// <summary>
    /// BriraVio System: a territory-ownership + toll + auction layer for
    /// RenriVan. Started through Boot(); if server authentication fails,
    /// no Harmony patches are applied and no components are created.
    /// </summary>
    public class Plugin : MonoBehaviour
    {
        public const string PluginGUID = "dratania.landlord";
        public const string PluginName = "BriraVio System";
        public const string PluginVersion = "1.0.0";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        internal ConfigFile Config;

        private Harmony _harmony;
        private GameObject _managerObject;

        /// <summary>
        /// Setup order matters here: the config is loaded before the server check, and the patches
        /// and components come only after the check passes.
        /// </summary>
        public void Boot(RenriVan.CoreContext ctx)
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource("Landlord");
            // Config file via AuroraPaths.
            Config = new BepInEx.Configuration.ConfigFile(RenriVan.AuroraPaths.ConfigFile("dratania.landlord.cfg"), true);

            Log.LogInfo($"Loading {PluginName} v{PluginVersion}...");

            // Initialize config first
            LandlordConfig.Initialize(Config);

            // Initialize server auth
            if (!ServerGuard.Init(this))
            {
                Log.LogError("Server authentication failed - mod disabled");
                return;
            }

            // Apply Harmony patches
            _harmony = new Harmony(PluginGUID);
            RenriVan.HarmonyUtil.PatchAllInNamespace(_harmony, "BriraVio");
            Log.LogInfo("Harmony patches applied");

            // Register the vault key items
            VaultKeySetup.Register();

            // Create the manager GameObject
            _managerObject = new GameObject("BriraVioManager");
            // The manager object is marked DontDestroyOnLoad so its components outlive scene
            // changes. This plugin still destroys it explicitly in OnDestroy.
            DontDestroyOnLoad(_managerObject);

            // Add core components
            _managerObject.AddComponent<TerritoryManager>();
            _managerObject.AddComponent<TollManager>();
            _managerObject.AddComponent<DebtManager>();
            _managerObject.AddComponent<AuctionManager>();
            _managerObject.AddComponent<GridManager>();
            _managerObject.AddComponent<DebtorTracker>();
            _managerObject.AddComponent<LandlordRPC>();
            _managerObject.AddComponent<BanManager>();

            // Skip UI/visual components and client-side data collection on dedicated server
            bool isDedicated = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (!isDedicated)
            {
                _managerObject.AddComponent<ExplorationTracker>();
                _managerObject.AddComponent<LandlordHUD>();
                _managerObject.AddComponent<MapGridOverlay>();
                _managerObject.AddComponent<TerritoryPopup>();
                Log.LogInfo($"Press {LandlordConfig.HUDToggleKey.Value} to open the Landlord HUD");
            }
            else
            {
                Log.LogInfo("Dedicated server mode — UI components skipped");
            }

            Log.LogInfo($"{PluginName} loaded successfully!");
        }

        private void OnDestroy()
        {
            // The null-conditional operator covers the early-return path, where no Harmony
            // instance was ever created.
            _harmony?.UnpatchSelf();
            if (_managerObject != null)
                Destroy(_managerObject);
        }
    }

    /// <summary>
    /// Tracks the local player's position and reports it to the server
    /// when they cross grid cell boundaries.
    /// </summary>
    public class PositionTracker : MonoBehaviour
    {
        private float _trackTimer = 0f;
        private const float TrackInterval = 0.5f;
        private Vector2i? _lastReportedGrid;

        private void Update()
        {
            if (Player.m_localPlayer == null) return;

            // Don't track on the server
            if (ZNet.instance?.IsServer() == true) return;

            // This uses scaled time, so tracking stops while the game is paused.
            _trackTimer += Time.deltaTime;
            if (_trackTimer >= TrackInterval)
            {
                _trackTimer = 0f;
                ReportPosition();
            }
        }

        private void ReportPosition()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 pos = player.transform.position;
            Vector2i gridPos = Utils.GridUtils.WorldToVisualGrid(pos);

            // Only report when crossing grid cell boundaries
            if (!_lastReportedGrid.HasValue || _lastReportedGrid.Value != gridPos)
            {
                _lastReportedGrid = gridPos;
                // The world position is sent rather than the cell, so the receiver does its own
                // cell lookup.
                LandlordRPC.Instance?.ReportPlayerPosition(pos);
            }
        }
    }
}
