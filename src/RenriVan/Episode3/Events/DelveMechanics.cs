/*
 * Detects when the local player first steps into an interior and reports that entrance, labelled
 * with the nearest dungeon-like location, to a registry on the server. While the player is in a
 * delve, other patches cancel the player's death and sometimes duplicate stackable pickups. The
 * cave detector runs every frame. It keeps the last outdoor position and fires only once per
 * entry. A host adds the entry directly, while a client sends it to the server peer by RPC.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RenriVan.Episode3.Events
{
    // ---- Track when the player has entered a cave/crypt (interior) ----
    [HarmonyPatch(typeof(Player), "Update")]
    public static class DelveCaveDetect
    {
        /// <summary>
        /// Set on the first interior frame and cleared outdoors, so a long stay inside reports only
        /// once.
        /// </summary>
        static bool _wasInterior;
        static Vector3 _lastOverworld;
        /// <summary>
        /// False until one outdoor frame has been seen, so spawning straight into an interior
        /// reports nothing.
        /// </summary>
        static bool _have;

        static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                bool interior = __instance.InInterior();
                if (!interior) { _lastOverworld = __instance.transform.position; _have = true; _wasInterior = false; return; }
                if (_wasInterior) return;
                _wasInterior = true;
                if (!_have || ZRoutedRpc.instance == null || ZNet.instance == null) return;
                string biome = NearestLocationName(_lastOverworld);
                Vector3 enter = __instance.transform.position;
                // A server peer uid of 0 means there is no server to send to, so nothing is sent.
                if (ZNet.instance.IsServer()) DungeonRegistry.Add(enter, biome);
                else
                {
                    long server = ZNet.instance.GetServerPeer()?.m_uid ?? 0; if (server == 0) return;
                    // The payload is x, y, z as floats, then the name string, in that order.
                    var pkg = new ZPackage(); pkg.Write(enter.x); pkg.Write(enter.y); pkg.Write(enter.z); pkg.Write(biome ?? "Dungeon");
                    ZRoutedRpc.instance.InvokeRoutedRPC(server, "Aurora_Delve_CaveFound", pkg);
                }
            }
            catch { }
        }

        static string NearestLocationName(Vector3 pos)
        {
            try
            {
                if (ZoneSystem.instance == null) return "Dungeon";
                float best = float.MaxValue; string bestName = "Dungeon";
                foreach (var kv in ZoneSystem.instance.m_locationInstances)
                {
                    string p = kv.Value.m_location?.m_prefabName ?? "";
                    if (string.IsNullOrEmpty(p)) continue;
                    string pl = p.ToLowerInvariant();
                    // Only prefab names containing one of these keywords count, and the closest by
                    // straight-line distance wins; with no match the label stays "Dungeon".
                    if (!(pl.Contains("crypt") || pl.Contains("cave") || pl.Contains("mine") || pl.Contains("chamber") || pl.Contains("burial") || pl.Contains("ruin"))) continue;
                    float d = Vector3.Distance(pos, kv.Value.m_position);
                    if (d < best) { best = d; bestName = Prettify(p); }
                }
                return bestName;
            }
            catch { return "Dungeon"; }
        }

        /// <summary>
        /// Puts a space before each capital or digit that follows a lowercase letter, e.g.
        /// "SunkenCrypt4" becomes "Sunken Crypt 4".
        /// </summary>
        static string Prettify(string prefab) => Regex.Replace(prefab, "([a-z])([A-Z0-9])", "$1 $2");
    }

    [HarmonyPatch(typeof(Player), "TeleportTo", new Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
    public static class DelveExitLock
    {
        // Returning true always lets the original TeleportTo run.
        static bool Prefix() => true;
    }

    // Death protection during an active delve.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class DelveDeathProtect
    {
        static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !DelveClient.Active) return true;
            // The player is healed back to full health before the death is cancelled.
            try { __instance.Heal(__instance.GetMaxHealth(), true); MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#7CFC7C>The delve protects you</color> — death is denied here."); } catch { }
            // Returning false skips the game's own death handling.
            return false;
        }
    }

    // Loot bonus: occasional extra item when looting in a delve session.
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    public static class DelveLootBonus
    {
        static void Postfix(Humanoid __instance, GameObject go)
        {
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || !DelveClient.Active || go == null) return;
            try
            {
                // The bonus passes this check when Random.value is at most 0.30, roughly a 30%
                // chance per pickup.
                if (UnityEngine.Random.value > 0.30f) return;
                var dropped = go.GetComponent<ItemDrop>(); var item = dropped != null ? dropped.m_itemData : null;
                if (item?.m_shared == null) return;
                // Items that cannot stack get no bonus.
                if (item.m_shared.m_maxStackSize <= 1) return;
                // The item is looked up by its drop prefab name, or by its shared name if it has
                // no drop prefab. The bonus adds another stack of the same size, quality and
                // variant.
                var prefab = ObjectDB.instance?.GetItemPrefab(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
                if (prefab != null) { __instance.GetInventory().AddItem(prefab.name, Mathf.Max(1, item.m_stack), item.m_quality, item.m_variant, 0, "", false); MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#7CFC7C>Delve bounty!</color> Extra loot."); }
            }
            catch { }
        }
    }
}
