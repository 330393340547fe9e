/*
 * Clones a mead once into a hidden, scene-surviving root to make the potion prefab, and makes it a
 * consumable that stacks to 10. Register then puts that prefab into ObjectDB's item list and hash
 * map, ZNetScene's prefab map and the localization words. It can be called repeatedly and only
 * adds what is missing. FixDropPrefab gives loaded items with the potion's shared name their drop
 * prefab again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// The Berserkir refill potion: a stackable consumable, cloned from a mead, that refills the
    /// berserk charges when used (see BerserkPatches.UseItem_RefillPotion).
    /// </summary>
    public static class BerserkRefillPotion
    {
        public const string PrefabName = "BerserkirRefillPotion";
        public const string SharedName = "$item_berserkir_refill";
        private const string TemplateName = "MeadStaminaMinor";

        private static GameObject _prefab;
        private static GameObject _prefabRoot;

        /// <summary>
        /// Safe to call repeatedly (ObjectDB.Awake, CopyOtherDB, ZNetScene.Awake): the prefab is
        /// built once and only added where it is missing.
        /// </summary>
        public static void Register(ObjectDB odb)
        {
            if (odb?.m_items == null) return;
            // If CreatePrefab fails because the template is missing or an exception is thrown,
            // _prefab stays null and the next call retries.
            if (_prefab == null) CreatePrefab(odb);
            if (_prefab == null) return;

            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            // Checked by name, so a repeat call, or a database that already holds an item of that
            // name, gets no second entry.
            if (!odb.m_items.Exists(x => x != null && x.name == PrefabName))
                odb.m_items.Add(_prefab);
            int hash = PrefabName.GetStableHashCode();
            // The first of these fields found as an int-keyed dictionary is used, and its entry
            // under the hash is overwritten.
            foreach (var name in new[] { "m_itemByHash", "m_itemsByHash" })
            {
                var dict = typeof(ObjectDB).GetField(name, flags)?.GetValue(odb) as Dictionary<int, GameObject>;
                if (dict == null) continue;
                dict[hash] = _prefab;
                break;
            }

            if (ZNetScene.instance != null)
            {
                foreach (var name in new[] { "m_namedPrefabs", "m_prefabsByHash" })
                {
                    var dict = typeof(ZNetScene).GetField(name, flags)?.GetValue(ZNetScene.instance) as Dictionary<int, GameObject>;
                    if (dict == null) continue;
                    // Unlike ObjectDB's map, an entry already under this hash in the scene is
                    // kept.
                    if (!dict.ContainsKey(hash)) dict[hash] = _prefab;
                    break;
                }
            }

            // Skipped while Localization does not exist yet; a later Register call adds the words.
            if (Localization.instance != null)
            {
                foreach (var name in new[] { "m_translations", "m_words" })
                {
                    var dict = typeof(Localization).GetField(name, flags)?.GetValue(Localization.instance) as Dictionary<string, string>;
                    if (dict == null) continue;
                    // The keys have no "$"; the game removes that prefix when it looks up the name.
                    dict[SharedName.Substring(1)] = "Berserkir Refill Potion";
                    dict[SharedName.Substring(1) + "_desc"] = "Refills your berserk rage.";
                    break;
                }
            }
        }

        /// <summary>Gives a saved potion back its drop prefab after the game restarts.</summary>
        public static void FixDropPrefab(ItemDrop.ItemData item)
        {
            // Only items that lack a drop prefab and carry exactly the potion's shared name are
            // changed.
            if (item == null || item.m_dropPrefab != null) return;
            if (item.m_shared?.m_name != SharedName) return;
            // Falls back to an ObjectDB lookup when this session has not built the prefab yet; the
            // result can still be null.
            item.m_dropPrefab = _prefab ?? ObjectDB.instance?.GetItemPrefab(PrefabName);
        }

        private static void CreatePrefab(ObjectDB odb)
        {
            var template = odb.GetItemPrefab(TemplateName);
            if (template == null) return;
            try
            {
                // Made once and kept inactive, so clones under it don't start their components,
                // and it survives scene loads.
                if (_prefabRoot == null)
                {
                    _prefabRoot = new GameObject("BerserkirPrefabs");
                    _prefabRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
                }

                var potion = UnityEngine.Object.Instantiate(template, _prefabRoot.transform);
                potion.name = PrefabName;
                var itemDrop = potion.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData?.m_shared == null) return;

                var shared = itemDrop.m_itemData.m_shared;
                shared.m_name = SharedName;
                shared.m_description = SharedName + "_desc";
                // A consumable, so using it goes through the game's item use, where the refill
                // happens.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = 10;
                // The item points back at its own prefab, so dropped and saved potions refer to
                // the potion rather than the mead.
                itemDrop.m_itemData.m_dropPrefab = potion;
                _prefab = potion;
                BerserkPlugin.Log?.LogInfo($"Refill potion registered ('{PrefabName}').");
            }
            catch (Exception e)
            {
                // The message is logged and _prefab stays null, so Register skips registration
                // this time.
                BerserkPlugin.Log?.LogError($"Refill potion registration failed: {e.Message}");
            }
        }
    }
}
