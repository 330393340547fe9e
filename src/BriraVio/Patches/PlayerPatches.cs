/*
 * Harmony patches that hook player, creature, UI and network methods to run a territory system for
 * the local game client and server. The local player's cell changes and teleports go to the server
 * through LandlordRPC, item pickups lose a share to a territory or debt loot tax, creature deaths
 * feed boss, objective, tribute and vault-key handling, and new creatures gain stars from the
 * global debt. Most patches read shared state from TerritoryManager.Instance.Data, act only for
 * Player.m_localPlayer, and return early when a singleton is missing. Prefixes that return false
 * skip the original game method, and the rest let it run. TollManager.SuppressCenterMessages is
 * read by both the PvP lock and the message patches, so toll code can switch PvP on without the
 * usual center message.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using BriraVio.Data;
using BriraVio.Utils;
using BriraVio.Core;
using BriraVio.Network;

namespace BriraVio.Patches
{
    [HarmonyPatch]
    public static class PlayerPatches
    {
        /// <summary>
        /// Last visual grid cell seen for the local player. It is null after a spawn, so the next
        /// check always counts as a change.
        /// </summary>
        private static Vector2i? _lastGrid = null;
        /// <summary>
        /// Seconds since the last cell check, advanced by Time.deltaTime on each local Update.
        /// </summary>
        private static float _positionReportTimer = 0f;
        /// <summary>
        /// Cell checks run at most once per this many seconds. At 60 frames per second, about 60
        /// Updates pass between checks.
        /// </summary>
        private const float PositionReportInterval = 1f;
        /// <summary>
        /// Set again on every local spawn. While it is true, the next cell seen is only stored, not
        /// sent.
        /// </summary>
        private static bool _skipFirstReport = true; // Skip first report after spawn

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void Player_Update_Postfix(Player __instance)
        {
            // The postfix runs for every Player's Update. Only the local player's own character
            // reports, and only while this client owns it.
            if (__instance != Player.m_localPlayer) return;
            if (!__instance.IsOwner()) return;

            // The timer is reset to zero rather than reduced by the interval, so any time past one
            // second is dropped.
            _positionReportTimer += Time.deltaTime;
            if (_positionReportTimer < PositionReportInterval) return;
            _positionReportTimer = 0f;

            Vector3 pos = __instance.transform.position;
            // Reports follow the visual grid cell, not the raw position, so moving inside one cell
            // sends nothing.
            Vector2i currentGrid = GridUtils.WorldToVisualGrid(pos);

            // A null last cell also counts as a change, which is the case right after a spawn.
            if (_lastGrid == null || _lastGrid.Value != currentGrid)
            {
                // The first cell after a spawn is kept as the baseline and nothing is sent, so
                // loading in inside a territory does not count as entering it.
                if (_skipFirstReport)
                {
                    Plugin.Log.LogInfo($"Skipping first position report at cell ({currentGrid.x}, {currentGrid.y})");
                    _skipFirstReport = false;
                    _lastGrid = currentGrid;
                    return; // Don't trigger toll on first report after spawn/teleport
                }

                Plugin.Log.LogInfo($"CELL CHANGED: from ({_lastGrid?.x}, {_lastGrid?.y}) to ({currentGrid.x}, {currentGrid.y})");
                _lastGrid = currentGrid;
                // The raw world position is sent, not the cell, and only on a real cell change
                // after the baseline.
                LandlordRPC.Instance?.ReportPlayerPosition(pos);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            // Remote players spawning must not reset the local player's tracking.
            if (__instance != Player.m_localPlayer) return;

            // With both reset, the first cell checked after this spawn becomes the new baseline.
            // The timer is not reset.
            _skipFirstReport = true;
            _lastGrid = null;
            // Each local spawn also asks the server for the current territory data.
            LandlordRPC.Instance?.RequestDataFromServer();
        }
    }

    [HarmonyPatch]
    public static class TeleportPatches
    {
        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        public static void Player_TeleportTo_Postfix(Player __instance, Vector3 pos)
        {
            // Only the local player's own teleports are reported.
            if (__instance != Player.m_localPlayer) return;
            // The destination is sent at once, without the one-second throttle or the first-report
            // skip, and the cached last cell is left unchanged.
            LandlordRPC.Instance?.ReportPlayerPosition(pos);
        }
    }

    /// <summary>
    /// The loot tax is worked out on the picking client. The recipient is credited through a server
    /// request, and the taxed part is removed from the stack before the game adds the item.
    /// </summary>
    [HarmonyPatch]
    public static class LootTaxPatches
    {
        // Partial-carry accumulator per player and item prefab, so fractional
        // tax on small stacks adds up over several pickups.
        private static readonly System.Collections.Generic.Dictionary<long,
            System.Collections.Generic.Dictionary<string, float>> _carry
            = new System.Collections.Generic.Dictionary<long,
                System.Collections.Generic.Dictionary<string, float>>();

        /// <summary>
        /// Intercepts Humanoid.Pickup for the local player and takes the
        /// territory or debt loot tax out of the picked-up stack before the
        /// original method runs.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        [HarmonyPrefix]
        public static bool Humanoid_Pickup_Prefix(Humanoid __instance, GameObject go, ref bool __result)
        {
            // Any exception falls to the catch below, which lets the vanilla pickup run.
            try
            {
                // Humanoid.Pickup is shared by all humanoids. Only the local player is taxed, and
                // objects without an ItemDrop pass untouched.
                if (!(__instance is Player player)) return true;
                if (player != Player.m_localPlayer) return true;
                if (go == null) return true;

                ItemDrop itemDrop = go.GetComponent<ItemDrop>();
                if (itemDrop == null) return true;

                long playerId = player.GetPlayerID();
                Vector3 pos = player.transform.position;
                // The tax depends on the cell the player stands in, not on where the item lies.
                Vector2i grid = GridUtils.WorldToVisualGrid(pos);

                // Find the territory's loot tax and who to pay it to
                Territory territory = TerritoryManager.Instance?.GetTerritory(grid);
                // These defaults mean untaxed: zero percent and recipient id 0. The check further
                // down treats either one as no tax.
                int taxPercent = 0;
                long taxRecipientId = 0;
                string taxRecipientName = "";

                // Territory tax first (exempt allies pay nothing)
                if (territory != null && !territory.IsExemptFromToll(playerId) && territory.LootTaxPercent > 0)
                {
                    // A territory owner may set a loot tax. Players exempt from its toll skip this
                    // branch.
                    taxPercent = territory.LootTaxPercent;
                    taxRecipientId = territory.OwnerPlayerId;
                    taxRecipientName = territory.OwnerName;
                }

                // Then check debt (takes over if its rate is higher)
                if (TerritoryManager.Instance?.Data != null &&
                    TerritoryManager.Instance.Data.Debts.TryGetValue(playerId, out var debt))
                {
                    // A player exempt from the toll of the territory they stand in is also spared
                    // the debt tax there. Outside any territory, the debt tax applies whenever it
                    // is positive.
                    bool exempt = territory != null && territory.IsExemptFromToll(playerId);
                    int debtTax = debt.VassalLootPercent;
                    // The comparison is strict. With territory 30% and debt 30%, the territory
                    // owner keeps the tax. With territory 10% and debt 30%, the creditor gets 30%.
                    if (!exempt && debtTax > taxPercent)
                    {
                        taxPercent = debtTax;
                        taxRecipientId = debt.CreditorPlayerId;
                        taxRecipientName = debt.CreditorName;
                    }
                }

                // Not taxed here → vanilla
                if (taxPercent <= 0 || taxRecipientId == 0) return true;

                ItemDrop.ItemData itemData = itemDrop.m_itemData;
                // Items without shared data cannot be named or keyed, so they are picked up
                // untaxed.
                if (itemData?.m_shared == null) return true;

                // Item already credited elsewhere — don't tax it again.
                if (RenriVan.Episode3.Capital.Player_Pickup_HaulPatch.IsAlreadyCredited(itemData)) return true;

                // A stack of 0 or less is taxed as if it held one item.
                int stackSize = Mathf.Max(1, itemData.m_stack);
                string localizedName = itemData.m_shared.m_name ?? "item";
                // The display name is the localized token when Localization is loaded, and the raw
                // token otherwise. The carry and the RPC use the drop prefab name, falling back to
                // the token.
                string taxedItemName = Localization.instance?.Localize(localizedName) ?? localizedName;
                string prefabName = itemData.m_dropPrefab?.name ?? localizedName;

                // Partial-stack carry: small piles must still pay out at the
                // stated rate. Persistent remainder per player+prefab; the taken
                // amount never exceeds what's in the stack.
                if (!_carry.TryGetValue(playerId, out var carry))
                    _carry[playerId] = carry = new System.Collections.Generic.Dictionary<string, float>();
                // A missing key leaves carried at 0.
                carry.TryGetValue(prefabName, out float carried);
                // Example at 10%: three pickups of 3 give due 0.3, 0.6 and 0.9 with nothing taken.
                // A fourth gives 1.2, so one item is taxed and 0.2 carries on.
                float due = stackSize * (taxPercent / 100f) + carried;
                // The clamp keeps the taken amount between 0 and the stack, so a large carry never
                // takes more than the current pile.
                int taxAmount = Mathf.Clamp(Mathf.FloorToInt(due), 0, stackSize);
                // No room for what is left after tax: vanilla refuses the pickup, so nothing is
                // taxed and the carry stays as it was.
                if (taxAmount < stackSize && !player.GetInventory().CanAddItem(itemData, stackSize - taxAmount)) return true;
                // The carry is stored before the zero check, so fractions build up even on pickups
                // that pay nothing.
                carry[prefabName] = due - taxAmount; // keep remainder < 1

                // Below one whole item owed, the pickup goes ahead in full.
                if (taxAmount <= 0) return true; // nothing owed yet, vanilla pickup

                Plugin.Log.LogInfo($"LOOT TAX: {taxedItemName} x{taxAmount} (of {stackSize}) taxed at {taxPercent}% -> {taxRecipientName}");

                // The recipient id, prefab, display name, amount and payer id go to the server.
                // Removing the items is done locally below.
                LandlordRPC.Instance?.ReportLootTax(taxRecipientId, prefabName, taxedItemName, taxAmount, playerId);

                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.TopLeft,
                    $"<color=#ff4444>Loot taxed: {taxedItemName} x{taxAmount} -> {taxRecipientName}</color>");

                // The event is also written to the local tax history with its rate and prefab.
                TaxHistory.RecordLootTaxed(taxedItemName, taxAmount, taxRecipientName, taxPercent, prefabName);

                // Spawn a small effect at the drop to signal the tax
                try
                {
                    // The names are tried in order, and only the first prefab found in ZNetScene
                    // is spawned. If none exists, no effect appears, and effect errors never stop
                    // the tax.
                    string[] sfxNames = { "vfx_coin_pile_destroyed", "vfx_PickUp", "vfx_coin_stack_destroyed" };
                    foreach (string n in sfxNames)
                    {
                        GameObject sfxPrefab = ZNetScene.instance?.GetPrefab(n);
                        if (sfxPrefab != null)
                        {
                            Object.Instantiate(sfxPrefab, go.transform.position, Quaternion.identity);
                            break;
                        }
                    }
                }
                catch { }

                // Whole stack taxed: destroy the ground drop, nothing is picked up.
                if (taxAmount >= stackSize)
                {
                    // A networked drop is destroyed through its valid ZNetView. Otherwise the
                    // GameObject is destroyed only on this client.
                    ZNetView netView = go.GetComponent<ZNetView>();
                    if (netView != null && netView.IsValid())
                        netView.Destroy();
                    else
                        Object.Destroy(go);

                    // Setting __result to false and returning false tells the caller nothing was
                    // picked up, and the original method is skipped.
                    __result = false;
                    return false;
                }

                // Partial tax: reduce the stack and let the original pick up the rest.
                itemData.m_stack -= taxAmount;
                // Partial example: a stack of 10 at 25% with no carry gives due 2.5, a tax of 2
                // and a carry of 0.5. The original method then picks up 8.
                return true;
            }
            catch (System.Exception ex)
            {
                // Errors are logged with their stack trace, and the pickup then runs as vanilla.
                Plugin.Log.LogError($"LOOT TAX ERROR: {ex.Message}\n{ex.StackTrace}");
                return true; // never break pickups over our own bug
            }
        }
    }

    [HarmonyPatch]
    public static class BossKillPatches
    {
        // Detect boss kills via Character.OnDeath postfix
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        public static void Character_OnDeath_BossCheck_Postfix(Character __instance)
        {
            // This postfix runs for every character death seen on this machine, and deaths of
            // players are ignored.
            if (__instance == null) return;
            if (__instance.IsPlayer()) return;

            // Clean prefab name (Unity adds " (Clone)" to instantiated objects)
            string prefabName = GetCleanPrefabName(__instance.gameObject);
            if (string.IsNullOrEmpty(prefabName)) return;

            // Check if it's a boss (case-insensitive comparison)
            bool isBoss = false;
            // The cleaned name is matched against the boss prefab list, ignoring case.
            foreach (var bossPrefab in LandlordData.AllBossPrefabs)
            {
                if (prefabName.Equals(bossPrefab, System.StringComparison.OrdinalIgnoreCase))
                {
                    isBoss = true;
                    break;
                }
            }
            if (!isBoss) return;

            // Only track boss kills by local player (they'll report to server)
            Player localPlayer = Player.m_localPlayer;
            // With no local player, no report is made.
            if (localPlayer != null)
            {
                // Check if player is close enough to have likely killed the boss
                // (within 100m of the boss death position)
                Vector3 bossPos = __instance.transform.position;
                float distance = Vector3.Distance(localPlayer.transform.position, bossPos);

                // Only distance is checked here. The local player is treated as the killer when
                // under 100 units from the boss at its death, and the server receives only the
                // prefab name.
                if (distance < 100f)
                {
                    // Report boss kill to server - server will validate and track
                    LandlordRPC.Instance?.ReportBossKill(prefabName);
                    Plugin.Log.LogInfo($"Boss kill reported: {localPlayer.GetPlayerName()} killed {prefabName}");
                }
            }
        }

        /// <summary>
        /// Cuts the name at "(Clone)" and trims spaces, so "Boss(Clone)" gives "Boss". A name that
        /// starts with "(Clone)" has index 0 and is kept whole, and a null object gives an empty
        /// string.
        /// </summary>
        private static string GetCleanPrefabName(GameObject obj)
        {
            if (obj == null) return "";
            string name = obj.name;
            int cloneIndex = name.IndexOf("(Clone)");
            if (cloneIndex > 0)
            {
                name = name.Substring(0, cloneIndex);
            }
            return name.Trim();
        }
    }

    [HarmonyPatch]
    public static class TraderPatches
    {
        private static GameObject _permitButton;

        [HarmonyPatch(typeof(StoreGui), "Show")]
        [HarmonyPostfix]
        public static void StoreGui_Show_Postfix(StoreGui __instance)
        {
        }

        [HarmonyPatch(typeof(StoreGui), "Hide")]
        [HarmonyPostfix]
        public static void StoreGui_Hide_Postfix()
        {
        }

        private static void CreatePermitButton(StoreGui storeGui)
        {
        }

        private static void OnBuyPermit(StoreGui storeGui)
        {
        }
    }

    [HarmonyPatch]
    public static class ObjectivePatches
    {
        /// <summary>
        /// Maps a character's Unity instance id to the player id of the last player who damaged it.
        /// The entry is read and removed on death.
        /// </summary>
        private static Dictionary<int, long> _lastAttackers = new Dictionary<int, long>();

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        public static void Character_RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            ZDOID? attacker = hit?.m_attacker;
            if (attacker != ZDOID.None)
            {
                // The attacker ZDOID is resolved to a loaded object. Non-player attackers and
                // objects not found leave the existing entry as it was.
                GameObject attackerObj = ZNetScene.instance?.FindInstance(hit.m_attacker);
                if (attackerObj != null)
                {
                    Player player = attackerObj.GetComponent<Player>();
                    if (player != null)
                    {
                        int instanceId = __instance.GetInstanceID();
                        // This overwrites any earlier attacker, so credit goes to the latest
                        // player to land a hit.
                        _lastAttackers[instanceId] = player.GetPlayerID();
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        public static void Character_OnDeath_Postfix(Character __instance)
        {
            if (__instance == null) return;
            if (__instance.IsPlayer()) return;

            int instanceId = __instance.GetInstanceID();
            // A creature never damaged by a player has no entry and skips all kill handling,
            // including key drops.
            if (!_lastAttackers.TryGetValue(instanceId, out long killerId)) return;

            // The entry is removed once used, so a death is counted once.
            _lastAttackers.Remove(instanceId);

            string prefabName = GetPrefabName(__instance.gameObject);
            Player localPlayer = Player.m_localPlayer;
            // Objective and tribute progress is sent only when the recorded killer is this
            // client's player.
            bool isLocalPlayerKill = localPlayer != null && localPlayer.GetPlayerID() == killerId;

            // Check killer's territories for kill objectives
            if (isLocalPlayerKill)
            {
                LandlordData data = TerritoryManager.Instance?.Data;
                if (data != null)
                {
                    // Only territories the killer owns are scanned. Each open KillMonsters
                    // objective with a matching prefab gets one progress request for this kill.
                    List<Territory> playerTerritories = data.GetPlayerTerritories(killerId);
                    foreach (var territory in playerTerritories)
                    {
                        if (territory.Objectives != null)
                        {
                            foreach (var obj in territory.Objectives)
                            {
                                if (obj == null || obj.IsComplete) continue;
                                if (obj.Type != ObjectiveType.KillMonsters) continue;

                                if (obj.TargetPrefab.Equals(prefabName, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    // Shown before the request: on a listen host the server adds the kill to this
                                    // same objective at once.
                                    MessageHud.instance?.ShowMessage(
                                        MessageHud.MessageType.TopLeft,
                                        $"Kill progress: {obj.CurrentAmount + 1}/{obj.RequiredAmount} {obj.TargetDisplayName}");
                                    LandlordRPC.Instance?.RequestObjectiveProgress(killerId, territory.GridPosition, prefabName, 1);
                                }
                            }
                        }

                        // Legacy single objective support
                        if (territory.CurrentObjective != null && !territory.CurrentObjective.IsComplete &&
                            territory.CurrentObjective.Type == ObjectiveType.KillMonsters &&
                            territory.CurrentObjective.TargetPrefab.Equals(prefabName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // The single CurrentObjective field is checked on its own, apart from
                            // the Objectives list above, and sends its own request when it
                            // matches.
                            LandlordRPC.Instance?.RequestObjectiveProgress(killerId, territory.GridPosition, prefabName, 1);
                        }
                    }
                }
            }

            // Global Tribute kill tracking
            if (isLocalPlayerKill)
            {
                try
                {
                    LandlordData dataT = TerritoryManager.Instance?.Data;
                    GlobalTribute tribute = dataT?.CurrentTribute;
                    // A tribute match needs a non-empty target equal to the prefab name, ignoring
                    // case. Each match contributes 1.
                    if (tribute != null && tribute.Type == ObjectiveType.KillMonsters)
                    {
                        string target = tribute.TargetPrefab ?? "";
                        bool match = !string.IsNullOrEmpty(target)
                                     && target.Equals(prefabName, System.StringComparison.OrdinalIgnoreCase);
                        Plugin.Log.LogInfo($"[TributeKill] killed prefab='{prefabName}' vs tribute target='{target}' match={match}");
                        if (match)
                        {
                            LandlordRPC.Instance?.RequestContributeTribute(1);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"Tribute kill tracking error: {ex.Message}");
                }
            }

            // Vault Key drops
            try
            {
                // Random.Range with int arguments excludes the upper bound, so 0 comes up once in
                // 200 on average. The roll happens for any death with a recorded player attacker.
                if (UnityEngine.Random.Range(0, 200) == 0) // 1 in 200 chance per kill
                {
                    // keyTier falls in 0–99. Values 0–69 give Bronze (70%), 70–94 Silver (25%) and
                    // 95–99 Gold (5%).
                    int keyTier = UnityEngine.Random.Range(0, 100);
                int foundTier;
                string foundTierName;
                if (keyTier < 70) { foundTier = 0; foundTierName = "Bronze"; }
                else if (keyTier < 95) { foundTier = 1; foundTierName = "Silver"; }
                else { foundTier = 2; foundTierName = "Gold"; }

                if (isLocalPlayerKill)
                {
                    // Local player - add directly (with stacking logic)
                    Inventory inv = localPlayer.GetInventory();
                    // When AddKeyToInventory returns false, the tier's prefab from ObjectDB is
                    // spawned half a unit above the player instead.
                    if (VaultKeySetup.AddKeyToInventory(inv, foundTier))
                    {
                        MessageHud.instance?.ShowMessage(
                            MessageHud.MessageType.TopLeft,
                            $"<color=#ffd700>You found a {foundTierName} Vault Key!</color>");
                        Plugin.Log.LogInfo($"Player {killerId} found a {foundTierName} Key!");
                    }
                    else
                    {
                        // Fallback - drop on ground (inventory full)
                        GameObject keyPrefab = ObjectDB.instance?.GetItemPrefab(VaultKeySetup.PrefabNames[foundTier]);
                        if (keyPrefab != null)
                        {
                            GameObject keyDrop = UnityEngine.Object.Instantiate(keyPrefab,
                                localPlayer.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                            keyDrop.SetActive(true);
                            MessageHud.instance?.ShowMessage(
                                MessageHud.MessageType.TopLeft,
                                $"<color=#ffd700>A {foundTierName} Vault Key dropped on the ground!</color>");
                            Plugin.Log.LogInfo($"Player {killerId} found a {foundTierName} Key (dropped on ground - inventory full)");
                        }
                    }
                }
                else
                {
                    // Remote player - use RPC to deliver the key to their inventory
                    long peerId = FindPeerForPlayer(killerId);
                    // A key for a player on another peer is sent as a routed RPC carrying only the
                    // tier index. A peer id of 0 means no connected peer was found to own that
                    // player's character.
                    if (peerId != 0)
                    {
                        ZPackage rewardPkg = new ZPackage();
                        rewardPkg.Write(foundTier);
                        ZRoutedRpc.instance?.InvokeRoutedRPC(peerId, "BriraVio_GiveVaultKey", rewardPkg);
                        Plugin.Log.LogInfo($"Server: sent {foundTierName} Key to player {killerId} via RPC (peer {peerId})");
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"Server: could not find peer for player {killerId} to deliver {foundTierName} Key");
                    }
                }
                }
            }
            catch (System.Exception keyEx)
            {
                Plugin.Log.LogError($"Key drop error: {keyEx.Message}");
            }
        }

        /// <summary>
        /// Finds a peer by locating the player's character among loaded players and comparing its
        /// owner with each peer's uid. Returns 0 when ZNet is absent or nothing matches, and checks
        /// peers times players pairs.
        /// </summary>
        private static long FindPeerForPlayer(long playerId)
        {
            if (ZNet.instance == null) return 0;

            var peers = ZNet.instance.GetPeers();
            foreach (var peer in peers)
            {
                // Check if this peer owns the player character
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player.GetPlayerID() == playerId && player.GetOwner() == peer.m_uid)
                        return peer.m_uid;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same "(Clone)" stripping as GetCleanPrefabName. An empty result matches no objective or
        /// tribute target.
        /// </summary>
        private static string GetPrefabName(GameObject obj)
        {
            if (obj == null) return "";
            string name = obj.name;
            int cloneIndex = name.IndexOf("(Clone)");
            if (cloneIndex > 0)
            {
                name = name.Substring(0, cloneIndex);
            }
            return name.Trim();
        }
    }

    [HarmonyPatch]
    public static class PvPLockPatches
    {
        // Block disabling PvP when in an enforced PvP territory
        [HarmonyPatch(typeof(Player), "SetPVP")]
        [HarmonyPrefix]
        public static bool Player_SetPVP_Prefix(Player __instance, bool enabled)
        {
            // Only the local player's toggle is checked, and turning PvP on is never blocked.
            if (__instance != Player.m_localPlayer) return true;

            // Don't block PvP toggle during toll processing (we set it ourselves)
            if (TollManager.SuppressCenterMessages) return true;

            // While SuppressCenterMessages is set, the checks above let any toggle through.
            // Otherwise only attempts to switch PvP off reach this point.
            if (!enabled)
            {
                // Player is trying to turn OFF PvP
                Vector3 pos = __instance.transform.position;
                Vector2i grid = BriraVio.Utils.GridUtils.WorldToVisualGrid(pos);
                Territory territory = TerritoryManager.Instance?.GetTerritory(grid);

                // A toggle is blocked only inside a territory with enforced PvP, for players not
                // exempt from its toll, judged by the cell under the player.
                if (territory != null && territory.IsPvPEnabled && !territory.IsExemptFromToll(__instance.GetPlayerID()))
                {
                    MessageHud.instance?.ShowMessage(
                        MessageHud.MessageType.Center,
                        "<color=#ff4444>PvP is enforced in this territory!</color>");

                    // Returning false keeps the current PvP state and skips the original method.
                    return false; // Block the toggle
                }
            }

            return true;
        }
    }

    /// <summary>
    /// While TollManager.SuppressCenterMessages is set, Center messages are dropped from both
    /// MessageHud.ShowMessage and Player.Message. The UpdateMessage prefix scales dt by 0.7, so
    /// every message lasts about 1.43 times as long.
    /// </summary>
    [HarmonyPatch]
    public static class MessagePatches
    {
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        [HarmonyPrefix]
        public static bool MessageHud_ShowMessage_Prefix(MessageHud.MessageType type)
        {
            // Block "PvP on" center message - only for toll processing
            if (type == MessageHud.MessageType.Center && TollManager.SuppressCenterMessages)
            {
                return false; // Block this message
            }

            // All other messages show normally
            return true;
        }

        // Also block Player.Message for center messages during toll processing
        [HarmonyPatch(typeof(Player), "Message")]
        [HarmonyPrefix]
        public static bool Player_Message_Prefix(MessageHud.MessageType type)
        {
            // Other message types pass even while suppression is on.
            if (type == MessageHud.MessageType.Center && TollManager.SuppressCenterMessages)
            {
                return false;
            }
            return true;
        }

        // Patch messages to make them linger slightly longer
        [HarmonyPatch(typeof(MessageHud), "UpdateMessage")]
        [HarmonyPrefix]
        public static void MessageHud_UpdateMessage_Prefix(ref float dt)
        {
            // Slow down message timer by 30% so messages stay on screen longer
            dt *= 0.7f;
        }
    }

    [HarmonyPatch]
    public static class SaveLoadPatches
    {
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        public static void ZNet_Shutdown_Prefix()
        {
            // Territory data is saved before VoronoiGrid is reset, and both run before ZNet's own
            // shutdown.
            TerritoryManager.Instance?.SaveData();
            Utils.VoronoiGrid.Reset();
        }

        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        [HarmonyPostfix]
        public static void Game_SavePlayerProfile_Postfix()
        {
            // Territory data is saved with each profile save only where ZNet reports a server, so
            // pure clients do not write it.
            if (ZNet.instance?.IsServer() == true)
            {
                TerritoryManager.Instance?.SaveData();
            }
        }
    }

    [HarmonyPatch]
    public static class MinimapPatches
    {
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        [HarmonyPostfix]
        public static void Minimap_UpdateExplore_Postfix(Minimap __instance)
        {
        }
    }

    [HarmonyPatch]
    public static class ChatPatches
    {
        // Hook into console commands (F1 console) which is more reliable
        [HarmonyPatch(typeof(Terminal), "Awake")]
        [HarmonyPostfix]
        public static void Terminal_Awake_Postfix()
        {
            new Terminal.ConsoleCommand("landlord", "Landlord system commands", delegate(Terminal.ConsoleEventArgs args)
            {
                // The "/" prefix rebuilds the chat form, so parts[1] is the subcommand.
                // Args[0] is the command word itself, so a bare "landlord" gives one part and the help.
                ProcessLandlordCommand("/" + string.Join(" ", args.Args));
            });

            // paydebt and withdraw ignore any arguments and send their request straight to the
            // server.
            new Terminal.ConsoleCommand("paydebt", "Pay off your debt", delegate(Terminal.ConsoleEventArgs args)
            {
                LandlordRPC.Instance?.RequestPayDebt();
            });

            new Terminal.ConsoleCommand("withdraw", "Withdraw accumulated income", delegate(Terminal.ConsoleEventArgs args)
            {
                LandlordRPC.Instance?.RequestWithdrawIncome();
            });
        }

        /// <summary>
        /// Example: "landlord forgive 123" arrives as "/landlord forgive 123", so parts[1] is
        /// "forgive" and parts[2] is "123". Subcommands are matched in lower case.
        /// </summary>
        private static void ProcessLandlordCommand(string text)
        {
            string[] parts = text.Split(' ');
            if (parts.Length < 2)
            {
                ShowHelp();
                return;
            }

            string command = parts[1].ToLower();

            switch (command)
            {
                case "help":
                    ShowHelp();
                    break;

                case "status":
                    ShowStatus();
                    break;

                case "forgive":
                    // A missing or non-numeric id does nothing and prints nothing.
                    if (parts.Length >= 3 && long.TryParse(parts[2], out long targetId))
                    {
                        LandlordRPC.Instance?.RequestForgiveDebt(targetId);
                    }
                    break;

                case "cleartrialrun":
                    ClearTrialRun();
                    break;

                default:
                    Console.instance?.Print($"Unknown command: {command}");
                    break;
            }
        }

        private static void ClearTrialRun()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("No local player found");
                return;
            }

            // The check comes first so the console can say when there was nothing to remove.
            if (TollManager.Instance?.HasTrialRunProtection(player) == true)
            {
                TollManager.Instance?.RemoveTrialRunProtection(player);
                Console.instance?.Print("Trial Run protection removed!");
            }
            else
            {
                Console.instance?.Print("You don't have Trial Run protection");
            }
        }

        private static void ShowHelp()
        {
            Console.instance?.Print("Landlord Commands:");
            Console.instance?.Print("  landlord help - Show this help");
            Console.instance?.Print("  landlord status - Show your landlord status");
            Console.instance?.Print("  landlord cleartrialrun - Remove Trial Run protection");
            Console.instance?.Print("  paydebt - Pay off your debt");
            Console.instance?.Print("  withdraw - Withdraw all accumulated income");
            Console.instance?.Print("  Press F4 to open the Landlord HUD");
        }

        private static void ShowStatus()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            long playerId = player.GetPlayerID();
            var data = TerritoryManager.Instance?.Data;
            if (data == null)
            {
                Console.instance?.Print("Landlord system not loaded");
                return;
            }

            var territories = data.GetPlayerTerritories(playerId);
            int permits = data.PlayerPermitCounts.TryGetValue(playerId, out var p) ? p : 0;

            Console.instance?.Print("=== Landlord Status ===");
            // Shows owned territories against GetMaxTerritories, falling back to the config
            // maximum if the data is gone.
            Console.instance?.Print($"Territories owned: {territories.Count}/{TerritoryManager.Instance?.Data?.GetMaxTerritories(playerId) ?? LandlordConfig.MaxTerritoriesPerPlayer.Value}");
            Console.instance?.Print($"Permits used: {permits}");

            // Sums AccumulatedIncome over the owned territories while printing each one.
            int totalIncome = 0;
            foreach (var t in territories)
            {
                totalIncome += t.AccumulatedIncome;
                Console.instance?.Print($"  {t.GridPosition}: {t.GetDominantBiomeName()} - Income: {t.AccumulatedIncome}");
            }
            Console.instance?.Print($"Total pending income: {totalIncome} coins");

            // The debt is read through TollManager and shows escalation state, with the vassal
            // loot percent once escalated.
            var debt = TollManager.Instance?.GetPlayerDebt(playerId);
            if (debt != null)
            {
                Console.instance?.Print($"<color=red>IN DEBT: {debt.Amount} coins to {debt.CreditorName}</color>");
                if (debt.IsEscalated)
                    Console.instance?.Print($"<color=red>VASSAL - {debt.VassalLootPercent}% loot redirected!</color>");
                else
                    Console.instance?.Print($"<color=red>Escalation in: {debt.GetTimeRemainingString()} (then {30}% loot)</color>");
            }

            int bossKills = TerritoryManager.Instance?.Data?.GetBossKillCount(playerId) ?? 0;
            // The limit is shown as 3 if the data is unavailable.
            int maxTerritories = TerritoryManager.Instance?.Data?.GetMaxTerritories(playerId) ?? 3;
            Console.instance?.Print($"Boss kills: {bossKills} | Max territories: {maxTerritories}");

            if (TerritoryManager.Instance?.Data?.IsEmperor(playerId) == true)
                Console.instance?.Print($"<color=#ffd700>*** EMPEROR ***</color>");

            int globalDebt = TerritoryManager.Instance?.Data?.GlobalDebt ?? 0;
            // This star bonus comes from the same GetStarLevelBonus call that CreatureStarPatches
            // adds to new creatures.
            int bonusStars = TerritoryManager.Instance?.Data?.GetStarLevelBonus() ?? 0;
            Console.instance?.Print($"<color=orange>Global Debt: {globalDebt} coins (+{bonusStars} monster stars)</color>");
        }
    }

    // Monster star level scaling based on live Global Debt, added to a creature
    // once when it starts (server only, capped by config).
    [HarmonyPatch]
    public static class CreatureStarPatches
    {
        [HarmonyPatch(typeof(Character), "Start")]
        [HarmonyPostfix]
        public static void Character_Start_Postfix(Character __instance)
        {
            try
            {
                if (__instance.IsPlayer()) return;
                if (__instance.IsTamed()) return; // never scale companions
                // Only the server applies the bonus, and players and tamed creatures are never
                // raised.
                if (!(ZNet.instance?.IsServer() == true)) return; // SetLevel is a server-authority op

                int bonus = TerritoryManager.Instance?.Data?.GetStarLevelBonus() ?? 0;
                if (bonus <= 0) return;

                ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                // The flag lives in the creature's ZDO, so a creature whose object is created
                // again from the same ZDO is not raised a second time.
                if (zdo != null && zdo.GetBool("BriraVio_DebtStarsApplied")) return;

                int currentLevel = __instance.GetLevel();
                int cap = LandlordConfig.MaxDebtStarBonus?.Value ?? 10;
                // Example with cap 10: level 2 plus a bonus of 3 becomes 5, and level 9 plus 3
                // becomes 10. A creature already at or above the cap is left alone, and no flag is
                // set.
                int newLevel = System.Math.Min(currentLevel + bonus, cap);
                if (newLevel > currentLevel)
                {
                    __instance.SetLevel(newLevel);
                    // The flag is stored only when the level changed and a ZDO exists.
                    zdo?.Set("BriraVio_DebtStarsApplied", true);
                }
            }
            catch
            {
                // Silently fail - don't break character start
            }
        }
    }

}
