using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RenriVan;
using UnityEngine;

namespace DortaVia
{
    /// <summary>
    /// Egg Hunt of Idunn: monsters drop painted, silver and golden eggs by biome, the server keeps
    /// each player's finds, and clients show them in the egg HUD.
    /// </summary>
    public class Plugin : MonoBehaviour
    {
        public const string PluginGUID = "aurora.dortavia.egghunt";
        public const string PluginName = "DortaVia";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        internal ConfigFile Config;
        private Harmony _harmony;

        public void Boot(CoreContext ctx)
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            Config = new ConfigFile(AuroraPaths.ConfigFile(PluginGUID + ".cfg"), true);

            // First, because the drop code reads these entries' values without null checks.
            EggConfig.Initialize(Config);

            _harmony = new Harmony(PluginGUID);
            HarmonyUtil.PatchAllInNamespace(_harmony, PluginName);

            gameObject.AddComponent<EggRPC>();
            // The HUD is drawn only where there is a screen.
            if (!ctx.IsDedicatedServer) gameObject.AddComponent<EggHUD>();

            Log.LogInfo("Egg Hunt of Idunn loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
