/*
 * Adds test and admin console commands by hooking the game terminal's setup with a Harmony
 * postfix. The tribute, coin and debt commands first pass through IsAdmin. The tribute and debt
 * commands then read and change the shared landlord data held by Core.TerritoryManager.Instance,
 * and follow each change with MarkDirty and then SaveData. Some of them also announce the result
 * to players through Network.LandlordRPC. Every command reports back through
 * args.Context.AddString.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using BriraVio.Data;

namespace BriraVio.Patches
{
    /// <summary>
    /// Patch to add console commands for testing
    /// </summary>
    [HarmonyPatch]
    public static class ConsolePatches
    {
        /// <summary>
        /// Runs after Terminal.InitTerminal; the new ConsoleCommand instances are never stored in
        /// variables, so creating them here is the only step that makes them available in the
        /// console.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal_Postfix()
        {
            // Command to reroll the Tribute
            new Terminal.ConsoleCommand(
                "rerolltribute",
                "Reroll the Tribute to the Gods (admin only)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // IsAdmin has already printed the refusal, so the handler only needs to stop.
                    if (!IsAdmin(args)) return;
                    // The null-conditional means a missing manager and missing data both end up at
                    // the same "no data" reply.
                    var data = Core.TerritoryManager.Instance?.Data;
                    if (data == null)
                    {
                        args.Context.AddString("No landlord data available.");
                        return;
                    }

                    // Force generate a new tribute
                    data.GenerateNewTribute();

                    // Save and sync
                    Core.TerritoryManager.Instance?.MarkDirty();
                    // MarkDirty comes before SaveData; every data-changing command in this file
                    // uses this same pair in this order.
                    Core.TerritoryManager.Instance?.SaveData();

                    // Show new tribute info
                    string taskType = data.CurrentTribute.Type == ObjectiveType.KillMonsters ? "Slay" : "Gather";

                    // CurrentTribute is read after GenerateNewTribute, so the reply shows the new
                    // tribute; any type other than KillMonsters is labelled "Gather".
                    args.Context.AddString($"Tribute rerolled: {taskType} {data.CurrentTribute.BaseRequiredAmount}x {data.CurrentTribute.TargetDisplayName}");

                    // Announce to all players
                    string message = $"<color=#ffd700>The gods have changed their demands! Check the new Tribute.</color>";
                    // If no RPC instance exists, the broadcast is skipped silently while the local
                    // reply above has already been shown.
                    Network.LandlordRPC.Instance?.BroadcastGlobalMessage(message);
                }
            );

            // Give coins to local player
            new Terminal.ConsoleCommand(
                "givecoins",
                "Give 10000 coins to your inventory (admin only)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (!IsAdmin(args)) return;
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context.AddString("No local player.");
                        return;
                    }

                    // When ObjectDB.instance is null, the null-conditional leaves coinsPrefab null
                    // and the command stops with the "not found" reply.
                    GameObject coinsPrefab = ObjectDB.instance?.GetItemPrefab("Coins");
                    if (coinsPrefab == null)
                    {
                        args.Context.AddString("Coins prefab not found.");
                        return;
                    }

                    player.GetInventory()?.AddItem(coinsPrefab, 10000);
                    args.Context.AddString("Added 10000 coins to inventory.");
                }
            );

            // Reduce global debt by an amount (simulates shrine offerings)
            new Terminal.ConsoleCommand(
                "payglobaldebt",
                "Reduce global debt: payglobaldebt <amount> or payglobaldebt all (admin only)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (!IsAdmin(args)) return;
                    var data = Core.TerritoryManager.Instance?.Data;
                    if (data == null) { args.Context.AddString("No landlord data available."); return; }

                    int amount;
                    // Lower-casing lets "ALL" match; a missing argument becomes an empty string,
                    // which fails int.TryParse and shows the usage text.
                    string arg = args.Length >= 2 ? args[1].ToLower() : "";
                    // "all" takes the whole current debt and skips the positive-amount check, so
                    // with a debt of 0 it goes on to pay 0.
                    if (arg == "all") amount = data.GlobalDebt;
                    else if (!int.TryParse(arg, out amount) || amount <= 0)
                    {
                        args.Context.AddString($"Usage: payglobaldebt <amount> or payglobaldebt all  (current global debt: {data.GlobalDebt})");
                        return;
                    }

                    int before = data.GlobalDebt;
                    // Caps the payment at the current debt, for example a debt of 300 and a
                    // request of 500 gives an amount of 300, and the reply reports a reduction of
                    // 300.
                    amount = Mathf.Min(amount, data.GlobalDebt);
                    data.PayGlobalDebt(amount, 0L);
                    Core.TerritoryManager.Instance?.MarkDirty();
                    Core.TerritoryManager.Instance?.SaveData();

                    // The star bonus is read after the payment, so it reflects the reduced debt.
                    int starBonus = data.GetStarLevelBonus();
                    args.Context.AddString($"Global debt reduced by {amount}: {before} -> {data.GlobalDebt} (star bonus: +{starBonus})");

                    string msg = $"<color=#00ff00>An offering of {amount} coins was made to Odin! Global debt: {data.GlobalDebt}</color>";
                    Network.LandlordRPC.Instance?.BroadcastGlobalMessage(msg);
                }
            );

            // Force-set global debt to an exact value
            new Terminal.ConsoleCommand(
                "setdebt",
                "Set global debt to exact value: setdebt <amount> (admin only)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (!IsAdmin(args)) return;
                    var data = Core.TerritoryManager.Instance?.Data;
                    if (data == null) { args.Context.AddString("No landlord data available."); return; }

                    int amount;
                    // Unlike payglobaldebt, zero is accepted here and only negative values are
                    // rejected; the length check short-circuits, so args[1] is read only when it
                    // exists.
                    if (args.Length < 2 || !int.TryParse(args[1], out amount) || amount < 0)
                    {
                        args.Context.AddString($"Usage: setdebt <amount>  (current: {data.GlobalDebt})");
                        return;
                    }

                    int before = data.GlobalDebt;
                    // Assigns the value directly rather than through PayGlobalDebt, and this
                    // command sends no broadcast.
                    data.GlobalDebt = amount;
                    Core.TerritoryManager.Instance?.MarkDirty();
                    Core.TerritoryManager.Instance?.SaveData();
                    args.Context.AddString($"Global debt set: {before} -> {data.GlobalDebt} (star bonus: +{data.GetStarLevelBonus()})");
                }
            );

            // Give yourself a vault key
            new Terminal.ConsoleCommand(
                "givekey",
                "Give vault key: givekey <bronze|silver|gold> [amount] (admin only)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    Player player = Player.m_localPlayer;
                    if (player == null) { args.Context.AddString("No local player."); return; }

                    // Bronze is the default when no tier is given.
                    string tierStr = args.Length >= 2 ? args[1].ToLower() : "bronze";
                    int amount = 1;
                    // An amount that fails to parse leaves the default of 1.
                    if (args.Length >= 3 && int.TryParse(args[2], out int amt)) amount = amt;

                    int tier;
                    switch (tierStr)
                    {
                        // The tier numbers 0, 1 and 2 are also used later as indexes into
                        // VaultKeySetup.DisplayNames; "golden" is accepted as another spelling of
                        // gold.
                        case "bronze": tier = 0; break;
                        case "silver": tier = 1; break;
                        case "gold":
                        case "golden": tier = 2; break;
                        default:
                            args.Context.AddString("Usage: givekey <bronze|silver|gold> [amount]");
                            return;
                    }

                    for (int i = 0; i < amount; i++)
                    {
                        // Stops at the first failed add, and any keys added before that stay in
                        // the inventory.
                        if (!Core.VaultKeySetup.AddKeyToInventory(player.GetInventory(), tier))
                        {
                            args.Context.AddString("Failed to add key (prefab not found). Try re-entering the world.");
                            return;
                        }
                    }

                    args.Context.AddString($"Added {amount}x {Core.VaultKeySetup.DisplayNames[tier]} to inventory.");
                }
            );
        }

        /// <summary>
        /// The host or a server admin may run the admin commands; anyone else is told so.
        /// </summary>
        private static bool IsAdmin(Terminal.ConsoleEventArgs args)
        {
            // With no ZNet instance there is no network session to check, so the command is
            // allowed.
            if (ZNet.instance == null || ZNet.instance.LocalPlayerIsAdminOrHost()) return true;
            args.Context.AddString("You must be an admin to use this command.");
            return false;
        }
    }
}
