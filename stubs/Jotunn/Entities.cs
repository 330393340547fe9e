// Stand-in for Jotunn: custom items and creatures, cloned from a game prefab under a new name.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// Each constructor clones the named base prefab through PrefabManager; if cloning fails or the
    /// clone has no ItemDrop, nothing more is set.
    /// </summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null) { }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig?.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig?.Description != null) shared.m_description = itemConfig.Description;
        }
    }

    public class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            var character = Prefab != null ? Prefab.GetComponent<Character>() : null;
            if (character != null && creatureConfig?.Name != null) character.m_name = creatureConfig.Name;
        }
    }
}
