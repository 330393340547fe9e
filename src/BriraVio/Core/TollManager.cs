/*
 * Charges players a toll each time they move into a new grid cell, and manages the debts that
 * arise when they cannot pay. CheckPlayerPosition is the entry point. It skips spawn-protection
 * and out-of-bounds cells, sets the player's PvP from the entered territory, and then takes one of
 * two paths. Claimed cells charge the territory's own toll and turn any shortfall into a personal
 * debt owed to the owner. Unclaimed cells charge a per-cell toll and add any shortfall to a shared
 * global debt. The player's last cell, per-cell cooldowns and saved PvP states live in this
 * instance's dictionaries. Debts, tax logs and global debt live in TerritoryManager.Instance.Data,
 * and every change to that data is followed by MarkDirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BriraVio.Utils;
using BriraVio.Data;
using BriraVio.Network;

namespace BriraVio.Core
{
    /// <summary>
    /// Scene singleton. It tracks the last cell per player id (null means no cell is tracked). It
    /// keeps toll cooldowns in a dictionary keyed by a "player_x_y" string, and it saves each
    /// player's own PvP setting while that setting is being forced. All three maps live only in
    /// memory.
    /// </summary>
    public class TollManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the first instance to run Awake, and cleared in OnDestroy only by that same
        /// instance.
        /// </summary>
        public static TollManager Instance { get; private set; }

        // Per-cell-entering toll: track each player's last known grid cell
        private Dictionary<long, Vector2i?> _playerCurrentTerritories = new Dictionary<long, Vector2i?>();

        // Toll cooldown: player → grid cell → last-toll-time (UTC)
        private Dictionary<string, DateTime> _tollCooldowns = new Dictionary<string, DateTime>();

        // PvP-by-territory: player → original PvP state before forcing
        private Dictionary<long, bool> _originalPvPState = new Dictionary<long, bool>();

        /// <summary>
        /// Matched against the status effect object's name, not its display name (m_name).
        /// ApplyTrialRunProtection sets this name, and the lookup methods compare against it.
        /// </summary>
        public const string TrialRunEffectName = "dratania_trialrun";

        // Server-side: record a tax event and push it to all clients
        private static void RecordTollTaxEventServer(long playerId, string playerName, TaxEventType type, string message, string prefab, int amount, string otherParty)
        {
            // Adds the event to the player's own log only for a nonzero id, but always adds it to
            // the global log. It then trims the oldest entries from index 0, so a list of 201
            // events loses exactly its first one. Failures are only logged, so a tax-log problem
            // never stops the toll flow that called this.
            try
            {
                var data = TerritoryManager.Instance?.Data;
                if (data == null) return;
                var evt = new TaxEvent(type, message, prefab, amount, otherParty);
                if (playerId != 0)
                    data.AddTaxEvent(playerId, evt);
                data.GlobalTaxHistory.Add(evt);
                // Cap global history at 200 events
                while (data.GlobalTaxHistory.Count > 200)
                    data.GlobalTaxHistory.RemoveAt(0);
                TerritoryManager.Instance?.MarkDirty();
                BriraVio.Network.LandlordRPC.Instance?.SyncAllDataToClients();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RecordTollTaxEventServer failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Raised with the payer id, the territory and the toll, and only after a claimed-territory
        /// toll was paid in coins.
        /// </summary>
        public event Action<long, Territory, int> OnTollCharged;
        public event Action<Debt> OnDebtCreated;
        /// <summary>
        /// Raised when PayDebt clears a debt, and also by ForgiveDeb and CollectDebt. The Debt
        /// passed to it can still hold a nonzero Amount.
        /// </summary>
        public event Action<Debt> OnDebtPaid;

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, so the first instance stays the one that
            // Instance points to.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }
        }

        public void CheckPlayerPosition(long playerId, string playerName, Vector3 worldPos)
        {
            Vector2i gridPos = GridUtils.WorldToVisualGrid(worldPos);
            Plugin.Log.LogInfo($"[TOLL] CheckPlayerPosition: {playerName} at world {worldPos}, grid {gridPos}");

            // Both early exits reset the tracked cell to null. The next valid cell the player
            // reaches then counts as a fresh entry, even if it is the cell they left.
            if (GridUtils.IsInSpawnProtection(gridPos))
            {
                Plugin.Log.LogInfo($"[TOLL]   -> Spawn zone territory, skipping");
                _playerCurrentTerritories[playerId] = null;
                return;
            }

            if (!GridUtils.IsWithinMapBounds(gridPos))
            {
                // Outside reachable map - nothing to do
                Plugin.Log.LogInfo($"[TOLL]   -> Outside map bounds, skipping");
                _playerCurrentTerritories[playerId] = null;
                return;
            }

            // Only act when the player steps into a new grid cell.
            _playerCurrentTerritories.TryGetValue(playerId, out var prev);
            // Only a change of cell acts. Moving within (3,4) does nothing, while stepping from
            // (3,4) to (3,5), or coming in with no tracked cell, processes (3,5).
            if (prev == null || prev.Value != gridPos)
            {
                Plugin.Log.LogInfo($"[TOLL]   -> New grid cell (prev: {prev})");
                var territory = TerritoryManager.Instance?.GetTerritory(gridPos);

                // PvP-by-territory: auto-toggle player's PvP based on whether they're
                // in enemy land with PvP enabled (and not exempt)
                EnforcePvP(playerId, territory);

                // Charge the toll of the cell just entered: to its owner, or to Odin if unclaimed
                if (territory != null)
                    ProcessTerritoryEntry(playerId, playerName, territory);
                else
                    ProcessUnclaimedTerritoryEntry(playerId, playerName, gridPos);

                // Set even when the toll was skipped for exemption, cooldown or Trial Run, so
                // staying in the cell does not re-run the checks on every call.
                _playerCurrentTerritories[playerId] = gridPos;  // ALWAYS advance
            }
        }

        private void ProcessUnclaimedTerritoryEntry(long playerId, string playerName, Vector2i gridPos)
        {
            Plugin.Log.LogInfo($"ProcessUnclaimedTerritoryEntry: {playerName} entered {gridPos}");

            // Check toll cooldown for this grid cell
            if (HasTollCooldown(playerId, gridPos))
            {
                // The cooldown check runs before the Trial Run check, so a player still in
                // cooldown gets the reset timer message instead of a silent skip.
                int remaining = GetCooldownMinutesLeft(playerId, gridPos);
                var playerCD = GetPlayerById(playerId);
                if (playerCD != null)
                    playerCD.Message(MessageHud.MessageType.TopLeft, $"<color=#88ff88>Toll paid. Resets in: {remaining}m</color>");
                return;
            }

            // Check Trial Run protection on player
            var player = GetPlayerById(playerId);
            if (player != null)
            {
                // Runs only when the player is found locally. If the player is not found,
                // TryDeductToll returns false and the toll goes to global debt.
                bool hasTrialRun = HasTrialRunProtection(player);
                Plugin.Log.LogInfo($"  -> Trial Run check: {hasTrialRun}");
                if (hasTrialRun)
                {
                    Plugin.Log.LogInfo($"  -> Player has Trial Run protection, no toll");
                    return;
                }
            }

            // Charge toll
            int toll = GridUtils.CalculateTollForCell(gridPos);
            Plugin.Log.LogInfo($"  -> Toll amount: {toll}");

            bool canPay = TryDeductToll(playerId, toll);
            RecordTollPaid(playerId, gridPos);  // Mark cooldown regardless of pay/debt

            if (canPay)
            {
                Plugin.Log.LogInfo($"  -> Toll PAID");
                ShowUnclaimedTollNotification(playerId, toll, false);
                RecordTollTaxEventServer(
                    playerId, playerName,
                    TaxEventType.TollPaid,
                    $"<color=#ffd700>{playerName}</color> traveled through unclaimed land — paid <color=#ff8844>{toll}</color> coins toll",
                    "Coin", toll, "Unclaimed");
            }
            else
            {
                Plugin.Log.LogInfo($"  -> Cannot pay - adding to GLOBAL DEBT");
                RecordTollTaxEventServer(
                    playerId, playerName,
                    TaxEventType.TollGlobalDebt,
                    $"<color=#ffd700>{playerName}</color> traveled through unclaimed land — <color=#ff4444>{toll}</color> coins added to global debt",
                    "Coin", toll, "Odin");
                // Unclaimed territory goes to global debt
                var data = TerritoryManager.Instance?.Data;
                if (data != null)
                {
                    // The star bonus is sampled before and after the debt is added, so the warning
                    // fires only when this toll pushes the bonus up (for example from 1 to 2), not
                    // on every debt added.
                    int oldStarBonus = data.GetStarLevelBonus();
                    data.AddGlobalDebt(toll, playerId, playerName);
                    int newStarBonus = data.GetStarLevelBonus();

                    Plugin.Log.LogInfo($"  -> Global debt now: {data.GlobalDebt}, star bonus: {newStarBonus}");

                    // Notify everyone if star bonus increased
                    if (newStarBonus > oldStarBonus)
                    {
                        NotifyGlobalDebtIncrease(newStarBonus);
                    }

                    TerritoryManager.Instance?.MarkDirty();
                }
                // Called after AddGlobalDebt, so the total shown already includes this toll.
                ShowUnclaimedTollNotification(playerId, toll, true);
            }
        }

        private void ShowUnclaimedTollNotification(long playerId, int amount, bool addedToGlobalDebt)
        {
            // A plain local message, shown only when the player object is found in
            // Player.GetAllPlayers.
            var player = GetPlayerById(playerId);
            if (player == null) return;

            string message;
            if (addedToGlobalDebt)
            {
                int debt = TerritoryManager.Instance?.Data?.GlobalDebt ?? 0;
                message = $"<color=#ff6666>{amount} coins toll added to global debt ({debt} total)</color>";
            }
            else
            {
                message = $"<color=#ffcc66>{amount} coins toll deducted</color>";
            }

            player.Message(MessageHud.MessageType.Center, message);
        }

        private void NotifyGlobalDebtIncrease(int newStarBonus)
        {
            string message = $"<color=#ff0000>WARNING: Global Debt has increased!</color>\n" +
                           $"<color=#ff6666>Monsters are now +{newStarBonus} star levels stronger!</color>\n" +
                           $"<color=#ffcc00>Pay off debt to reduce difficulty!</color>";

            // Broadcast to every player returned by Player.GetAllPlayers, not just the one who
            // caused the increase.
            foreach (var p in Player.GetAllPlayers())
            {
                p.Message(MessageHud.MessageType.Center, message);
            }
        }

        public void ProcessPortalEntry(long playerId, string playerName, Vector3 destination)
        {
            // Reset tracking before processing - portal means player could be anywhere
            _playerCurrentTerritories[playerId] = null;
            // After the reset, the destination cell always counts as new, even when it has the
            // same coordinates as the cell the player portaled from.
            CheckPlayerPosition(playerId, playerName, destination);
        }

        /// <summary>
        /// The checks run in this order: exemption first (with no message and no cooldown), then
        /// cooldown, then Trial Run. Only after all three pass is the territory's toll charged.
        /// </summary>
        private void ProcessTerritoryEntry(long playerId, string playerName, Territory territory)
        {
            // Check if player is exempt
            if (territory.IsExemptFromToll(playerId))
                return;

            // Check toll cooldown for this grid cell
            if (HasTollCooldown(playerId, territory.GridPosition))
            {
                int remaining = GetCooldownMinutesLeft(playerId, territory.GridPosition);
                var player = GetPlayerById(playerId);
                if (player != null)
                    player.Message(MessageHud.MessageType.TopLeft, $"<color=#88ff88>Toll paid. Resets in: {remaining}m</color>");
                return;
            }

            // Check Trial Run protection
            var playerTrial = GetPlayerById(playerId);
            if (playerTrial != null && HasTrialRunProtection(playerTrial))
            {
                return;  // Player has Trial Run immunity, skip toll
            }

            int toll = territory.CalculateToll();
            // Coins are either deducted in full or not at all. On a shortfall, the whole toll
            // becomes debt and nothing is taken from the inventory.
            bool canPay = TryDeductToll(playerId, toll);
            RecordTollPaid(playerId, territory.GridPosition);  // Mark cooldown regardless of pay/debt

            if (canPay)
            {
                // Report income to owner via server
                LandlordRPC.Instance?.ReportTollIncome(
                    territory.GridPosition.x,
                    territory.GridPosition.y,
                    toll,
                    territory.OwnerPlayerId);

                // Trigger event
                OnTollCharged?.Invoke(playerId, territory, toll);

                // Notify payer: toll paid
                ShowTollNotification(playerId, territory, toll, false);
                {
                    // The player gets a second center message here with the owner and territory
                    // name, while ShowTollNotification sends its own message through the RPC.
                    var playerC = GetPlayerById(playerId);
                    if (playerC != null)
                        playerC.Message(MessageHud.MessageType.Center,
                            $"<color=#ffd700>- {toll} coins</color>\n<color=#aaaaaa>Toll to {territory.OwnerName} for {territory.DisplayName}</color>");
                }

                // Push tax events for both payer (overview log) and owner (income log)
                RecordTollTaxEventServer(
                    playerId, playerName,
                    TaxEventType.TollPaid,
                    $"<color=#ffd700>{playerName}</color> paid <color=#ff8844>{toll}</color> coins toll to <color=#ffd700>{territory.OwnerName}</color> for {territory.DisplayName}",
                    "Coin", toll, territory.OwnerName);
                // The second event is filed under the owner's id, so it appears in the owner's
                // income log as well as in the global log.
                RecordTollTaxEventServer(
                    territory.OwnerPlayerId, territory.OwnerName,
                    TaxEventType.TollReceived,
                    $"<color=#ffd700>{territory.OwnerName}</color> received <color=#88ff88>{toll}</color> coins toll from <color=#ff8844>{playerName}</color> at {territory.DisplayName}",
                    "Coin", toll, playerName);
            }
            else
            {
                // Player can't pay - create/add to debt
                CreateOrAddDebt(playerId, playerName, territory, toll);
                // The debt is created before the notice is sent, so the player hears of it only
                // once it is recorded.
                ShowTollNotification(playerId, territory, toll, true);
                RecordTollTaxEventServer(
                    playerId, playerName,
                    TaxEventType.TollDebt,
                    $"<color=#ffd700>{playerName}</color> owes <color=#ff4444>{toll}</color> coins debt to <color=#ffd700>{territory.OwnerName}</color> for {territory.DisplayName}",
                    "Coin", toll, territory.OwnerName);
            }
        }

        /// <summary>
        /// Works in two passes. The first pass counts coins so a short player loses nothing and
        /// gets false back. The second pass removes coins across stacks. For a toll of 60 with
        /// stacks of 30 and 50, the first stack is emptied and removed, and the second drops to 20.
        /// </summary>
        private bool TryDeductToll(long playerId, int amount)
        {
            // Find the player
            var player = GetPlayerById(playerId);
            if (player == null)
            {
                Plugin.Log.LogWarning($"TryDeductToll: Player {playerId} not found");
                return false;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                Plugin.Log.LogWarning($"TryDeductToll: Inventory null for player {playerId}");
                return false;
            }

            // Count coins in inventory (matches by name or prefab)
            int total = 0;
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                // A stack counts as coins if its shared name is the coin token, if its drop prefab
                // is named "Coins", or if its shared name contains "item_coins".
                bool isCoin = item.m_shared.m_name == "$item_coins"
                           || (item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins")
                           || (item.m_shared.m_name != null && item.m_shared.m_name.Contains("item_coins"));
                if (isCoin)
                    total += item.m_stack;
            }

            Plugin.Log.LogInfo($"TryDeductToll: Player has {total} coins, needs {amount}");
            if (total < amount)
            {
                Plugin.Log.LogInfo($"TryDeductToll: Not enough coins, adding to debt");
                return false;
            }

            // Remove coins one by one until we have enough (handles split stacks)
            int remaining = amount;
            // Iterates over a ToList copy because RemoveItem changes the inventory's item list
            // during the loop.
            foreach (var item in inventory.GetAllItems().ToList())
            {
                if (remaining <= 0) break;
                if (item == null || item.m_shared == null) continue;
                bool isCoin = item.m_shared.m_name == "$item_coins"
                           || (item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins")
                           || (item.m_shared.m_name != null && item.m_shared.m_name.Contains("item_coins"));
                if (!isCoin) continue;

                int removed = Math.Min(item.m_stack, remaining);
                item.m_stack -= removed;
                remaining -= removed;

                // An emptied stack is removed so that no zero-count item is left behind in the
                // inventory.
                if (item.m_stack <= 0)
                    inventory.RemoveItem(item);
            }

            Plugin.Log.LogInfo($"TryDeductToll: Removed {amount - remaining} of {amount} coins (remaining unfilled: {remaining})");
            // Can only return false here if stacks changed between the two passes, because the
            // first pass already confirmed the total.
            return remaining <= 0;
        }

        private void CreateOrAddDebt(long playerId, string playerName,
            Territory territory, int amount)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return;

            // Each debtor has at most one debt, keyed by player id. An existing debt just grows,
            // and the creditor and territory it was created with are kept, even when this toll
            // came from a different owner's land.
            if (data.Debts.TryGetValue(playerId, out var existingDebt))
            {
                existingDebt.AddDebt(amount);
                Plugin.Log.LogInfo($"{playerName} debt increased by {amount} to {existingDebt.Amount}");
            }
            else
            {
                // A new debt records the owner and the cell. PayDebt later uses that cell to
                // credit an offline creditor.
                var debt = new Debt(playerId, playerName,
                    territory.OwnerPlayerId, territory.OwnerName,
                    territory.GridPosition, amount);
                data.Debts[playerId] = debt;

                // Notify
                OnDebtCreated?.Invoke(debt);

                Plugin.Log.LogInfo($"{playerName} now in debt: {amount} coins to {territory.OwnerName}");
            }

            TerritoryManager.Instance?.MarkDirty();
        }

        public bool PayDebt(long debtorId, int amount = -1)
        {
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return false;

            if (!data.Debts.TryGetValue(debtorId, out var debt))
                return false;

            // An amount of -1 means pay the whole debt.
            if (amount == -1) amount = debt.Amount;

            // Deduct coins from debtor
            var debtor = GetPlayerById(debtorId);
            if (debtor == null) return false;

            var debtorInventory = debtor.GetInventory();
            if (debtorInventory == null) return false;

            int debtorCoins = debtorInventory.CountItems("$item_coins", -1, true);
            // Payment is the smallest of the request, the coins held and the debt. With a debt of
            // 100, 40 coins and the default amount, 40 is paid and 60 stays owed.
            int paymentAmount = Math.Min(amount, Math.Min(debtorCoins, debt.Amount));

            // Returns false when the debtor holds no coins or the debt is already zero. A partial
            // payment still returns true.
            if (paymentAmount <= 0) return false;

            debtorInventory.RemoveItem("$item_coins", paymentAmount, -1, true);
            debt.Amount -= paymentAmount;

            // Give coins to creditor
            var creditor = GetPlayerById(debt.CreditorPlayerId);
            // Coins go straight into an online creditor's inventory. For an offline creditor they
            // are added to AccumulatedIncome on the debt's territory, and if that territory no
            // longer exists the coins are not credited anywhere.
            if (creditor != null)
            {
                var creditorInventory = creditor.GetInventory();
                creditorInventory?.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), paymentAmount);
            }
            else
            {
                // Creditor offline, add to their accumulated income
                var creditorTerritory = data.GetTerritory(debt.TerritoryGrid);
                if (creditorTerritory != null)
                {
                    creditorTerritory.AccumulatedIncome += paymentAmount;
                }
            }

            // Check if debt is cleared
            if (debt.Amount <= 0)
            {
                // The debt is removed and OnDebtPaid raised only once the balance reaches zero or
                // below. A partial payment leaves the debt in place.
                data.Debts.Remove(debtorId);
                OnDebtPaid?.Invoke(debt);
                Plugin.Log.LogInfo($"{debt.DebtorName} paid off their debt");
            }

            TerritoryManager.Instance?.MarkDirty();
            return true;
        }

        public bool ForgiveDeb(long landlordId, long debtorId)
        {
            // Only the debt's creditor can forgive it. The debt is dropped without moving any
            // coins, and OnDebtPaid is still raised.
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return false;

            if (!data.Debts.TryGetValue(debtorId, out var debt))
                return false;

            // Only the creditor can forgive
            if (debt.CreditorPlayerId != landlordId)
                return false;

            data.Debts.Remove(debtorId);
            OnDebtPaid?.Invoke(debt);
            TerritoryManager.Instance?.MarkDirty();

            Plugin.Log.LogInfo($"Landlord {debt.CreditorName} forgave debt of {debt.DebtorName}");
            return true;
        }

        public bool CollectDebt(long landlordId, long debtorId)
        {
            // Always ends the debt for its creditor. Any coins the debtor holds, up to the debt,
            // go to the creditor, and the rest is written off.
            var data = TerritoryManager.Instance?.Data;
            if (data == null) return false;

            if (!data.Debts.TryGetValue(debtorId, out var debt))
                return false;

            // Only the creditor can collect
            if (debt.CreditorPlayerId != landlordId)
                return false;

            // Try to take all coins and clear debt
            var debtorPlayer = GetPlayerById(debtorId);
            var creditorPlayer = GetPlayerById(landlordId);

            // When either player is offline, the debt is removed with no coin transfer and without
            // raising OnDebtPaid.
            if (debtorPlayer == null || creditorPlayer == null)
            {
                // Offline, just clear debt
                data.Debts.Remove(debtorId);
                TerritoryManager.Instance?.MarkDirty();
                return true;
            }

            var debtorInventory = debtorPlayer.GetInventory();
            var creditorInventory = creditorPlayer.GetInventory();

            if (debtorInventory == null || creditorInventory == null)
                return false;

            int debtorCoins = debtorInventory.CountItems("$item_coins", -1, true);
            // With a debt of 100 and 30 coins, 30 are moved, 70 is written off, and the Debt
            // passed to OnDebtPaid still shows 70.
            int takeAmount = Math.Min(debtorCoins, debt.Amount);

            if (takeAmount > 0)
            {
                debtorInventory.RemoveItem("$item_coins", takeAmount, -1, true);
                creditorInventory.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), takeAmount);
                debt.Amount -= takeAmount;
            }

            // Even if they couldn't pay full amount, clear the debt
            data.Debts.Remove(debtorId);
            OnDebtPaid?.Invoke(debt);
            TerritoryManager.Instance?.MarkDirty();

            Plugin.Log.LogInfo($"Landlord {debt.CreditorName} collected {takeAmount} coins from {debt.DebtorName}");
            return true;
        }

        public Debt GetPlayerDebt(long playerId)
        {
            var data = TerritoryManager.Instance?.Data;
            Debt debt = null;
            // The comparison with true covers a null data object, where the nullable result is
            // null, so GetPlayerDebt returns null both when data is missing and when the player
            // has no debt.
            return data?.Debts.TryGetValue(playerId, out debt) == true ? debt : null;
        }

        public void NotifyDebtPaid(Debt debt)
        {
            OnDebtPaid?.Invoke(debt);
        }

        public bool IsPlayerInDebt(long playerId)
        {
            return GetPlayerDebt(playerId) != null;
        }

        public List<ItemInfo> GetDebtorInventory(long landlordId, long debtorId)
        {
            // An empty list is returned in every case where the caller is not this debtor's
            // creditor or the debtor is not found. Otherwise every item, coins included, is
            // listed.
            var items = new List<ItemInfo>();

            // Check if landlord is creditor of this debt
            var debt = GetPlayerDebt(debtorId);
            if (debt == null || debt.CreditorPlayerId != landlordId)
                return items;

            var player = GetPlayerById(debtorId);
            if (player == null) return items;

            var inventory = player.GetInventory();
            if (inventory == null) return items;

            foreach (var item in inventory.GetAllItems())
            {
                // Name keeps the raw localization token and DisplayName holds its localized text.
                items.Add(new ItemInfo
                {
                    Name = item.m_shared.m_name,
                    DisplayName = Localization.instance.Localize(item.m_shared.m_name),
                    Amount = item.m_stack,
                    Quality = item.m_quality
                });
            }

            return items;
        }

        private void ShowTollNotification(long playerId, Territory territory, int amount, bool isDebt)
        {
            string message = isDebt
                ? $"<color=#ff6666>{amount} coins toll added to personal debt ({territory.OwnerName}'s land)</color>"
                : $"<color=#ffcc66>{amount} coins toll deducted</color>";

            // Sent through the RPC by player id, so it does not need a local Player object, unlike
            // the unclaimed-land notices.
            LandlordRPC.Instance?.SendNotificationToPlayer(playerId, message);
        }

        /// <summary>
        /// Check if player has Trial Run protection
        /// </summary>
        public bool HasTrialRunProtection(Player player)
        {
            // Returns true if any active status effect carries TrialRunEffectName. Null players, a
            // missing status manager and an empty list all count as not protected.
            if (player == null) return false;

            // Check player's status effects for Trial Run
            var seMan = player.GetSEMan();
            if (seMan == null) return false;

            var statusEffects = seMan.GetStatusEffects();
            if (statusEffects != null && statusEffects.Count > 0)
            {
                Plugin.Log.LogDebug($"Player has {statusEffects.Count} status effects");
                foreach (var se in statusEffects)
                {
                    if (se != null)
                    {
                        Plugin.Log.LogDebug($"  Effect: '{se.name}' (looking for '{TrialRunEffectName}')");
                        // Status effect name is derived from ScriptableObject name
                        if (se.name == TrialRunEffectName)
                        {
                            Plugin.Log.LogDebug($"    -> MATCH! Remaining: {se.GetRemaningTime()}s");
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Give a new player Trial Run protection: toll immunity for their first day
        /// </summary>
        public void ApplyTrialRunProtection(Player player)
        {
            // Builds a fresh SE_Stats each call instead of using a registered effect. Only its
            // object name ties it to the Trial Run checks, and its display name, tooltip and timer
            // are set here.
            if (player == null) return;

            var seMan = player.GetSEMan();
            if (seMan == null) return;

            // The status effect's name is what HasTrialRunProtection looks for.
            var trialRun = ScriptableObject.CreateInstance<SE_Stats>();
            trialRun.name = TrialRunEffectName;
            trialRun.m_name = "<color=#88ff88>Trial Run</color>";
            trialRun.m_tooltip = "New traveler: no tolls are charged for your first day.";
            // The lifetime is given in seconds.
            trialRun.m_ttl = 86400f; // 24 hours
            // The icon is borrowed from the "Rested" effect, looked up by its stable hash. If
            // ObjectDB or that effect is missing, the icon is left null.
            trialRun.m_icon = ObjectDB.instance?.GetStatusEffect("Rested".GetStableHashCode())?.m_icon;
            seMan.AddStatusEffect(trialRun, true);

            Plugin.Log.LogInfo($"Applied Trial Run protection to {player.GetPlayerName()}");
            player.Message(MessageHud.MessageType.Center, "<color=#88ff88>Trial Run: no tolls for your first day</color>");
        }

        /// <summary>
        /// Get remaining time of Trial Run protection
        /// </summary>
        public float GetTrialRunTimeRemaining(Player player)
        {
            // Returns the first matching effect's remaining seconds, or 0 when the player is null,
            // has no status manager, or has no Trial Run.
            if (player == null) return 0;

            var seMan = player.GetSEMan();
            if (seMan == null) return 0;

            var statusEffects = seMan.GetStatusEffects();

            foreach (var se in statusEffects)
            {
                if (se != null && se.name == TrialRunEffectName)
                {
                    return se.GetRemaningTime();
                }
            }

            return 0;
        }

        /// <summary>
        /// Remove Trial Run protection
        /// </summary>
        public void RemoveTrialRunProtection(Player player)
        {
            // Removes only the first matching effect and messages the player only if one was
            // found. If nothing matched, the call does nothing.
            if (player == null) return;

            var seMan = player.GetSEMan();
            if (seMan == null) return;

            // Find and remove Trial Run status effect
            var statusEffects = seMan.GetStatusEffects();
            StatusEffect statusEffectToRemove = null;
            foreach (var se in statusEffects)
            {
                if (se != null && se.name == TrialRunEffectName)
                {
                    statusEffectToRemove = se;
                    break;
                }
            }

            if (statusEffectToRemove != null)
            {
                seMan.RemoveStatusEffect(statusEffectToRemove, false);
                Plugin.Log.LogInfo($"Removed Trial Run protection from {player.GetPlayerName()}");
                player.Message(MessageHud.MessageType.Center, "<color=#ff6666>Trial Run protection removed</color>");
            }
        }

        private string GetCooldownKey(long playerId, Vector2i cell)
        {
            // Combines the player and cell into one string so that cooldowns are per player per
            // cell. Player 42 at (3,-5) gives "42_3_-5".
            return $"{playerId}_{cell.x}_{cell.y}";
        }

        /// <summary>
        /// Check if player has toll cooldown for this cell
        /// </summary>
        public bool HasTollCooldown(long playerId, Vector2i cell)
        {
            // Compares against UTC time with the configured number of minutes. An expired entry is
            // deleted here when it is checked, so the dictionary is only trimmed through this
            // call.
            string key = GetCooldownKey(playerId, cell);
            if (_tollCooldowns.TryGetValue(key, out DateTime lastToll))
            {
                double cooldownMinutes = LandlordConfig.TollCooldownMinutes.Value;
                if ((DateTime.UtcNow - lastToll).TotalMinutes < cooldownMinutes)
                    return true;
                _tollCooldowns.Remove(key);
            }
            return false;
        }

        public int GetCooldownMinutesLeft(long playerId, Vector2i cell)
        {
            string key = GetCooldownKey(playerId, cell);
            if (_tollCooldowns.TryGetValue(key, out DateTime lastToll))
            {
                double cooldownMinutes = LandlordConfig.TollCooldownMinutes.Value;
                double elapsed = (DateTime.UtcNow - lastToll).TotalMinutes;
                // The cast truncates, so with a 10-minute cooldown and 7.5 minutes elapsed the
                // message shows 2. Math.Max turns an expired entry into 0 rather than a negative
                // value.
                int left = (int)(cooldownMinutes - elapsed);
                return Math.Max(0, left);
            }
            return 0;
        }

        private void RecordTollPaid(long playerId, Vector2i cell)
        {
            // Overwrites any earlier timestamp, so each charge or new debt restarts the full
            // cooldown for that cell.
            _tollCooldowns[GetCooldownKey(playerId, cell)] = DateTime.UtcNow;
        }

        /// <summary>
        /// Enforce PvP-by-territory: when entering enemy land with PvP enabled and not exempt,
        /// auto-enable the player's PvP. When leaving, restore original state.
        /// </summary>
        public void EnforcePvP(long playerId, Territory territory)
        {
            // Players exempt from the territory's toll are also left out of forced PvP. Any other
            // case, including unclaimed land, counts as leaving PvP land.
            var player = GetPlayerById(playerId);
            if (player == null) return;

            if (territory != null && territory.IsPvPEnabled && !territory.IsExemptFromToll(playerId))
            {
                // Entering a PvP-enabled territory — record original state once
                if (!_originalPvPState.ContainsKey(playerId))
                {
                    // The player's own setting is saved only on the first PvP cell. Moving between
                    // adjacent PvP cells keeps that first value instead of saving the forced
                    // state.
                    _originalPvPState[playerId] = player.IsPVPEnabled();
                }

                // Force PvP on
                if (!player.IsPVPEnabled())
                {
                    SetPvPSilent(player, true);
                }
            }
            else
            {
                // Leaving PvP territory — restore original state
                if (_originalPvPState.TryGetValue(playerId, out bool original))
                {
                    // The setting is changed back only if it differs, and the saved entry is
                    // removed so the next PvP territory saves afresh.
                    if (player.IsPVPEnabled() != original)
                    {
                        SetPvPSilent(player, original);
                    }
                    _originalPvPState.Remove(playerId);
                }
            }
        }

        // Set while the player's PvP is being forced, cleared on the next frame.
        public static bool SuppressCenterMessages = false;

        private void SetPvPSilent(Player player, bool pvpEnabled)
        {
            // The flag is raised before SetPVP so that anything reacting during the change can see
            // it. A coroutine on this object lowers it one frame later.
            SuppressCenterMessages = true;
            player.SetPVP(pvpEnabled);
            StartCoroutine(ResetSuppressNextFrame());
        }

        private System.Collections.IEnumerator ResetSuppressNextFrame()
        {
            // Yielding null waits exactly one frame before the flag is cleared.
            yield return null;
            SuppressCenterMessages = false;
        }

        /// <summary>
        /// Find player by ID
        /// </summary>
        private Player GetPlayerById(long playerId)
        {
            // A linear scan of Player.GetAllPlayers, so every lookup by id in this class fails for
            // players missing from that list.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player.GetPlayerID() == playerId)
                    return player;
            }
            return null;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears Instance, so a duplicate destroyed in Awake does
            // not unset the live singleton.
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// A plain data record that GetDebtorInventory fills with one entry per inventory item.
    /// </summary>
    public class ItemInfo
    {
        public string Name;
        public string DisplayName;
        public int Amount;
        public int Quality;
    }
}
