using RenriVan.Episode3;
using AuroraMainMenu;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenriVan
{
    /// <summary>
    /// Loads in both the game client and the dedicated server; cores decide for themselves through
    /// CoreContext whether to run.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class RenriVanPlugin : BaseUnityPlugin
    {
        public const string GUID = "aurora.engine";
        public const string NAME = "RenriVan";
        public const string VERSION = "3.0.0";

        public static RenriVanPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;
        private GameObject _managerObject;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Log.LogInfo("====================================================");
            Log.LogInfo("  RenriVan v" + VERSION + "  —  Episode III: Hel's Ledger");
            Log.LogInfo("====================================================");

            _harmony = new Harmony(GUID);

            _managerObject = new GameObject("RenriVanManager");
            // Cores are added as components of this object, so it must survive scene loads or
            // every core would be destroyed with the first scene.
            DontDestroyOnLoad(_managerObject);

            // Decide once, here, whether this instance is the dedicated server.
            // UI-only cores consult CoreContext.IsDedicatedServer to skip themselves.
            bool isDedicatedServer = SystemInfo.graphicsDeviceType ==
                                    UnityEngine.Rendering.GraphicsDeviceType.Null;

            // One shared context is given to every core, so they all share the same config file,
            // Harmony id and logger.
            var ctx = new CoreContext
            {
                Config = Config,
                Harmony = _harmony,
                Log = Log,
                ManagerObject = _managerObject,
                IsDedicatedServer = isDedicatedServer
            };

            Log.LogInfo(isDedicatedServer
                ? "Running as dedicated server — UI-only cores will be skipped."
                : "Running as game client.");

            // {core name, boot action}. Every core boots through the same CoreContext;
            // an unhandled exception in one core is logged, NOT propagated, so a single
            // broken legacy core can't take down the whole engine.
            var cores = new List<(string name, Action<CoreContext> boot)>
            {
                ("ProjectButter",    ctx => ctx.ManagerObject.AddComponent<AuroraProjectButter.ButterPlugin>().Boot(ctx)),
                ("MainMenu",         ctx => ctx.ManagerObject.AddComponent<AuroraMenuPlugin>().Boot(ctx)),
                ("WardInfusion",     ctx => ctx.ManagerObject.AddComponent<WardInfusion.WardInfusionPlugin>().Boot(ctx)),
                ("Ethereal",         ctx => ctx.ManagerObject.AddComponent<Ethereal.EtherealPlugin>().Boot(ctx)),
                ("Blueprints",       ctx => ctx.ManagerObject.AddComponent<AuroraBlueprints.Plugin>().Boot(ctx)),
                ("Berserkir",        ctx => ctx.ManagerObject.AddComponent<Berserkir.BerserkPlugin>().Boot(ctx)),
                ("SacrificialAltar", ctx => ctx.ManagerObject.AddComponent<AuroraSacrificialAltar.Plugin>().Boot(ctx)),
                ("GhostPlayer",      ctx => ctx.ManagerObject.AddComponent<AuroraGhostPlayer.Plugin>().Boot(ctx)),
                ("VikingMessages",   ctx => ctx.ManagerObject.AddComponent<VikingMessages.VikingMessagesPlugin>().Boot(ctx)),
                ("EggHunt",          ctx => ctx.ManagerObject.AddComponent<DortaVia.Plugin>().Boot(ctx)),
                ("EventManager",     ctx => ctx.ManagerObject.AddComponent<AuroraEventManager.AuroraEventManagerPlugin>().Boot(ctx)),
                ("Landlord",         ctx => ctx.ManagerObject.AddComponent<BriraVio.Plugin>().Boot(ctx)),
                // Episode III — later in the list so its deferred work lands after
                // every core above has registered its prefabs/skills/pieces.
                ("Episode3",         ctx => ctx.ManagerObject.AddComponent<Episode3Core>().Boot(ctx)),
            };

            int booted = 0, failed = 0;
            // Order matters: cores boot in list order, so a later core can rely on work an earlier
            // one did in Boot but not the reverse.
            foreach (var (name, boot) in cores)
            {
                try
                {
                    // The component is added before Boot, so a core that throws leaves its
                    // component on the manager object even though it counts as failed.
                    boot(ctx);
                    Log.LogInfo($"  [ OK ]  Core '{name}' initialized.");
                    booted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogError($"  [FAIL]  Core '{name}' threw during init " +
                                 $"and has been disabled:\n{ex}");
                }
            }

            Log.LogInfo("----------------------------------------------------");
            Log.LogInfo($"  RenriVan ready — {booted} core(s) up, {failed} failed.");
            Log.LogInfo("====================================================");
        }

        private void OnDestroy()
        {
            // Removes every patch under this GUID, including those applied by cores through the
            // shared Harmony instance.
            _harmony?.UnpatchSelf();
            if (_managerObject != null) Destroy(_managerObject);
        }
    }

    // ======================================================================
    // AuroraPaths — central config-path helper
    // ======================================================================

    /// <summary>
    /// Centralized access to the shared Aurora config directory
    /// (Valheim/BepInEx/config/Aurora). Every core should route its config
    /// file through ConfigFile() so files land in one place instead of being
    /// scattered across BepInEx/config/ root.
    ///
    /// Migration: if an Aurora-owned config still exists at the old
    /// BepInEx/config/ root, it is moved into Aurora/ the first time it is
    /// requested. External/third-party config files are *not* routed through
    /// this helper (their config paths are dictated by other plugins).
    /// </summary>
    public static class AuroraPaths
    {
        public static string ConfigDir { get; }

        static AuroraPaths()
        {
            // Runs once on first use of AuroraPaths, so the directory exists before any path is
            // handed out.
            ConfigDir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Aurora");
            System.IO.Directory.CreateDirectory(ConfigDir);
        }

        /// <summary>
        /// Returns the full path for an Aurora-owned config file inside the
        /// shared Aurora config directory, migrating it out of BepInEx/config/
        /// root if a legacy copy exists.
        /// </summary>
        public static string ConfigFile(string fileName)
        {
            string target = System.IO.Path.Combine(ConfigDir, fileName);
            string legacy = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, fileName);

            // Migrates only when there is no copy at the target, so a file already at the target
            // is never overwritten by the legacy copy.
            if (!System.IO.File.Exists(target) && System.IO.File.Exists(legacy))
            {
                // If the move fails, the target path is still returned, and the core starts a
                // fresh file there while the legacy file stays.
                try { System.IO.File.Move(legacy, target); }
                catch { /* leave legacy in place if the move fails */ }
            }

            return target;
        }
    }

    /// <summary>
    /// Per-core boot context. Cores only receive the resources they are
    /// allowed to touch: their BepInEx config, the shared Harmony instance,
    /// the shared logger, and the manager object they may parent
    /// their UI/managers under.
    /// </summary>
    public sealed class CoreContext
    {
        public ConfigFile Config;
        public Harmony Harmony;
        public ManualLogSource Log;
        public GameObject ManagerObject;
        /// <summary>
        /// True when this instance is a dedicated server (no renderer / headless).
        /// UI-only cores (shop, HUD, profile/leaderboard screens) should return
        /// early from Boot() when this is set — their Awake/RPC paths only make
        /// sense on a client.
        /// </summary>
        public bool IsDedicatedServer;
    }

    /// <summary>
    /// Helper for cores whose Harmony patches are declared inside the core bundle.
    /// Patches every type in this assembly whose namespace matches the
    /// supplied root namespace prefix. Used by cores that don't want to manually
    /// maintain a patch list.
    /// </summary>
    public static class HarmonyUtil
    {
        /// <summary>Patch every type in a root namespace (e.g. "Berserkir" or "Berserkir.Patches").</summary>
        public static void PatchAllInNamespace(Harmony harmony, string rootNamespace)
        {
            if (harmony == null || string.IsNullOrEmpty(rootNamespace)) return;
            // Only this assembly is scanned, so patch classes in another assembly are never picked
            // up here.
            var asm = typeof(HarmonyUtil).Assembly; // all cores live in this assembly
            string prefix = rootNamespace + ".";
            int count = 0;
            foreach (var type in HarmonyLib.AccessTools.GetTypesFromAssembly(asm))
            {
                var ns = type.Namespace;
                if (ns == null) continue;
                // Matches the namespace itself or its children; the trailing dot keeps "Berserkir"
                // from matching "BerserkirExtra".
                if (ns != rootNamespace && !ns.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // A failure is logged per class, so one bad patch class does not stop the rest
                // from being patched.
                try
                {
                    var proc = harmony.CreateClassProcessor(type);
                    var methods = proc.Patch();
                    // Counts classes that patched at least one method; types with no Harmony
                    // attributes are not counted.
                    if (methods != null && methods.Count > 0) count++;
                }
                catch (Exception ex)
                {
                    RenriVanPlugin.Log?.LogWarning($"[HarmonyUtil] Failed patching {type.FullName}: {ex.Message}");
                }
            }
            RenriVanPlugin.Log?.LogInfo($"[HarmonyUtil] Patched {count} class(es) under namespace '{rootNamespace}'.");
        }
    }
}
