using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BriraVio.Core
{
    /// <summary>
    /// The three vault keys (bronze, silver, gold) that monsters drop and raiders spend. Index 0,
    /// 1 and 2 is the key tier everywhere (drops, RPC payloads, PlayerKeys).
    /// </summary>
    public static class VaultKeySetup
    {
        public static readonly string[] PrefabNames = { "dratania_vaultkey_bronze", "dratania_vaultkey_silver", "dratania_vaultkey_gold" };
        public static readonly string[] DisplayNames = { "Bronze Vault Key", "Silver Vault Key", "Gold Vault Key" };

        // Each key is cloned from the Hildir key whose icon the HUD falls back to for it.
        private static readonly string[] BasePrefabs = { "HildirKey_forestcrypt", "HildirKey_mountaincave", "HildirKey_plainsfortress" };

        private static readonly string[] Descriptions =
        {
            "Opens a territory vault for a raid: 25% success, 1 stack.",
            "Opens a territory vault for a raid: 50% success, up to 2 stacks.",
            "Opens a territory vault for a raid: 75% success, up to 3 stacks."
        };

        private static bool _registered;

        /// <summary>
        /// Register the key items once the vanilla prefabs are available.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        }

        private static void RegisterItems()
        {
            if (_registered) return;
            try
            {
                for (int i = 0; i < PrefabNames.Length; i++)
                {
                    var config = new ItemConfig { Name = DisplayNames[i], Description = Descriptions[i] };
                    var item = new CustomItem(PrefabNames[i], BasePrefabs[i], config);
                    if (item.ItemPrefab == null)
                    {
                        Plugin.Log.LogError($"[VaultKeySetup] Could not clone {BasePrefabs[i]} as {PrefabNames[i]}");
                        continue;
                    }
                    ItemManager.Instance.AddItem(item);
                }
                _registered = true;
                Plugin.Log.LogInfo("[VaultKeySetup] Vault keys registered");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[VaultKeySetup] Register failed: {ex}");
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
            }
        }

        /// <summary>
        /// Add one key of a tier. False when the prefab is missing or the inventory is full.
        /// </summary>
        public static bool AddKeyToInventory(Inventory inventory, int keyIndex)
        {
            if (inventory == null || keyIndex < 0 || keyIndex >= PrefabNames.Length) return false;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(PrefabNames[keyIndex]);
            if (prefab == null) return false;
            if (!inventory.CanAddItem(prefab, 1)) return false;
            inventory.AddItem(prefab, 1);
            return true;
        }

        /// <summary>
        /// Count the keys of each tier in an inventory (three zeros for none).
        /// </summary>
        public static int[] CountKeysInInventory(Inventory inventory)
        {
            var counts = new int[PrefabNames.Length];
            if (inventory == null) return counts;
            foreach (var item in inventory.GetAllItems())
            {
                int tier = GetKeyIndex(item);
                if (tier >= 0) counts[tier] += item.m_stack;
            }
            return counts;
        }

        /// <summary>
        /// Remove one key of a tier. False when the inventory holds none.
        /// </summary>
        public static bool RemoveKeyFromInventory(Inventory inventory, int keyIndex)
        {
            if (inventory == null || keyIndex < 0 || keyIndex >= PrefabNames.Length) return false;
            foreach (var item in inventory.GetAllItems())
            {
                if (GetKeyIndex(item) != keyIndex || item.m_stack <= 0) continue;
                item.m_stack -= 1;
                if (item.m_stack <= 0)
                    inventory.RemoveItem(item);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Key tier of an item, or -1. Matched by drop prefab, else by the key prefab's shared name.
        /// </summary>
        private static int GetKeyIndex(ItemDrop.ItemData item)
        {
            if (item == null) return -1;
            for (int i = 0; i < PrefabNames.Length; i++)
            {
                if (item.m_dropPrefab != null)
                {
                    if (item.m_dropPrefab.name == PrefabNames[i]) return i;
                    continue;
                }
                var shared = ObjectDB.instance?.GetItemPrefab(PrefabNames[i])?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared != null && item.m_shared != null && item.m_shared.m_name == shared.m_name) return i;
            }
            return -1;
        }
    }
}
