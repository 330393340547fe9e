/*
 * Keeps a per-player list of pending reward items on the server, saves it to a text file in the
 * BepInEx config folder, and serves it to clients over routed RPCs. Clients call
 * RequestCrateContents or RequestWithdraw, which send an RPC to the server; when the local game is
 * itself the server, both are handled directly. The server finds the sender's name from its peer
 * UID, reads or decrements _crateContents, and replies with a contents RPC or a result RPC. A
 * confirmed withdrawal becomes inventory stacks on the client, and whatever does not fit is
 * dropped on the ground. Every change to the dictionary rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AuroraEventManager.Core;
using BepInEx;
using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Stores activity rewards in a per-player bucket on the server. Records stay pending
    /// in the crate until the player withdraws them.
    /// </summary>
    public class ActivityCrateManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton, set by Initialize and cleared by Shutdown. The static RPC handlers and
        /// Request methods reach the crate data through it.
        /// </summary>
        private static ActivityCrateManager _instance;

        // Storage: per-player pending items, keyed by lower-case player name
        private Dictionary<string, List<CrateItem>> _crateContents = new Dictionary<string, List<CrateItem>>();
        /// <summary>
        /// Set in Setup before LoadData runs. SaveData and LoadData both read and write this one
        /// file.
        /// </summary>
        private string _dataFilePath;

        /// <summary>
        /// Both peers register all four names in RegisterRPCs, so the names must match on client
        /// and server.
        /// </summary>
        private const string RPC_REQUEST_CRATE  = "AEM_RequestCrate";
        private const string RPC_CRATE_CONTENTS = "AEM_CrateContents";
        private const string RPC_WITHDRAW_ITEM  = "AEM_WithdrawItem";
        private const string RPC_WITHDRAW_RESULT= "AEM_WithdrawResult";

        /// <summary>
        /// Records which ZRoutedRpc instance the handlers were registered on. A new instance, such
        /// as one from a new session, triggers re-registration, and the same instance is never
        /// registered twice.
        /// </summary>
        private ZRoutedRpc _registeredOn;

        public static ActivityCrateManager Instance => _instance;

        /// <summary>
        /// A second call reuses the existing object and only re-registers RPCs, so there is never
        /// more than one crate GameObject.
        /// </summary>
        public static void Initialize()
        {
            if (_instance != null)
            {
                _instance.RegisterRPCs();
                return;
            }

            var go = new GameObject("AEM_CrateManager");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ActivityCrateManager>();
            _instance.Setup();
        }

        /// <summary>
        /// Saves before destroying, so changes made since the last save are not lost when the
        /// object goes away.
        /// </summary>
        public static void Shutdown()
        {
            if (_instance != null)
            {
                _instance.SaveData();
                Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        /// <summary>
        /// Order matters here: the file path must exist before LoadData, and loading happens before
        /// the RPCs are registered, so the first request already sees the saved crates.
        /// </summary>
        private void Setup()
        {
            // Store in BepInEx config folder for permanent storage
            // This won't be wiped when mod is updated/reinstalled
            string configPath = Paths.ConfigPath;
            string modFolder = Path.Combine(configPath, "AuroraEventManager");
            Directory.CreateDirectory(modFolder);

            _dataFilePath = Path.Combine(modFolder, "crate_contents.json");
            LoadData();

            RegisterRPCs();
            Debug.Log("[AuroraEventManager] ActivityCrateManager initialized.");
        }

        private void Update()
        {
            // Checked every frame because ZRoutedRpc.instance can be null at startup or be
            // replaced later. Registration happens on the first frame that sees a new instance.
            if (_registeredOn != ZRoutedRpc.instance) RegisterRPCs();
        }

        private void RegisterRPCs()
        {
            if (ZRoutedRpc.instance == null) return;
            if (_registeredOn == ZRoutedRpc.instance) return;

            // If Register throws, the error is only logged and _registeredOn is left unchanged, so
            // Update tries again on the next frame.
            try
            {
                ZRoutedRpc.instance.Register(RPC_REQUEST_CRATE, RPC_OnRequestCrate);
                ZRoutedRpc.instance.Register<string>(RPC_CRATE_CONTENTS, RPC_OnCrateContents);
                ZRoutedRpc.instance.Register<string, int>(RPC_WITHDRAW_ITEM, RPC_OnWithdrawItem);
                ZRoutedRpc.instance.Register<string, int, bool>(RPC_WITHDRAW_RESULT, RPC_OnWithdrawResult);
                _registeredOn = ZRoutedRpc.instance;
                Debug.Log("[AuroraEventManager] Crate RPCs registered");
            }
            catch (System.Exception e)
            {
                Debug.Log("[AuroraEventManager] Crate RPCs: " + e.Message);
            }
        }
      
        /// <summary>
        /// Returns the peer's name lower-cased and trimmed to match the dictionary keys. Returns
        /// null when no connected peer has that UID.
        /// </summary>
        private string GetPlayerNameFromUID(long uid)
        {
            var peers = ZNet.instance?.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer != null && peer.m_uid == uid)
                    {
                        return peer.m_playerName?.ToLower()?.Trim();
                    }
                }
            }
            return null;
        }

        // ---- Crate management ----

        // Enchantment marker written into ItemData.m_customData.
        private const string EnchantKey = "kg.ValheimEnchantmentSystem.Enchantment_Core+Enchanted";

        /// <summary>Split a "prefabName@enchantLevel" string into its parts.</summary>
        public static void SplitPrefab(string raw, out string prefab, out int enchant)
        {
            // Example: "Sword@3" gives prefab "Sword" and enchant 3, while "Sword" or null comes
            // back unchanged with enchant 0.
            prefab  = raw;
            enchant = 0;
            if (string.IsNullOrEmpty(raw)) return;
            int at = raw.LastIndexOf('@');
            // The check at > 0 leaves a string that starts with '@' whole. A suffix that is not a
            // number, or a level of 0 or below, also leaves raw whole with enchant 0.
            if (at > 0 && int.TryParse(raw.Substring(at + 1), out int lvl) && lvl > 0)
            {
                prefab  = raw.Substring(0, at);
                enchant = lvl;
            }
        }

        /// <summary>Stamp an enchantment marker onto an item if the reward was rolled enchanted.</summary>
        private static void ApplyEnchant(ItemDrop.ItemData item, int enchant)
        {
            if (item == null || enchant <= 0) return;
            // Overwrites any existing value under EnchantKey with a level string, for example
            // {"level":3}. A failure is logged and the item is kept without the marker.
            try { item.m_customData[EnchantKey] = "{\"level\":" + enchant + "}"; }
            catch (System.Exception ex) { Debug.LogWarning("[AuroraEventManager] ApplyEnchant: " + ex.Message); }
        }

        /// <summary>
        /// Rejects null or empty keys or names and amounts of zero or less before touching the
        /// dictionary or the file.
        /// </summary>
        public void AddItemToCrate(string playerKey, string prefabName, int amount)
        {
            if (string.IsNullOrEmpty(playerKey) || string.IsNullOrEmpty(prefabName) || amount <= 0)
                return;

            // Swap prefabs that no longer exist for their replacement before the row
            // hits the dictionary.
            SplitPrefab(prefabName, out var basePrefab, out var enchant);
            basePrefab = DeadItemSanitizer.Sanitize(basePrefab);
            // Only the base name is sanitized. The "@level" suffix is then put back, so "Old@2"
            // becomes "<replacement>@2".
            prefabName = enchant > 0 ? $"{basePrefab}@{enchant}" : basePrefab;

            // Keys are stored lower-case and trimmed so lookups by peer name and by local player
            // name match the same entry.
            playerKey = playerKey.ToLower().Trim();
            if (!_crateContents.ContainsKey(playerKey))
                _crateContents[playerKey] = new List<CrateItem>();

            // Rows merge only on an exact full-name match. "Sword@2" and "Sword@3" therefore stay
            // separate rows.
            var existing = _crateContents[playerKey].FirstOrDefault(i => i.PrefabName == prefabName);
            if (existing != null)
                existing.Amount += amount;
            else
                _crateContents[playerKey].Add(new CrateItem { PrefabName = prefabName, Amount = amount });

            // The whole file is rewritten on every add.
            SaveData();
            Debug.Log($"[AuroraEventManager] Added {amount}x {prefabName} to {playerKey}'s crate");
        }

        /// <summary>
        /// Returns a new list that holds only rows with Amount above zero. The CrateItem objects
        /// are the same ones stored in the dictionary.
        /// </summary>
        public List<CrateItem> GetCrateContents(string playerKey)
        {
            playerKey = playerKey?.ToLower()?.Trim();
            if (string.IsNullOrEmpty(playerKey)) return new List<CrateItem>();

            if (_crateContents.TryGetValue(playerKey, out var contents))
                return contents.Where(i => i.Amount > 0).ToList();

            return new List<CrateItem>();
        }

        /// <summary>
        /// Succeeds only when the row exists with at least the requested amount. Example: with 5
        /// stored, withdrawing 3 leaves 2, withdrawing 5 removes the row, and withdrawing 6 fails
        /// with no change.
        /// </summary>
        public bool WithdrawItem(string playerKey, string prefabName, int amount)
        {
            playerKey = playerKey?.ToLower()?.Trim();
            if (string.IsNullOrEmpty(playerKey)) return false;
            if (amount <= 0) return false;
            if (!_crateContents.ContainsKey(playerKey)) return false;

            // prefabName must include any "@level" suffix to match.
            var item = _crateContents[playerKey].FirstOrDefault(i => i.PrefabName == prefabName);
            if (item == null || item.Amount < amount) return false;

            item.Amount -= amount;
            if (item.Amount <= 0)
                _crateContents[playerKey].Remove(item);

            SaveData();
            return true;
        }

        // ---- RPC handlers ----

        private void RPC_OnRequestCrate(long senderUID)
        {
            // Non-server peers ignore this RPC. That matters because GetServerTarget may broadcast
            // to everybody.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            Debug.Log($"[AuroraEventManager] Crate request from UID {senderUID}");

            string playerName = GetPlayerNameFromUID(senderUID);
            if (string.IsNullOrEmpty(playerName))
            {
                Debug.LogWarning($"[AuroraEventManager] Could not find player name for UID {senderUID}");
                // An empty reply still goes back to the client, so the UI receives an answer
                // instead of waiting.
                ZRoutedRpc.instance.InvokeRoutedRPC(senderUID, RPC_CRATE_CONTENTS, SerializeContents(new List<CrateItem>()));
                return;
            }

            var contents = GetCrateContents(playerName);
            string json = SerializeContents(contents);
            ZRoutedRpc.instance.InvokeRoutedRPC(senderUID, RPC_CRATE_CONTENTS, json);
            Debug.Log($"[AuroraEventManager] Sent crate to {playerName}: {contents.Count} items");
        }

        /// <summary>
        /// Runs on the receiving client and hands the parsed list to the crate UI, if one exists.
        /// </summary>
        private static void RPC_OnCrateContents(long sender, string json)
        {
            Debug.Log("[AuroraEventManager] Received crate contents");
            var contents = DeserializeContents(json);
            ActivityCrateUI.Instance?.ShowCrateContents(contents);
        }

        private void RPC_OnWithdrawItem(long senderUID, string prefabName, int amount)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            string playerName = GetPlayerNameFromUID(senderUID);
            if (string.IsNullOrEmpty(playerName))
            {
                Debug.LogWarning($"[AuroraEventManager] Could not find player name for UID {senderUID}");
                return;
            }

            // The server decrements and saves before it replies, so the crate is already reduced
            // by the time the client grants the items.
            bool success = WithdrawItem(playerName, prefabName, amount);

            // The reply repeats prefabName and amount, so the client knows exactly what to create
            // without keeping any request state.
            ZRoutedRpc.instance.InvokeRoutedRPC(senderUID, RPC_WITHDRAW_RESULT, prefabName, amount, success);
            Debug.Log($"[AuroraEventManager] Withdraw {prefabName} x{amount} for {playerName}: {success}");
        }

        /// <summary>
        /// Items are created only after the server reports success. A failure only logs a warning.
        /// </summary>
        private static void RPC_OnWithdrawResult(long sender, string prefabName, int amount, bool success)
        {
            if (!success)
            {
                Debug.LogWarning($"[AuroraEventManager] Withdraw failed: {prefabName}");
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null) return;

            // Removes the "@level" suffix to find the prefab in ObjectDB and keeps the level so it
            // can be stamped onto each stack.
            SplitPrefab(prefabName, out string basePrefab, out int enchant);
            var prefab = ObjectDB.instance?.GetItemPrefab(basePrefab);
            if (prefab != null)
                AddStackedItemToPlayer(player, prefab, amount, enchant);

            // The UI is refreshed whether or not the prefab was found.
            ActivityCrateUI.Instance?.RefreshCrate();
        }

        // ---- Item management ----

        public static void AddStackedItemToPlayer(Player player, GameObject prefab, int amount, int enchant = 0)
        {
            // A null player or prefab, or an amount of zero or less, adds nothing.
            if (player == null || prefab == null || amount <= 0) return;

            // Get max stack size from the item prefab
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            // A missing ItemDrop or a stack size below one is treated as one item per stack.
            int maxStack = itemDrop?.m_itemData?.m_shared?.m_maxStackSize ?? 1;
            if (maxStack < 1) maxStack = 1;

            var inventory = player.GetInventory();
            int remaining = amount;

            while (remaining > 0)
            {
                // Example: amount 120 with maxStack 50 produces stacks of 50, 50 and 20.
                int stackSize = Mathf.Min(remaining, maxStack);
                bool addedToInventory = false;

                try
                {
                    // Each stack is a fresh clone of the prefab's item data, so stacks do not
                    // share one ItemData object.
                    ItemDrop.ItemData itemData = itemDrop.m_itemData.Clone();
                    itemData.m_dropPrefab = prefab;
                    itemData.m_stack = stackSize;
                    ApplyEnchant(itemData, enchant);

                    // If the inventory does not accept the stack, the remainder is spawned
                    // at the player's feet so nothing silently disappears.
                    addedToInventory = inventory != null && inventory.AddItem(itemData);
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[AuroraEventManager] AddItem threw: {ex.Message}");
                    addedToInventory = false;
                }

                // When a stack is refused, everything still remaining, including that stack, goes
                // on the ground instead.
                if (!addedToInventory)
                {
                    Vector3 pos = player.transform.position + Vector3.up * 0.5f;
                    // Each spawn carries up to maxStack items and i jumps past them. Example: 70
                    // remaining with maxStack 50 spawns two drops of 50 and 20.
                    for (int i = 0; i < remaining; i++)
                    {
                        int qtyLeft = Mathf.Min(1, remaining - i);
                        if (qtyLeft <= 0) break;

                        GameObject itemObj = Object.Instantiate(prefab,
                            pos + new Vector3(Random.Range(-0.3f, 0.3f), 0, Random.Range(-0.3f, 0.3f)),
                            Quaternion.Euler(0, Random.Range(0f, 360f), 0));

                        ItemDrop dropped = itemObj.GetComponent<ItemDrop>();
                        if (dropped?.m_itemData != null)
                        {
                            int stackOnDrop = Mathf.Min(maxStack, remaining - i);
                            dropped.m_itemData.m_stack = stackOnDrop;
                            ApplyEnchant(dropped.m_itemData, enchant);
                            i += stackOnDrop - 1; // skip ahead — the rest of this stack was dropped together
                        }
                    }
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        "<color=#ffaa00>Inventory full — remainder dropped at your feet.</color>");
                    // Returns here, so the success log below runs only when every stack went into
                    // the inventory.
                    return;
                }

                remaining -= stackSize;
            }

            Debug.Log($"[AuroraEventManager] Added {amount}x {prefab.name} to inventory (maxStack={maxStack})");
        }

        /// <summary>
        /// Falls back to ZRoutedRpc.Everybody when no server peer is known. Only the server acts on
        /// the request because each handler checks IsServer.
        /// </summary>
        private static long GetServerTarget()
        {
            var server = ZNet.instance?.GetServerPeer();
            return server != null ? server.m_uid : ZRoutedRpc.Everybody;
        }

        public static void RequestCrateContents()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;

            // A host reads its own crate directly, because its local player is not in the peer
            // list that GetPlayerNameFromUID searches.
            if (ZNet.instance.IsServer())
            {
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    string key = player.GetPlayerName()?.ToLower()?.Trim();
                    var contents = _instance?.GetCrateContents(key) ?? new List<CrateItem>();
                    ActivityCrateUI.Instance?.ShowCrateContents(contents);
                }
                return;
            }

            long target = GetServerTarget();
            Debug.Log($"[AuroraEventManager] Requesting crate contents (target={target})");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RPC_REQUEST_CRATE);
        }

        public static void RequestWithdraw(string prefabName, int amount)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;

            // Same host shortcut as RequestCrateContents: withdraw and grant locally, with no
            // round trip.
            if (ZNet.instance.IsServer())
            {
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    string key = player.GetPlayerName()?.ToLower()?.Trim();
                    bool success = _instance?.WithdrawItem(key, prefabName, amount) ?? false;
                    if (success)
                    {
                        SplitPrefab(prefabName, out string basePrefab, out int enchant);
                        var prefab = ObjectDB.instance?.GetItemPrefab(basePrefab);
                        if (prefab != null)
                            AddStackedItemToPlayer(player, prefab, amount, enchant);

                        ActivityCrateUI.Instance?.RefreshCrate();
                    }
                }
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(GetServerTarget(), RPC_WITHDRAW_ITEM, prefabName, amount);
        }

        // ---- Serialization helpers ----

        private string SerializeContents(List<CrateItem> contents)
        {
            // Example: rows Wood×10 and Sword@3×2 give "Wood:10;Sword@3:2".
            var parts = new List<string>();
            foreach (var item in contents)
            {
                parts.Add($"{item.PrefabName}:{item.Amount}");
            }
            return string.Join(";", parts);
        }

        private static List<CrateItem> DeserializeContents(string data)
        {
            var results = new List<CrateItem>();
            if (string.IsNullOrEmpty(data)) return results;

            // Entries that are empty, do not split into exactly two parts on ':', or have an
            // amount that does not parse are skipped.
            string[] items = data.Split(';');
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item)) continue;
                string[] parts = item.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], out int amount))
                {
                    results.Add(new CrateItem { PrefabName = parts[0], Amount = amount });
                }
            }
            return results;
        }

        // ---- Persistence ----

        private void SaveData()
        {
            try
            {
                var lines = new List<string>();
                // Each saved line has the form "key|Name:Amt;Name:Amt". Players with nothing left
                // are left out of the file.
                foreach (var kvp in _crateContents)
                {
                    // Only save player crates that have items
                    var items = kvp.Value.Where(i => i.Amount > 0).ToList();
                    if (items.Count == 0) continue;

                    string contents = SerializeContents(items);
                    lines.Add($"{kvp.Key}|{contents}");
                }

                // Overwrites the entire file. An exception is logged and not thrown, so the data
                // in memory stays as it is.
                File.WriteAllLines(_dataFilePath, lines);
                Debug.Log($"[AuroraEventManager] Saved crates for {lines.Count} players to: {_dataFilePath}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] Crate save failed: {ex.Message}");
            }
        }

        private void LoadData()
        {
            try
            {
                // A missing file leaves the dictionary empty. The file is not created until the
                // first save.
                if (!File.Exists(_dataFilePath))
                {
                    Debug.Log($"[AuroraEventManager] No crate data file found at: {_dataFilePath}");
                    return;
                }

                string[] lines = File.ReadAllLines(_dataFilePath);
                Debug.Log($"[AuroraEventManager] Loading crate data from {lines.Length} lines");

                int scrubbed = 0;
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;

                    string[] parts = line.Split('|');
                    // Lines that do not split into exactly two parts on '|' are skipped. A later
                    // line with the same key replaces an earlier one.
                    if (parts.Length != 2) continue;

                    string playerKey = parts[0].ToLower().Trim();
                    var contents = DeserializeContents(parts[1]);

                    // Replace obsolete items still pending in this player's crate, then
                    // merge any duplicates produced by the swap.
                    foreach (var ci in contents)
                    {
                        // The count of replaced rows decides whether the file is written back
                        // afterwards.
                        if (DeadItemSanitizer.IsDead(ci.PrefabName))
                        {
                            ci.PrefabName = DeadItemSanitizer.Replacement();
                            scrubbed++;
                        }
                    }
                    // After replacement, several rows can carry the same name, so rows with the
                    // same name are summed into one. For example, two replaced rows of 3 and 4
                    // become one row of 7.
                    var merged = contents
                        .GroupBy(i => i.PrefabName)
                        .Select(g => new CrateItem { PrefabName = g.Key, Amount = g.Sum(i => i.Amount) })
                        .ToList();

                    _crateContents[playerKey] = merged;
                    Debug.Log($"[AuroraEventManager] Loaded crate for '{playerKey}' with {merged.Count} items");
                }

                Debug.Log($"[AuroraEventManager] Loaded crates for {_crateContents.Count} players");

                // Saves only when something was replaced, so a plain load never writes the file.
                if (scrubbed > 0)
                {
                    Debug.Log($"[AuroraEventManager] Replaced {scrubbed} dead vault-key/Season-2 entries with random potions; re-saving crates.");
                    SaveData();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] Crate load failed: {ex.Message}");
            }
        }
    }
}
