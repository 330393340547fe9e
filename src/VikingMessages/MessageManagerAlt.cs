/*
 * Stores placed messages and per-player reputation in two static dictionaries and keeps them in
 * step between the server and clients over the game's routed RPCs. Clients call PlaceMessage or
 * VoteMessage to send a request to everybody. Each receiving peer applies it to its own
 * dictionaries, and the server also writes the world's JSON files and broadcasts full snapshots of
 * messages and leaderboard. Receivers replace their state with those snapshots and rebuild the
 * stone objects. RegisterRPCs must run once a routed-RPC instance exists, and joining clients call
 * RequestMessages to get the server's current messages, templates and leaderboard. The save files
 * are hand-built JSON that the parsers read back by text search, so writer and reader must keep
 * the same field names and spacing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using Newtonsoft.Json;

namespace VikingMessages
{
    // ============================================================
    // MessageManager - Simplified version using HUD and simple JSON
    // ============================================================
    public static class MessageManagerAlt
    {
        /// <summary>
        /// Keyed by message Id, which PlaceMessage creates as a GUID string. Sync replaces the
        /// whole field with a new dictionary, so a Values view from GetAllMessages taken before a
        /// sync keeps showing the old set.
        /// </summary>
        private static Dictionary<string, VikingMessage> _messages = new Dictionary<string, VikingMessage>();
        /// <summary>
        /// Keyed by the author's routed-RPC sender id for entries made by the handlers. A
        /// leaderboard sync clears and refills it, and loading drops entries whose PlayerId reads
        /// as 0.
        /// </summary>
        private static Dictionary<long, PlayerReputation> _playerReputations = new Dictionary<long, PlayerReputation>();
        /// <summary>
        /// Both file paths stay empty until SetupSavePath runs. The save methods only call it while
        /// the path is empty, so pointing them at a different world depends on LoadMessages, which
        /// always calls it.
        /// </summary>
        private static string _saveFilePath;
        private static string _leaderboardFilePath;
        private static string _currentWorldName;
        // The routed-RPC instance the handlers are registered on; a new one (a new session) gets them again.
        private static ZRoutedRpc _rpcsRegisteredOn;

        /// <summary>
        /// Registration and invocation both use these names, so every peer must use the same
        /// strings. Each handler takes a single ZPackage.
        /// </summary>
        public const string RPC_PlaceMessage = "VikingMessages_PlaceMessage";
        public const string RPC_VoteMessage = "VikingMessages_VoteMessage";
        public const string RPC_RequestSync = "VikingMessages_RequestSync";
        public const string RPC_SyncMessages = "VikingMessages_SyncMessages";
        public const string RPC_RemoveMessage = "VikingMessages_RemoveMessage";
        public const string RPC_SyncTemplates = "VikingMessages_SyncTemplates";
        public const string RPC_SyncLeaderboard = "VikingMessages_SyncLeaderboard";
        public const string RPC_NotifyAppraise = "VikingMessages_NotifyAppraise";

        /// <summary>
        /// Only writes a log line; RPC registration is a separate step in RegisterRPCs.
        /// </summary>
        public static void Initialize()
        {
            VikingMessagesPlugin.Log?.LogInfo("MessageManagerAlt initialized");
        }

        /// <summary>
        /// Returns early when there is no routed-RPC instance or the handlers are already on this
        /// one. _rpcsRegisteredOn is set only after all eight calls succeed, so an exception
        /// partway leaves it unset and the next call registers all of them again.
        /// </summary>
        public static void RegisterRPCs()
        {
            if (ZRoutedRpc.instance == null || _rpcsRegisteredOn == ZRoutedRpc.instance) return;

            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RPC_PlaceMessage, RPC_OnPlaceMessage);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_VoteMessage, RPC_OnVoteMessage);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_RequestSync, RPC_OnRequestSync);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_SyncMessages, RPC_OnSyncMessages);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_RemoveMessage, RPC_OnRemoveMessage);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_SyncTemplates, RPC_OnSyncTemplates);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_SyncLeaderboard, RPC_OnSyncLeaderboard);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_NotifyAppraise, RPC_OnNotifyAppraise);
                _rpcsRegisteredOn = ZRoutedRpc.instance;
                VikingMessagesPlugin.Log?.LogInfo("RPCs registered successfully");
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to register RPCs: {ex}");
            }
        }

        /// <summary>
        /// Reads fields in exactly the order PlaceMessage writes them, so a change to one must be
        /// copied to the other. AuthorId comes from the RPC sender, not the payload, while the
        /// display name comes from the payload. Each new message starts at reputation 0 with no
        /// voters. A second package with the same id replaces the stored message.
        /// </summary>
        private static void RPC_OnPlaceMessage(long sender, ZPackage pkg)
        {
            try
            {
                string id = pkg.ReadString();
                Vector3 pos = pkg.ReadVector3();
                Quaternion rot = pkg.ReadQuaternion();
                string template = pkg.ReadString();
                string words = pkg.ReadString();
                int emote = pkg.ReadInt();
                string author = pkg.ReadString();
                Vector3 lookDir = pkg.ReadVector3();  // Player direction
                // The equipment count is read from the payload and sizes the array, followed by
                // that many name strings.
                int eqCount = pkg.ReadInt();
                string[] equipment = new string[eqCount];  // Equipment items
                for (int i = 0; i < eqCount; i++) {
                    equipment[i] = pkg.ReadString();
                }

                VikingMessagesPlugin.Log?.LogInfo($"RPC_OnPlaceMessage: id={id}, author={author}, emote={emote}");

                var msg = new VikingMessage
                {
                    Id = id,
                    Position = pos,
                    Rotation = rot,
                    Template = template,
                    Words = words,
                    EmoteIndex = emote,
                    AuthorId = sender,
                    AuthorName = author,
                    Reputation = 0,
                    CreatedTime = DateTime.UtcNow,
                    VotedPlayers = new List<long>(),
                    EquippedItems = equipment,
                    LookDirection = lookDir
                };

                _messages[id] = msg;
                // Counts one more message for the sender each time this runs, including when an id
                // arrives again.
                UpdatePlayerMessageCount(sender, author);

                // Only the server writes files and rebroadcasts. A client's own copy is replaced
                // by the server's next snapshot anyway.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    SaveMessages();
                    SaveLeaderboard();
                    // The full message list goes out first, then the leaderboard. Each receiver
                    // rebuilds its stones from the first and runs its buff check on the second.
                    BroadcastMessageSync();
                    BroadcastLeaderboard();
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Error processing PlaceMessage: {ex}");
            }
        }

        /// <summary>
        /// A vote is ignored when the message id is unknown, when the sender has already voted on
        /// it, or when the sender is its author. A like adds 1 and a dislike subtracts 1, both to
        /// the message and to the author's leaderboard total.
        /// </summary>
        private static void RPC_OnVoteMessage(long sender, ZPackage pkg)
        {
            try
            {
                string msgId = pkg.ReadString();
                bool isLike = pkg.ReadBool();

                if (!_messages.TryGetValue(msgId, out var msg)) return;
                if (msg.VotedPlayers.Contains(sender)) return;
                if (msg.AuthorId == sender) return;

                msg.VotedPlayers.Add(sender);
                // For example, with MinReputation set to -3, a message at -2 that gets a dislike
                // reaches -3 and is removed. The author's total keeps that -1.
                msg.Reputation += isLike ? 1 : -1;

                UpdatePlayerReputation(msg.AuthorId, msg.AuthorName, isLike ? 1 : -1);

                // Notify author of appraise
                if (isLike && ZNet.instance != null && ZNet.instance.IsServer()) {
                    NotifyAuthorOfAppraise(msg.AuthorId);
                }

                // The message is removed by id. The author's reputation entry stays in
                // _playerReputations.
                if (msg.Reputation <= VikingMessagesPlugin.MinReputation.Value)
                {
                    _messages.Remove(msgId);
                    VikingMessagesPlugin.Log?.LogInfo($"Message {msgId} removed due to low reputation");
                }

                // Save and broadcast happen even after a removal, so receivers drop the deleted
                // stone when they rebuild from the snapshot.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    SaveMessages();
                    SaveLeaderboard();
                    BroadcastMessageSync();
                    BroadcastLeaderboard();
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Error processing VoteMessage: {ex}");
            }
        }

        /// <summary>
        /// Looks through the server's peer list for the first peer whose character id has a user
        /// part equal to the author id, and sends that peer the notice RPC. An author who matches
        /// no peer in the list gets nothing. Errors are logged as warnings and not raised.
        /// </summary>
        private static void NotifyAuthorOfAppraise(long authorId) {
            try {
                ZPackage pkg = new ZPackage();
                // The "appraise" tag is the only type RPC_OnNotifyAppraise acts on; any other
                // string is ignored there.
                pkg.Write("appraise");
                
                // Iterate through ZNet peers to find author
                var peers = ZNet.instance.GetPeers();
                foreach (var peer in peers) {
                    if (peer.m_characterID.UserID == authorId) {
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_NotifyAppraise, pkg);
                        VikingMessagesPlugin.Log?.LogInfo($"Sent appraise notification to {authorId}");
                        break;
                    }
                }
            } catch (Exception ex) {
                VikingMessagesPlugin.Log?.LogWarning($"Failed to notify author: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the gold center-screen text to this machine's local player. On a machine with no
        /// local player the null-conditional makes it a no-op.
        /// </summary>
        private static void RPC_OnNotifyAppraise(long sender, ZPackage pkg) {
            try {
                string type = pkg.ReadString();
                if (type == "appraise") {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "<color=#FFD700>Your message was appraised!</color>");
                }
            } catch (Exception ex) {
                VikingMessagesPlugin.Log?.LogWarning($"Error processing notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the server replies, and each reply goes to the requesting sender only. Three
        /// separate RPCs go out in order: messages, then templates, then leaderboard.
        /// </summary>
        private static void RPC_OnRequestSync(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            VikingMessagesPlugin.Log?.LogInfo($"Sync requested by {sender}");
            SendMessagesToClient(sender);
            SendTemplatesToClient(sender);
            SendLeaderboardToClient(sender);
        }

        private static void RPC_OnSyncMessages(long sender, ZPackage pkg)
        {
            // A dedicated server doesn't need broadcast sync; a listen host's own player needs the stones.
            if (ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer == null) return;

            try
            {
                // The read order must match SendMessagesToClient and BroadcastMessageSync. Each
                // message's fixed fields come first, then an equipment count with that many names,
                // then a voter count with that many ids.
                int count = pkg.ReadInt();
                // Messages are collected into a fresh dictionary and swapped in only after the
                // loop. If a read throws partway, _messages keeps its previous contents and the
                // stones are not rebuilt.
                var newMessages = new Dictionary<string, VikingMessage>();

                for (int i = 0; i < count; i++)
                {
                    var msg = new VikingMessage
                    {
                        Id = pkg.ReadString(),
                        Position = pkg.ReadVector3(),
                        Rotation = pkg.ReadQuaternion(),
                        Template = pkg.ReadString(),
                        Words = pkg.ReadString(),
                        EmoteIndex = pkg.ReadInt(),
                        AuthorId = pkg.ReadLong(),
                        AuthorName = pkg.ReadString(),
                        Reputation = pkg.ReadInt(),
                        LookDirection = pkg.ReadVector3()
                    };

                    int eqCount = pkg.ReadInt();
                    msg.EquippedItems = new string[eqCount];
                    for (int j = 0; j < eqCount; j++) {
                        msg.EquippedItems[j] = pkg.ReadString();
                    }

                    int votedCount = pkg.ReadInt();
                    msg.VotedPlayers = new List<long>();
                    for (int j = 0; j < votedCount; j++)
                    {
                        msg.VotedPlayers.Add(pkg.ReadLong());
                    }

                    newMessages[msg.Id] = msg;
                }

                // The snapshot replaces the old set instead of merging into it, so messages the
                // server removed also vanish here.
                _messages = newMessages;
                VikingMessagesPlugin.Log?.LogInfo($"Synced {count} messages from server");
                // Destroys and respawns every stone, so each one shows the reputation and data
                // from this snapshot.
                RefreshAllMessageStones();
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Error processing SyncMessages: {ex}");
            }
        }

        private static void RPC_OnRemoveMessage(long sender, ZPackage pkg)
        {
            try
            {
                // An unknown id or a sender other than the stored author is ignored without a log
                // line.
                string id = pkg.ReadString();
                // Only the message's author may remove it.
                if (_messages.TryGetValue(id, out var msg) && msg.AuthorId == sender)
                {
                    _messages.Remove(id);
                    // The server saves before the full snapshot goes out, so the file and the
                    // broadcast hold the same list.
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        SaveMessages();
                    }
                    BroadcastMessageSync();
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Error processing RemoveMessage: {ex}");
            }
        }

        /// <summary>
        /// Unlike the message and leaderboard handlers, any server returns here, including a host
        /// with a local player. The payload is one JSON string from GetServerTemplatesJson, passed
        /// whole to MessageTemplates.
        /// </summary>
        private static void RPC_OnSyncTemplates(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;  // Server doesn't need broadcast sync
            try
            {
                string json = pkg.ReadString();
                MessageTemplates.LoadFromServerJson(json);
                VikingMessagesPlugin.Log?.LogInfo("Templates synced from server");
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Error processing SyncTemplates: {ex}");
            }
        }

        private static void RPC_OnSyncLeaderboard(long sender, ZPackage pkg)
        {
            // A dedicated server doesn't need broadcast sync; a listen host's own player gets the top-3 buff check.
            if (ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer == null) return;
            try
            {
                int count = pkg.ReadInt();
                // Unlike message sync, the table is cleared before reading. An exception midway
                // leaves only the entries read so far, and the buff check below is skipped.
                _playerReputations.Clear();
                VikingMessagesPlugin.Log?.LogInfo($"RPC_OnSyncLeaderboard: Receiving {count} players");
                for (int i = 0; i < count; i++)
                {
                    var rep = new PlayerReputation
                    {
                        PlayerId = pkg.ReadLong(),
                        PlayerName = pkg.ReadString(),
                        TotalReputation = pkg.ReadInt(),
                        MessageCount = pkg.ReadInt()
                    };
                    _playerReputations[rep.PlayerId] = rep;
                    VikingMessagesPlugin.Log?.LogInfo($"  Player {i}: id={rep.PlayerId}, name='{rep.PlayerName}', rep={rep.TotalReputation}");
                }
                VikingMessagesPlugin.Log?.LogInfo($"Synced leaderboard: {count} players");
                
                // Check and apply buffs for top 3 players
                LeaderboardManager.CheckAndApplyBuffs();
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Error processing SyncLeaderboard: {ex}");
            }
        }

        /// <summary>
        /// Client-side entry point, which does nothing without a local player. The payload order is
        /// id, position, rotation, template, words, emote, author name, look direction, then the
        /// equipment count and names, matching what RPC_OnPlaceMessage reads. A null author name is
        /// sent as "Unknown" and null equipment names as "".
        /// </summary>
        public static void PlaceMessage(Vector3 position, Quaternion rotation, string template, string words, int emoteIndex)
        {
            if (Player.m_localPlayer == null) return;

            string id = Guid.NewGuid().ToString();
            string author = Player.m_localPlayer.GetPlayerName();
            // The player's facing direction at placement time is stored with the message.
            Vector3 lookDir = Player.m_localPlayer.transform.forward;
            string[] equipment = CapturePlayerEquipment();

            VikingMessagesPlugin.Log?.LogInfo($"PlaceMessage: id={id}, author='{author}', emote={emoteIndex}");

            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(position);
            pkg.Write(rotation);
            pkg.Write(template);
            pkg.Write(words);
            pkg.Write(emoteIndex);
            pkg.Write(author ?? "Unknown");
            pkg.Write(lookDir);
            pkg.Write(equipment.Length);
            foreach (string eq in equipment) {
                pkg.Write(eq ?? "");
            }

            // The request goes to everybody. The server's handler stores it, saves it and
            // broadcasts the new full list.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_PlaceMessage, pkg);
        }

        /// <summary>
        /// Capture all equipped items from player
        /// </summary>
        private static string[] CapturePlayerEquipment()
        {
            List<string> equipment = new List<string>();

            try
            {
                if (Player.m_localPlayer == null) return equipment.ToArray();

                VisEquipment visEquip = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (visEquip == null) return equipment.ToArray();

                // Get equipped items from inventory
                Inventory inv = Player.m_localPlayer.GetInventory();
                if (inv == null) return equipment.ToArray();

                // Collect all visual items (equipped items have visual representation)
                foreach (var item in inv.GetAllItems())
                {
                    if (item.m_equipped && item.m_dropPrefab != null)
                    {
                        equipment.Add(item.m_dropPrefab.name);
                    }
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogWarning($"Failed to capture equipment: {ex.Message}");
            }

            return equipment.ToArray();
        }

        /// <summary>
        /// Checks the local copy of the message first so the player gets immediate feedback, then
        /// sends the vote to everybody. It returns true once the vote is sent, not when it is
        /// accepted. The server repeats its own checks using the sender id.
        /// </summary>
        public static bool VoteMessage(string messageId, bool isLike)
        {
            if (!_messages.TryGetValue(messageId, out var msg))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Message not found!");
                return false;
            }

            // The server records authors and voters by the routed-RPC sender, this machine's session id.
            long playerId = ZNet.GetUID();
            string localPlayerName = Player.m_localPlayer?.GetPlayerName() ?? "";

            // Проверка: свое сообщение (по AuthorId или по имени, если AuthorId == 0)
            bool isOwnMessage = msg.AuthorId == playerId || 
                                (!string.IsNullOrEmpty(localPlayerName) && 
                                 !string.IsNullOrEmpty(msg.AuthorName) && 
                                 msg.AuthorName.Equals(localPlayerName, StringComparison.OrdinalIgnoreCase));

            if (isOwnMessage)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "You cannot appraise your own message!");
                return false;
            }
            // VotedPlayers here is the list from the last server snapshot, so a vote sent but not
            // yet broadcast back is not caught by this check.
            if (msg.VotedPlayers.Contains(playerId))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "You have already rated this message!");
                return false;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(messageId);
            pkg.Write(isLike);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_VoteMessage, pkg);
            return true;
        }

        /// <summary>
        /// Sends an empty payload to everybody; only a server answers it, in RPC_OnRequestSync.
        /// </summary>
        public static void RequestMessages()
        {
            if (ZRoutedRpc.instance == null) return;
            VikingMessagesPlugin.Log?.LogInfo("Requesting sync from server");
            ZPackage pkg = new ZPackage();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_RequestSync, pkg);
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        public static VikingMessage GetMessage(string messageId)
        {
            return _messages.TryGetValue(messageId, out var msg) ? msg : null;
        }

        public static IEnumerable<VikingMessage> GetAllMessages() => _messages.Values;
        public static int GetMessageCount() => _messages.Count;

        /// <summary>
        /// Creates an entry through the two-argument constructor if none exists. It then adds one
        /// message and overwrites the stored name with the latest one given, so a renamed player
        /// shows the newest name.
        /// </summary>
        private static void UpdatePlayerMessageCount(long playerId, string playerName)
        {
            if (!_playerReputations.TryGetValue(playerId, out var rep))
            {
                rep = new PlayerReputation(playerId, playerName);
                _playerReputations[playerId] = rep;
            }
            rep.MessageCount++;
            rep.PlayerName = playerName;
        }

        /// <summary>
        /// Same create-if-missing pattern as UpdatePlayerMessageCount, but it adds delta to the
        /// total. The name is also overwritten with the message's stored AuthorName.
        /// </summary>
        private static void UpdatePlayerReputation(long playerId, string playerName, int delta)
        {
            if (!_playerReputations.TryGetValue(playerId, out var rep))
            {
                rep = new PlayerReputation(playerId, playerName);
                _playerReputations[playerId] = rep;
            }
            rep.TotalReputation += delta;
            rep.PlayerName = playerName;
        }

        /// <summary>
        /// Get leaderboard sorted by TOTAL reputation (highest first)
        /// Deduplicates by PlayerName (case-insensitive) to merge entries from different sources
        /// </summary>
        public static List<PlayerReputation> GetLeaderboard()
        {
            // Группируем по имени в нижнем регистре, суммируем репутацию и сообщения
            var grouped = new Dictionary<string, PlayerReputation>();
            
            foreach (var kvp in _playerReputations)
            {
                var rep = kvp.Value;
                string key = string.IsNullOrEmpty(rep.PlayerName) ? $"id_{rep.PlayerId}" : rep.PlayerName.ToLower();
                
                // Example: entries (1, "Ragnar", 5 rep, 2 messages) and (2, "ragnar", 3 rep, 1
                // message) merge into one row with the first entry's id and name, 8 reputation and
                // 3 messages.
                if (grouped.TryGetValue(key, out var existing))
                {
                    // Суммируем данные
                    existing.TotalReputation += rep.TotalReputation;
                    existing.MessageCount += rep.MessageCount;
                    // Обновляем имя если оригинальное пустое
                    if (string.IsNullOrEmpty(existing.PlayerName) && !string.IsNullOrEmpty(rep.PlayerName))
                    {
                        existing.PlayerName = rep.PlayerName;
                    }
                }
                else
                {
                    grouped[key] = new PlayerReputation
                    {
                        PlayerId = rep.PlayerId,
                        PlayerName = rep.PlayerName,
                        TotalReputation = rep.TotalReputation,
                        MessageCount = rep.MessageCount
                    };
                }
            }
            
            // OrderByDescending is stable, so players with equal totals keep the order in which
            // grouping produced them.
            var all = grouped.Values
                .OrderByDescending(p => p.TotalReputation)
                .ToList();
            return all;
        }

        /// <summary>
        /// Check if player is in top 3 leaderboard (with reward)
        /// </summary>
        public static bool IsPlayerInTop3(long playerId)
        {
            // A row matches either by the given id or by the local player's name, compared
            // case-insensitively. The name match applies whatever id is passed, and only the first
            // three rows of the merged board are checked.
            string localPlayerName = Player.m_localPlayer?.GetPlayerName() ?? "";
            var top3 = GetLeaderboard().Take(3).ToList();
            bool isInTop3 = top3.Any(p =>
                p.PlayerId == playerId ||
                (!string.IsNullOrEmpty(localPlayerName) && 
                 !string.IsNullOrEmpty(p.PlayerName) && 
                 p.PlayerName.Equals(localPlayerName, StringComparison.OrdinalIgnoreCase))
            );

            VikingMessagesPlugin.Log?.LogInfo($"IsPlayerInTop3: playerId={playerId}, name={localPlayerName}, top3Count={top3.Count}, result={isInTop3}");
            // The loop below only logs the top rows; it does not change the result.
            if (top3.Count > 0)
            {
                foreach (var p in top3)
                {
                    VikingMessagesPlugin.Log?.LogInfo($"  Top3 player: id={p.PlayerId}, name='{p.PlayerName}', rep={p.TotalReputation}");
                }
            }

            return isInTop3;
        }

        /// <summary>
        /// Uses the same layout as BroadcastMessageSync, and both must match RPC_OnSyncMessages
        /// field for field. Null template or words become "", a null author becomes "Unknown", and
        /// null equipment or voter lists go out as a count of 0.
        /// </summary>
        private static void SendMessagesToClient(long clientId)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_messages.Count);
            foreach (var msg in _messages.Values)
            {
                pkg.Write(msg.Id);
                pkg.Write(msg.Position);
                pkg.Write(msg.Rotation);
                pkg.Write(msg.Template ?? "");
                pkg.Write(msg.Words ?? "");
                pkg.Write(msg.EmoteIndex);
                pkg.Write(msg.AuthorId);
                pkg.Write(msg.AuthorName ?? "Unknown");
                pkg.Write(msg.Reputation);
                pkg.Write(msg.LookDirection);
                string[] equipment = msg.EquippedItems ?? new string[0];
                pkg.Write(equipment.Length);
                foreach (string eq in equipment) {
                    pkg.Write(eq ?? "");
                }
                pkg.Write(msg.VotedPlayers?.Count ?? 0);
                if (msg.VotedPlayers != null) {
                    foreach (long voted in msg.VotedPlayers) {
                        pkg.Write(voted);
                    }
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(clientId, RPC_SyncMessages, pkg);
        }

        /// <summary>
        /// Sends the whole message list to everybody on each call, so the package grows with the
        /// number of stored messages.
        /// </summary>
        private static void BroadcastMessageSync()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_messages.Count);
            foreach (var msg in _messages.Values)
            {
                pkg.Write(msg.Id);
                pkg.Write(msg.Position);
                pkg.Write(msg.Rotation);
                pkg.Write(msg.Template ?? "");
                pkg.Write(msg.Words ?? "");
                pkg.Write(msg.EmoteIndex);
                pkg.Write(msg.AuthorId);
                pkg.Write(msg.AuthorName ?? "Unknown");
                pkg.Write(msg.Reputation);
                pkg.Write(msg.LookDirection);
                string[] equipment = msg.EquippedItems ?? new string[0];
                pkg.Write(equipment.Length);
                foreach (string eq in equipment) {
                    pkg.Write(eq ?? "");
                }
                pkg.Write(msg.VotedPlayers?.Count ?? 0);
                if (msg.VotedPlayers != null) {
                    foreach (long voted in msg.VotedPlayers) {
                        pkg.Write(voted);
                    }
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_SyncMessages, pkg);
        }

        /// <summary>
        /// The server's templates travel as a single JSON string that the client passes to
        /// MessageTemplates.LoadFromServerJson.
        /// </summary>
        private static void SendTemplatesToClient(long clientId)
        {
            string json = MessageTemplates.GetServerTemplatesJson();
            ZPackage pkg = new ZPackage();
            pkg.Write(json);
            ZRoutedRpc.instance.InvokeRoutedRPC(clientId, RPC_SyncTemplates, pkg);
            VikingMessagesPlugin.Log?.LogInfo($"Sent templates to client {clientId}");
        }

        /// <summary>
        /// Sends the raw, unmerged entries. Merging by name happens only on the reading side, in
        /// GetLeaderboard. The layout of a count followed by id, name, total and message count per
        /// player must match RPC_OnSyncLeaderboard.
        /// </summary>
        private static void SendLeaderboardToClient(long clientId)
        {
            ZPackage pkg = new ZPackage();
            var all = _playerReputations.Values.ToList();
            pkg.Write(all.Count);
            VikingMessagesPlugin.Log?.LogInfo($"SendLeaderboardToClient: Sending {all.Count} players to {clientId}");
            foreach (var rep in all)
            {
                pkg.Write(rep.PlayerId);
                pkg.Write(rep.PlayerName ?? "Unknown");
                pkg.Write(rep.TotalReputation);
                pkg.Write(rep.MessageCount);
                VikingMessagesPlugin.Log?.LogInfo($"  Sending player: id={rep.PlayerId}, name='{rep.PlayerName}', rep={rep.TotalReputation}");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(clientId, RPC_SyncLeaderboard, pkg);
        }

        /// <summary>
        /// Same layout as SendLeaderboardToClient, sent to everybody and without per-player log
        /// lines.
        /// </summary>
        private static void BroadcastLeaderboard()
        {
            ZPackage pkg = new ZPackage();
            var all = _playerReputations.Values.ToList();
            pkg.Write(all.Count);
            VikingMessagesPlugin.Log?.LogInfo($"BroadcastLeaderboard: Broadcasting {all.Count} players");
            foreach (var rep in all)
            {
                pkg.Write(rep.PlayerId);
                pkg.Write(rep.PlayerName ?? "Unknown");
                pkg.Write(rep.TotalReputation);
                pkg.Write(rep.MessageCount);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_SyncLeaderboard, pkg);
        }

        /// <summary>
        /// Does nothing when no stone prefab is loaded. The SetActive call makes the new instance
        /// active whatever the prefab's own state, and the message is passed on only if the
        /// instance has a MessageStone component.
        /// </summary>
        public static void SpawnMessageStone(VikingMessage msg)
        {
            if (VikingMessagesPlugin.MessageStonePrefab == null) return;

            GameObject stone = UnityEngine.Object.Instantiate(VikingMessagesPlugin.MessageStonePrefab, msg.Position, msg.Rotation);
            stone.SetActive(true);

            var stoneComp = stone.GetComponent<MessageStone>();
            if (stoneComp != null)
            {
                stoneComp.Initialize(msg);
            }
        }

        /// <summary>
        /// Every MessageStone object found in the scene is destroyed, then one stone is spawned per
        /// stored message. Unity's Destroy takes effect at the end of the frame, so old and new
        /// stones exist together until then.
        /// </summary>
        private static void RefreshAllMessageStones()
        {
            MessageStone[] stones = UnityEngine.Object.FindObjectsOfType<MessageStone>();
            foreach (var stone in stones)
            {
                UnityEngine.Object.Destroy(stone.gameObject);
            }
            foreach (var msg in _messages.Values)
            {
                SpawnMessageStone(msg);
            }
            VikingMessagesPlugin.Log?.LogInfo($"Refreshed {_messages.Count} message stones");
        }

        /// <summary>
        /// An empty world name becomes "Unknown". The folder "VikingMessages" under the BepInEx
        /// config path is created if missing. Characters not allowed in file names are replaced by
        /// splitting and joining with "_", so "My/World" becomes "My_World" and gives
        /// messages_My_World.json and leaderboard_My_World.json.
        /// </summary>
        private static void SetupSavePath(string worldName)
        {
            if (string.IsNullOrEmpty(worldName)) worldName = "Unknown";
            _currentWorldName = worldName;
            string savePath = Path.Combine(BepInEx.Paths.ConfigPath, "VikingMessages");
            if (!Directory.Exists(savePath)) Directory.CreateDirectory(savePath);
            string safeName = string.Join("_", worldName.Split(Path.GetInvalidFileNameChars()));
            _saveFilePath = Path.Combine(savePath, $"messages_{safeName}.json");
            _leaderboardFilePath = Path.Combine(savePath, $"leaderboard_{safeName}.json");
        }

        /// <summary>
        /// Runs on the server only and sets up the path on first use. The JSON is written by hand
        /// with ": " after each key and fixed field names, and ParseMessagesJson finds fields by
        /// exactly that text. The last object gets no trailing comma so the file stays valid JSON.
        /// </summary>
        public static void SaveMessages()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (string.IsNullOrEmpty(_saveFilePath)) SetupSavePath(ZNet.instance.GetWorldName());

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"Messages\": [");

                List<VikingMessage> list = _messages.Values.ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    VikingMessage m = list[i];
                    sb.AppendLine("    {");
                    sb.AppendLine($"      \"Id\": \"{Escape(m.Id)}\",");
                    // F writes floats with the invariant culture so the decimal separator is
                    // always '.', which ExtractFloat expects.
                    sb.AppendLine($"      \"PosX\": {F(m.Position.x)}, \"PosY\": {F(m.Position.y)}, \"PosZ\": {F(m.Position.z)},");
                    sb.AppendLine($"      \"RotX\": {F(m.Rotation.x)}, \"RotY\": {F(m.Rotation.y)}, \"RotZ\": {F(m.Rotation.z)}, \"RotW\": {F(m.Rotation.w)},");
                    sb.AppendLine($"      \"Template\": \"{Escape(m.Template)}\",");
                    sb.AppendLine($"      \"Words\": \"{Escape(m.Words)}\",");
                    sb.AppendLine($"      \"EmoteIndex\": {m.EmoteIndex},");
                    sb.AppendLine($"      \"AuthorId\": {m.AuthorId},");
                    sb.AppendLine($"      \"AuthorName\": \"{Escape(m.AuthorName)}\",");
                    sb.AppendLine($"      \"Reputation\": {m.Reputation},");
                    sb.AppendLine($"      \"LookDirX\": {F(m.LookDirection.x)}, \"LookDirY\": {F(m.LookDirection.y)}, \"LookDirZ\": {F(m.LookDirection.z)},");
                    sb.Append("      \"Equipment\": [");
                    if (m.EquippedItems != null && m.EquippedItems.Length > 0) {
                        // Each name goes through Escape and is quoted, giving a list such as
                        // ["SwordIron", "HelmetBronze"].
                        sb.Append(string.Join(", ", m.EquippedItems.Select(e => $"\"{Escape(e)}\"")));
                    }
                    sb.AppendLine("],");
                    sb.Append("      \"VotedPlayers\": [");
                    if (m.VotedPlayers != null && m.VotedPlayers.Count > 0) {
                        // Voter ids are written as bare numbers separated by ", ", which
                        // ExtractLongArray splits on commas.
                        sb.Append(string.Join(", ", m.VotedPlayers));
                    }
                    sb.AppendLine("]");
                    sb.AppendLine(i < list.Count - 1 ? "    }," : "    }");
                }

                sb.AppendLine("  ]");
                sb.AppendLine("}");

                // The file is overwritten each time. Write errors are logged and not raised, so
                // callers continue with in-memory data.
                File.WriteAllText(_saveFilePath, sb.ToString());
                VikingMessagesPlugin.Log?.LogInfo($"Saved {_messages.Count} messages");
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to save messages: {ex}");
            }
        }

        /// <summary>
        /// Saves the raw, unmerged entries in the same hand-built style, and ParseLeaderboardJson
        /// reads them back by the same field names.
        /// </summary>
        public static void SaveLeaderboard()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (string.IsNullOrEmpty(_leaderboardFilePath)) SetupSavePath(ZNet.instance.GetWorldName());

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"Players\": [");

                List<PlayerReputation> list = _playerReputations.Values.ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    PlayerReputation r = list[i];
                    sb.AppendLine("    {");
                    sb.AppendLine($"      \"PlayerId\": {r.PlayerId},");
                    sb.AppendLine($"      \"PlayerName\": \"{Escape(r.PlayerName)}\",");
                    sb.AppendLine($"      \"TotalReputation\": {r.TotalReputation},");
                    sb.AppendLine($"      \"MessageCount\": {r.MessageCount}");
                    sb.AppendLine(i < list.Count - 1 ? "    }," : "    }");
                }

                sb.AppendLine("  ]");
                sb.AppendLine("}");

                File.WriteAllText(_leaderboardFilePath, sb.ToString());
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to save leaderboard: {ex}");
            }
        }

        /// <summary>
        /// Server only. It always resets the paths from the current world name. A missing file
        /// leaves the matching dictionary as it was, while an existing one replaces it entirely.
        /// </summary>
        public static void LoadMessages()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            SetupSavePath(ZNet.instance.GetWorldName());

            try
            {
                if (File.Exists(_saveFilePath))
                {
                    string json = File.ReadAllText(_saveFilePath);
                    ParseMessagesJson(json);
                    VikingMessagesPlugin.Log?.LogInfo($"Loaded {_messages.Count} messages");
                }

                if (File.Exists(_leaderboardFilePath))
                {
                    string json = File.ReadAllText(_leaderboardFilePath);
                    ParseLeaderboardJson(json);
                    VikingMessagesPlugin.Log?.LogInfo($"Loaded {_playerReputations.Count} player reputations");
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to load data: {ex}");
            }
        }

        /// <summary>
        /// Uses text search, not a JSON parser. Each occurrence of "\"Id\":" marks one message, and
        /// every field is searched forward from there within 2000 characters. The leading quote in
        /// the pattern stops "AuthorId" from counting as a new message. A field not found in that
        /// window reads as its default, and a field missing from one object is taken from whatever
        /// comes next within the window. Entries with an empty Id are skipped, and errors in one
        /// entry are swallowed.
        /// </summary>
        private static void ParseMessagesJson(string json)
        {
            _messages.Clear();
            int idx = 0;

            while ((idx = json.IndexOf("\"Id\":", idx)) >= 0)
            {
                try
                {
                    VikingMessage m = new VikingMessage();
                    m.Id = ExtractString(json, "Id", idx);
                    m.Position = new Vector3(ExtractFloat(json, "PosX", idx), ExtractFloat(json, "PosY", idx), ExtractFloat(json, "PosZ", idx));
                    m.Rotation = new Quaternion(ExtractFloat(json, "RotX", idx), ExtractFloat(json, "RotY", idx), ExtractFloat(json, "RotZ", idx), ExtractFloat(json, "RotW", idx));
                    m.Template = ExtractString(json, "Template", idx);
                    m.Words = ExtractString(json, "Words", idx);
                    // Integers are read through ExtractFloat and cast, so "EmoteIndex": 3 gives 3.
                    m.EmoteIndex = (int)ExtractFloat(json, "EmoteIndex", idx);
                    m.AuthorId = ExtractLong(json, "AuthorId", idx);
                    m.AuthorName = ExtractString(json, "AuthorName", idx);
                    m.Reputation = (int)ExtractFloat(json, "Reputation", idx);
                    m.LookDirection = new Vector3(ExtractFloat(json, "LookDirX", idx), ExtractFloat(json, "LookDirY", idx), ExtractFloat(json, "LookDirZ", idx));
                    m.EquippedItems = ExtractStringArray(json, "Equipment", idx);
                    m.VotedPlayers = ExtractLongArray(json, "VotedPlayers", idx);

                    if (!string.IsNullOrEmpty(m.Id)) _messages[m.Id] = m;
                }
                catch { }
                // Moving one character past the current match makes the next IndexOf find the
                // following message instead of the same one.
                idx++;
            }
        }

        /// <summary>
        /// Same scanning approach keyed on "\"PlayerId\":". Entries whose id reads as 0 are
        /// dropped, and a later entry with a repeated id overwrites the earlier one.
        /// </summary>
        private static void ParseLeaderboardJson(string json)
        {
            _playerReputations.Clear();
            int idx = 0;

            while ((idx = json.IndexOf("\"PlayerId\":", idx)) >= 0)
            {
                try
                {
                    PlayerReputation r = new PlayerReputation();
                    r.PlayerId = ExtractLong(json, "PlayerId", idx);
                    r.PlayerName = ExtractString(json, "PlayerName", idx);
                    r.TotalReputation = (int)ExtractFloat(json, "TotalReputation", idx);
                    r.MessageCount = (int)ExtractFloat(json, "MessageCount", idx);
                    if (r.PlayerId != 0) _playerReputations[r.PlayerId] = r;
                }
                catch { }
                idx++;
            }
        }

        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// A null string becomes "". Backslashes are doubled first so the backslashes added before
        /// quotes are not doubled again; for example a"b is written as a\"b and a line break as \n.
        /// </summary>
        private static string Escape(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") ?? "";

        /// <summary>
        /// Expects exactly one space between the colon and the opening quote, as the save methods
        /// write. The match must start no more than 2000 characters past startIdx, otherwise the
        /// result is "". The value runs to the next quote character, after which \n is turned back
        /// into a newline and \" into a quote.
        /// </summary>
        private static string ExtractString(string json, string field, int startIdx)
        {
            string pattern = $"\"{field}\": \"";
            int start = json.IndexOf(pattern, startIdx);
            if (start < 0 || start > startIdx + 2000) return "";
            start += pattern.Length;
            int end = json.IndexOf("\"", start);
            if (end < 0) return "";
            return json.Substring(start, end - start).Replace("\\n", "\n").Replace("\\\"", "\"");
        }

        /// <summary>
        /// Scans forward over digits, '.', '-', '+', 'e' and 'E', then parses with the invariant
        /// culture. For example "PosX": -12.5, stops at the comma and returns -12.5. A missing
        /// field or failed parse gives 0.
        /// </summary>
        private static float ExtractFloat(string json, string field, int startIdx)
        {
            string pattern = $"\"{field}\": ";
            int start = json.IndexOf(pattern, startIdx);
            if (start < 0 || start > startIdx + 2000) return 0;
            start += pattern.Length;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '.' || json[end] == '-' || json[end] == 'E' || json[end] == 'e' || json[end] == '+')) end++;
            float.TryParse(json.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture, out float result);
            return result;
        }

        /// <summary>
        /// Accepts only digits and '-', so "AuthorId": 123456, stops at the comma and returns
        /// 123456. A missing field or failed parse gives 0, which makes ParseLeaderboardJson drop
        /// that entry.
        /// </summary>
        private static long ExtractLong(string json, string field, int startIdx)
        {
            string pattern = $"\"{field}\": ";
            int start = json.IndexOf(pattern, startIdx);
            if (start < 0 || start > startIdx + 2000) return 0;
            start += pattern.Length;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            long.TryParse(json.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out long result);
            return result;
        }

        /// <summary>
        /// Takes the text between the "[" after the field name and the first "]" after that, then
        /// collects each quoted run inside it. For ["SwordIron", "HelmetBronze"] that yields two
        /// names. An empty pair of quotes is skipped because its closing quote comes right after
        /// the opening one.
        /// </summary>
        private static string[] ExtractStringArray(string json, string field, int startIdx)
        {
            List<string> result = new List<string>();
            string pattern = $"\"{field}\": [";
            int start = json.IndexOf(pattern, startIdx);
            if (start < 0 || start > startIdx + 2000) return result.ToArray();
            start += pattern.Length;
            int end = json.IndexOf("]", start);
            if (end < 0) return result.ToArray();

            string section = json.Substring(start, end - start);
            int itemStart = 0;
            while ((itemStart = section.IndexOf("\"", itemStart)) >= 0)
            {
                int itemEnd = itemStart + 1;  // Skip opening quote
                int closeQuote = section.IndexOf("\"", itemEnd);
                if (closeQuote > itemEnd)
                {
                    result.Add(section.Substring(itemEnd, closeQuote - itemEnd));
                }
                itemStart = closeQuote + 1;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Splits the bracketed section on commas, trims each piece and keeps only pieces that
        /// parse as long. An empty [] yields an empty list because the single empty piece fails to
        /// parse.
        /// </summary>
        private static List<long> ExtractLongArray(string json, string field, int startIdx)
        {
            var result = new List<long>();
            string pattern = $"\"{field}\": [";
            int start = json.IndexOf(pattern, startIdx);
            if (start < 0 || start > startIdx + 2000) return result;
            start += pattern.Length;
            int end = json.IndexOf("]", start);
            if (end < 0) return result;

            string section = json.Substring(start, end - start);
            string[] items = section.Split(',');
            foreach (string item in items)
            {
                if (long.TryParse(item.Trim(), out long val))
                {
                    result.Add(val);
                }
            }
            return result;
        }
    }
}
