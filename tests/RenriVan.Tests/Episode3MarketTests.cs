using System;
using System.IO;
using System.Linq;
using RenriVan.Episode3;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Market;
using RenriVan.Episode3.Shop;
using RenriVan.Episode3.Sync;
using RenriVan.Episode3.Trade;
using RenriVan.Episode3.Unions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

using static RenriVan.Tests.World;
using static RenriVan.Tests.Episode3UnionsTests;

namespace RenriVan.Tests
{
    /// <summary>Episode III: the Aurora Market, Dratania's shop, player trade, the leaderboard and the Sunday payout.</summary>
    public class Episode3MarketTests
    {
        private static Player Me => Player.m_localPlayer;
        private static Inventory Inv => Me.GetInventory();
        private static Episode3Manager Mgr => Episode3Manager.Instance;
        /// <summary>
        /// The Episode3 folder under the config directory, where the market, shop, link-code and
        /// index features write the JSON files these tests read back.
        /// </summary>
        private static string Dir => Path.Combine(AuroraPaths.ConfigDir, "Episode3");

        /// <summary>
        /// Takes the shared item name (the "$item_..." token), not the prefab name, so callers pass
        /// "$item_wood" here while Give and Clear take "Wood".
        /// </summary>
        private static int Count(string shared) => Inv.CountItems(shared);

        /// <summary>
        /// Matches on exact text of any child Text, inactive ones included, and returns every hit
        /// in FindObjectsOfType order, so callers choose one with First, Last or an index.
        /// </summary>
        private static Button[] Buttons(string text) =>
            UnityEngine.Object.FindObjectsOfType<Button>().Where(b =>
                b.GetComponentsInChildren<Text>(true).Any(t => t.text == text)).ToArray();

        /// <summary>Clicks a uGUI button and lets the frame end (replaced windows are destroyed then).</summary>
        private static string Click(Button b)
        {
            // Marking before the invoke keeps messages from earlier actions out of the returned
            // text.
            int mark = World.Mark();
            b.onClick.Invoke();
            // One frame step lets a rebuilt window replace the old one; without it a later Buttons
            // or SideTabs lookup could still find widgets of the window about to be destroyed.
            StandInLoop.Step();
            return World.Output(mark);
        }

        /// <summary>
        /// anchoredPosition is relative to each element's parent anchors, so comparing two Y values
        /// only means "same row" for elements laid out in the same container.
        /// </summary>
        private static float Y(Component c) => c.GetComponent<RectTransform>().anchoredPosition.y;

        /// <summary>A button labelled <paramref name="label"/> on the row whose text starts with <paramref name="row"/>.</summary>
        private static Button RowButton(string row, string label, float dy)
        {
            // Takes the first Text whose text starts with the row prefix and offsets its y by dy;
            // for example RowButton("KnifeChitin", "List", 4f) wants a List button 4 units above
            // that text, within half a unit.
            float y = Y(UnityEngine.Object.FindObjectsOfType<Text>().First(t => t.text.StartsWith(row))) + dy;
            return Buttons(label).First(b => Mathf.Abs(Y(b) - y) < 0.5f);
        }

        /// <summary>
        /// True while any Text reads exactly the market title, which is how the tests tell whether
        /// the market window exists.
        /// </summary>
        private static bool MarketOpen => UnityEngine.Object.FindObjectsOfType<Text>().Any(t => t.text == "AURORA MARKET");

        private static void CloseWindows()
        {
            // Escape followed by a frame step is the close path every finally block uses, so a
            // failed test does not leave a window open for the next one.
            Input.StandInPress(KeyCode.Escape);
            StandInLoop.Step();
        }

        /// <summary>The market's sidebar tab buttons (their text is blanked), in the order drawn.</summary>
        private static Button[] SideTabs()
        {
            // The root is the parent of the title text; only its direct child buttons are
            // considered, which skips buttons nested inside the content list.
            var root = UnityEngine.Object.FindObjectsOfType<Text>().First(t => t.text == "AURORA MARKET").transform.parent;
            // All() is true for a button with no Text child as well as one whose texts are all
            // empty; the tests rely on the resulting order, with [0] All, [6] Special, [7] Player
            // Market and [8] Dratania's Shop.
            return root.GetComponentsInChildren<Button>().Where(b =>
                b.transform.parent == root && b.GetComponentsInChildren<Text>(true).All(t => t.text == "")).ToArray();
        }

        // ───────────────────────── Market ─────────────────────────

        [Fact]
        public void OnlyAPlayerWhoBuiltTheMarketOpensIt()
        {
            World.Boot();
            // The local player's record holds the MarketBuilt flag that gates the market command.
            var rec = Mgr.GetOrCreateRecord(Me.GetPlayerName());
            try
            {
                // Forcing the flag off makes the first "market" call hit the not-built branch
                // whatever earlier tests did.
                rec.MarketBuilt = false;
                Assert.Contains("Build an Aurora Market first (Hammer → Crafting).", Run("market"));
                Assert.False(MarketOpen);

                Give("Wood", 50);
                Assert.True(StandInWorld.Build("piece_aurora_market"));
                // Building the piece consumed all 50 wood and the next assert shows it also set
                // MarketBuilt on the record.
                Assert.Equal(0, Count("$item_wood"));
                Assert.True(rec.MarketBuilt);
                Run("market");
                Assert.True(MarketOpen);
                CloseWindows();
                Assert.False(MarketOpen);

                // Using the market piece opens it too.
                Assert.True(StandInWorld.Use("piece_aurora_market"));
                Assert.True(MarketOpen);
            }
            finally
            {
                CloseWindows();
                Clear("Wood");
            }
        }

        [Fact]
        public void ResourcesSellIntoTheUnionVaultAndBuyBackAtTheLivePrice()
        {
            World.Boot();
            var vault = Mgr.GetVault(UnionType.Lumber);
            // The vault's stock before the test, so the finally block can put it back exactly.
            long before = vault.GetQuantity("Wood");
            try
            {
                Join(UnionType.Lumber);
                Clear("Wood", "Coins");
                Give("Wood", 14);
                MarketUI.Instance.Open();
                Click(SideTabs()[0]);               // the "All" category of the resource index
                // The "All" list starts with Wood: sell 1 / 10 / 50, then buy 1 / 10 / 50.
                Button[] Row() => UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.transform.parent.name == "MktContent").Take(6).ToArray();
                Assert.True(MarketOpen);

                // Selling pays the raw index price, while buying goes through
                // UltimateDiscount.Apply; with 14 wood, selling 10 leaves 4, pays 10 × price and
                // adds 10 to the vault.
                int sellPrice = DrataniaIndex.Price("Wood");
                Assert.Contains($"Sold 10 Wood for {10 * sellPrice} coins.", Click(Row()[1]));
                Assert.Equal(4, Count("$item_wood"));
                Assert.Equal(10 * sellPrice, Count("$item_coins"));
                Assert.Equal(before + 10, vault.GetQuantity("Wood"));

                // Selling more than the pack holds sells what there is.
                Click(Row()[2]);
                Assert.Equal(0, Count("$item_wood"));
                Assert.Contains("You have no Wood to sell.", Click(Row()[0]));

                int coins = Count("$item_coins");
                int unit = UltimateDiscount.Apply(DrataniaIndex.Price("Wood"));
                // Buying one wood moves it out of the vault, so stock falls from before + 14 to
                // before + 13.
                Assert.Contains($"Bought 1 Wood for {unit} coins.", Click(Row()[3]));
                Assert.Equal(coins - unit, Count("$item_coins"));
                Assert.Equal(1, Count("$item_wood"));
                Assert.Equal(before + 13, vault.GetQuantity("Wood"));

                Clear("Coins");
                // With no coins the "buy 10" button is refused before anything changes hands.
                Assert.Contains("Not enough coins.", Click(Row()[4]));
            }
            finally
            {
                CloseWindows();
                // Removing every Wood entry and depositing the old amount only when it was
                // positive restores the vault without leaving a zero entry behind.
                vault.Items.RemoveAll(e => e.Item == "Wood");
                if (before > 0) vault.Deposit("Wood", before);
                Clear("Wood", "Coins");
                Join(UnionType.None);
            }
        }

        [Fact]
        public void ABatchBuyIntoANearlyFullPackTakesOnlyWhatFits()
        {
            World.Boot();
            var vault = Mgr.GetVault(UnionType.Lumber);
            long before = vault.GetQuantity("Wood");
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            try
            {
                Join(UnionType.Lumber);
                Clear("Wood", "Coins", "Stone");
                // 100 in the vault means the batch is limited by pack space, not by stock.
                vault.Deposit("Wood", 100);
                Give("Coins", 500);
                // A wood stack with room for three more, and every other slot full of stone.
                Give("Wood", 47);
                int room = 0;
                while (Inv.CanAddItem(stone, room + 1)) room++;
                Give("Stone", room);
                MarketUI.Instance.Open();
                Click(SideTabs()[0]);
                Button[] Row() => UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.transform.parent.name == "MktContent").Take(6).ToArray();

                int unit = UltimateDiscount.Apply(DrataniaIndex.Price("Wood"));
                // Row()[4] is "buy 10", yet only 3 fit, so only 3 are charged and the vault goes
                // from before + 100 to before + 97.
                Assert.Contains($"Bought 3 Wood for {3 * unit} coins.", Click(Row()[4]));
                Assert.Equal(50, Count("$item_wood"));
                Assert.Equal(500 - 3 * unit, Count("$item_coins"));
                Assert.Equal(before + 97, vault.GetQuantity("Wood"));
            }
            finally
            {
                CloseWindows();
                vault.Items.RemoveAll(e => e.Item == "Wood");
                if (before > 0) vault.Deposit("Wood", before);
                Clear("Wood", "Coins", "Stone");
                Join(UnionType.None);
            }
        }

        [Fact]
        public void WithTheCentreNodeABatchSellsBackForWhatItCost()
        {
            World.Boot();
            var vault = Mgr.GetVault(UnionType.Lumber);
            long before = vault.GetQuantity("SurtlingCore");
            var prof = CapitalApi.LocalProfile;
            try
            {
                Join(UnionType.Lumber);
                Clear("SurtlingCore", "Coins");
                // Stock well past twice the reference keeps the index at half the base price.
                vault.Deposit("SurtlingCore", 1000);
                // Unlocking the skill is what makes UltimateDiscount.Apply lower prices.
                prof.UnlockedSkills.Add(UltimateDiscount.SkillId);
                MarketUI.Instance.Open();
                Click(SideTabs()[6]);               // "Special": Surtling cores only
                Button[] Row() => UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.transform.parent.name == "MktContent").Take(6).ToArray();

                int unit = UltimateDiscount.Apply(DrataniaIndex.Price("SurtlingCore"));
                // Exactly the cost of ten, so the pack reads 0 coins after the buy.
                Give("Coins", 10 * unit);
                Assert.Contains($"Bought 10 SurtlingCore for {10 * unit} coins.", Click(Row()[4]));
                Assert.Equal(0, Count("$item_coins"));
                // With the skill, selling the same ten returns exactly what they cost, so buying
                // and selling back does not lose coins.
                Assert.Contains($"Sold 10 SurtlingCore for {10 * unit} coins.", Click(Row()[1]));
                Assert.Equal(10 * unit, Count("$item_coins"));
            }
            finally
            {
                CloseWindows();
                prof.UnlockedSkills.Remove(UltimateDiscount.SkillId);
                vault.Items.RemoveAll(e => e.Item == "SurtlingCore");
                if (before > 0) vault.Deposit("SurtlingCore", before);
                Clear("SurtlingCore", "Coins");
                Join(UnionType.None);
            }
        }

        [Fact]
        public void TheIndexTracksVaultSupplyAndTheCentreNodeHalvesPrices()
        {
            World.Boot();
            var vault = Mgr.GetVault(UnionType.Marine);
            var prof = CapitalApi.LocalProfile;
            try
            {
                // SerpentScale: base 16, ×1.5 with empty vaults, base at 250 in stock, half from 500.
                Assert.Equal(24, DrataniaIndex.Price("SerpentScale"));
                Assert.Equal("▲ dear", DrataniaIndex.Trend("SerpentScale"));
                vault.Deposit("SerpentScale", 250);
                Assert.Equal(16, DrataniaIndex.Price("SerpentScale"));
                Assert.Equal("steady", DrataniaIndex.Trend("SerpentScale"));
                // 250 + 750 puts 1000 in stock, past 500, so the price halves from 16 to 8 and the
                // trend turns cheap.
                vault.Deposit("SerpentScale", 750);
                Assert.Equal(8, DrataniaIndex.Price("SerpentScale"));
                Assert.Equal("▼ cheap", DrataniaIndex.Trend("SerpentScale"));
                // An item the index does not list still gets a price, 6 here.
                Assert.Equal(6, DrataniaIndex.Price("E3bUnlisted"));

                // Without the skill Apply returns the price unchanged.
                Assert.Equal(25, UltimateDiscount.Apply(25));
                prof.UnlockedSkills.Add(UltimateDiscount.SkillId);
                // With the skill 25 becomes 13 (12.5 rounded up), and 1 stays 1 rather than
                // dropping to 0.
                Assert.Equal(13, UltimateDiscount.Apply(25));
                Assert.Equal(1, UltimateDiscount.Apply(1));
            }
            finally
            {
                vault.Items.RemoveAll(e => e.Item == "SerpentScale");
                prof.UnlockedSkills.Remove(UltimateDiscount.SkillId);
            }
        }

        [Fact]
        public void GearListedOnThePlayerMarketGoesIntoEscrow()
        {
            World.Boot();
            try
            {
                Clear("KnifeChitin");
                Give("KnifeChitin", 1);
                MarketUI.Instance.Open();
                Click(SideTabs()[7]);                                   // 🏷 Player Market (after the seven categories)
                // Adding 100 to the suggested price of 50 for plain gear sets the listing to 150.
                Click(RowButton("KnifeChitin", "+100", 4f + 14f));      // suggested 50 for plain gear → 150
                // The List button sits 4 units above the row's text, 14 below the +100 button.
                string said = Click(RowButton("KnifeChitin", "List", 4f));

                Assert.Contains("Listed KnifeChitin for 150 coins. Watch the website for a buyer!", said);
                // The knife leaves the pack as soon as it is listed, held in escrow until it
                // sells.
                Assert.Equal(0, Count("$item_knifechitin"));
                // The listing is written to player_market.json with seller name, prefab and price.
                string json = File.ReadAllText(Path.Combine(Dir, "player_market.json"));
                Assert.Contains("\"Seller\": \"StandInViking\"", json);
                Assert.Contains("\"Prefab\": \"KnifeChitin\"", json);
                Assert.Contains("\"Price\": 150", json);
            }
            finally
            {
                CloseWindows();
                Clear("KnifeChitin");
            }
        }

        [Fact]
        public void DrataniasShopSellsAnOfferOnceAndRefundsTheLateBuyer()
        {
            World.Boot();
            // A fixed seed makes the shop's offers the same on every run.
            UnityEngine.Random.InitState(1313);
            try
            {
                Join(UnionType.None);
                Clear("Coins");
                MarketUI.Instance.Open();
                Click(SideTabs()[8]);               // ✨ Dratania's Shop: asks the server for the offers
                // Opening the shop tab fills the client's list with eight offer slots.
                Assert.Equal(8, DrataniaShop.ClientSlots.Count);
                // The first offer still for sale; a union offer is bought as a member of that union.
                var offer = DrataniaShop.ClientSlots.First(s => !s.Sold && s.ExpiresUnix > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // A union offer is only sold to a member of that union, so the player joins the
                // offer's union first.
                Join((UnionType)offer.Union);

                // Too poor: nothing is paid.
                Assert.Contains($"You need {offer.Price:N0} coins (you have 0).", WithOutput(() => DrataniaShop.BuyInGame(offer.Index, "StandInViking")));

                Give("Coins", offer.Price);
                // Closing and reopening rebuilds the shop tab, so its Buy button reflects the
                // coins just given.
                MarketUI.Instance.Close();
                MarketUI.Instance.Open();
                Click(SideTabs()[8]);
                string said = Click(Buttons("Buy")[0]);
                Assert.Contains($"{offer.Label} is yours — Dratania's courier brings it to your Activity Crate in 12h.", said);
                Assert.Equal(0, Count("$item_coins"));
                Assert.True(DrataniaShop.ClientSlots.First(s => s.Index == offer.Index).Sold);
                // The sale is recorded in dratania_shop.json under the buyer's name.
                Assert.Contains("\"Player\": \"StandInViking\"", File.ReadAllText(Path.Combine(Dir, "dratania_shop.json")));

                // A second buyer pays, is refused and gets the coins back.
                DrataniaShop.ClientSlots.First(s => s.Index == offer.Index).Sold = false;
                Give("Coins", offer.Price);
                Assert.Contains("Someone bought it first.", WithOutput(() => DrataniaShop.BuyInGame(offer.Index, "StandInViking")));
                // The refused buyer gets the full price back.
                Assert.Equal(offer.Price, Count("$item_coins"));
            }
            finally
            {
                CloseWindows();
                Clear("Coins");
                Join(UnionType.None);
            }
        }

        /// <summary>
        /// Like Click but with no frame step, for calls that do not go through the UI.
        /// </summary>
        private static string WithOutput(Action a)
        {
            int mark = World.Mark();
            a();
            return World.Output(mark);
        }

        [Fact]
        public void TheIndexIsExportedForTheWebsiteEveryMinute()
        {
            World.Boot();
            string path = Path.Combine(Dir, "market_index.json");
            // Deleting the file first makes sure the read below sees a file written during this
            // run.
            if (File.Exists(path)) File.Delete(path);
            // 61 seconds of simulated time lets the one-minute export run at least once.
            StandInLoop.Run(61f);
            string json = File.ReadAllText(path);
            Assert.Matches("\"item\": \"Wood\",\\s*\"basePrice\": 2,\\s*\"price\": \\d+", json);
            Assert.Matches("\"item\": \"BlackMetal\",\\s*\"basePrice\": 30,", json);
        }

        // ───────────────────────── Trade ─────────────────────────

        [Fact]
        public void TradeRequestsGoOnlyToAConnectedPlayerNearby()
        {
            World.Boot();
            var peer = StandInWorld.AddPeer("E3bNeighbour");
            try
            {
                // With no name, "cancel" without a trade and an unknown name each give a message
                // and send nothing.
                Assert.Contains("Usage: /trade <player>", Run("trade"));
                Assert.Contains("No trade in progress.", Run("trade cancel"));
                Assert.Contains("Player 'E3bStranger' not connected.", Run("trade E3bStranger"));

                int sent = StandInWorld.SentToPeers.Count;
                // The lower-case name still finds the peer, so the lookup ignores case.
                Assert.Contains("Trade request sent to E3bNeighbour.", Run("trade e3bneighbour"));
                // Only entries added after the count are checked: the request must go to that
                // peer's uid under the trade-request RPC name.
                Assert.Contains(StandInWorld.SentToPeers.Skip(sent), s => s.Key == peer.m_uid && s.Value == "Aurora_Trade_Req");

                // At 40 m the peer is beyond the 10 m limit, so the request is refused.
                StandInWorld.MovePeer("E3bNeighbour", Me.transform.position + new Vector3(40f, 0f, 0f));
                Assert.Contains("Too far — must be within 10m.", Run("trade E3bNeighbour"));
            }
            finally { StandInWorld.RemovePeer("E3bNeighbour"); }
        }

        /// <summary>The trade window's pack row for an item: its "+1" / "+10" / "All" button.</summary>
        private static Button PackButton(string itemName, string label)
        {
            // The pack column's row text starts with the item name plus two spaces and sits at x =
            // -120, which tells it apart from other texts naming the same item.
            var row = UnityEngine.Object.FindObjectsOfType<Text>().First(t =>
                t.text.StartsWith(itemName + "  ") && t.GetComponent<RectTransform>().anchoredPosition.x == -120f);
            float y = row.GetComponent<RectTransform>().anchoredPosition.y;
            // The wanted button is the one with that label on the same row, within half a unit of
            // its y.
            return Buttons(label).First(b => Mathf.Abs(b.GetComponent<RectTransform>().anchoredPosition.y - y) < 0.5f);
        }

        private static ZPackage Slots(string item, int qty)
        {
            // Mirrors the slot update a partner sends: the given item and quantity first, then an
            // empty name and 0 for each remaining slot, so the package holds exactly SlotCount
            // pairs.
            var pkg = new ZPackage();
            pkg.Write(item); pkg.Write(qty);
            for (int i = 1; i < TradeManager.SlotCount; i++) { pkg.Write(""); pkg.Write(0); }
            return pkg;
        }

        [Fact]
        public void AcceptedTradeSwapsTheStagedItemsOnceBothAreReady()
        {
            World.Boot();
            var peer = StandInWorld.AddPeer("E3bMerchant");
            var tm = TradeManager.Instance;
            try
            {
                Clear("Wood", "Stone");
                Give("Wood", 12);
                // A request from the peer opens the accept prompt rather than starting a trade.
                StandInWorld.RpcFromPeer("E3bMerchant", "Aurora_Trade_Req", "E3bMerchant");
                Assert.True(tm.PromptOpen);
                int sent = StandInWorld.SentToPeers.Count;
                // Last() picks the newest Accept button in case another window also shows one.
                Click(Buttons("Accept").Last());
                Assert.NotNull(tm.Active);
                Assert.Contains(StandInWorld.SentToPeers.Skip(sent), s => s.Key == peer.m_uid && s.Value == "Aurora_Trade_Accept");

                // Staged wood leaves the pack at once and goes to the partner.
                sent = StandInWorld.SentToPeers.Count;
                // Staging 10 of 12 wood takes them out of the pack at once, leaving 2, and sends
                // our slots to the partner.
                Click(PackButton("Wood", "+10"));
                Assert.Equal(2, Count("$item_wood"));
                Assert.Contains(StandInWorld.SentToPeers.Skip(sent), s => s.Value == "Aurora_Trade_Slots");

                StandInWorld.RpcFromPeer("E3bMerchant", "Aurora_Trade_Slots", Slots("Stone", 7));
                StandInWorld.RpcFromPeer("E3bMerchant", "Aurora_Trade_Ready", true);
                // The partner being ready is not enough; nothing arrives until we are ready too.
                Assert.Equal(0, Count("$item_stone"));
                string said = Click(Buttons("Ready").Last());
                Assert.Contains("Trade complete with E3bMerchant", said);
                Assert.Null(tm.Active);
                Assert.Equal(7, Count("$item_stone"));
                // The 10 staged wood went to the partner, so the pack still holds only 2.
                Assert.Equal(2, Count("$item_wood"));
            }
            finally
            {
                tm.CancelLocal();
                Clear("Wood", "Stone");
                StandInWorld.RemovePeer("E3bMerchant");
            }
        }

        [Fact]
        public void APartnersCompletionThatCrossedOurSlotUpdateStillHandsOverTheirItems()
        {
            World.Boot();
            var peer = StandInWorld.AddPeer("E3bHasty");
            var tm = TradeManager.Instance;
            try
            {
                Clear("Wood", "Stone");
                Give("Wood", 12);
                // An accept from the peer starts the trade directly, as if we had sent the
                // request.
                StandInWorld.RpcFromPeer("E3bHasty", "Aurora_Trade_Accept", "E3bHasty");
                Click(PackButton("Wood", "+10"));
                StandInWorld.RpcFromPeer("E3bHasty", "Aurora_Trade_Slots", Slots("Stone", 7));
                Click(Buttons("Ready").Last());
                // One more wood is staged while the partner, who saw our Ready, completes.
                Click(PackButton("Wood", "+1"));
                Assert.False(tm.Active.MyReady);
                StandInWorld.RpcFromPeer("E3bHasty", "Aurora_Trade_Ready", true);
                int mark = World.Mark();
                // The partner's completion was sent against our earlier Ready, yet it still
                // finishes the trade and delivers their 7 stone.
                StandInWorld.RpcFromPeer("E3bHasty", "Aurora_Trade_Complete", "E3bHasty");
                Assert.Contains("Trade complete with E3bHasty", World.Output(mark));
                Assert.Null(tm.Active);
                Assert.Equal(7, Count("$item_stone"));
            }
            finally
            {
                tm.CancelLocal();
                Clear("Wood", "Stone");
                StandInWorld.RemovePeer("E3bHasty");
            }
        }

        [Fact]
        public void ACancelledOrAbandonedTradeGivesTheStagedItemsBack()
        {
            World.Boot();
            var peer = StandInWorld.AddPeer("E3bFickle");
            var tm = TradeManager.Instance;
            try
            {
                Clear("Resin");
                Give("Resin", 6);
                // Our request was accepted by the partner; a change on their side clears our Ready.
                StandInWorld.RpcFromPeer("E3bFickle", "Aurora_Trade_Accept", "E3bFickle");
                // "All" stages all 6 resin, emptying the pack.
                Click(PackButton("Resin", "All"));
                Assert.Equal(0, Count("$item_resin"));
                Click(Buttons("Ready").Last());
                Assert.True(tm.Active.MyReady);
                // Any change to the partner's slots clears our Ready, so neither side can be held
                // to an offer that changed after they agreed.
                StandInWorld.RpcFromPeer("E3bFickle", "Aurora_Trade_Slots", Slots("Stone", 1));
                Assert.False(tm.Active.MyReady);

                int sent = StandInWorld.SentToPeers.Count;
                Assert.Contains("Trade cancelled.", Run("trade cancel"));
                // The trade is cleared on the next frame; after it the 6 resin are back and a
                // cancel has gone to the partner.
                StandInLoop.Step();
                Assert.Null(tm.Active);
                Assert.Equal(6, Count("$item_resin"));
                Assert.Contains(StandInWorld.SentToPeers.Skip(sent), s => s.Key == peer.m_uid && s.Value == "Aurora_Trade_Cancel");

                // Walking more than 15 m apart ends it too.
                StandInWorld.RpcFromPeer("E3bFickle", "Aurora_Trade_Accept", "E3bFickle");
                Click(PackButton("Resin", "+1"));
                Assert.Equal(5, Count("$item_resin"));
                // 30 m is past the 15 m limit, so the next frame ends the trade and returns the
                // staged resin.
                StandInWorld.MovePeer("E3bFickle", Me.transform.position + new Vector3(30f, 0f, 0f));
                StandInLoop.Step();
                Assert.Null(tm.Active);
                Assert.Equal(6, Count("$item_resin"));
            }
            finally
            {
                tm.CancelLocal();
                Clear("Resin");
                StandInWorld.RemovePeer("E3bFickle");
            }
        }

        // ───────────────────────── Leaderboard, payout, Land Rush ─────────────────────────

        [Fact]
        public void LinkCommandHandsOutOneLiveDiscordCodePerCharacter()
        {
            World.Boot();
            string said = Run("link");
            Assert.Contains("Requesting a Discord link code…", said);
            // A code is six characters from A–Z and 2–9.
            string code = System.Text.RegularExpressions.Regex.Match(said, @"Your link code: ([A-Z2-9]{6})").Groups[1].Value;
            Assert.Equal(6, code.Length);

            // A second request for the same character must not leave two entries.
            string again = Run("link");
            string code2 = System.Text.RegularExpressions.Regex.Match(again, @"Your link code: ([A-Z2-9]{6})").Groups[1].Value;
            string json = File.ReadAllText(Path.Combine(Dir, "link_codes.json"));
            Assert.Contains($"\"Code\": \"{code2}\"", json);
            // The file keeps the latest code and just one entry for this player.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(json, "\"Player\": \"StandInViking\"").Cast<System.Text.RegularExpressions.Match>());
        }

        [Fact]
        public void ReportedFiguresReachEveryonesLeaderboard()
        {
            World.Boot();
            var pkg = new ZPackage();
            // The report layout is name, union as int, capital as long, rail built as int.
            pkg.Write("E3bReporter"); pkg.Write((int)UnionType.Thief); pkg.Write(4321L); pkg.Write(17);
            StandInWorld.RpcFromPeer("E3bReporter", "Aurora_LB_Report", pkg);
            // The report itself creates or updates the sender's record, whose union is checked
            // first.
            var rec = Mgr.FindRecord("E3bReporter");
            try
            {
                Assert.Equal(UnionType.Thief, rec.Union);
                // Just over 30 seconds lets the leaderboard snapshot refresh, and it must list
                // both the reporter and the local player.
                StandInLoop.Run(30.1f);
                var row = LeaderboardSync.Snapshot.Single(e => e.Name == "E3bReporter");
                Assert.Equal((int)UnionType.Thief, row.Union);
                Assert.Equal(4321L, row.Capital);
                Assert.Equal(17, row.RailBuilt);
                Assert.Contains(LeaderboardSync.Snapshot, e => e.Name == "StandInViking");
            }
            finally { Mgr.Data.Players.Remove(rec); }
        }

        [Fact]
        public void SundayPayoutRewardsActiveMembersByRankAndTheTopRailBuilders()
        {
            World.Boot();
            var crate = AuroraEventManager.Core.ActivityCrateManager.Instance;
            var undo = Episode3Config.SundayPayoutPool.Value;
            // A pool of 10 coal makes each member's share easy to read.
            Episode3Config.SundayPayoutPool.Value = "Coal:10";
            long lastRail = Mgr.Data.LastRailPayoutTicks;
            // Eight days back puts the last payout more than a week ago, so these members are due.
            long weekAgo = DateTime.UtcNow.AddDays(-8).Ticks;
            PlayerRecord Member(string name, UnionType u, long capital, int rail, long lastPaid)
            {
                var r = Mgr.GetOrCreateRecord(name);
                r.Union = u;
                r.LastPayoutTicks = lastPaid;
                r.Public = new PublicSnapshot { Union = (int)u, Capital = capital, RailBuilt = rail, UpdatedTicks = DateTime.UtcNow.Ticks };
                return r;
            }
            var recs = new[]
            {
                Member("E3bTop", UnionType.Metal, 900, 0, weekAgo),
                Member("E3bMid", UnionType.Metal, 500, 40, weekAgo),
                Member("E3bLow", UnionType.Metal, 100, 0, weekAgo),
                Member("E3bNew", UnionType.Metal, 50, 0, 0),
            };
            try
            {
                // Setting the last rail payout to the same past time makes the rail reward due as
                // well.
                Mgr.Data.LastRailPayoutTicks = weekAgo;
                int mark = World.Mark();
                // A minute of simulated time lets the payout check run.
                StandInLoop.Run(61f);
                Assert.Contains("Sunday payout! Your union's rewards wait in your Activity Crate.", World.Output(mark));
                int Coal(string n) => crate.GetCrateContents(n).Where(i => i.PrefabName == "Coal").Sum(i => i.Amount);
                // Members rank by capital 900, 500 and 100, getting 60, 30 and 18 coal.
                Assert.Equal(60, Coal("E3bTop"));
                Assert.Equal(30, Coal("E3bMid"));
                Assert.Equal(18, Coal("E3bLow"));
                // E3bNew had never been paid and gets nothing, yet the next assert shows its
                // payout time is now stamped.
                Assert.Equal(0, Coal("E3bNew"));
                Assert.True(recs[3].LastPayoutTicks > 0);
                // E3bMid is the only one with rail built (40) and gets 300 iron as top rail
                // builder.
                Assert.Equal(300, crate.GetCrateContents("E3bMid").Where(i => i.PrefabName == "Iron").Sum(i => i.Amount));
            }
            finally
            {
                Episode3Config.SundayPayoutPool.Value = undo;
                Mgr.Data.LastRailPayoutTicks = lastRail;
                Mgr.Data.Players.RemoveAll(r => recs.Contains(r));
            }
        }

        [Fact]
        public void LandRushBannerShowsOnlyWhileTheRushRuns()
        {
            World.Boot();
            // With the default end date the rush is active and the HUD line shows what it changes
            // and the time left.
            Assert.True(RenriVan.Episode3.Events.LandRush.Active);
            Assert.StartsWith("LAND RUSH — claims ×3 · no border clashes · no haul tax · ends in 2d", RenriVan.Episode3.Events.LandRush.HudLine());
            string old = Episode3Config.LandRushEndUtc.Value;
            try
            {
                // An end date in the past turns the banner into an empty string and the influence
                // multiplier back to 1.
                Episode3Config.LandRushEndUtc.Value = "2000-01-01 00:00";
                Assert.Equal("", RenriVan.Episode3.Events.LandRush.HudLine());
                Assert.Equal(1f, RenriVan.Episode3.Events.LandRush.InfluenceMultiplier);
            }
            finally { Episode3Config.LandRushEndUtc.Value = old; }
        }
    }
}
