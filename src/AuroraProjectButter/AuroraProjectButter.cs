/*
 * Defers dungeon generation while the local player is on the surface and builds a dungeon only
 * when the player uses an entrance near it. It also skips creating networked objects that sit high
 * above the world while the player is below them. Boot binds config, passes a dedicated-server
 * password gate, applies Harmony patches and starts two persistent helper objects. Every patch
 * shares the static state on ButterPlugin: the deferred queue, the force-load and teleport flags,
 * and the spawn and teleport timestamps. On an entrance interaction, a coroutine replays the
 * queued generator's Awake, waits, then re-invokes the interaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AuroraProjectButter
{
    /// <summary>
    /// Holds all shared state. Boot must run before any patched method fires, because the patches
    /// read the static config entries and Logger that Boot assigns.
    /// </summary>
    public class ButterPlugin : MonoBehaviour
    {
        public const string PluginGUID = "dratania.AuroraProjectButter";
        public const string PluginName = "AuroraProjectButter";
        public const string PluginVersion = "1.4.2";
        internal static ButterPlugin Instance;
        internal static ManualLogSource Logger;
        internal ConfigFile Config;
        private Harmony _harmony;

        /// <summary>
        /// Pairs a generator whose startup was suppressed with its position, captured when it was
        /// queued. FindNearest measures against this stored position, not the live transform.
        /// </summary>
        internal struct DeferredDungeon { public DungeonGenerator Generator; public Vector3 Position; }
        /// <summary>
        /// Queue of suppressed generators, at most one entry per generator (see DeferDungeon).
        /// Entries whose generator was destroyed compare equal to null under Unity's equality, so
        /// the cleanup helpers can prune them.
        /// </summary>
        internal static readonly List<DeferredDungeon> Deferred = new List<DeferredDungeon>();
        /// <summary>
        /// Set only for the duration of ForceLoadDungeon, so ShouldDefer lets the replayed Awake
        /// through instead of queuing it again.
        /// </summary>
        internal static bool IsForceLoading;
        /// <summary>
        /// Set while the coroutine re-invokes Teleport.Interact, so Teleport_Interact_Prefix passes
        /// that call straight through instead of starting another on-demand load. It also counts as
        /// teleporting for both filters.
        /// </summary>
        internal static bool IsTeleporting;
        /// <summary>
        /// Cached by ApplyDungeonPatches. Invoking it runs the patched method, prefix included,
        /// which is why ForceLoadDungeon raises IsForceLoading first.
        /// </summary>
        internal static MethodInfo DG_AwakeMethod;
        /// <summary>
        /// Statistics shown only by butter_status; nothing resets them.
        /// </summary>
        internal static int TotalDeferred, TotalAllowed, SkyObjectsBlocked, SkyObjectsAllowed;
        /// <summary>
        /// A value of -1 means no spawn has been recorded yet; IsInGracePeriod ignores any value
        /// that is not positive.
        /// </summary>
        internal static float PlayerSpawnTime = -1f;
        internal static float TeleportEndTime = -1f;

        public static ConfigEntry<bool> ModEnabled, VerboseLogging;
        public static ConfigEntry<float> SearchRadius, TeleportDelay;
        public static ConfigEntry<bool> ShowLoadingMsg;
        public static ConfigEntry<float> SpawnGracePeriod;
        public static ConfigEntry<bool> SkyFilterEnabled;
        public static ConfigEntry<float> SkyThreshold;
        public static ConfigEntry<float> TeleportGracePeriod;
        public static ConfigEntry<float> WorldRadius;
        public static ConfigEntry<bool> SleepWatchdogEnabled;
        public static ConfigEntry<float> SleepWatchdogTimeout;

        /// <summary>
        /// Order matters: Instance and Logger first, then Config, which ServerGuard binds into,
        /// then the other entries, and patches last.
        /// </summary>
        public void Boot(RenriVan.CoreContext ctx)
        {
            Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            // saveOnInit is true, so the file is written with defaults as soon as it is created.
            Config = new ConfigFile(RenriVan.AuroraPaths.ConfigFile("dratania.AuroraProjectButter.cfg"), true);

            // On failure nothing below runs, so no config entries are bound, no patches are
            // applied and no helper objects exist.
            if (!ServerGuard.Init(this)) return;

            ModEnabled = Config.Bind("General", "Enabled", true, "Master toggle.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Extra logging.");
            GhostChatBypass.PermanentGhostName = Config.Bind("General", "PermanentAI", "Aurora",
                "Permanent AI player name (server-side AI chat uses this identifier).");
            SearchRadius = Config.Bind("DungeonDeferral", "SearchRadius", 300f, "Max distance from entrance to find deferred dungeon.");
            TeleportDelay = Config.Bind("DungeonDeferral", "TeleportDelay", 2.5f, "Seconds to wait after loading dungeon before teleport.");
            ShowLoadingMsg = Config.Bind("DungeonDeferral", "ShowLoadingMessage", true, "Show 'Loading dungeon...' message.");
            SpawnGracePeriod = Config.Bind("DungeonDeferral", "SpawnGracePeriod", 2f, "Seconds after login to allow all loading.");

            SkyFilterEnabled = Config.Bind("SkyFilter", "Enabled", true, "Skip creating GameObjects for dungeon interior objects while on surface.");
            SkyThreshold = Config.Bind("SkyFilter", "SkyThresholdY", 1000f, "Objects above this Y are considered dungeon interiors.");
            TeleportGracePeriod = Config.Bind("SkyFilter", "TeleportGracePeriod", 5f, "Seconds after ANY teleport where sky filter is disabled. Prevents loading screen freeze.");
            WorldRadius = Config.Bind("SkyFilter", "WorldRadius", 15000f, "Objects beyond this X/Z distance from world center are never filtered. Set higher than your world radius to protect custom sky zones. Default 15000 covers most Expand World Size configs.");
            SleepWatchdogEnabled = Config.Bind("SleepWatchdog", "Enabled", true,
                "Force-wake the local player if the server's SleepStop signal never arrives (fixes being stuck forever on the black sleep screen).");
            SleepWatchdogTimeout = Config.Bind("SleepWatchdog", "TimeoutSeconds", 30f,
                "How long the player may be continuously sleeping before the watchdog force-wakes them. A normal sleep skip finishes well under this.");

            // One Harmony id for all patches, so OnDestroy's UnpatchSelf removes every one of them
            // together.
            _harmony = new Harmony(PluginGUID);

            Logger.LogInfo("── Dungeon Deferral patches ──");
            ApplyDungeonPatches();

            Logger.LogInfo("── Sky Object Filter patches ──");
            ApplySkyFilterPatches();

            Logger.LogInfo("── Ghost Chat Bypass + Player Injector patches ──");
            // Each PatchAll sits in its own try, so one missing target only logs a warning and the
            // rest still apply.
            try { _harmony.PatchAll(typeof(Chat_RPC_ChatMessage_GhostPatch)); Logger.LogInfo("  OK: Chat.RPC_ChatMessage (ghost chat bypass)"); }
            catch (Exception e) { Logger.LogWarning($"  FAILED: Chat_RPC_ChatMessage_GhostPatch: {e.Message}"); }
            try { _harmony.PatchAll(typeof(Terminal_AddString_NestedColorFix)); Logger.LogInfo("  OK: Terminal.AddString (nested color fix)"); }
            catch (Exception e) { Logger.LogWarning($"  FAILED: Terminal_AddString_NestedColorFix: {e.Message}"); }
            try { _harmony.PatchAll(typeof(RelationsManager_CheckPermissionAsync_GhostFilter)); Logger.LogInfo("  OK: RelationsManager.CheckPermissionAsync (ghost filter)"); }
            catch (Exception e) { Logger.LogWarning($"  FAILED: RelationsManager_CheckPermissionAsync_GhostFilter: {e.Message}"); }

            // Ghost player injector: F2 menu + map pins
            try { _harmony.PatchAll(typeof(GhostPlayerInjector.ZNet_RPC_PlayerList_Patch)); Logger.LogInfo("  OK: ZNet.RPC_PlayerList (ghost player injector — F2 menu + map pins)"); }
            catch (Exception e) { Logger.LogWarning($"  FAILED: GhostPlayerInjector.ZNet_RPC_PlayerList_Patch: {e.Message}"); }

            // Poller MonoBehaviour as fallback — re-injects ghost if m_players gets rebuilt
            var pollerObj = new GameObject("AuroraGhostInjectorPoller");
            // DontDestroyOnLoad keeps the poller alive across scene loads; the watchdog object
            // below is handled the same way.
            UnityEngine.Object.DontDestroyOnLoad(pollerObj);
            pollerObj.AddComponent<GhostPlayerInjector.GhostInjectorMB>();

            // Sleep watchdog — self-heals if the server's SleepStop signal gets lost,
            // which would otherwise leave the client stuck forever on the black sleep screen.
            var watchdogObj = new GameObject("AuroraSleepWatchdog");
            UnityEngine.Object.DontDestroyOnLoad(watchdogObj);
            watchdogObj.AddComponent<SleepWatchdogMB>();
            Logger.LogInfo("  OK: SleepWatchdog active (force-wake if SleepStop never arrives)");

            Logger.LogInfo("  OK: GhostInjectorMB polling fallback active (checks m_players every 2s)");

            // Creates the butter_status console command. Cleanup runs first so the queued count
            // excludes destroyed generators.
            new Terminal.ConsoleCommand("butter_status", "Show AuroraProjectButter stats", args =>
            {
                DungeonCleanup();
                // Prints NaN when there is no local player, for example in the main menu.
                float pY = Player.m_localPlayer?.transform.position.y ?? float.NaN;
                bool teleporting = IsPlayerTeleporting();
                bool grace = IsInGracePeriod();
                args.Context.AddString($"[AuroraProjectButter v{PluginVersion}]");
                args.Context.AddString($"  Dungeon Deferral: {TotalDeferred} deferred, {TotalAllowed} allowed, {Deferred.Count} queued");
                args.Context.AddString($"  Sky Filter: {SkyObjectsBlocked} blocked, {SkyObjectsAllowed} allowed");
                args.Context.AddString($"  Player Y: {pY:F1}  Teleporting: {teleporting}  Grace: {grace}");
                args.Context.AddString($"  World radius: {WorldRadius.Value}");
            });

            Logger.LogInfo($"=== AuroraProjectButter v{PluginVersion} loaded ===");
            Logger.LogInfo($"  Dungeon Deferral: ON");
            Logger.LogInfo($"  Sky Filter: {(SkyFilterEnabled.Value ? "ON" : "OFF")} (Y > {SkyThreshold.Value}, grace {TeleportGracePeriod.Value}s, radius {WorldRadius.Value})");
        }

        /// <summary>
        /// Removes every patch registered under PluginGUID when this component is destroyed.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchSelf();

        /// <summary>
        /// The plugin's own flags are checked first, so forced loads and re-invoked interactions
        /// count as teleporting even before the game sets its field. Any reflection failure falls
        /// through to false.
        /// </summary>
        internal static bool IsPlayerTeleporting()
        {
            if (IsTeleporting) return true;
            if (IsForceLoading) return true;
            var p = Player.m_localPlayer;
            if (p == null) return false;
            try
            {
                // Looked up by name on every call. If the field is absent or not a bool, the
                // result is false.
                var f = typeof(Player).GetField("m_teleporting", BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) { return (bool)f.GetValue(p); }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Worked example: a spawn at t=100 with SpawnGracePeriod 2 returns true until t=102.
        /// TeleportEndTime=200 with TeleportGracePeriod 5 returns true until t=205. The two windows
        /// are independent.
        /// </summary>
        internal static bool IsInGracePeriod()
        {
            float t = Time.time;
            if (PlayerSpawnTime > 0f && (t - PlayerSpawnTime) < SpawnGracePeriod.Value) return true;
            if (TeleportEndTime > 0f && (t - TeleportEndTime) < TeleportGracePeriod.Value) return true;
            return false;
        }

        /// <summary>
        /// Each target is patched in its own try, so any one can fail without blocking the others.
        /// Missing LoadRoomPrefabsAsync, Interact, HaveTarget or OnSpawned targets are skipped
        /// silently.
        /// </summary>
        private void ApplyDungeonPatches()
        {
            try
            {
                // Only the parameterless Awake is used, and it is cached in DG_AwakeMethod for
                // ForceLoadDungeon. If it is missing, nothing can ever be replayed.
                DG_AwakeMethod = typeof(DungeonGenerator).GetMethod("Awake",
                    BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (DG_AwakeMethod != null)
                {
                    _harmony.Patch(DG_AwakeMethod,
                        prefix: new HarmonyMethod(typeof(DungeonPatches), nameof(DungeonPatches.Awake_Prefix)));
                    Logger.LogInfo("  OK: DungeonGenerator.Awake()");
                }
                else Logger.LogError("  FAIL: DungeonGenerator.Awake()");
            }
            catch (Exception e) { Logger.LogError($"  DG.Awake: {e}"); }

            try
            {
                // Gets the same defer-or-allow logic as Awake and Generate, via a prefix that
                // reads only __instance.
                var m = typeof(DungeonGenerator).GetMethod("LoadRoomPrefabsAsync",
                    BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    _harmony.Patch(m,
                        prefix: new HarmonyMethod(typeof(DungeonPatches), nameof(DungeonPatches.LoadAsync_Prefix)));
                    Logger.LogInfo("  OK: LoadRoomPrefabsAsync() (fallback)");
                }
            }
            catch (Exception e) { Logger.LogWarning("  LoadAsync: " + e.Message); }

            try
            {
                // Generate_Prefix binds only __instance, so it fits every non-abstract overload.
                // An overload that throws while patching is skipped and not counted.
                var overloads = typeof(DungeonGenerator)
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(m => m.Name == "Generate" && !m.IsAbstract).ToList();
                var prefixMethod = typeof(DungeonPatches).GetMethod("Generate_Prefix", BindingFlags.Public | BindingFlags.Static);
                int patched = 0;
                foreach (var ov in overloads)
                {
                    try { _harmony.Patch(ov, prefix: new HarmonyMethod(prefixMethod)); patched++; }
                    catch { }
                }
                Logger.LogInfo($"  OK: {patched} Generate overload(s)");
            }
            catch (Exception e) { Logger.LogError($"  Generate: {e}"); }

            try
            {
                // Takes the first method named Interact. Harmony binds the prefix's character,
                // hold and alt arguments by parameter name, so they must match that method's
                // parameters.
                var m = typeof(Teleport).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(mi => mi.Name == "Interact");
                if (m != null) { _harmony.Patch(m, prefix: new HarmonyMethod(typeof(DungeonPatches), nameof(DungeonPatches.Teleport_Interact_Prefix))); Logger.LogInfo("  OK: Teleport.Interact"); }
            }
            catch (Exception e) { Logger.LogError($"  Teleport.Interact: {e}"); }

            try
            {
                // Patched as a postfix so it can overwrite the original result.
                var m = typeof(Teleport).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(mi => mi.Name == "HaveTarget");
                if (m != null) { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(DungeonPatches), nameof(DungeonPatches.HaveTarget_Postfix))); Logger.LogInfo("  OK: Teleport.HaveTarget"); }
            }
            catch (Exception e) { Logger.LogWarning("  HaveTarget: " + e.Message); }

            try
            {
                // The postfix stamps the spawn and teleport times that open the grace windows.
                var m = typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(mi => mi.Name == "OnSpawned");
                if (m != null) { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(DungeonPatches), nameof(DungeonPatches.Player_OnSpawned_Postfix))); Logger.LogInfo("  OK: Player.OnSpawned"); }
            }
            catch (Exception e) { Logger.LogWarning("  Player.OnSpawned: " + e.Message); }
        }

        private void ApplySkyFilterPatches()
        {
            // Read once at boot. Turning the filter on later has no effect until restart, while
            // turning it off later is honoured by the check inside CreateObject_Prefix.
            if (!SkyFilterEnabled.Value) { Logger.LogInfo("  Sky Filter DISABLED in config."); return; }

            try
            {
                var overloads = typeof(ZNetScene)
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(m => m.Name == "CreateObject" && !m.IsAbstract).ToList();

                var prefixMethod = typeof(SkyFilterPatches).GetMethod("CreateObject_Prefix", BindingFlags.Public | BindingFlags.Static);
                int patched = 0;

                foreach (var ov in overloads)
                {
                    var ps = ov.GetParameters();
                    // Only patch overloads that take ZDO as first param
                    if (ps.Length >= 1 && ps[0].ParameterType == typeof(ZDO))
                    {
                        _harmony.Patch(ov, prefix: new HarmonyMethod(prefixMethod));
                        var sig = string.Join(", ", ps.Select(p => p.ParameterType.Name));
                        Logger.LogInfo($"  OK: ZNetScene.CreateObject({sig})");
                        patched++;
                    }
                }

                // Fallback when no ZDO-first overload exists. Every overload is attempted, and
                // failures are swallowed one by one.
                if (patched == 0)
                {
                    Logger.LogWarning("  No ZDO-parameter CreateObject found. Trying all overloads...");
                    foreach (var ov in overloads)
                    {
                        try { _harmony.Patch(ov, prefix: new HarmonyMethod(prefixMethod)); patched++; }
                        catch { }
                    }
                }

                if (patched == 0) Logger.LogError("  FAIL: Could not patch any ZNetScene.CreateObject!");
            }
            catch (Exception e) { Logger.LogError($"  ZNetScene.CreateObject: {e}"); }
        }

        // ====== Shared Guards ======

        internal static bool ShouldDefer(string caller, Vector3 genPos)
        {
            // Allow paths, in order: disabled or force-loading (not counted), then no player,
            // grace period, player above y=1000 and teleporting (each counted in TotalAllowed).
            // The 1000 is fixed here and independent of SkyThresholdY. Example: a player at y=30
            // ten seconds after spawning, not teleporting, gets DEFER.
            if (!ModEnabled.Value) return false;
            if (IsForceLoading) return false;
            if (Player.m_localPlayer == null) { if (VerboseLogging.Value) Logger.LogInfo($"[ALLOW:no-player] {caller} at {genPos:F0}"); TotalAllowed++; return false; }

            Vector3 p = Player.m_localPlayer.transform.position;
            if (IsInGracePeriod()) { if (VerboseLogging.Value) Logger.LogInfo($"[ALLOW:grace] {caller} at {genPos:F0}"); TotalAllowed++; return false; }
            if (p.y > 1000f) { if (VerboseLogging.Value) Logger.LogInfo($"[ALLOW:in-dungeon] {caller} at {genPos:F0}"); TotalAllowed++; return false; }
            if (IsPlayerTeleporting()) { if (VerboseLogging.Value) Logger.LogInfo($"[ALLOW:teleporting] {caller} at {genPos:F0}"); TotalAllowed++; return false; }

            Logger.LogInfo($"[DEFER] {caller} at {genPos:F0}, player Y={p.y:F0}");
            TotalDeferred++;
            return true;
        }

        /// <summary>
        /// Position is captured now. Because duplicates are ignored, a generator caught by both the
        /// Awake and Generate prefixes leaves a single entry.
        /// </summary>
        internal static void DeferDungeon(DungeonGenerator gen)
        {
            Vector3 pos = gen.transform.position;
            if (Deferred.Any(d => d.Generator == gen)) return;
            Deferred.Add(new DeferredDungeon { Generator = gen, Position = pos });
        }

        /// <summary>
        /// Uses horizontal distance only, so the height gap between entrance and generator is
        /// ignored. Example: entrance (0,30,0) and generator (180,5000,240) gives a distance of
        /// exactly 300, which fails the strict &lt; 300 test. Ties keep the earlier entry.
        /// </summary>
        internal static DeferredDungeon? FindNearest(Vector3 origin, float maxDist)
        {
            DungeonCleanup();
            DeferredDungeon? best = null;
            float bestDist = float.MaxValue;
            foreach (var d in Deferred)
            {
                float dx = d.Position.x - origin.x, dz = d.Position.z - origin.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist < maxDist && dist < bestDist) { bestDist = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Also drops destroyed entries while removing the given generator.
        /// </summary>
        internal static void RemoveDeferred(DungeonGenerator gen) => Deferred.RemoveAll(d => d.Generator == gen || d.Generator == null);
        internal static void DungeonCleanup() => Deferred.RemoveAll(d => d.Generator == null);

        /// <summary>
        /// Invoke goes through Harmony's patched Awake, so Awake_Prefix runs. IsForceLoading makes
        /// it allow the call. The finally clears the flag even when Awake throws, and the exception
        /// still reaches the caller.
        /// </summary>
        internal static void ForceLoadDungeon(DungeonGenerator gen)
        {
            if (DG_AwakeMethod == null) { Logger.LogError("[REPLAY] No Awake method!"); return; }
            IsForceLoading = true;
            try { Logger.LogInfo($"[REPLAY] Awake() at {gen.transform.position:F0}"); DG_AwakeMethod.Invoke(gen, null); }
            finally { IsForceLoading = false; }
        }

        /// <summary>
        /// Returns null when Boot has not set Instance. Coroutines run on this component and stop
        /// if it is destroyed.
        /// </summary>
        internal static Coroutine RunCoroutine(IEnumerator routine) => Instance?.StartCoroutine(routine);
    }

    // ====== Sky Object Filter Patch ======
    internal static class SkyFilterPatches
    {
        /// <summary>
        /// Prefix for ZNetScene.CreateObject(ZDO, ...).
        /// If the ZDO represents an object at Y > threshold while player is on surface,
        /// skip the Instantiate call entirely — no GameObject, no mesh, no VAO, no leak.
        /// </summary>
        public static bool CreateObject_Prefix(ZDO __0)
        {
            // Returning true runs the original CreateObject and false skips it. These first three
            // exits pass without touching either counter.
            if (!ButterPlugin.SkyFilterEnabled.Value) return true;
            if (__0 == null) return true;
            if (Player.m_localPlayer == null) return true;

            // Don't filter during teleport or grace period
            if (ButterPlugin.IsPlayerTeleporting()) { ButterPlugin.SkyObjectsAllowed++; return true; }
            if (ButterPlugin.IsInGracePeriod()) { ButterPlugin.SkyObjectsAllowed++; return true; }

            // Uses the position stored in the ZDO, so the decision is made before any GameObject
            // exists.
            Vector3 objPos = __0.GetPosition();
            float objY = objPos.y;

            // Only filter objects above the threshold
            if (objY <= ButterPlugin.SkyThreshold.Value)
                return true;

            // Don't filter outside world radius (protects custom sky zones)
            float dx = objPos.x, dz = objPos.z;
            // Horizontal distance from the world origin. Example: (12000, 3000, 9000) gives
            // exactly 15000, not above the default radius, so it can still be blocked. (12000,
            // 3000, 10000) gives about 15620 and is allowed.
            float objDist = Mathf.Sqrt(dx * dx + dz * dz);
            if (objDist > ButterPlugin.WorldRadius.Value)
            {
                ButterPlugin.SkyObjectsAllowed++;
                if (ButterPlugin.VerboseLogging.Value)
                    ButterPlugin.Logger.LogInfo($"[SkyFilter:ALLOW] Outside world radius: Y={objY:F0} dist={objDist:F0}");
                return true;
            }

            // Check player position
            float playerY = Player.m_localPlayer.transform.position.y;

            // If player is on surface, block the dungeon object
            if (playerY <= ButterPlugin.SkyThreshold.Value)
            {
                ButterPlugin.SkyObjectsBlocked++;
                // Logs the 1st, 101st, 201st and so on block to keep verbose output bounded.
                if (ButterPlugin.VerboseLogging.Value && (ButterPlugin.SkyObjectsBlocked % 100 == 1))
                    ButterPlugin.Logger.LogInfo($"[SkyFilter:BLOCK] #{ButterPlugin.SkyObjectsBlocked} Y={objY:F0} dist={objDist:F0}");
                return false; // Skip this CreateObject call
            }

            // Player is in sky — allow
            ButterPlugin.SkyObjectsAllowed++;
            return true;
        }
    }

    // ====== Dungeon Patches ======
    internal static class DungeonPatches
    {
        /// <summary>
        /// Only the local player counts. Both timestamps are set, so the spawn window (default 2 s)
        /// and the teleport window (default 5 s) open together.
        /// </summary>
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                ButterPlugin.PlayerSpawnTime = Time.time;
                ButterPlugin.TeleportEndTime = Time.time;
                ButterPlugin.Logger.LogInfo($"[Spawn] Player at {__instance.transform.position:F0}");
            }
        }

        /// <summary>
        /// If ShouldDefer returns true, the generator is queued and false skips the original. The
        /// Generate and LoadAsync prefixes below follow the same logic.
        /// </summary>
        public static bool Awake_Prefix(DungeonGenerator __instance)
        {
            if (ButterPlugin.ShouldDefer("Awake", __instance.transform.position)) { ButterPlugin.DeferDungeon(__instance); return false; }
            return true;
        }
        public static bool LoadAsync_Prefix(DungeonGenerator __instance)
        {
            if (ButterPlugin.ShouldDefer("LoadAsync", __instance.transform.position)) { ButterPlugin.DeferDungeon(__instance); return false; }
            return true;
        }
        public static bool Generate_Prefix(DungeonGenerator __instance)
        {
            if (ButterPlugin.ShouldDefer("Generate", __instance.transform.position)) { ButterPlugin.DeferDungeon(__instance); return false; }
            return true;
        }

        /// <summary>
        /// Pass-through cases, in order: mod off, a re-invoked call from LoadAndTeleport, another
        /// character, or a hold interaction. Otherwise it either stamps TeleportEndTime and allows
        /// the normal teleport, or consumes the interaction and starts the on-demand load.
        /// </summary>
        public static bool Teleport_Interact_Prefix(Teleport __instance, Humanoid character, bool hold, bool alt)
        {
            if (!ButterPlugin.ModEnabled.Value) return true;
            if (ButterPlugin.IsTeleporting) return true;
            if (character != Player.m_localPlayer) return true;
            if (hold) return true;
            // A player above y=1000 is taken to be leaving a dungeon: no load is needed, only the
            // teleport grace window.
            if (Player.m_localPlayer.transform.position.y > 1000f)
            { ButterPlugin.TeleportEndTime = Time.time; return true; }
            var nearest = ButterPlugin.FindNearest(__instance.transform.position, ButterPlugin.SearchRadius.Value);
            // No queued dungeon within SearchRadius, so the normal teleport proceeds with grace
            // opened.
            if (nearest == null) { ButterPlugin.TeleportEndTime = Time.time; return true; }

            ButterPlugin.Logger.LogInfo($"[OnDemand] Entrance → loading dungeon at {nearest.Value.Position:F0}");
            // Returning false cancels this interaction; the coroutine repeats it after the dungeon
            // is built.
            ButterPlugin.RunCoroutine(LoadAndTeleport(__instance, nearest.Value, character));
            return false;
        }

        /// <summary>
        /// Sequence: show the message, stamp the time, wait one frame, replay Awake, wait
        /// TeleportDelay, stamp again, then re-invoke Interact. Example: with delay 2.5 and grace
        /// 5, stamps at t and t+2.5 keep filtering and deferral open until t+7.5.
        /// </summary>
        private static IEnumerator LoadAndTeleport(Teleport teleport, ButterPlugin.DeferredDungeon deferred, Humanoid character)
        {
            if (ButterPlugin.ShowLoadingMsg.Value) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Loading dungeon...");
            ButterPlugin.TeleportEndTime = Time.time;
            // Gives one frame before the synchronous Awake replay.
            yield return null;

            if (deferred.Generator != null)
            {
                try { ButterPlugin.ForceLoadDungeon(deferred.Generator); }
                catch (Exception ex) { ButterPlugin.Logger.LogError($"[OnDemand] Failed: {ex}"); }
                // Removed even if the replay threw, so a failed dungeon is not found again by
                // FindNearest.
                ButterPlugin.RemoveDeferred(deferred.Generator);
            }

            // Uses the value at run time, so config edits apply to the next load.
            yield return new WaitForSeconds(ButterPlugin.TeleportDelay.Value);
            ButterPlugin.TeleportEndTime = Time.time;

            if (teleport != null && character != null)
            {
                // Makes Teleport_Interact_Prefix pass the call through instead of searching for
                // another queued dungeon nearby.
                ButterPlugin.IsTeleporting = true;
                try { teleport.Interact(character, false, false); }
                catch (Exception ex) { ButterPlugin.Logger.LogError($"[OnDemand] Teleport: {ex}"); }
                finally { ButterPlugin.IsTeleporting = false; }
            }
        }

        /// <summary>
        /// When the original finds no target but a queued dungeon lies within SearchRadius, the
        /// result is forced to true. Above y=1000 the original result stands.
        /// </summary>
        public static void HaveTarget_Postfix(Teleport __instance, ref bool __result)
        {
            if (!ButterPlugin.ModEnabled.Value) return;
            if (Player.m_localPlayer != null && Player.m_localPlayer.transform.position.y > 1000f) return;
            if (!__result && ButterPlugin.FindNearest(__instance.transform.position, ButterPlugin.SearchRadius.Value) != null)
                __result = true;
        }
    }

    // ====== Server Password Guard ======
    internal static class ServerGuard
    {
        private const string PasswordHash = "e7ab2f474c874eacfc17935d53b8fd1e8efdec5b3150b30fad939b51b5d6467e";
        private const string ConfigSection = "Protection";
        private const string ConfigKey = "password";

        private static ConfigEntry<string> _cfgPassword;

        /// <summary>
        /// The entry is bound before the client check, so it appears in the config file on clients
        /// and servers alike.
        /// </summary>
        public static bool Init(ButterPlugin plugin)
        {
            _cfgPassword = plugin.Config.Bind<string>(
                ConfigSection, ConfigKey,
                "enter_password_here",
                "Server password required to run AuroraProjectButter on a dedicated server. " +
                "Leave as-is on game clients — this check is ignored there.");

            // A Null graphics device, as in a headless Unity process, is treated as a dedicated
            // server; any other device skips authentication.
            bool isDedicatedServer = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (!isDedicatedServer)
            {
                ButterPlugin.Logger?.LogInfo("[ServerGuard] Running on client - auth skipped");
                return true;
            }

            // Whitespace around the configured value is trimmed, and a null value becomes empty
            // before hashing.
            string provided = _cfgPassword.Value?.Trim() ?? string.Empty;
            string hash = HashPassword(provided);

            // Compares hex strings exactly, so the stored constant must stay in lowercase hex.
            if (hash == PasswordHash)
            {
                ButterPlugin.Logger?.LogInfo("[ServerGuard] Server auth OK.");
                return true;
            }

            ButterPlugin.Logger?.LogError(
                "══════════════════════════════════════════════════\n" +
                "  INVALID PASSWORD — AuroraProjectButter will not load.\n" +
                "  Set the correct password in:\n" +
                $"  BepInEx/config/dratania.AuroraProjectButter.cfg\n" +
                $"  under [Protection] > password\n" +
                "══════════════════════════════════════════════════");

            return false;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, returned as 64 lowercase hex characters, two per byte of
        /// the 32-byte digest.
        /// </summary>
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
