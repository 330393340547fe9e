/*
 * Provides each union's undroppable charter item and the companions it summons or dismisses.
 * FleetCharter clones a game item into the charter once the game's prefabs exist. It keeps the
 * charter in or out of the local player's inventory on spawn, according to the union's Companion
 * node, and on use routes by union to the dragon, fleet picker, Lox or Runner handler. Ships and
 * Loxes are tagged in their network data with the owner's player name, which is how they are found
 * again for dismissal, and cooldowns are saved as UTC tick strings in the player's custom data.
 * The Runner companion comes from another mod's CompanionManager, found by reflection, whose
 * starter spawns a Harmony prefix blocks except during a short window that RunnerCompanion.Toggle
 * opens just before its own call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenriVan.Episode3.Companions
{
    /// <summary>
    /// UNION COMPANION CHARTER
    /// Each union's quick-use item (undroppable) that summons or dismisses THAT
    /// union's companion, with a per-character cooldown after each summon or
    /// dismissal. Gated on the union's Companion node. Registers via
    /// PrefabManager OnVanillaPrefabsAvailable.
    ///   Marine   -> boat picker (Karve, longship, drakkar)
    ///   Fortress -> x1 War Lox (tamed Lox + saddle)
    ///   Runner   -> x1 shield-brother via CompanionManager.SpawnStarterCompanion()
    /// </summary>
    public static class FleetCharter
    {
        public const string PrefabName = "AuroraFleetCharter";
        /// <summary>
        /// Cached item name token of the charter, filled lazily by SharedName once ObjectDB can
        /// supply the prefab.
        /// </summary>
        private static string _shared;
        /// <summary>
        /// Guards against adding the item a second time if RegisterItem is ever invoked again.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Subscribes only; the item is built later, when the game's prefabs are available to
        /// clone.
        /// </summary>
        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += RegisterItem;

        private static void RegisterItem()
        {
            // The finally block below unsubscribes, so registration is attempted once per
            // subscription whether it succeeds, fails or throws.
            if (_registered) return;
            try
            {
                var item = new ItemConfig
                {
                    Name = "Union Companion Charter",
                    Description = "Bound to you by your union. Place it in a quick slot and " +
                                  "press <b>Alt+S</b> (or use it) to summon or dismiss your " +
                                  "companion. Cannot be dropped."
                };
                // Clones the SerpentScale prefab under the new prefab name; a null ItemPrefab
                // means the clone could not be made.
                var ci = new CustomItem(PrefabName, "SerpentScale", item);
                if (ci.ItemPrefab == null)
                {
                    Episode3Core.Log?.LogError("[FleetCharter] clone failed.");
                    return;
                }
                var drop = ci.ItemPrefab.GetComponent<ItemDrop>();
                // Settings are applied to the prefab's shared item data, so every charter instance
                // spawned later carries them.
                var shared = drop?.m_itemData?.m_shared;
                if (shared != null)
                {
                    shared.m_questItem = true;   // can't drop / can't destroy normally
                    // A stack of one keeps the charter as a single item, which fits the presence
                    // check in GrantIfNeeded.
                    shared.m_maxStackSize = 1;
                    shared.m_teleportable = true;
                }
                ItemManager.Instance.AddItem(ci);
                _registered = true;
                Episode3Core.Log?.LogInfo("[FleetCharter] item registered (undroppable).");
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogError($"[FleetCharter] register failed: {e}");
            }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem; }
        }

        internal static string SharedName()
        {
            // Once found, the name is cached; until then every call queries ObjectDB again, so
            // early calls simply return null.
            if (!string.IsNullOrEmpty(_shared)) return _shared;
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
            var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared != null) _shared = shared.m_name;
            return _shared;
        }

        public static bool IsCharter(ItemDrop.ItemData it)
        {
            var n = SharedName();
            // Matches by shared name rather than by reference, so any item whose name token equals
            // the charter's counts; a null item or an unresolved name never matches.
            return it?.m_shared != null && !string.IsNullOrEmpty(n) && it.m_shared.m_name == n;
        }

        // ---- gate / auto-grant -------------------------------------------

        /// <summary>True only if the player CHARTERED their union: in a union and
        /// the union's Companion node unlocked.</summary>
        public static bool ChartersUnion(Player p)
        {
            // All four conditions must hold: a union other than None, a Companion node for it, a
            // capital profile under the player's name, and that node unlocked in the profile.
            var u = Unions.UnionMembership.GetUnion(p);
            var node = SkillTree.SkillTreeRegistry.Companion(u);
            var prof = Capital.CapitalApi.GetProfile(p.GetPlayerName());
            return u != Unions.UnionType.None && node != null && prof != null
                && SkillTree.SkillTreeApi.IsUnlocked(prof, node.Id);
        }
        /// <summary>
        /// Because there is no stored flag, losing the union or the node also removes the charter
        /// on the next spawn.
        /// </summary>
        public static bool HasCompanion(Player p) => ChartersUnion(p); // alias; no separate persisted flag

        /// <summary>Keep the Charter in the inventory iff chartered; remove if not.</summary>
        public static void GrantIfNeeded(Player p)
        {
            if (p == null) return;
            var inv = p.GetInventory();
            var name = SharedName();
            // Without a resolved charter name nothing can be detected or added, so the inventory
            // is left untouched.
            if (inv == null || string.IsNullOrEmpty(name)) return;
            bool need = HasCompanion(p);
            bool has = inv.GetAllItems().Exists(IsCharter);
            if (need && !has)
            {
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
                if (go != null) inv.AddItem(go, 1);
            }
            else if (!need && has)
            {
                // Iterates over a copy because RemoveItem changes the inventory list being
                // enumerated; every matching charter is removed, not just the first.
                foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                    if (IsCharter(it)) inv.RemoveItem(it);
            }
        }

        /// <summary>Activate the charter — route by the player's union.</summary>
        public static void ActivateCompanion(Player p)
        {
            if (p == null) return;
            var inv = p.GetInventory();
            // The charter must be in the inventory even for the console-free path, so a player
            // whose charter was removed cannot summon.
            if (inv == null || !inv.GetAllItems().Exists(IsCharter))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "You need a Union Companion Charter to summon a companion.", 0, null);
                return;
            }
            var u = Unions.UnionMembership.GetUnion(p);
            // Dragon unions are checked before the switch, so they never reach the Marine,
            // Fortress or Runner cases.
            if (DragonCompanion.IsDragonUnion(u)) { DragonCompanion.Toggle(p); return; }
            switch (u)
            {
                // Marine opens the ship picker instead of summoning directly; the chosen ship goes
                // through FleetCompanion.Summon.
                case Unions.UnionType.Marine:   FleetPickerUI.Toggle();      break;
                case Unions.UnionType.Fortress: LoxCompanion.Toggle(p);      break;
                case Unions.UnionType.Runner:   RunnerCompanion.Toggle(p);   break;
                default: MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "Join a union to call a companion.", 0, null); break;
            }
        }
    }

    /// <summary>Using the charter item routes to FleetCharter.ActivateCompanion.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class FleetCharter_UsePatch
    {
        /// <summary>
        /// __1 is the second argument of UseItem, the item being used.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            // Only the local player's use is intercepted; other humanoids run the normal UseItem.
            if (__instance == null || ReferenceEquals(__instance, Player.m_localPlayer) == false) return true;
            if (!FleetCharter.IsCharter(__1)) return true;
            FleetCharter.ActivateCompanion(Player.m_localPlayer);
            // Returning false skips the original UseItem, so the charter is neither consumed nor
            // equipped.
            return false; // don't treat it as a normal consumable
        }
    }

    /// <summary>Top-up (or removal) of the Charter ONLY when the local player
    /// spawns. Quest item = un-droppable.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FleetCharter_GrantPatch
    {
        static void Postfix(Player __instance)
        {
            // Runs after every spawn of the local player, including respawn after death, so the
            // charter reappears or disappears to match the current gate.
            if (ReferenceEquals(__instance, Player.m_localPlayer))
                FleetCharter.GrantIfNeeded(__instance);
        }
    }

    /// <summary>Marine: summon a fleet ship near the player, tagged with its owner
    /// in its zdo so it can be found and dismissed again.</summary>
    public static class FleetCompanion
    {
        /// <summary>
        /// Same test as ChartersUnion, but fixed to the Marine node regardless of the player's
        /// actual union.
        /// </summary>
        public static bool NodeUnlocked(Player p)
        {
            if (p == null) return false;
            var prof = Capital.CapitalApi.GetProfile(p.GetPlayerName());
            var node = SkillTree.SkillTreeRegistry.Companion(Unions.UnionType.Marine);
            return prof != null && node != null && SkillTree.SkillTreeApi.IsUnlocked(prof, node.Id);
        }

        /// <summary>
        /// Maps lowercase subcommands to ship prefab names; longboat and viking are aliases for the
        /// same prefab as longship.
        /// </summary>
        public static readonly Dictionary<string, string> Ships = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "karve", "Karve" }, { "longship", "VikingShip" }, { "drakkar", "Drakkar" },
            { "longboat", "VikingShip" }, { "viking", "VikingShip" },
        };

        /// <summary>
        /// ZDO key holding the owner's player name on a summoned ship.
        /// </summary>
        private const string OwnerKey = "aurora_fleet_owner";
        /// <summary>
        /// Custom-data key holding the cooldown end as UTC ticks.
        /// </summary>
        private const string CdKey = "aurora_fleet_cd";
        private const int CooldownMin = 15;
        /// <summary>
        /// Fixed spawn height for every ship, whatever the terrain height at the spawn spot.
        /// </summary>
        private const float WaterY = 30f;

        private static void Msg(string s)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, s, 0, null);
        }

        public static bool HasShip(Player p) => FindMyShip(p) != null;

        private static Ship FindMyShip(Player p)
        {
            // Scans every loaded Ship and returns the first whose owner tag equals this player's
            // name, so only ships tagged by Summon can be found.
            foreach (var s in UnityEngine.Object.FindObjectsOfType<Ship>())
            {
                var z = s.GetComponent<ZNetView>()?.GetZDO();
                if (z != null && z.GetString(OwnerKey, "") == p.GetPlayerName()) return s;
            }
            return null;
        }

        /// <summary>Spawns the given ship prefab 8m ahead of the player at water level.</summary>
        public static void Summon(Player p, string prefabName)
        {
            if (p == null) return;
            // Cooldown
            if (p.m_customData != null && p.m_customData.TryGetValue(CdKey, out var cs) &&
                long.TryParse(cs, out var cl))
            {
                var left = new DateTime(cl, DateTimeKind.Utc) - DateTime.UtcNow;
                // Only Dismiss sets this cooldown, so summoning itself does not start one.
                if (left.TotalSeconds > 0) { Msg($"Fleet on cooldown — {left.TotalMinutes:F1} min left."); return; }
            }
            // One ship per player: a second summon is refused while a tagged ship is loaded.
            if (FindMyShip(p) != null) { Msg("You already have a fleet ship out."); return; }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Msg($"Ship '{prefabName}' isn't available in this world."); return; }
            // Flattening and normalizing the facing keeps the offset horizontal at exactly 8 m.
            // Example: a player at (100, 35, 200) facing +z gets a ship at (100, 30, 208).
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            var spot = p.transform.position + fwd * 8f; spot.y = WaterY;   // snap to water
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(fwd));
            // Tagging the new ship's ZDO is what lets FindMyShip and Dismiss locate it later.
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(OwnerKey, p.GetPlayerName());
            Msg("<color=#7FD0FF>Fleet summoned.</color> Use the charter again to dismiss it.");
        }

        public static void Dismiss(Player p)
        {
            var s = FindMyShip(p);
            if (s == null) { Msg("No fleet ship of yours nearby."); return; }
            var nv = s.GetComponent<ZNetView>();
            // Claiming ownership first lets this client destroy the networked object through
            // ZNetScene.
            if (nv != null) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(s.gameObject); }
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // The cooldown end is stored as ticks of now plus 15 minutes, the format Summon parses
            // back.
            p.m_customData[CdKey] = DateTime.UtcNow.AddMinutes(CooldownMin).Ticks.ToString();
            Msg($"<color=#7FD0FF>Fleet dismissed.</color> {CooldownMin}-min cooldown.");
        }

        /// <summary>/fleet console command entry.</summary>
        public static void Handle(string[] args, Terminal ctx)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The console path checks the Marine node directly instead of requiring the charter
            // item.
            if (!NodeUnlocked(p)) { ctx?.AddString("Unlock the Marine 'Grand Fleet' node first."); return; }
            // args[0] is the command itself, so the subcommand is the second element; without one
            // it is empty and falls through to the usage line.
            var sub = args != null && args.Length >= 2 ? args[1].ToLowerInvariant() : "";
            if (sub == "despawn" || sub == "dismiss") { Dismiss(p); return; }
            // Lookups ignore case, and the subcommand is already lowercased.
            if (Ships.TryGetValue(sub, out var prefab)) { Summon(p, prefab); return; }
            ctx?.AddString("Usage: /fleet <karve|longship|drakkar> | despawn");
        }
    }

    /// <summary>Fortress: tame + enable the saddle on a Lox (drivable).
    /// SetSaddle is private → invoked via AccessTools.</summary>
    public static class LoxCompanion
    {
        /// <summary>
        /// ZDO key holding the owner's player name on a summoned Lox.
        /// </summary>
        private const string OwnerKey = "aurora_lox_owner";
        private const string CdKey = "aurora_lox_cd";
        private const int CooldownMin = 10;

        private static void Msg(string s)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, s, 0, null);
        }

        /// <summary>
        /// Scans every loaded Character and returns the first tagged with this player's name.
        /// </summary>
        private static Character FindMine(Player p)
        {
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                if (c == null)
                {
                    continue;
                }
                var z = c.GetComponent<ZNetView>()?.GetZDO();
                if (z != null && z.GetString(OwnerKey, "") == p.GetPlayerName()) return c;
            }
            return null;
        }

        public static void Toggle(Player p)
        {
            if (p == null) return;
            // Toggling is decided by presence alone: a tagged Lox in the loaded scene is
            // dismissed, otherwise a new one is summoned, subject to cooldown.
            if (FindMine(p) != null) Dismiss(p); else Summon(p);
        }

        private static void Summon(Player p)
        {
            if (p.m_customData != null && p.m_customData.TryGetValue(CdKey, out var cs) &&
                long.TryParse(cs, out var cl))
            {
                // Same tick-based cooldown check as the fleet; only Dismiss writes the value.
                var left = new DateTime(cl, DateTimeKind.Utc) - DateTime.UtcNow;
                if (left.TotalSeconds > 0) { Msg($"War Lox on cooldown — {left.TotalMinutes:F1} min."); return; }
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            if (prefab == null) { Msg("Lox prefab unavailable."); return; }
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            // Spawns 4 m ahead at the player's own height, unlike the fleet's fixed height.
            var spot = p.transform.position + fwd * 4f;
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(fwd));
            var ch = go.GetComponent<Character>();
            ch?.SetTamed(true);
            // The owner tag is what FindMine matches on.
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(OwnerKey, p.GetPlayerName());
            MakeRideable(go);
            Msg("<color=#C8B27A>War Lox summoned.</color> Mount up — use the charter again to dismiss it.");
        }

        /// <summary>Enable the saddle: Tameable.SetSaddle(bool) is PRIVATE →
        /// invoke via reflection (AccessTools).</summary>
        private static void MakeRideable(UnityEngine.GameObject go)
        {
            try
            {
                // Looks on the root first, then in children including inactive ones.
                var tm = go.GetComponent<Tameable>() ?? go.GetComponentInChildren<Tameable>(true);
                if (tm == null) return;
                var meth = HarmonyLib.AccessTools.Method(typeof(Tameable), "SetSaddle", new[] { typeof(bool) });
                // If the method is not found, nothing happens and the Lox stays tamed but
                // unsaddled; exceptions are logged as warnings.
                if (meth != null) meth.Invoke(tm, new object[] { true });
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning($"[LoxCompanion] could not enable saddle: {e.Message}"); }
        }

        private static void Dismiss(Player p)
        {
            var m = FindMine(p);
            if (m == null) { Msg("No war-Lox of yours nearby."); return; }
            var nv = m.GetComponent<ZNetView>();
            // Claims ownership before destroying, as the fleet does, so this client may remove it.
            if (nv != null) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(m.gameObject); }
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // Ten-minute cooldown starting at dismissal.
            p.m_customData[CdKey] = DateTime.UtcNow.AddMinutes(CooldownMin).Ticks.ToString();
            Msg($"<color=#C8B27A>War Lox dismissed.</color> {CooldownMin}-min cooldown.");
        }
    }


}

namespace RenriVan.Episode3.Companions
{
    // ======================================================================
    // Offline companions — summon the player's companion through the
    // Offline Companions mod's CompanionManager, and block that mod's own
    // starter-companion spawns outside our summon window.
    // ======================================================================

    /// <summary>Runner: the player's companion (the shield-brother) from the Offline
    /// Companions mod. Spawns via CompanionManager.SpawnStarterCompanion(), found by
    /// reflection. 10-min command cooldown.</summary>
    public static class RunnerCompanion
    {
        /// <summary>
        /// Custom-data key for the Runner cooldown, stored as UTC ticks.
        /// </summary>
        private const string CdKey = "aurora_runner_cd";
        private const int CooldownMin = 10;
        /// <summary>
        /// Cached spawn method, and a flag that resolution has run, so a not-found result is never
        /// retried.
        /// </summary>
        private static System.Reflection.MethodInfo _spawn; private static bool _resolved;

        /// <summary>
        /// Unlike the ship and Lox toggles this only summons; there is no dismissal path, and the
        /// cooldown starts on a successful summon.
        /// </summary>
        public static void Toggle(Player p)
        {
            if (p == null) return;
            if (p.m_customData != null && p.m_customData.TryGetValue(CdKey, out var cs) &&
                long.TryParse(cs, out var cl))
            {
                var left = new DateTime(cl, DateTimeKind.Utc) - DateTime.UtcNow;
                if (left.TotalSeconds > 0) { Msg($"Your companion is resting — {left.TotalMinutes:F1} min."); return; }
            }
            var spawn = ResolveSpawn();
            if (spawn == null) { Msg("<color=#E07B6B>Offline Companions mod not loaded — cannot summon.</color>"); return; }
            bool ok = false;
            // Open the spawn window FIRST so OfflineCompanionLock lets our own call through.
            OfflineCompanionLock.AllowUntil = UnityEngine.Time.time + 8f;
            // A static method with no parameters, invoked with no target or arguments; a throw
            // leaves ok false, so no cooldown is set.
            try { spawn.Invoke(null, null); ok = true; }
            catch (Exception e) { Episode3Core.Log?.LogError($"[RunnerCompanion] spawn invoke failed: {e.InnerException ?? e}"); }
            if (ok)
            {
                if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
                p.m_customData[CdKey] = DateTime.UtcNow.AddMinutes(CooldownMin).Ticks.ToString();
                Msg("<color=#C8B27A>Your shield-brother answers the call.</color>");
            }
        }

        /// <summary>Cache CompanionManager.SpawnStarterCompanion() at first use via a runtime type/
        /// method scan of the loaded assemblies.</summary>
        private static System.Reflection.MethodInfo ResolveSpawn()
        {
            // The flag is set before scanning, so the scan happens at most once per session.
            if (_resolved) return _spawn; _resolved = true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var an = asm.GetName().Name;
                // Skips framework, Unity, game and RenriVan assemblies by name to shorten the
                // scan.
                if (an.StartsWith("System") || an.StartsWith("Unity") || an.StartsWith("mscorlib") || an.StartsWith("Mono") || an == "assembly_valheim" || an == "RenriVan") continue;
                // If some types fail to load, the ones that did load are still searched; any other
                // error skips the assembly.
                Type[] types; try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); } catch { continue; }
                foreach (var t in types)
                {
                    if (t == null || t.Name != "CompanionManager") continue;
                    // Binds only a parameterless SpawnStarterCompanion declared on a type named
                    // CompanionManager; the first match wins.
                    var m = t.GetMethod("SpawnStarterCompanion", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { _spawn = m; Episode3Core.Log?.LogInfo("[RunnerCompanion] bound CompanionManager.SpawnStarterCompanion()."); return _spawn; }
                }
            }
            Episode3Core.Log?.LogWarning("[RunnerCompanion] CompanionManager.SpawnStarterCompanion() not found."); return _spawn;
        }
        private static void Msg(string m) { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m, 0, null); }
    }

    /// <summary>Lock on the Offline Companions mod's starter-companion spawns
    /// (CompanionManager.SpawnStarterCompanion / SpawnStarterWithAppearance): they
    /// are suppressed by default and run only while RunnerCompanion.Toggle has
    /// opened the spawn window.</summary>
    [HarmonyLib.HarmonyPatch]
    public static class OfflineCompanionLock
    {
        /// <summary>
        /// Compared against Time.time; at its default of zero every call is blocked.
        /// </summary>
        internal static float AllowUntil; // end of the spawn window opened by RunnerCompanion.Toggle

        /// <summary>
        /// Harmony calls this to choose the methods to patch, with the same assembly filter as
        /// ResolveSpawn.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var list = new System.Collections.Generic.List<System.Reflection.MethodBase>();
            var wantNames = new System.Collections.Generic.HashSet<string> { "SpawnStarterCompanion", "SpawnStarterWithAppearance" };
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name;
                if (n.StartsWith("System") || n.StartsWith("Unity") || n.StartsWith("mscorlib") ||
                    n.StartsWith("Mono") || n == "assembly_valheim" || n == "RenriVan") continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t == null || t.Name != "CompanionManager") continue;
                    try
                    {
                        // Collects both overloads and static or instance variants of the two
                        // starter spawns, since the prefix does not depend on their signatures.
                        var ms = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                        foreach (var m in ms) if (wantNames.Contains(m.Name)) list.Add(m);
                    }
                    catch { }
                }
            }
            if (list.Count == 0)
            {
                // TargetMethods must yield at least one method — harmless keepalive fallback.
                list.Add(HarmonyLib.AccessTools.Method(typeof(OfflineCompanionLock), nameof(Keepalive)));
            }
            // A count of one can mean only the fallback was patched.
            Episode3Core.Log?.LogInfo($"[CompanionLock] locking {list.Count} starter-companion method(s).");
            return list;
        }

        /// <summary>
        /// Empty body, so patching it has no effect on the game.
        /// </summary>
        public static void Keepalive() { } // fallback patch target when no companion method is found.

        // Lets the original run only inside the spawn window opened by RunnerCompanion.Toggle.
        static bool Prefix() => UnityEngine.Time.time < AllowUntil;
    }
}
