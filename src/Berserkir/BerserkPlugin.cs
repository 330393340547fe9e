/*
 * Boots the Berserkir mod from a host context: Boot fills the static logger, config, folder and
 * instance fields that other code reads, lets ServerGuard run, and stops there if _enabled has
 * been cleared. Otherwise it applies Harmony patches for the namespace, starts three coroutines
 * that load OGG clips into the static audio fields, and loads two asset bundles synchronously.
 * Audio fields stay null until their coroutine finishes, and bundle or prefab fields stay null
 * when a file is missing or fails to load, so readers must check for null.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using RenriVan;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Berserkir;
using UnityEngine.Networking;

namespace Berserkir
{
    // =====================================================================
    // Plugin Entry
    // =====================================================================
    public class BerserkPlugin : MonoBehaviour
    {
        public const string PluginGUID    = "com.aurora.berserkir";
        public const string PluginName    = "Berserkir";
        public const string PluginVersion = "1.1.0";
        public const string PluginAuthor  = "Skaldwright";

        internal static ManualLogSource Log;
        internal static BerserkPlugin   Instance;
        internal static string           PluginFolder;

        internal BepInEx.Configuration.ConfigFile Config;

        // === AUDIO CLIPS ===
        internal static AudioClip ClipActivate;
        internal static AudioClip ClipSlam;
        internal static AudioClip ClipPulse;

        // === ASSET BUNDLE & PREFAB ===
        /// <summary>The loaded berserkir bundle (BerserkFire prefab lives here).</summary>
        internal static AssetBundle Bundle;

        /// <summary>BerserkFire particle-fire prefab loaded from the bundle. Null if load failed.</summary>
        internal static GameObject FirePrefab;

        internal static AssetBundle DemonBundle;
        internal static GameObject DemonPrefab;

        private Harmony _harmony;
        private bool _enabled = true;

        public void Boot(RenriVan.CoreContext ctx)
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            // The second argument tells BepInEx to save the config file as soon as it is created,
            // and the file name is built from the GUID.
            Config = new BepInEx.Configuration.ConfigFile(RenriVan.AuroraPaths.ConfigFile(PluginGUID + ".cfg"), true);
            // Every asset path below is resolved against the folder that holds this assembly.
            PluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            ServerGuard.Init(this);
            // This is the only check of _enabled, so disabling the plugin after Boot leaves the
            // patches and loads in place.
            if (!_enabled) return;

            _harmony = new Harmony(PluginGUID);
            HarmonyUtil.PatchAllInNamespace(_harmony, PluginName);

            // These coroutines run on this component and finish later, in any order, so each clip
            // field is null until its own load completes.
            StartCoroutine(LoadAudio("sounds/zerk_activate.ogg", clip => ClipActivate = clip));
            StartCoroutine(LoadAudio("sounds/zerk_slam.ogg",     clip => ClipSlam     = clip));
            StartCoroutine(LoadAudio("sounds/zerk_pulse.ogg",    clip => ClipPulse    = clip));

            LoadBundle();
            LoadDemonBundle();

            Log.LogInfo($"{PluginName} v{PluginVersion} by {PluginAuthor} — AWAKENED!");
        }

        private void LoadBundle()
        {
            string path = Path.Combine(PluginFolder, "berserkir");
            if (!File.Exists(path))
            {
                Log.LogWarning($"[Berserkir] berserkir bundle not found at: {path}");
                return;
            }

            Bundle = AssetBundle.LoadFromFile(path);
            if (Bundle == null)
            {
                Log.LogError("[Berserkir] Bundle load failed.");
                return;
            }

            FirePrefab = Bundle.LoadAsset<GameObject>("BerserkFire");
            if (FirePrefab != null)
                Log.LogInfo("[Berserkir] BerserkFire loaded OK");
            else
                Log.LogWarning("[Berserkir] BerserkFire not found in bundle.");
        }

        /// <summary>
        /// A missing demon file is logged only as info, because the log message says a default
        /// skeleton is used instead. When the prefab name is not found, every asset name in the
        /// bundle is logged so the right one can be identified.
        /// </summary>
        private void LoadDemonBundle()
        {
            string path = Path.Combine(PluginFolder, "berserkir_demon");
            if (!File.Exists(path))
            {
                Log.LogInfo("[Berserkir] Custom demon bundle not found - will use default skeleton.");
                return;
            }

            DemonBundle = AssetBundle.LoadFromFile(path);
            if (DemonBundle == null)
            {
                Log.LogError("[Berserkir] Demon bundle load failed!");
                return;
            }

            DemonPrefab = DemonBundle.LoadAsset<GameObject>("DemonGirl 1 Variant");
            if (DemonPrefab != null)
            {
                Log.LogInfo("[Berserkir] Custom DemonGirl loaded OK!");
            }
            else
            {
                Log.LogWarning("[Berserkir] DemonGirl prefab not found. Assets in bundle:");
                foreach (var name in DemonBundle.GetAllAssetNames())
                    Log.LogWarning($"  - {name}");
            }
        }

        public void DisablePlugin() { _enabled = false; }
        /// <summary>
        /// _harmony is null when Boot returned before patching, which is why the call is
        /// null-conditional.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchSelf(); }

        private static System.Collections.IEnumerator LoadAudio(string relative, Action<AudioClip> onLoaded)
        {
            string full = Path.Combine(PluginFolder, relative);
            if (!File.Exists(full)) { Log.LogWarning($"[Berserkir] Audio not found: {full}"); yield break; }

            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + full, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                { Log.LogError($"[Berserkir] Audio load failed: {req.error}"); yield break; }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = relative;
                onLoaded(clip);
            }
        }
    }
}
