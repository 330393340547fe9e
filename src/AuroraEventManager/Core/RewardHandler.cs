/*
 * Sets up and uses the game's routed RPC layer for the event system. Server-side senders pick a
 * target (a peer found by player name, a UID, or everybody) and invoke a named RPC. The matching
 * handler on the receiving machine acts on its own local player: inventory, status effects,
 * teleport, healing or HUD messages. The chat, Haldor and fish RPCs instead run only on the server
 * and forward to EventManagerCore. RegisterRPCs must run after ZRoutedRpc.instance exists, and it
 * re-registers whenever that instance changes. The host's own player is not found among peers, so
 * several senders fall back to calling the handler directly with sender 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// All state is static: the registration flags and the ore table. Senders and handlers meet
    /// only through the RPC name strings below, so every machine has to register the same handlers.
    /// </summary>
    public static class RewardHandler
    {
        /// <summary>
        /// Each name must be identical on sender and receiver. The generic types given at Register
        /// must match, in order, the argument types later passed to InvokeRoutedRPC.
        /// </summary>
        private const string RPC_GIVE_REWARD = "AEM_GiveReward";
        private const string RPC_SHOW_MESSAGE = "AEM_ShowMessage";
        private const string RPC_DROP_ITEMS = "AEM_DropItems";
        private const string RPC_APPLY_BLESSING = "AEM_ApplyBlessing";
        private const string RPC_TELEPORT = "AEM_Teleport";
        private const string RPC_CONVERT_ORES = "AEM_ConvertOres";
        private const string RPC_HALDOR_FOUND = "AEM_HaldorFound";
        private const string RPC_APPLY_STATUS = "AEM_ApplyStatus";
        private const string RPC_HEAL_AND_REPAIR = "AEM_HealAndRepair";
        private const string RPC_APPLY_WEIGHT_BUFF = "AEM_ApplyWeightBuff";
        private const string RPC_CHAT_ANSWER = "AEM_ChatAnswer";
        private const string RPC_FISH_CAUGHT = "AEM_FishCaught";

        /// <summary>
        /// Registration is skipped only when this flag is set and _registeredOn is the live
        /// ZRoutedRpc.instance. A fresh instance, or a Reset, causes a full re-registration.
        /// </summary>
        private static bool _registered = false;
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Keys are compared with an item's drop-prefab name (exact) or searched for inside its
        /// shared m_name. Values are the ingot prefab names looked up in ObjectDB. The handler
        /// stops at the first key that matches an item.
        /// </summary>
        private static readonly Dictionary<string, string> OreToIngot = new Dictionary<string, string>
        {
            { "CopperOre", "Copper" },
            { "TinOre", "Tin" },
            { "IronScrap", "Iron" },
            { "SilverOre", "Silver" },
            { "BlackMetalScrap", "BlackMetal" },
            { "FlametalOreNew", "FlametalNew" },
            { "FlametalOre", "Flametal" }
        };

        /// <summary>
        /// Does nothing while no routed-RPC instance exists, so callers may call it early and again
        /// later. Each Register call goes through TryRegister, so one that throws is logged and the
        /// remaining RPCs still get registered.
        /// </summary>
        public static void RegisterRPCs()
        {
            // Example: a new session creates a new ZRoutedRpc. _registeredOn then differs from it,
            // so the whole table is registered again on the new instance.
            if ((_registered && _registeredOn == ZRoutedRpc.instance) || ZRoutedRpc.instance == null) return;
            
            TryRegister(RPC_GIVE_REWARD, () => ZRoutedRpc.instance.Register<string, int>(RPC_GIVE_REWARD, RPC_GiveReward));
            TryRegister(RPC_SHOW_MESSAGE, () => ZRoutedRpc.instance.Register<string>(RPC_SHOW_MESSAGE, RPC_ShowMessage));
            TryRegister(RPC_DROP_ITEMS, () => ZRoutedRpc.instance.Register<string, int, float, float, float>(RPC_DROP_ITEMS, RPC_DropItems));
            TryRegister(RPC_APPLY_BLESSING, () => ZRoutedRpc.instance.Register<string, float>(RPC_APPLY_BLESSING, RPC_ApplyBlessing));
            TryRegister(RPC_TELEPORT, () => ZRoutedRpc.instance.Register<float, float, float>(RPC_TELEPORT, RPC_TeleportPlayer));
            // This RPC carries no payload, so it uses the non-generic Register overload with an
            // explicit Action<long> delegate.
            TryRegister(RPC_CONVERT_ORES, () => ZRoutedRpc.instance.Register(RPC_CONVERT_ORES, new Action<long>(RPC_ConvertOresHandler)));
            TryRegister(RPC_HALDOR_FOUND, () => ZRoutedRpc.instance.Register<string>(RPC_HALDOR_FOUND, RPC_HaldorFoundHandler));
            TryRegister(RPC_APPLY_STATUS, () => ZRoutedRpc.instance.Register<string, float>(RPC_APPLY_STATUS, RPC_ApplyStatusHandler));
            TryRegister(RPC_HEAL_AND_REPAIR, () => ZRoutedRpc.instance.Register(RPC_HEAL_AND_REPAIR, new Action<long>(RPC_HealAndRepairHandler)));
            TryRegister(RPC_APPLY_WEIGHT_BUFF, () => ZRoutedRpc.instance.Register<float, float>(RPC_APPLY_WEIGHT_BUFF, RPC_ApplyWeightBuffHandler));
            TryRegister(RPC_CHAT_ANSWER, () => ZRoutedRpc.instance.Register<string, string>(RPC_CHAT_ANSWER, RPC_OnChatAnswer));
            TryRegister(RPC_FISH_CAUGHT, () => ZRoutedRpc.instance.Register<string>(RPC_FISH_CAUGHT, RPC_FishCaughtHandler));

            // Additional RPCs for trial events
            TryRegister("AEM_GiveItem", () => ZRoutedRpc.instance.Register<string, int>("AEM_GiveItem", RPC_GiveItem));
            TryRegister("AEM_DuelImmunity", () => ZRoutedRpc.instance.Register<bool>("AEM_DuelImmunity", RPC_DuelImmunity));
            // Vector3 goes through as a single typed argument here, while the older teleport RPC
            // splits it into three floats.
            TryRegister("AEM_DuelTeleportPos", () => ZRoutedRpc.instance.Register<Vector3>("AEM_DuelTeleportPos", RPC_TeleportToPosition));

            // Dratania's Fury cleanup: client kills the hostiles it owns near a position.
            TryRegister("AEM_DrataniaKill", () => ZRoutedRpc.instance.Register<Vector3, float>("AEM_DrataniaKill", RPC_DrataniaKill));
            
            // Both flags are set after all attempts, even if some registrations failed and were
            // only logged.
            _registered = true;
            _registeredOn = ZRoutedRpc.instance;
            Debug.Log("[AuroraEventManager] RPC handlers registered");
        }

        /// <summary>
        /// Clients use the same registration path, because the handler table is shared by client
        /// and server.
        /// </summary>
        public static void RegisterClientRPCs()
        {
            RegisterRPCs();
        }

        /// <summary>
        /// Runs on every machine the RPC reaches. Each one kills only the hostiles it owns near
        /// pos. An exception becomes a warning and is not passed back to the RPC dispatcher.
        /// </summary>
        private static void RPC_DrataniaKill(long sender, Vector3 pos, float radius)
        {
            try
            {
                Events.FreyjasFuryEvent.KillOwnedHostilesNear(pos, radius);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AuroraEventManager] RPC_DrataniaKill error: " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only on the server and ignores empty text. The player name comes from the payload,
        /// not from the sender id, before the text is forwarded to the event core.
        /// </summary>
        private static void RPC_OnChatAnswer(long sender, string playerName, string text)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (string.IsNullOrEmpty(text)) return;
                Debug.Log($"[AuroraEventManager] Chat relay -> event system: {playerName}: {text}");
                EventManagerCore.Instance?.OnPlayerChat(playerName, text);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AuroraEventManager] RPC_OnChatAnswer error: " + ex.Message);
            }
        }

        /// <summary>
        /// Does no server check of its own. It only routes the coordinates to the given UID, whose
        /// client performs the teleport in RPC_TeleportPlayer.
        /// </summary>
        public static void TeleportPlayer(long playerUID, Vector3 position)
        {
            if (ZRoutedRpc.instance == null) return;
            
            Debug.Log($"[AuroraEventManager] Sending teleport to player UID {playerUID} at {position}");
            ZRoutedRpc.instance.InvokeRoutedRPC(playerUID, RPC_TELEPORT, 
                position.x, position.y, position.z);
        }

        /// <summary>
        /// Server only. The first peer whose name matches exactly gets the teleport RPC. If none
        /// matches and the name is the host's local player, that player is teleported directly,
        /// because routing to it is not possible.
        /// </summary>
        public static void TeleportPlayerByName(string playerName, Vector3 position)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;
            
            var peers = ZNet.instance.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer != null && peer.m_playerName == playerName)
                    {
                        Debug.Log($"[AuroraEventManager] Teleporting {playerName} to {position}");
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_TELEPORT,
                            position.x, position.y, position.z);
                        return;
                    }
                }
            }
            
            // Fallback: check if host (server player is not in peers list)
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == playerName)
            {
                Debug.Log($"[AuroraEventManager] Teleporting host player {playerName} to {position}");
                Player.m_localPlayer.TeleportTo(position, Player.m_localPlayer.transform.rotation, true);
            }
        }
        
        /// <summary>
        /// Rebuilds the position from the three floats and keeps the player's current facing. It
        /// logs and returns when this machine has no local player, as on a dedicated server.
        /// </summary>
        private static void RPC_TeleportPlayer(long sender, float x, float y, float z)
        {
            Debug.Log($"[AuroraEventManager] RPC_TeleportPlayer received: ({x}, {y}, {z})");
            
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Debug.LogWarning("[AuroraEventManager] No local player to teleport");
                return;
            }
            
            Vector3 pos = new Vector3(x, y, z);
            player.TeleportTo(pos, player.transform.rotation, true);
            Debug.Log($"[AuroraEventManager] Teleported {player.GetPlayerName()} to {pos}");
        }

        /// <summary>
        /// Routes the blessing to a single UID; RPC_ApplyBlessing on that client does the actual
        /// work.
        /// </summary>
        public static void SendBlessingToPlayer(long playerUID, string statusEffectName, float duration)
        {
            if (ZRoutedRpc.instance == null) return;
            
            Debug.Log($"[AuroraEventManager] Sending blessing {statusEffectName} to player UID {playerUID}");
            ZRoutedRpc.instance.InvokeRoutedRPC(playerUID, RPC_APPLY_BLESSING, 
                statusEffectName, duration);
        }

        /// <summary>
        /// ZRoutedRpc.Everybody sends the blessing to all connected machines. Each one applies it
        /// to its own local player, if it has one.
        /// </summary>
        public static void SendBlessingToAllPlayers(string statusEffectName, float duration)
        {
            if (ZRoutedRpc.instance == null) return;
            
            Debug.Log($"[AuroraEventManager] Sending blessing {statusEffectName} to ALL players");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_APPLY_BLESSING, 
                statusEffectName, duration);
        }

        /// <summary>
        /// Finds the effect by a linear scan of ObjectDB.m_StatusEffects, comparing the asset name
        /// rather than a hash. If that effect is already active, its remaining time is lengthened
        /// instead of the effect being re-added. A name that matches nothing logs a warning and
        /// changes nothing.
        /// </summary>
        private static void RPC_ApplyBlessing(long sender, string statusEffectName, float duration)
        {
            Debug.Log($"[AuroraEventManager] RPC_ApplyBlessing received: {statusEffectName} for {duration}s");
            
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Debug.LogWarning("[AuroraEventManager] No local player to apply blessing");
                return;
            }
            
            SEMan seMan = player.GetSEMan();
            if (seMan == null)
            {
                Debug.LogWarning("[AuroraEventManager] No SEMan on local player");
                return;
            }
            
            // Try to get the status effect
            if (ObjectDB.instance?.m_StatusEffects != null)
            {
                foreach (var se in ObjectDB.instance.m_StatusEffects)
                {
                    if (se != null && se.name == statusEffectName)
                    {
                        int hash = se.NameHash();
                        StatusEffect existingEffect = seMan.GetStatusEffect(hash);
                        if (existingEffect != null)
                        {
                            // Example: 120s left plus a duration of 60 gives ttl 180. A duration
                            // of 0 or less leaves the ttl unchanged, and it still returns.
                            if (duration > 0) existingEffect.m_ttl += duration;
                            Debug.Log($"[AuroraEventManager] Extended existing blessing {statusEffectName} on {player.GetPlayerName()} by {duration}s (new ttl={existingEffect.m_ttl})");
                            return;
                        }

                        // For a new effect, a positive duration overrides its ttl. Otherwise the
                        // effect keeps its own default ttl.
                        StatusEffect newEffect = seMan.AddStatusEffect(hash, true);
                        if (newEffect != null && duration > 0) newEffect.m_ttl = duration;
                        Debug.Log($"[AuroraEventManager] Applied blessing {statusEffectName} to {player.GetPlayerName()} for {duration}s");
                        return;
                    }
                }
            }
            
            Debug.LogWarning($"[AuroraEventManager] Status effect not found: {statusEffectName}");
        }

        /// <summary>
        /// Server only. The message goes to every machine, where RPC_ShowMessage shows it. Any
        /// exception from the routing call is logged as an error and not rethrown.
        /// </summary>
        public static void SendGlobalMessage(string message)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Debug.LogWarning("[AuroraEventManager] SendGlobalMessage called but not on server");
                return;
            }

            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_SHOW_MESSAGE, message);
                Debug.Log($"[AuroraEventManager] Sent message via RPC: {message}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] Failed to send RPC message: {ex.Message}");
            }
        }

        /// <summary>
        /// Same server-only rule as SendGlobalMessage, but the message is routed to a single UID.
        /// </summary>
        public static void SendMessageToPlayer(long playerUID, string message)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Debug.LogWarning("[AuroraEventManager] SendMessageToPlayer called but not on server");
                return;
            }

            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(playerUID, RPC_SHOW_MESSAGE, message);
                Debug.Log($"[AuroraEventManager] Sent message to UID {playerUID}: {message}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] Failed to send message to player: {ex.Message}");
            }
        }

        /// <summary>
        /// Sanitizes the item name first, so the peer path and the host path both get the same
        /// name. Peers receive RPC_GIVE_REWARD. The host, who has no peer entry, is handled by
        /// calling the handler in-process with sender 0. A name that matches neither is only
        /// logged.
        /// </summary>
        public static void GiveItemToPlayer(string playerName, string itemName, int amount)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            itemName = DeadItemSanitizer.Sanitize(itemName);
            
            Debug.Log($"[AuroraEventManager] Attempting to give {amount}x {itemName} to {playerName}");
            
            var peers = ZNet.instance.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer != null && peer.m_playerName == playerName)
                    {
                        Debug.Log($"[AuroraEventManager] Found peer for {playerName}, sending reward RPC");
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_GIVE_REWARD, 
                            itemName, amount);
                        return;
                    }
                }
            }
            
            // Fallback: check if host (server player is not in peers list)
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == playerName)
            {
                Debug.Log($"[AuroraEventManager] Giving reward to host player {playerName}");
                RPC_GiveReward(0, itemName, amount);
                return;
            }
            
            Debug.LogWarning($"[AuroraEventManager] Could not find player: {playerName}");
        }

        /// <summary>
        /// Spawns on the machine that calls it; nothing is sent over the network here.
        /// </summary>
        public static void DropItemsAtPosition(string itemName, int amount, Vector3 position)
        {
            SpawnDroppedItems(itemName, amount, position);
        }

        /// <summary>
        /// Splits the amount into world drops of at most 50. Example: 120 gives stacks of 50, 50
        /// and 20, which is three objects. An amount of 0 or less spawns nothing but still reaches
        /// the final log line. An unknown prefab, after sanitizing, logs a warning and spawns
        /// nothing.
        /// </summary>
        private static void SpawnDroppedItems(string itemName, int amount, Vector3 position)
        {
            itemName = DeadItemSanitizer.Sanitize(itemName);

            var prefab = ObjectDB.instance?.GetItemPrefab(itemName);
            if (prefab == null)
            {
                Debug.LogWarning($"[AuroraEventManager] Drop item prefab not found: {itemName}");
                return;
            }
            
            // Drop in stacks of 50 max
            int remaining = amount;
            while (remaining > 0)
            {
                int stack = Mathf.Min(remaining, 50);
                remaining -= stack;
                
                // Each stack lands within 2 units of the position on x and z and 1 unit above it,
                // so the stacks don't spawn inside each other.
                Vector3 offset = new Vector3(
                    Random.Range(-2f, 2f),
                    1f,
                    Random.Range(-2f, 2f)
                );
                
                Vector3 dropPos = position + offset;
                // The int overload of Random.Range is used, so the yaw is a whole degree from 0 to
                // 359.
                Quaternion rotation = Quaternion.Euler(0, Random.Range(0, 360), 0);
                
                GameObject dropped = UnityEngine.Object.Instantiate(prefab, dropPos, rotation);
                
                // Set stack size
                ItemDrop itemDrop = dropped.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    // The stack count is set both on the local ItemDrop and in the ZDO under
                    // "stack", so the network copy carries the same count as this object.
                    itemDrop.m_itemData.m_stack = stack;
                    
                    // Force network sync with ZNetView
                    ZNetView netView = dropped.GetComponent<ZNetView>();
                    if (netView != null)
                    {
                        netView.GetZDO()?.Set("stack", stack);
                    }
                }
                
                // Add slight upward velocity
                Rigidbody rb = dropped.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Gives each stack a small random sideways push and an upward speed of 5 to
                    // 10, which scatters them as they spawn.
                    rb.linearVelocity = new Vector3(
                        Random.Range(-3f, 3f),
                        Random.Range(5f, 10f),
                        Random.Range(-3f, 3f)
                    );
                }
            }
            
            Debug.Log($"[AuroraEventManager] Dropped {amount}x {itemName} at {position}");
        }

        /// <summary>
        /// Runs on the receiving client, or in-process on the host. The stack count is set on the
        /// result of Clone() rather than on the prefab's own m_itemData. The whole amount is
        /// offered as one item; when AddItem refuses it, the item is dropped at the player instead.
        /// </summary>
        private static void RPC_GiveReward(long sender, string itemName, int amount)
        {
            Debug.Log($"[AuroraEventManager] RPC_GiveReward received: {amount}x {itemName}");
            
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Debug.LogWarning("[AuroraEventManager] No local player to give reward to");
                return;
            }
            
            GameObject itemPrefab = ObjectDB.instance?.GetItemPrefab(itemName);
            if (itemPrefab == null)
            {
                Debug.LogWarning($"[AuroraEventManager] Item prefab not found: {itemName}");
                return;
            }
            
            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                var itemData = itemDrop.m_itemData.Clone();
                itemData.m_stack = amount;
                
                // Try to add to inventory, drop if full
                if (!player.GetInventory().AddItem(itemData))
                {
                    // The drop point is 1.5 units above the player, with a random yaw.
                    Vector3 dropPos = player.transform.position + Vector3.up * 1.5f;
                    Quaternion rotation = Quaternion.Euler(0, Random.Range(0, 360), 0);
                    ItemDrop.DropItem(itemData, amount, dropPos, rotation);
                    Debug.Log($"[AuroraEventManager] Inventory full, dropped {amount}x {itemName}");
                    
                    // Notify player via MessageHud (center) for inventory full
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(
                            MessageHud.MessageType.Center, 
                            $"<color=yellow>Inventory full! {amount}x {itemName} dropped at your feet.</color>", 
                            0, null, false);
                    }
                }
                else
                {
                    Debug.Log($"[AuroraEventManager] Added {amount}x {itemName} to inventory");
                    
                    // Notify player of successful item receipt
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(
                            MessageHud.MessageType.TopLeft, 
                            $"Received {amount}x {itemName}", 
                            0, null, false);
                    }
                }
            }
            else
            {
                Debug.LogWarning($"[AuroraEventManager] No ItemDrop on prefab: {itemName}");
            }
        }

        /// <summary>
        /// Every received message is shown in two places: a center HUD line and a chat line with a
        /// gold [EVENT] prefix.
        /// </summary>
        private static void RPC_ShowMessage(long sender, string message)
        {
            Debug.Log($"[AuroraEventManager] RPC_ShowMessage received: {message}");

            // Always show center message
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    message,
                    0,
                    null,
                    false);
            }

            // Also try chat window (visual varies by Valheim build)
            if (Chat.instance != null)
            {
                Chat.instance.AddString("<color=#FFD700>[EVENT]</color> " + message);
                // Opening the chat window is wrapped on its own, so a failure there cannot undo
                // the HUD or chat output above.
                try
                {
                    if (Chat.instance.m_chatWindow != null)
                        Chat.instance.m_chatWindow.gameObject.SetActive(true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Proceeds only on the server, or when ZNet is absent, so the items are spawned by that
        /// machine. The coordinates arrive as three floats.
        /// </summary>
        private static void RPC_DropItems(long sender, string itemName, int amount, float x, float y, float z)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            
            Vector3 position = new Vector3(x, y, z);
            SpawnDroppedItems(itemName, amount, position);
        }

        /// <summary>
        /// Routes the conversion request to one UID; the target client changes its own inventory.
        /// </summary>
        public static void ConvertOresForPlayer(long playerUID)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(playerUID, RPC_CONVERT_ORES);
            Debug.Log($"[AuroraEventManager] Sent ore conversion to player {playerUID}");
        }

        /// <summary>
        /// Swaps every ore stack in the local inventory for the same count of its ingot. Example:
        /// 30 CopperOre and 12 TinOre become 30 Copper and 12 Tin, and the message reports 42. The
        /// message is shown only when at least one stack was converted.
        /// </summary>
        private static void RPC_ConvertOresHandler(long sender)
        {
            Debug.Log("[AuroraEventManager] RPC_ConvertOres received");
            
            Player player = Player.m_localPlayer;
            if (player == null) return;
            
            var inv = player.GetInventory();
            if (inv == null) return;
            
            int converted = 0;
            // Iterates over a copy of the item list, because RemoveItem and AddItem change the
            // inventory inside the loop.
            var allItems = new List<ItemDrop.ItemData>(inv.GetAllItems());
            
            foreach (var item in allItems)
            {
                // Uses the drop prefab's name when there is one, and falls back to the shared
                // display-name token.
                string dropName = item.m_dropPrefab?.name ?? item.m_shared.m_name;
                
                foreach (var pair in OreToIngot)
                {
                    if (dropName == pair.Key || item.m_shared.m_name.Contains(pair.Key))
                    {
                        int amount = item.m_stack;
                        string ingotName = pair.Value;
                        
                        // The whole stack is removed, and the same count is then added back as the
                        // ingot prefab.
                        inv.RemoveItem(item, amount);
                        
                        var ingotPrefab = ObjectDB.instance?.GetItemPrefab(ingotName);
                        if (ingotPrefab != null)
                        {
                            inv.AddItem(ingotPrefab, amount);
                            converted += amount;
                            Debug.Log($"[AuroraEventManager] Converted {amount}x {pair.Key} to {ingotName}");
                        }
                        // Stops at the first matching pair, so one item is never converted twice.
                        break;
                    }
                }
            }
            
            if (converted > 0)
            {
                player.Message(MessageHud.MessageType.Center, $"Odin's blessing: {converted} ores transmuted!");
            }
        }

        /// <summary>
        /// Broadcast to everybody, but only the server's handler acts on it. Clients drop the call
        /// in RPC_HaldorFoundHandler.
        /// </summary>
        public static void NotifyHaldorFound(string playerName)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_HALDOR_FOUND, playerName);
            Debug.Log($"[AuroraEventManager] Notified server that {playerName} found Haldor");
        }

        /// <summary>
        /// Server-only guard; the player name from the payload goes straight to the event core.
        /// </summary>
        private static void RPC_HaldorFoundHandler(long sender, string playerName)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            
            Debug.Log($"[AuroraEventManager] RPC_HaldorFound received: {playerName}");
            
            if (EventManagerCore.Instance != null)
            {
                EventManagerCore.Instance.OnHaldorFound(playerName);
            }
        }

        /// <summary>
        /// Sent by the catcher's client; the server scores the catch for the fishing tournament.
        /// </summary>
        public static void NotifyFishCaught(string playerName)
        {
            if (ZRoutedRpc.instance == null) return;
            // Follows the same broadcast pattern as NotifyHaldorFound, and only the server's
            // handler records the catch.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_FISH_CAUGHT, playerName);
        }

        /// <summary>
        /// Non-server machines return at once. The server hands the payload's name to the event
        /// core without checking it.
        /// </summary>
        private static void RPC_FishCaughtHandler(long sender, string playerName)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            Debug.Log($"[AuroraEventManager] RPC_FishCaught received: {playerName}");
            EventManagerCore.Instance?.OnPlayerCaughtFish(playerName);
        }

        /// <summary>
        /// Unlike RPC_GiveReward, the prefab name is not sanitized, and nothing is dropped or shown
        /// on the HUD. It adds the item through the prefab-and-amount overload of AddItem, and
        /// errors are only logged.
        /// </summary>
        private static void RPC_GiveItem(long sender, string prefabName, int amount)
        {
            if (Player.m_localPlayer == null) return;
            
            try
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    Player.m_localPlayer.GetInventory().AddItem(prefab, amount);
                    Debug.Log($"[AuroraEventManager] Received {amount}x {prefabName}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] RPC_GiveItem error: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches god mode on the local player according to the flag. Turning it off needs a
        /// second RPC with false.
        /// </summary>
        private static void RPC_DuelImmunity(long sender, bool enable)
        {
            if (Player.m_localPlayer == null) return;
            
            try
            {
                var player = Player.m_localPlayer;
                if (enable)
                {
                    player.SetGodMode(true);
                    Debug.Log("[AuroraEventManager] Duel immunity ENABLED");
                }
                else
                {
                    player.SetGodMode(false);
                    Debug.Log("[AuroraEventManager] Duel immunity DISABLED");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] RPC_DuelImmunity error: {ex.Message}");
            }
        }

        /// <summary>
        /// Receives the position as one Vector3, teleports the local player there and keeps its
        /// current facing.
        /// </summary>
        private static void RPC_TeleportToPosition(long sender, UnityEngine.Vector3 position)
        {
            if (Player.m_localPlayer == null) return;
            
            try
            {
                Player.m_localPlayer.TeleportTo(position, Player.m_localPlayer.transform.rotation, true);
                Debug.Log($"[AuroraEventManager] Teleported to {position}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] RPC_TeleportToPosition error: {ex.Message}");
            }
        }

        /// <summary>
        /// Server only. Each peer gets RPC_APPLY_STATUS. The host's own player, absent from the
        /// peer list, is handled by a direct call with sender 0. On a dedicated server there is no
        /// local player, so only peers are affected.
        /// </summary>
        public static void ApplyStatusEffectToAll(string effectName, float duration)
        {
            if (ZNet.instance?.IsServer() != true) return;
            if (ZRoutedRpc.instance == null) return;
            
            var peers = ZNet.instance.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer != null)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_APPLY_STATUS, effectName, duration);
                    }
                }
            }
            
            if (Player.m_localPlayer != null)
            {
                RPC_ApplyStatusHandler(0, effectName, duration);
            }
            
            Debug.Log($"[AuroraEventManager] Applied {effectName} ({duration}s) to all players");
        }

        /// <summary>
        /// Looks the effect up in ObjectDB by the stable hash of its name. Unlike
        /// RPC_ApplyBlessing, an active copy is not extended. A positive duration sets the ttl of
        /// the returned instance, and 0 or less keeps the effect's default.
        /// </summary>
        private static void RPC_ApplyStatusHandler(long sender, string effectName, float duration)
        {
            if (Player.m_localPlayer == null) return;
            
            try
            {
                SEMan se = Player.m_localPlayer.GetSEMan();
                if (se != null)
                {
                    StatusEffect effect = ObjectDB.instance?.GetStatusEffect(effectName.GetStableHashCode());
                    if (effect != null)
                    {
                        var instance = se.AddStatusEffect(effect, true);
                        if (instance != null && duration > 0f)
                        {
                            instance.m_ttl = duration;
                        }
                        Debug.Log($"[AuroraEventManager] Applied status effect: {effectName} for {duration}s");
                    }
                    else
                    {
                        Debug.LogWarning($"[AuroraEventManager] Status effect not found: {effectName}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] RPC_ApplyStatusHandler error: {ex.Message}");
            }
        }

        /// <summary>
        /// Follows the same fan-out as ApplyStatusEffectToAll: routed to every peer, plus a direct
        /// call for the host's local player.
        /// </summary>
        public static void HealAndRepairAllPlayers()
        {
            if (ZNet.instance?.IsServer() != true) return;
            if (ZRoutedRpc.instance == null) return;
            
            var peers = ZNet.instance.GetPeers();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    if (peer != null)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_HEAL_AND_REPAIR);
                    }
                }
            }
            
            if (Player.m_localPlayer != null)
            {
                RPC_HealAndRepairHandler(0);
            }
            
            Debug.Log("[AuroraEventManager] Heal and repair sent to all players");
        }

        /// <summary>
        /// Restores health and stamina to their maxima. It then sets each inventory item with a
        /// positive max durability back to full; items without durability are skipped.
        /// </summary>
        private static void RPC_HealAndRepairHandler(long sender)
        {
            if (Player.m_localPlayer == null) return;
            
            try
            {
                var player = Player.m_localPlayer;
                
                player.Heal(player.GetMaxHealth(), true);
                player.AddStamina(player.GetMaxStamina());
                
                var inventory = player.GetInventory();
                if (inventory != null)
                {
                    foreach (var item in inventory.GetAllItems())
                    {
                        if (item != null && item.m_shared.m_maxDurability > 0)
                        {
                            item.m_durability = item.GetMaxDurability();
                        }
                    }
                }
                
                player.Message(MessageHud.MessageType.Center, "<color=#00FF00>You feel rejuvenated!</color>");
                Debug.Log("[AuroraEventManager] Player healed and items repaired");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] RPC_HealAndRepairHandler error: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears only _registered, so the next RegisterRPCs call registers again even on the same
        /// ZRoutedRpc instance. Any exception from those repeated Register calls is logged by
        /// TryRegister.
        /// </summary>
        public static void Reset()
        {
            _registered = false;
        }

        /// <summary>
        /// Server only; a null or empty name returns at once. A uid still 0 after the peer scan
        /// means no peer matched. The host's local player then gets the buff directly, and any
        /// other name is only logged.
        /// </summary>
        public static void ApplyWeightBuffToPlayer(string playerName, float weight, float duration)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;
            if (string.IsNullOrEmpty(playerName)) return;

            try
            {
                long uid = 0;
                var peers = ZNet.instance.GetPeers();
                if (peers != null)
                {
                    foreach (var peer in peers)
                    {
                        if (peer != null && peer.m_playerName == playerName)
                        {
                            uid = peer.m_uid;
                            break;
                        }
                    }
                }

                if (uid != 0)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, RPC_APPLY_WEIGHT_BUFF, weight, duration);
                    Debug.Log($"[AuroraEventManager] Sent weight buff RPC to {playerName} ({weight}, {duration}s)");
                }
                else if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == playerName)
                {
                    RPC_ApplyWeightBuffHandler(0, weight, duration);
                    Debug.Log($"[AuroraEventManager] Applied weight buff locally to host {playerName}");
                }
                else
                {
                    Debug.LogWarning($"[AuroraEventManager] Weight buff: peer not found for {playerName}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] ApplyWeightBuffToPlayer error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a fresh SE_Stats at runtime on each call instead of taking one from ObjectDB. It
        /// adds weight to max carry weight and uses duration as the ttl.
        /// </summary>
        private static void RPC_ApplyWeightBuffHandler(long sender, float weight, float duration)
        {
            if (Player.m_localPlayer == null) return;
            try
            {
                SEMan se = Player.m_localPlayer.GetSEMan();
                if (se == null) return;
                var burden = ScriptableObject.CreateInstance<SE_Stats>();
                burden.name = "AEM_GiantsBlessing";
                burden.m_name = "Gjallar's Burden";
                burden.m_tooltip = $"<color=#ffd700>Heimdall, the Watcher</color> has blessed you with the strength of giants.\n+{weight:F0} carry weight\nLasts until death or logout.";
                burden.m_addMaxCarryWeight = weight;
                burden.m_ttl = duration;
                // For the icon it uses the first icon of the BlackMetal item. If that is missing,
                // it takes the icon of the Rested status effect.
                GameObject skullItemPrefab = ObjectDB.instance?.GetItemPrefab("BlackMetal");
                ItemDrop skullItemDrop = skullItemPrefab?.GetComponent<ItemDrop>();
                Sprite[] skullIcons = skullItemDrop?.m_itemData?.m_shared?.m_icons;
                if (skullIcons != null && skullIcons.Length > 0) burden.m_icon = skullIcons[0];
                else burden.m_icon = ObjectDB.instance?.GetStatusEffect("Rested".GetStableHashCode())?.m_icon;
                se.AddStatusEffect(burden, true);
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        $"<color=#ffd700>Heimdall blesses you with +{weight:F0} carry weight!</color>\n<color=#aaaaaa>Lasts until death or logout</color>");
                }
                Debug.Log($"[AuroraEventManager] Applied weight buff +{weight} for {duration}s");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AuroraEventManager] RPC_ApplyWeightBuffHandler error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs one registration delegate. Any exception is logged with the RPC name and swallowed,
        /// so the calling sequence carries on.
        /// </summary>
        internal static void TryRegister(string name, Action register)
        {
            try { register(); }
            catch (Exception e) { Debug.LogWarning($"[AuroraEventManager] RPC '{name}' not registered: {e.Message}"); }
        }
    }
}
