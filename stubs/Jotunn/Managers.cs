// Stand-in for Jotunn: the prefab, item and creature managers — they keep what is added and put it into ObjectDB/ZNetScene.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// PrefabManager clones prefabs into one inactive container and raises the start-up events.
    /// ItemManager and CreatureManager keep what is added, rejecting a null prefab or a name
    /// already added. Items go into ObjectDB and ZNetScene, creatures into ZNetScene only. Each
    /// entry is pushed once when added and again whenever StandInHooks.DatabaseAwake calls
    /// RegisterAll.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        // Clones live here, under an inactive parent, so they stay prefabs (no Awake) until spawned.
        private GameObject _container;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            var basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                System.Console.Out.WriteLine($"[Warning:Jotunn] Could not clone '{baseName}' as '{name}': prefab not found.");
                return null;
            }
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            var clone = UnityEngine.Object.Instantiate(basePrefab, _container.transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var own) && own != null) return own;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            // At the main menu the world's databases don't exist yet; the game's own prefabs do.
            return prefab ?? (ZNetScene.instance == null ? Prefabs.Get(name) : null);
        }

        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { System.Console.Out.WriteLine($"[Warning:Jotunn] Exception in {name} handler: {e}"); }
            }
        }
    }

    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        private readonly List<CustomItem> _items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || _items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            _items.Add(customItem);
            Register(customItem);
            return true;
        }

        internal void RegisterAll() { foreach (var i in _items) Register(i); }

        private static void Register(CustomItem item)
        {
            if (ObjectDB.instance != null) ObjectDB.instance.StandInAddItem(item.ItemPrefab);
            if (ZNetScene.instance != null) ZNetScene.instance.StandInAddPrefab(item.ItemPrefab);
        }
    }

    public class CreatureManager
    {
        private static CreatureManager _instance;
        public static CreatureManager Instance => _instance ?? (_instance = new CreatureManager());

        public static event Action OnVanillaCreaturesAvailable;
        internal static void RaiseVanillaCreaturesAvailable() => PrefabManager.Raise(OnVanillaCreaturesAvailable, nameof(OnVanillaCreaturesAvailable));

        private readonly List<CustomCreature> _creatures = new List<CustomCreature>();

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature?.Prefab == null || _creatures.Exists(c => c.Prefab.name == customCreature.Prefab.name)) return false;
            _creatures.Add(customCreature);
            if (ZNetScene.instance != null) ZNetScene.instance.StandInAddPrefab(customCreature.Prefab);
            return true;
        }

        internal void RegisterAll()
        {
            if (ZNetScene.instance == null) return;
            foreach (var c in _creatures) ZNetScene.instance.StandInAddPrefab(c.Prefab);
        }
    }
}
