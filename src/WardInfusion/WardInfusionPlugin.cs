/*
 * Startup object that sets up logging, configuration and Harmony patches when Boot is called. It
 * also exposes the static settings and data keys that WardInfusionManager and other code read.
 * Boot assigns Instance, Logger and the config entries, so it must run before anything uses them.
 * A patching failure is logged and loading continues. Destroying the component removes the patches
 * applied under this Harmony ID.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;
using RenriVan;

namespace WardInfusion
{
    public class WardInfusionPlugin : MonoBehaviour
    {
        // Plugin Info
        public const string PluginGUID = "com.wardinfusion.valheim";
        public const string PluginName = "WardInfusion";
        public const string PluginVersion = "1.0.42";

        private static WardInfusionPlugin _instance;

        // Logger
        public ManualLogSource Logger;
        internal ConfigFile Config;

        // Harmony
        private Harmony _harmony;

        // Ward Essence Item
        public static ConfigEntry<string> WardEssenceRecipe;
        public static ConfigEntry<int> WardEssenceCraftAmount;
        public static GameObject WardEssencePrefab;
        public static ItemDrop.ItemData WardEssenceItem;

        // Ward data hashing
        public static readonly int WardOwnerHash = "WardInfusion_Owner".GetStableHashCode();
        public static readonly int WardActiveHash = "WardInfusion_Active".GetStableHashCode();
        public static readonly int WardPermittedHash = "WardInfusion_Permitted".GetStableHashCode();

        public static WardInfusionPlugin Instance => _instance;

        public void Boot(CoreContext ctx)
        {
            Logger = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            Config = new ConfigFile(AuroraPaths.ConfigFile($"{PluginGUID}.cfg"), true);
            // Instance is null until this line runs, so WardInfusionManager methods that log
            // through Instance must not be called before Boot.
            _instance = this;

            // Configuration
            WardEssenceRecipe = Config.Bind("General", "WardEssenceRecipe", "FineWood:5,SurtlingCore:1,GreydwarfEye:5",
                "Recipe for Ward Essence (format: item:amount,item:amount)");
            WardEssenceCraftAmount = Config.Bind("General", "WardEssenceCraftAmount", 1,
                "Amount of Ward Essence crafted per recipe");

            // Initialize Harmony
            _harmony = new Harmony(PluginGUID);

            // Apply patches
            try
            {
                WardInfusion.Patches.SafePatcher.ApplyPatches(_harmony);
            }
            catch (System.Exception ex)
            {
                Logger.LogError($"Failed to apply patches: {ex}");
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded!");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
