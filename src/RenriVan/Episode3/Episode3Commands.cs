/*
 * Registers the mod's console commands with the game's Terminal. Each command is a lambda that
 * reads the local player or a subsystem singleton, checks it is ready, delegates to that subsystem
 * and writes lines back to the calling console. Register is guarded by a static flag, so only the
 * first call creates the commands. Player commands cover union, capital, trade, market, fleet and
 * delve features. Those passed a trailing true are admin or test tools for spawning, diagnostics
 * and score or influence repair. ResolveUnion turns typed text into a UnionType for the switch
 * command.
 */
using UnityEngine;
using RenriVan.Episode3.Unions;
using RenriVan.Episode3.Companions;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Sync;
using RenriVan.Episode3.Market;

namespace RenriVan.Episode3
{
    /// <summary>
    /// Console commands for Episode III integration points that have no other player-facing entry.
    /// </summary>
    public static class Episode3Commands
    {
        private static bool _registered;

        public static void Register()
        {
            // Constructing a ConsoleCommand registers it with the Terminal, so without this guard
            // a second call would construct every command again.
            if (_registered) return;
            _registered = true;

            new Terminal.ConsoleCommand("union", "Show your Trade Union and Capital Score", (args) =>
            {
                var p = Player.m_localPlayer; if (p == null) return;
                // GetUnion gives the player's union and UnionRegistry.Get maps it to a definition;
                // a null definition is reported as not having joined.
                var def = UnionRegistry.Get(UnionMembership.GetUnion(p));
                var cap = CapitalApi.LocalProfile;
                // With no capital profile the score shows as 0; N0 prints group separators and no
                // decimals, e.g. 1234567 becomes 1,234,567 under an English culture.
                long cs = cap != null ? cap.TotalCapital : 0;
                args.Context.AddString(def == null
                    ? "You have not joined a union yet."
                    : $"Union: {def.Name}   |   Capital Score: {cs:N0}");
            });

            // The raw argument array is passed on unchanged, so FleetCompanion.Handle parses the
            // ship name or despawn itself.
            new Terminal.ConsoleCommand("fleet", "Marine union: summon/dismiss a ship. /fleet <karve|longship|drakkar> | despawn",
                (args) => FleetCompanion.Handle(args.Args, args.Context));

            new Terminal.ConsoleCommand("capital", "Show your Capital Score breakdown", (args) =>
            {
                var cap = CapitalApi.LocalProfile;
                if (cap == null) { args.Context.AddString("No capital data yet."); return; }
                args.Context.AddString($"Capital Score: {cap.TotalCapital:N0}");
                // The four sources are printed as stored; TotalCapital above is read from the
                // profile, not summed here.
                args.Context.AddString($"  Coins {cap.FromCoins:N0}   Resources {cap.FromResources:N0}   " +
                                       $"Exploration {cap.FromExploration:N0}   Other {cap.FromMisc:N0}");
            });

            new Terminal.ConsoleCommand("link", "Get a one-time code to link this character to your Discord profile", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null) { args.Context.AddString("No player."); return; }
                var sync = LeaderboardSync.Instance;
                if (sync == null) { args.Context.AddString("Leaderboard sync not ready — try again in a moment."); return; }
                // This only starts the request; the code is not returned here, so the command
                // prints just the instructions.
                sync.RequestLinkCode();
                args.Context.AddString("Requesting a Discord link code… watch the center of your screen, then DM the " +
                                       "code to the Aurora bot on Discord.");
            });

            new Terminal.ConsoleCommand("market", "Open the Aurora Market (Dratania Index)", (args) =>
            {
                // Only a player who built an Aurora Market piece may open it.
                var p = Player.m_localPlayer;
                // The record is found by the player's display name, and a missing record is
                // treated the same as a market not yet built.
                var rec = p != null ? Episode3Manager.Instance?.FindRecord(p.GetPlayerName()) : null;
                if (rec == null || !rec.MarketBuilt) { args.Context.AddString("Build an Aurora Market first (Hammer → Crafting)."); return; }
                MarketUI.Instance?.Open();
            });

            new Terminal.ConsoleCommand("companion", "TEST: summon any union's companion. /companion " +
                "<marine|fortified|lumber|metal|hunter|thief|runner>", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null) { args.Context.AddString("No player."); return; }
                // args[0] is the command itself and args[1] the union word.
                if (args.Length < 2) { args.Context.AddString("Usage: /companion <marine|fortified|lumber|metal|hunter|thief|runner>"); return; }

                string prefab;
                // Several words map to one prefab (fortress and fortified, hunter and boss);
                // runner returns early without spawning anything.
                switch (args[1].ToLowerInvariant())
                {
                    case "marine":          prefab = "VikingShip";                break;
                    case "fortress": case "fortified": prefab = "Lox";            break;
                    case "lumber":          prefab = "Dragon_Horntail_Ygg3";      break;
                    case "metal":           prefab = "DModer_Ygg3";               break;
                    case "hunter": case "boss": prefab = "dragon_ygg3_fire";      break;
                    case "thief":           prefab = "dragon_ygg3_blue";          break;
                    case "runner":
                        args.Context.AddString("Runner companion (offline NPC) — coming soon.");
                        return;
                    default:
                        args.Context.AddString($"Unknown union '{args[1]}'.");
                        return;
                }

                // With no ZNetScene the lookup is skipped and reported as prefab not found.
                GameObject prefabObj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (prefabObj == null) { args.Context.AddString($"Prefab '{prefab}' not found (mod not loaded?)."); return; }

                // Forward is flattened to the horizontal plane and renormalized so the spawn point
                // and facing stay level.
                Vector3 fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
                // Example: a player at (0, 10, 0) facing +Z spawns the companion at (0, 11.5, 6),
                // 6 m ahead and 1.5 m up.
                Vector3 pos = p.transform.position + fwd * 6f + Vector3.up * 1.5f;
                GameObject go = UnityEngine.Object.Instantiate(prefabObj, pos, Quaternion.LookRotation(fwd));
                // Prefabs without a Character component are spawned but left untamed.
                go.GetComponent<Character>()?.SetTamed(true);
                args.Context.AddString($"Spawned {prefab} (tamed).");
            }, true);

            new Terminal.ConsoleCommand("trade", "Open a mutual trade window with a nearby player: /trade <player>", (args) =>
            {
                if (args.Length < 2) { args.Context.AddString("Usage: /trade <player>"); return; }
                if (Trade.TradeManager.Instance == null) { args.Context.AddString("Trade not ready."); return; }
                // The word cancel is checked first, case-insensitively, and ends the active trade
                // instead of starting one.
                if (string.Equals(args[1], "cancel", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (Trade.TradeManager.Instance.Active == null) args.Context.AddString("No trade in progress.");
                    else Trade.TradeManager.Instance.CancelLocal();
                    return;
                }
                // RequestTrade reports problems through the out string; when it is null or empty
                // nothing is printed.
                Trade.TradeManager.Instance.RequestTrade(args[1], out string error);
                if (!string.IsNullOrEmpty(error)) args.Context.AddString(error);
            });

            new Terminal.ConsoleCommand("unionswitch", "Switch your Trade Union for a coin fee: /unionswitch <union>", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null) { args.Context.AddString("No player."); return; }
                // The usage line shows UnionSwitch.Cost so the fee is visible before switching.
                if (args.Length < 2) { args.Context.AddString($"Usage: /unionswitch <union>  (costs {UnionSwitch.Cost:N0} coins)"); return; }
                var target = ResolveUnion(args[1]);
                if (target == UnionType.None) { args.Context.AddString($"Unknown union '{args[1]}'."); return; }
                // Whatever message TrySwitch sets is printed, whether or not the switch happened.
                UnionSwitch.TrySwitch(p, target, out string msg);
                args.Context.AddString(msg);
            });

            new Terminal.ConsoleCommand("delve", "Join (or start forming) a Dungeon Delve co-op event", (args) =>
            {
                var p = Player.m_localPlayer; if (p == null) { args.Context.AddString("No player."); return; }
                RenriVan.Episode3.Events.DungeonDelveManager.CommandJoin(p);
            });

            new Terminal.ConsoleCommand("exploreborders", "Admin: reveal the whole map and all union territory borders", (args) =>
            {
                var overlay = BriraVio.UI.MapGridOverlay.Instance;
                if (overlay == null) { args.Context.AddString("Map overlay not ready."); return; }
                overlay.ExploreAllBorders();
                args.Context.AddString("Revealed all territory borders and their unions.");
            }, true);

            new Terminal.ConsoleCommand("marketdiag", "Admin: report Aurora Market prefab registration status.", (args) =>
            {
                var zs = ZNetScene.instance;
                var plugin = zs?.GetPrefab("piece_aurora_market");
                args.Context.AddString($"ZNetScene prefab exists: {plugin != null}");

                // count stays -1 when no Hammer item or no build-piece table is found, which
                // separates that case from an empty table.
                int count = -1;
                bool inHammer = false;
                if (ObjectDB.instance != null)
                {
                    foreach (var item in ObjectDB.instance.m_items)
                    {
                        // Only the first item named Hammer is inspected; the break below ends the
                        // search whether or not it had a piece table.
                        if (item == null || item.name != "Hammer") continue;
                        var pt = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                        if (pt != null)
                        {
                            count = pt.m_pieces.Count;
                            foreach (var pc in pt.m_pieces)
                                if (pc != null && pc.name == "piece_aurora_market") { inHammer = true; break; }
                        }
                        break;
                    }
                }
                args.Context.AddString($"Hammer piece count: {count}");
                args.Context.AddString($"Aurora Market in table: {inHammer}");
            }, true);

            new Terminal.ConsoleCommand("marketforce", "Admin: force-create + register the Aurora Market piece NOW.", (args) =>
            {
                var zs = ZNetScene.instance;
                if (zs == null) { args.Context.AddString("ZNetScene not ready."); return; }
                // ForceRegister returns a status string that is printed as it is.
                string result = Market.MarketPiece.ForceRegister(zs);
                args.Context.AddString(result);
            }, true);

            new Terminal.ConsoleCommand("addcapital", "Admin: grant Capital Score. Usage: /addcapital <name> <amount>", (args) =>
            {
                if (args.Length < 3) { args.Context.AddString("Usage: /addcapital <name> <amount>"); return; }
                string name = args[1];
                // long.TryParse accepts a leading minus, so a negative amount lowers FromMisc.
                if (!long.TryParse(args[2], out long amount)) { args.Context.AddString($"'{args[2]}' is not a number."); return; }
                var mgr = Episode3Manager.Instance;
                if (mgr == null) { args.Context.AddString("Manager not ready."); return; }
                var rec = mgr.GetOrCreateRecord(name);
                // A null result from GetOrCreateRecord is the only failure handled.
                if (rec == null) { args.Context.AddString("Could not resolve record."); return; }
                // A record without a capital profile gets a fresh one before the grant is added.
                if (rec.Capital == null) rec.Capital = new Capital.CapitalProfile();
                rec.Capital.FromMisc += amount;
                // Recalculate runs after the change and before TotalCapital is read for the reply.
                rec.Capital.Recalculate();
                mgr.MarkDirty();
                // The change is marked dirty and saved at once instead of waiting for a later
                // save.
                mgr.Save();
                args.Context.AddString($"Granted {amount:N0} Capital to {name}. New total: {rec.Capital.TotalCapital:N0}.");
            }, true);

            new Terminal.ConsoleCommand("addinfluence", "Admin: grant territory influence to a player's zone (rollback repair). Usage: /addinfluence <nickname> <amount>", (args) =>
            {
                if (args.Length < 3) { args.Context.AddString("Usage: /addinfluence <nickname> <amount>"); return; }
                string name = args[1];
                // Invariant culture means 12.5 is read as twelve and a half whatever the system
                // locale.
                if (!float.TryParse(args[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float amount))
                { args.Context.AddString($"'{args[2]}' is not a number."); return; }
                var rpc = Territory.UnionInfluenceRPC.Instance;
                if (rpc == null) { args.Context.AddString("Influence system not ready."); return; }
                rpc.RequestAdminAdd(name, amount);
                // The reply only confirms the request was sent; {amount:0} drops decimals, e.g.
                // 12.4 shows as 12.
                args.Context.AddString($"Requested +{amount:0} influence for {name}…");
            }, true);
        }

        private static UnionType ResolveUnion(string s)
        {
            if (string.IsNullOrEmpty(s)) return UnionType.None;
            // Each definition is tried in registry order against its short name, its full name,
            // and its full name with " Union" removed, all case-insensitive; the first match wins,
            // so a name like "X Union" also matches "x".
            foreach (var d in UnionRegistry.All)
            {
                if (string.Equals(d.ShortName, s, System.StringComparison.OrdinalIgnoreCase)) return d.Type;
                if (string.Equals(d.Name, s, System.StringComparison.OrdinalIgnoreCase)) return d.Type;
                if (d.Name.Replace(" Union", "").Trim().Equals(s, System.StringComparison.OrdinalIgnoreCase)) return d.Type;
            }
            // Last, the text is parsed as a UnionType member name, case-insensitively;
            // Enum.TryParse also accepts numeric strings, and "none" yields None like a failure.
            if (System.Enum.TryParse<UnionType>(s, true, out var t)) return t;
            return UnionType.None;
        }

        private static int CountCoins(Player p)
        {
            var inv = p?.GetInventory();
            if (inv == null) return 0;
            int c = 0;
            // Coins are counted by summing the stack sizes of all items whose shared name is
            // $item_coins, e.g. stacks of 999 and 1 give 1000.
            foreach (var it in inv.GetAllItems()) if (it?.m_shared?.m_name == "$item_coins") c += it.m_stack;
            return c;
        }

        private static void RemoveCoins(Player p, int amount)
        {
            var inv = p?.GetInventory();
            // A missing inventory or a zero or negative amount returns without touching any items.
            if (inv == null || amount <= 0) return;
            inv.RemoveItem("$item_coins", amount, -1, true);
        }
    }
}
