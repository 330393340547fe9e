/*
 * Creates three custom egg items by cloning an existing item prefab, then makes the game able to
 * find, name, drop and reload them. Harmony postfixes on ObjectDB and ZNetScene startup add the
 * clones to the prefab lists. They also add them to the name-hash dictionaries, which are reached
 * by reflection, and write display names into Localization. Eggs are identified by the token name
 * $aurora_egg_N, where N is the tier index shared with EggDrops and the HUD. FixDropPrefab uses
 * that name to reattach the clone as drop prefab on items that lack one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DortaVia
{
    public static class EggItems
    {
        public static readonly string[] PrefabNames = { "aurora_egg_painted", "aurora_egg_silver", "aurora_egg_golden" };
        public static readonly string[] DisplayNames = { "Painted Egg", "Silver Egg", "Golden Egg" };
        public static readonly string[] Descriptions = {
            "A colorful painted egg blessed by Idunn. Trade it at a checkpoint for rewards.",
            "A shimmering silver egg radiating gentle warmth. Idunn's favor flows within.",
            "A radiant golden egg pulsing with divine energy. Extremely rare and valuable."
        };

        /// <summary>
        /// Indexed by tier 0..2 and filled at most once per process. The clones survive scene loads
        /// because their root is marked DontDestroyOnLoad.
        /// </summary>
        private static readonly GameObject[] _eggPrefabs = new GameObject[3];
        private static GameObject _prefabRoot;
        private static bool _itemsCreated = false;
        /// <summary>
        /// All three tiers clone the same template, and only the names and shared data set below
        /// tell them apart.
        /// </summary>
        private static readonly string[] CloneTemplates = { "DragonEgg", "DragonEgg", "DragonEgg" };

        private static void CreateEggPrefabs(ObjectDB objectDB)
        {
            if (_itemsCreated) return;

            var dragonEgg = objectDB.GetItemPrefab("DragonEgg");
            // With neither template present nothing can be cloned. The flag stays false, so a
            // later call tries again.
            if (dragonEgg == null && objectDB.GetItemPrefab("Amber") == null) return;

            if (_prefabRoot == null)
            {
                // The root is inactive, so clones parented to it stay out of the live scene. Each
                // clone's own active flag is still set true, so copies instantiated from it start
                // active.
                _prefabRoot = new GameObject("AuroraEasterEggPrefabs");
                _prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
            }

            for (int i = 0; i < 3; i++)
            {
                if (_eggPrefabs[i] != null) continue;
                try
                {
                    var template = objectDB.GetItemPrefab(CloneTemplates[i]);
                    if (template == null) template = objectDB.GetItemPrefab("Amber");
                    if (template == null) continue;

                    var egg = UnityEngine.Object.Instantiate(template, _prefabRoot.transform);
                    egg.name = PrefabNames[i];
                    egg.SetActive(true);

                    var itemDrop = egg.GetComponent<ItemDrop>();
                    if (itemDrop?.m_itemData?.m_shared == null) continue;

                    var shared = itemDrop.m_itemData.m_shared;
                    // These names are localization tokens; RegisterLocalization adds the matching
                    // keys without the leading $. The HUD counts and FixDropPrefab both depend on
                    // this exact name.
                    shared.m_name = $"$aurora_egg_{i}";
                    shared.m_description = $"$aurora_egg_{i}_desc";
                    shared.m_maxStackSize = 999;
                    shared.m_weight = 0.5f;
                    shared.m_maxQuality = 1;
                    shared.m_questItem = false;
                    shared.m_teleportable = true;
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;

                    // Pointing the drop prefab at the clone itself means dropping from an
                    // inventory spawns this egg rather than the template item.
                    itemDrop.m_itemData.m_dropPrefab = egg;
                    _eggPrefabs[i] = egg;
                    Plugin.Log.LogInfo($"EggItems: Created {PrefabNames[i]} from {template.name}");
                }
                catch (Exception ex) { Plugin.Log.LogError($"EggItems: Failed to create {PrefabNames[i]}: {ex.Message}"); }
            }

            // The flag is set once any one egg exists. After that this method returns at its first
            // line, so a tier that failed is not retried.
            if (_eggPrefabs[0] != null || _eggPrefabs[1] != null || _eggPrefabs[2] != null) _itemsCreated = true;
        }

        public static void RegisterInObjectDB(ObjectDB objectDB)
        {
            if (objectDB?.m_items == null || objectDB.m_items.Count == 0) return;
            // Lists with fewer than 100 entries are skipped, so only a populated ObjectDB gets the
            // eggs. Both the Awake and CopyOtherDB patches call this, and the name check below
            // stops repeated calls from adding duplicates.
            if (objectDB.m_items.Count < 100) return;

            if (!_itemsCreated) CreateEggPrefabs(objectDB);
            if (!_itemsCreated) return;

            for (int i = 0; i < 3; i++)
            {
                if (_eggPrefabs[i] == null) continue;
                if (!objectDB.m_items.Exists(x => x != null && x.name == PrefabNames[i]))
                    objectDB.m_items.Add(_eggPrefabs[i]);
            }

            // Puts the eggs into ObjectDB's name-hash dictionary. The count that follows then
            // checks through GetItemPrefab that each egg can be found by name.
            UpdateHash(objectDB);

            int verified = 0;
            for (int i = 0; i < 3; i++) if (objectDB.GetItemPrefab(PrefabNames[i]) != null) verified++;
            if (verified == 3) Plugin.Log.LogInfo($"EggItems: All eggs registered and verified in ObjectDB ({objectDB.m_items.Count} items)");
            else Plugin.Log.LogWarning($"EggItems: Only {verified}/3 eggs verified after registration");
        }

        private static void UpdateHash(ObjectDB objectDB)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            // These field names are tried first, and the first one holding a Dictionary<int,
            // GameObject> is filled. Keys are GetStableHashCode of each clone's name, and existing
            // entries under that key are overwritten.
            string[] knownNames = { "m_itemByHash", "m_itemsByHash", "m_itemHashes" };
            foreach (var name in knownNames)
            {
                var field = typeof(ObjectDB).GetField(name, flags);
                if (field == null) continue;
                var dict = field.GetValue(objectDB) as Dictionary<int, GameObject>;
                if (dict == null) continue;
                foreach (var egg in _eggPrefabs) if (egg != null) dict[egg.name.GetStableHashCode()] = egg;
                return;
            }
            // Fallback when no known name matched: the first such dictionary with at least 50
            // entries is taken, so small unrelated dictionaries are passed over.
            foreach (var field in typeof(ObjectDB).GetFields(flags))
            {
                if (field.FieldType != typeof(Dictionary<int, GameObject>)) continue;
                var dict = field.GetValue(objectDB) as Dictionary<int, GameObject>;
                if (dict == null || dict.Count < 50) continue;
                foreach (var egg in _eggPrefabs) if (egg != null) dict[egg.name.GetStableHashCode()] = egg;
                break;
            }
        }

        public static void RegisterInZNetScene(ZNetScene zNetScene)
        {
            if (zNetScene == null) return;
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            // Stops after the first field that yields a dictionary and leaves existing hashes
            // untouched. Eggs not yet created when ZNetScene wakes are not added here.
            foreach (var fieldName in new[] { "m_namedPrefabs", "m_prefabsByHash" })
            {
                var field = typeof(ZNetScene).GetField(fieldName, flags);
                if (field == null) continue;
                var dict = field.GetValue(zNetScene) as Dictionary<int, GameObject>;
                if (dict == null) continue;
                foreach (var egg in _eggPrefabs)
                {
                    if (egg == null) continue;
                    int hash = egg.name.GetStableHashCode();
                    if (!dict.ContainsKey(hash)) dict[hash] = egg;
                }
                break;
            }
        }

        public static void RegisterLocalization()
        {
            var loc = Localization.instance;
            if (loc == null) return;
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            Dictionary<string, string> translations = null;
            // Uses the first of these fields that exists and holds a string dictionary. Keys are
            // stored without the $ that the item names carry.
            foreach (var fieldName in new[] { "m_translations", "m_words" })
            {
                var field = typeof(Localization).GetField(fieldName, flags);
                if (field == null) continue;
                translations = field.GetValue(loc) as Dictionary<string, string>;
                if (translations != null) break;
            }
            if (translations == null) return;
            for (int i = 0; i < 3; i++)
            {
                translations[$"aurora_egg_{i}"] = DisplayNames[i];
                translations[$"aurora_egg_{i}_desc"] = Descriptions[i];
            }
        }

        public static GameObject GetEggPrefab(int tier)
        {
            // Returns null for a tier outside 0..2 or for a clone that was never created. EggDrops
            // then logs the problem and gives no egg.
            if (tier < 0 || tier >= 3) return null;
            return _eggPrefabs[tier];
        }

        public static void FixDropPrefab(ItemDrop.ItemData item)
        {
            // Only items with no drop prefab are touched. For example, $aurora_egg_1 gets the
            // Silver clone, or the ObjectDB entry aurora_egg_silver when that array slot is empty.
            if (item == null || item.m_dropPrefab != null) return;
            string name = item.m_shared?.m_name ?? "";
            for (int i = 0; i < 3; i++)
            {
                if (name == $"$aurora_egg_{i}")
                { item.m_dropPrefab = _eggPrefabs[i] ?? ObjectDB.instance?.GetItemPrefab(PrefabNames[i]); break; }
            }
            // If no match was possible because the eggs were never created, they are built now
            // from the current ObjectDB and the match is tried again.
            if (item.m_dropPrefab == null && !_itemsCreated && ObjectDB.instance != null)
            {
                CreateEggPrefabs(ObjectDB.instance);
                for (int i = 0; i < 3; i++)
                    if (name == $"$aurora_egg_{i}" && _eggPrefabs[i] != null)
                    { item.m_dropPrefab = _eggPrefabs[i]; break; }
            }
        }
    }

    [HarmonyPatch]
    public static class EggItemPatches
    {
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake(ObjectDB __instance) { EggItems.RegisterInObjectDB(__instance); EggItems.RegisterLocalization(); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void ObjectDB_CopyOtherDB(ObjectDB __instance) { EggItems.RegisterInObjectDB(__instance); EggItems.RegisterLocalization(); }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake(ZNetScene __instance) { EggItems.RegisterInZNetScene(__instance); }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        public static void DropItem_Fix(ItemDrop.ItemData item) { EggItems.FixDropPrefab(item); }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void Player_OnSpawned(Player __instance)
        {
            // Only the local player's inventory is repaired, and only here is EggRPC's
            // RequestStatsFromServer called.
            if (__instance != Player.m_localPlayer) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            foreach (var item in inventory.GetAllItems()) EggItems.FixDropPrefab(item);
            EggRPC.Instance?.RequestStatsFromServer();
        }

        [HarmonyPatch(typeof(Inventory), "Load")]
        [HarmonyPostfix]
        public static void Inventory_Load(Inventory __instance)
        {
            foreach (var item in __instance.GetAllItems()) EggItems.FixDropPrefab(item);
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        [HarmonyPrefix]
        public static void AutoPickup_Fix(Player __instance)
        {
            if (__instance == null) return;
            try
            {
                // Before auto pickup runs, every ItemDrop on the item layer within pickup range is
                // repaired, so a picked-up egg keeps its drop prefab. Any exception is swallowed
                // and pickup goes ahead.
                var colliders = Physics.OverlapSphere(__instance.transform.position, __instance.m_autoPickupRange, LayerMask.GetMask("item"));
                foreach (var col in colliders)
                {
                    if (col == null) continue;
                    var itemDrop = col.GetComponentInParent<ItemDrop>();
                    if (itemDrop?.m_itemData != null) EggItems.FixDropPrefab(itemDrop.m_itemData);
                }
            }
            catch { }
        }
    }
}
