using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AuroraBlueprints
{
    /// <summary>
    /// Removes every hammer recipe from ObjectDB.m_recipes except the kept tools (incl. the Blueprint Hammer).
    /// Applied after CopyOtherDB (mod recipe database, incl. Blueprint Fuel's own hammers)
    /// and again after ObjectDB.Awake as a safety net.
    /// </summary>
    [HarmonyPatch]
    public static class ExtraHammerStrip
    {
        /// <summary>
        /// Matched against the recipe item's prefab name, ignoring case; keep in step with
        /// KeepTools.
        /// </summary>
        private static readonly HashSet<string> Keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Hammer", "BlueprintHammer", "Cultivator", "Hoe", "MarketplaceHammer"
        };

        public static void Strip(ObjectDB odb)
        {
            if (odb?.m_recipes == null) return;
            int removed = 0;
            // Iterates backwards so RemoveAt does not shift entries still to be visited.
            for (int i = odb.m_recipes.Count - 1; i >= 0; i--)
            {
                var rec = odb.m_recipes[i];
                if (rec?.m_item == null) continue;
                var shared = rec.m_item.m_itemData?.m_shared;
                string prefabName = rec.m_item.name ?? "";
                string sharedName = shared?.m_name ?? "";
                if (Keep.Contains(prefabName)) continue;
                // A piece table or "hammer" in either name marks a recipe as a hammer; the Keep
                // check runs first, so kept tools survive.
                bool looksLikeHammer = shared?.m_buildPieces != null
                                     || prefabName.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0
                                     || sharedName.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!looksLikeHammer) continue;
                odb.m_recipes.RemoveAt(i);
                removed++;
            }
            if (removed > 0) Plugin.Log.LogInfo($"[Aurora] Stripped {removed} extra hammer recipe(s) — only the Blueprint Hammer is craftable.");
        }

        /// <summary>
        /// Runs last and after Jotunn so recipes that Jotunn adds during CopyOtherDB are also
        /// removed.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("com.jotunn.jotunn")]
        private static void AfterCopy(ObjectDB __instance)
        {
            try { Strip(__instance); } catch (Exception e) { Plugin.Log.LogWarning("[Aurora] HammerStrip(copy): " + e.Message); }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterAwake(ObjectDB __instance)
        {
            try { Strip(__instance); } catch (Exception e) { Plugin.Log.LogWarning("[Aurora] HammerStrip(awake): " + e.Message); }
        }

        // Strip from ObjectDB again at spawn, and confiscate build tools from the local player.
        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        private static void AfterSpawn(Player __instance)
        {
            try { if (ObjectDB.instance != null) Strip(ObjectDB.instance); } catch (Exception e) { Plugin.Log.LogWarning("[Aurora] HammerStrip(spawn): " + e.Message); }
            try { if (__instance == Player.m_localPlayer) StripBuildTools(__instance?.GetInventory()); } catch (Exception e) { Plugin.Log.LogWarning("[Aurora] build-tool confiscate(spawn): " + e.Message); }
        }

        // Only the Blueprint Hammer (and gear tools) belong in an inventory — vanilla hammer AND the
        // Improved Hammer (Aurora_Unique) don't work with blueprints, so confiscate whatever the player
        // picked up (new file loot, deathsquito drop, pickup, spawn) the next time their inventory loads.
        public static int StripBuildTools(Inventory inv)
        {
            if (inv == null) return 0;
            int removed = 0;
            // A copy is enumerated because RemoveItem changes the inventory's own list.
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                var sh = it?.m_shared;
                if (sh == null || sh.m_buildPieces == null) continue;      // not a build tool
                // The drop prefab name is preferred, and the shared name is used when there is no
                // prefab.
                string id = it.m_dropPrefab != null ? it.m_dropPrefab.name : (sh.m_name ?? "");
                if (KeepTools.Contains(id)) continue;                      // allowed tools
                // Any build tool whose id contains "aurora" in any case is kept.
                if (id != null && id.IndexOf("aurora", StringComparison.OrdinalIgnoreCase) >= 0) continue; // blueprint hammers/items
                inv.RemoveItem(it);
                removed++;
            }
            if (removed > 0) Plugin.Log.LogInfo($"[Aurora] Confiscated {removed} illicit build tool(s) (Improved Hammer / Bucket / …).");
            return removed;
        }

        // Runs whenever ANY inventory is loaded from a ZPackage, so a hammer hidden in a chest
        // is caught too, even if the local-player Load happened earlier (join gap).
        [HarmonyPatch(typeof(Inventory), "Load"), HarmonyPostfix]
        private static void AfterInventoryLoad(Inventory __instance)
        {
            // Every loaded inventory is swept, containers as well as the player's.
            try { StripBuildTools(__instance); } catch { }
        }

        // Force a sweep before the player opens the hammer's craft list, so any
        // late-registered recipes (mod init order) still get stripped.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"), HarmonyPrefix]
        private static void BeforeRecipeList()
        {
            try { if (ObjectDB.instance != null) Strip(ObjectDB.instance); } catch { }
        }

        // Build tools (hammer = buildtool) the player may keep in their inventory. Everything else
        // (bucket, hoe, cultivator tools, improved hammer, …) is confiscated on inventory load.
        private static readonly HashSet<string> KeepTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Hammer", "BlueprintHammer", "Cultivator", "Hoe", "MarketplaceHammer"
        };
    }
}
