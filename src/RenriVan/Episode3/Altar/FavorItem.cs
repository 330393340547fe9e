/*
 * Registers an item named Favor, cloned from the Coins prefab, once Jotunn reports the vanilla
 * prefabs are available. Register only subscribes; RegisterItem does the work, returns early once
 * _registered is set, and always unsubscribes in finally, so each subscription fires once whether
 * the clone succeeds, fails or throws.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenriVan.Episode3.Altar
{
    /// <summary>Odin's Favor — dropped by the creatures slain in the altar event.
    /// Cloned from Coins once the vanilla prefabs are available.</summary>
    public static class FavorItem
    {
        public const string PrefabName = "Favor";
        private static bool _registered;

        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += RegisterItem;

        private static void RegisterItem()
        {
            if (_registered) return;
            try
            {
                var cfg = new ItemConfig
                {
                    Name = "Odin's Favor",
                    Description = "The Allfather's favor, won by slaying the offerings raised at a Sacrificial Altar. Spend it at a Pagan Ritual checkpoint.",
                };
                var ci = new CustomItem(PrefabName, "Coins", cfg);
                // A null ItemPrefab means the Coins clone failed; the item is not added and
                // _registered stays false.
                if (ci.ItemPrefab == null) { Episode3Core.Log?.LogError("[Favor] clone failed."); return; }
                ItemManager.Instance.AddItem(ci);
                _registered = true;
                Episode3Core.Log?.LogInfo("[Favor] item registered (prefab 'Favor').");
            }
            catch (Exception e) { Episode3Core.Log?.LogError($"[Favor] register failed: {e}"); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem; }
        }
    }
}
