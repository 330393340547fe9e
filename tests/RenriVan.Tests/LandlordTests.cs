/*
 * Drives the landlord feature through console commands, RPCs sent as if from peers, game loop
 * steps and player movement. Each test then checks both what the player reads, as captured by
 * Said, and the landlord data or save file behind it. Every test boots the world first, takes
 * fresh cells from FreeCell and uniquely named peers from AddPeer, and acts. Most then undo their
 * coins, items, debts, vault entries and claims in a finally block, so later tests start from the
 * state they found. The tests share static state: the cells already handed out, the peer counter,
 * and the one TerritoryManager data set reached through Data. Movement goes through MoveTo, which
 * holds the player still for just over a second so the once-a-second cell check sees the new
 * position before anything is asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BriraVio.Core;
using BriraVio.Data;
using BriraVio.Network;
using BriraVio.Utils;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    /// <summary>
    /// The Landlord core (src/BriraVio): its console commands, claims, tolls, debts, auctions,
    /// vaults, raids, the tribute and the saved landlord data, driven as the game and peers do.
    /// </summary>
    public class LandlordTests
    {
        /// <summary>
        /// Cells handed out by FreeCell during this process. A cell is never handed out twice, even
        /// after Release has freed its claim, so leftover state tied to a cell in one test cannot
        /// reach another.
        /// </summary>
        private static readonly HashSet<Vector2i> s_usedCells = new HashSet<Vector2i>();
        /// <summary>
        /// Grows on every AddPeer, so peer names such as LLBob1 and LLBob2 never repeat. PlayerOf
        /// finds players by name and would pick the wrong one if two peers shared a name.
        /// </summary>
        private static int s_peerCount;

        /// <summary>
        /// Read on each use rather than cached, so after World.Boot it follows the current local
        /// player and the current TerritoryManager data.
        /// </summary>
        private static Player Me => Player.m_localPlayer;
        private static LandlordData Data => TerritoryManager.Instance.Data;

        // ===== Console commands =====

        [Fact]
        public void LandlordCommandPrintsHelpStatusAndRefusesUnknownSubcommands()
        {
            World.Boot();
            string help = Cmd("landlord help");
            Assert.Contains("Landlord Commands:", help);
            Assert.Contains("landlord status - Show your landlord status", help);

            // The status text must show the owned count against the limit and the global debt with
            // its star bonus. The values are read from the same data the command uses, so the test
            // holds for any starting state.
            string status = Cmd("landlord status");
            Assert.Contains("=== Landlord Status ===", status);
            int owned = Data.GetPlayerTerritories(Me.GetPlayerID()).Count;
            Assert.Contains($"Territories owned: {owned}/{Data.GetMaxTerritories(Me.GetPlayerID())}", status);
            Assert.Contains($"Global Debt: {Data.GlobalDebt} coins (+{Data.GetStarLevelBonus()} monster stars)", status);

            // An unknown subcommand produces a refusal that names it, rather than falling through
            // to the help text.
            Assert.Contains("Unknown command: bogus", Cmd("landlord bogus"));
        }

        [Fact]
        public void BareLandlordCommandPrintsTheHelp()
        {
            World.Boot();
            Assert.Contains("Landlord Commands:", Cmd("landlord"));
        }

        /// <summary>
        /// Debt is set to a known value first, so the message can be checked exactly: 1000 minus
        /// 400 gives 600.
        /// </summary>
        [Fact]
        public void PayglobaldebtReducesTheGlobalDebt()
        {
            World.Boot();
            int before = Data.GlobalDebt;
            try
            {
                StandInWorld.Command("setdebt 1000");
                Assert.Contains("Global debt reduced by 400: 1000 -> 600", Cmd("payglobaldebt 400"));
                Assert.Equal(600, Data.GlobalDebt);
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave the global debt at 600
                // for later tests.
                StandInWorld.Command("setdebt " + before);
            }
        }

        [Fact]
        public void SetdebtSavesTheGlobalDebtWhichRaisesNewCreaturesStarsUpToTheCap()
        {
            World.Boot();
            int before = Data.GlobalDebt;
            try
            {
                // Traced: 12345 / 5000 gives 2 whole steps, which matches the "+2" in the message.
                // The previous debt is read first, so the "before -> 12345" part is known.
                Assert.Contains($"Global debt set: {before} -> 12345 (star bonus: +2)", Cmd("setdebt 12345"));
                // The new value must already be in the landlord save file on disk, not only in
                // memory.
                Assert.Equal(12345, LandlordData.Deserialize(File.ReadAllBytes(SaveFile())).GlobalDebt);

                // +1 star per 5000 debt on a creature that starts now (server side).
                Assert.Equal(3, SpawnLevel("Boar"));
                // A debt this large would give 100 steps. The spawned level must instead equal the
                // configured cap, so the bonus is clamped.
                StandInWorld.Command("setdebt 500000");
                Assert.Equal(LandlordConfig.MaxDebtStarBonus.Value, SpawnLevel("Boar"));

                // A negative amount is refused with the usage line. The finally block still
                // restores the earlier debt.
                Assert.Contains("Usage: setdebt <amount>", Cmd("setdebt -5"));
            }
            finally
            {
                StandInWorld.Command("setdebt " + before);
            }
        }

        [Fact]
        public void ACreatureKeepsItsDebtStarsWhenItsAreaLoadsAgain()
        {
            World.Boot();
            int before = Data.GlobalDebt;
            GameObject go = null;
            try
            {
                // 5000 debt is one step, so a Boar spawned now is expected at level 2. The ZDO is
                // kept so the object can be rebuilt from it later.
                Data.GlobalDebt = 5000;
                go = StandInWorld.Spawn("Boar", Me.transform.position + new Vector3(5f, 0f, 0f));
                // One loop step lets the spawn settle before the ZDO and the level are read.
                StandInLoop.Step();
                ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(2, go.GetComponent<Character>().GetLevel());

                // The area unloads (the object goes, its ZDO stays) and loads twice more.
                for (int i = 0; i < 2; i++)
                {
                    // Destroying the object while its ZDO survives mimics the area unloading.
                    // Unity destroys at the end of the frame, so the step after it completes the
                    // removal.
                    UnityEngine.Object.Destroy(go);
                    StandInLoop.Step();
                    // HarmonyLib's Traverse calls ZNetScene's private CreateObject with the stored
                    // ZDO, rebuilding the creature as a reload would. The level must stay 2 after
                    // each rebuild, with no second bonus applied on load.
                    go = HarmonyLib.Traverse.Create(ZNetScene.instance).Method("CreateObject", zdo).GetValue<GameObject>();
                    StandInLoop.Step();
                }
                Assert.Equal(2, go.GetComponent<Character>().GetLevel());
            }
            finally
            {
                // ZNetScene.Destroy also removes the ZDO, unlike the plain Unity Destroy used
                // inside the loop.
                if (go != null) ZNetScene.instance.Destroy(go);
                StandInLoop.Step();
                Data.GlobalDebt = before;
            }
        }

        [Fact]
        public void GivecoinsAndGivekeyFillTheInventory()
        {
            World.Boot();
            Inventory inv = Me.GetInventory();
            int coins = Coins();
            // Returns a count per key tier. Index 1 is the tier that "givekey silver" raises.
            int[] keys = VaultKeySetup.CountKeysInInventory(inv);
            try
            {
                // givecoins without an amount adds 10000, checked against the coin count taken
                // before.
                Assert.Contains("Added 10000 coins to inventory.", Cmd("givecoins"));
                Assert.Equal(coins + 10000, Coins());

                Assert.Contains("Added 2x Silver Vault Key to inventory.", Cmd("givekey silver 2"));
                Assert.Equal(keys[1] + 2, VaultKeySetup.CountKeysInInventory(inv)[1]);

                // An unknown tier is refused with the usage line, so the silver count stays at the
                // earlier value plus 2.
                Assert.Contains("Usage: givekey <bronze|silver|gold> [amount]", Cmd("givekey copper"));
            }
            finally
            {
                SetCoins(coins);
                // Removes silver keys until the count is back to the starting value. The loop also
                // stops if a removal fails, so it cannot spin forever.
                while (VaultKeySetup.CountKeysInInventory(inv)[1] > keys[1] && VaultKeySetup.RemoveKeyFromInventory(inv, 1)) { }
            }
        }

        [Fact]
        public void ABossKillRaisesTheTerritoryLimitAndTellsThePlayer()
        {
            World.Boot();
            long me = Me.GetPlayerID();
            // A copy of the player's boss kill list is kept so the finally block can put it back.
            // Null means the player had no entry.
            var kills = Data.PlayerBossKills.TryGetValue(me, out var k) ? new List<string>(k) : null;
            try
            {
                // Clearing the kills makes Eikthyr the first counted boss, so the limit shown must
                // be exactly one above the configured base.
                Data.PlayerBossKills.Remove(me);
                string said = Said(() => StandInWorld.Kill("Eikthyr"));
                Assert.Contains($"You can now claim up to {LandlordConfig.MaxTerritoriesPerPlayer.Value + 1} territories!", said);
            }
            finally
            {
                // Restores the exact earlier entry, or its absence.
                if (kills != null) Data.PlayerBossKills[me] = kills; else Data.PlayerBossKills.Remove(me);
            }
        }

        // ===== Tolls =====

        [Fact]
        public void TrialRunSparesANewPlayerUntilClearedThenUnclaimedLandChargesTollOrGlobalDebt()
        {
            World.Boot();
            // Settle runs first so the silent first cell check after spawn is past. The home
            // position is taken for the return trip in finally.
            Vector3 home = Settle();
            int coins = Coins();
            int debt = Data.GlobalDebt;
            try
            {
                // The new player got Trial Run when spawning (NewPlayerPatches).
                Assert.True(TollManager.Instance.HasTrialRunProtection(Me));
                // With 1000 coins, entering a under Trial Run leaves the balance unchanged, so the
                // protection waives the toll.
                SetCoins(1000);
                Vector2i a = FreeCell(), b = FreeCell(), c = FreeCell();
                Enter(a);
                Assert.Equal(1000, Coins());

                // The second clear is refused, so the first one really removed the protection.
                Assert.Contains("Trial Run protection removed!", Cmd("landlord cleartrialrun"));
                Assert.Contains("You don't have Trial Run protection", Cmd("landlord cleartrialrun"));

                // Toll traced: 1000 coins less the toll of b. Later, entering a charges a's own
                // toll too, giving 1000 minus tollB minus toll(a).
                int tollB = GridUtils.CalculateTollForCell(b);
                string said = Said(() => Enter(b));
                Assert.Equal(1000 - tollB, Coins());
                Assert.Contains($"{tollB} coins toll deducted", said);

                // Back into b within the cooldown: nothing is charged again.
                Enter(a);
                int afterA = Coins();
                Assert.Equal(1000 - tollB - GridUtils.CalculateTollForCell(a), afterA);
                // Re-entering b while its cooldown runs charges nothing and shows the time left
                // instead.
                said = Said(() => Enter(b));
                Assert.Equal(afterA, Coins());
                Assert.Contains("Toll paid. Resets in:", said);

                // No coins: the unclaimed toll goes to Odin's global debt.
                SetCoins(0);
                int tollC = GridUtils.CalculateTollForCell(c);
                int debtBefore = Data.GlobalDebt;
                said = Said(() => Enter(c));
                // With no coins, an unclaimed cell's toll is added to the global debt. The message
                // shows the new total, debtBefore plus tollC.
                Assert.Equal(debtBefore + tollC, Data.GlobalDebt);
                Assert.Contains($"{tollC} coins toll added to global debt ({debtBefore + tollC} total)", said);
            }
            finally
            {
                // Trial Run is given back, and the contribution this test added to the player's
                // global debt record is dropped, so later tests start protected and clean.
                RestoreTrialRun();
                MoveTo(home);
                SetCoins(coins);
                Data.GlobalDebt = debt;
                Data.GlobalDebtContributions.Remove(Me.GetPlayerID());
            }
        }

        [Fact]
        public void ClaimedLandTollPaysTheOwnerOrBecomesDebtThatPaydebtSettles()
        {
            World.Boot();
            Vector3 home = Settle();
            int coins = Coins();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell(), y = FreeCell();
            try
            {
                // Two cells owned by Bob's peer give one paid toll and one unpaid toll.
                Claim(bob, x);
                Claim(bob, y);
                // Trial Run is removed first. Otherwise no toll would be charged on Bob's land.
                StandInWorld.Command("landlord cleartrialrun");
                SetCoins(1000);
                Territory tx = Data.GetTerritory(x), ty = Data.GetTerritory(y);
                // Tolls are taken from the territories before entering, so charges can be checked
                // exactly.
                int tollX = tx.CalculateToll(), tollY = ty.CalculateToll();

                string said = Said(() => Enter(x));
                Assert.Equal(1000 - tollX, Coins());
                // A paid toll on claimed land goes to the territory's AccumulatedIncome rather
                // than to a player's inventory.
                Assert.Equal(tollX, tx.AccumulatedIncome);
                Assert.Contains($"Toll to {bob.m_playerName} for {tx.DisplayName}", said);

                SetCoins(0);
                // With no coins, the toll becomes a personal debt whose creditor is the owner and
                // whose amount is exactly tollY. The global debt is not used here.
                said = Said(() => Enter(y));
                Debt debt = Data.GetDebt(Me.GetPlayerID());
                Assert.NotNull(debt);
                Assert.Equal(bobId, debt.CreditorPlayerId);
                Assert.Equal(tollY, debt.Amount);
                Assert.Contains($"{tollY} coins toll added to personal debt ({bob.m_playerName}'s land)", said);

                // paydebt with 500 coins settles the whole tollY debt. It removes the record,
                // leaves 500 - tollY coins, and credits tollY to y's income.
                SetCoins(500);
                Assert.Contains($"Paid {tollY} coins toward your debt!", Cmd("paydebt"));
                Assert.Null(Data.GetDebt(Me.GetPlayerID()));
                Assert.Equal(500 - tollY, Coins());
                Assert.Equal(tollY, ty.AccumulatedIncome);

                // A second paydebt finds no debt record and says so.
                Assert.Contains("No debt to pay", Cmd("paydebt"));
            }
            finally
            {
                RestoreTrialRun();
                MoveTo(home);
                SetCoins(coins);
                // The debt record is dropped in case an assertion failed before paydebt removed
                // it.
                Data.Debts.Remove(Me.GetPlayerID());
                Release(x, y);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void PvPIsForcedOnInAPvPTerritoryAndCannotBeSwitchedOffThere()
        {
            World.Boot();
            Vector3 home = Settle();
            bool pvp = Me.IsPVPEnabled();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell(), outside = FreeCell();
            try
            {
                // PvP starts switched off, so turning it on on entry and off on leaving can both
                // be seen.
                Me.SetPVP(false);
                Claim(bob, x);
                // The owner sends a settings update for x. With the two integers 1 and 1 written
                // here, the territory reports PvP as enabled.
                Rpc(bob, "BriraVio_UpdateTerrSetting", p => { p.Write(bobId); p.Write(x.x); p.Write(x.y); p.Write(1); p.Write(1); p.Write(""); });
                Assert.True(Data.GetTerritory(x).IsPvPEnabled);

                Enter(x);
                Assert.True(Me.IsPVPEnabled());
                // Switching PvP off inside the territory is refused. The flag stays on and the
                // player is told why.
                string said = Said(() => Me.SetPVP(false));
                Assert.True(Me.IsPVPEnabled());
                Assert.Contains("PvP is enforced in this territory!", said);

                // Leaving restores the state the player had before.
                Enter(outside);
                // Stepping into a cell outside x brings back the off state set before entering.
                Assert.False(Me.IsPVPEnabled());
            }
            finally
            {
                MoveTo(home);
                Me.SetPVP(pvp);
                Release(x);
                RemovePeer(bob);
            }
        }

        // ===== Claims, saving and loading =====

        [Fact]
        public void APeersClaimIsSavedAndLoadsBack()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            try
            {
                // The count of messages sent to peers is noted here, so only messages sent after
                // this point are searched.
                int sent = StandInWorld.SentToPeers.Count;
                Assert.Contains($"Claim result for {bob.m_playerName} at ({x.x},{x.y}): OK", Said(() => Claim(bob, x)));
                // The claim result goes back to the claiming peer's uid, not to everyone.
                Assert.Contains(new KeyValuePair<long, string>(bob.m_uid, "BriraVio_ClaimResult"), StandInWorld.SentToPeers.Skip(sent));

                Territory t = Data.GetTerritory(x);
                Assert.Equal(bobId, t.OwnerPlayerId);
                // A new claim comes with three objectives, each with a target prefab. The owner's
                // permit count becomes 1.
                Assert.Equal(3, t.Objectives.Count);
                Assert.All(t.Objectives, o => Assert.False(string.IsNullOrEmpty(o.TargetPrefab)));
                Assert.Equal(1, Data.PlayerPermitCounts[bobId]);

                // The save file is parsed independently of the loaded data, to show the claim was
                // written with owner and name.
                Territory saved = LandlordData.Deserialize(File.ReadAllBytes(SaveFile())).GetTerritory(x);
                Assert.NotNull(saved);
                Assert.Equal(bobId, saved.OwnerPlayerId);
                Assert.Equal(t.DisplayName, saved.DisplayName);

                // Loading (what the server does when the world starts) reads the claim back.
                Data.RemoveTerritory(x);
                TerritoryManager.Instance.LoadData();
                Assert.Equal(t.CustomName, Data.GetTerritory(x)?.CustomName);
            }
            finally
            {
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void ClaimsAreRefusedNearSpawnOnTakenLandAndPastTheTerritoryLimit()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob"), carol = AddPeer("Carol");
            int max = LandlordConfig.MaxTerritoriesPerPlayer.Value;
            var cells = Enumerable.Range(0, max + 1).Select(_ => FreeCell()).ToArray();
            // The cell holding the spawn zone seed, which claims must refuse.
            Vector2i spawn = VoronoiGrid.Instance.IndexToRegionId(VoronoiGrid.Instance.SpawnZoneSeedIndex);
            try
            {
                Assert.Equal("This area is protected (near spawn)", ClaimMessage(bob, spawn));
                // Bob may take exactly max cells. Carol is then refused on a cell Bob already
                // owns.
                for (int i = 0; i < max; i++) Assert.Equal("OK", ClaimMessage(bob, cells[i]));
                Assert.Equal("This territory is already claimed", ClaimMessage(carol, cells[0]));
                // The cell one past the limit is refused with a message naming max twice, and no
                // territory is created for it.
                Assert.Equal($"You already own {max} territories (max {max})", ClaimMessage(bob, cells[max]));
                Assert.Null(Data.GetTerritory(cells[max]));
            }
            finally
            {
                Release(cells);
                RemovePeer(bob);
                RemovePeer(carol);
            }
        }

        [Fact]
        public void TheMapKeyOpensTheLargeMapWhereARightClickOnTheSpawnZoneOpensItsClaimPanel()
        {
            World.Boot();
            // The single map overlay in the scene, wrapped with Traverse so its private fields can
            // be read.
            var overlay = HarmonyLib.Traverse.Create(UnityEngine.Object.FindObjectsOfType<BriraVio.UI.MapGridOverlay>().Single());
            Vector2 spawn = VoronoiGrid.Instance.SpawnCenter;
            // The world width covered by the large map, in world units: pixel size times texture
            // size.
            float world = Minimap.instance.m_pixelSize * Minimap.instance.m_textureSize;
            try
            {
                Input.StandInPress(KeyCode.M);
                StandInLoop.Step();
                // Each spawn coordinate is divided by the map width and shifted by 0.5 to turn a
                // centered world position into a 0..1 screen fraction. Example: a spawn center at
                // 0,0 lands in the middle of the screen.
                Input.StandInMouseMove(new Vector2((spawn.x / world + 0.5f) * Screen.width, (spawn.y / world + 0.5f) * Screen.height));
                // Mouse button 1 is the right button in Unity's numbering. Three loop steps let
                // the overlay handle the click before its fields are read.
                Input.StandInMouseClick(1);
                for (int i = 0; i < 3; i++) StandInLoop.Step();
                Assert.True(overlay.Field("_showClaimPanel").GetValue<bool>());
                // The selected cell must be the spawn center's own region, as VoronoiGrid resolves
                // it.
                Assert.Equal(VoronoiGrid.Instance.GetRegion(new Vector3(spawn.x, 0f, spawn.y)), overlay.Field("_selectedCell").GetValue<Vector2i?>());
            }
            finally
            {
                // Pressing M again closes the map that the test opened.
                Input.StandInPress(KeyCode.M);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void KillsAdvanceTheOwnersRentObjectiveUntilRentIsPaid()
        {
            World.Boot();
            Vector2i x = FreeCell();
            try
            {
                // The local player claims the cell directly, so kill events count toward the local
                // player's own objective.
                LandlordRPC.Instance.RequestClaimTerritory(x);
                Territory t = Data.GetTerritory(x);
                Assert.Equal(Me.GetPlayerID(), t.OwnerPlayerId);
                // The objectives are replaced with a single two-Neck kill goal, so progress can be
                // counted exactly.
                t.Objectives = new List<TerritoryObjective>
                {
                    new TerritoryObjective(ObjectiveType.KillMonsters, "Neck", "Necks", 2, false, Heightmap.Biome.Meadows)
                };
                t.CurrentObjective = null;

                // The first kill shows 1/2 and leaves the rent for the cycle unpaid.
                Assert.Contains("Kill progress: 1/2 Necks", Said(() => StandInWorld.Kill("Neck")));
                Assert.Equal(1, t.Objectives[0].CurrentAmount);
                Assert.False(t.RentPaidForCycle);

                // The second kill completes the objective, which marks rent as paid for the cycle.
                StandInWorld.Kill("Neck");
                Assert.True(t.Objectives[0].IsComplete);
                Assert.True(t.RentPaidForCycle);
            }
            finally
            {
                Release(x);
            }
        }

        [Fact]
        public void PaidRentKeepsTheTerritoryAfterTheServerWasOffForThreeWeeks()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            Vector2i x = FreeCell();
            try
            {
                Claim(bob, x);
                Territory t = Data.GetTerritory(x);
                // Rent was paid for the cycle that began 22 days ago; the server has been off since.
                t.RentPaidForCycle = true;
                // The upkeep time is set 22 days back with rent paid. The loop run then has to
                // catch up on the missed time.
                t.LastUpkeepTime = DateTime.UtcNow.AddDays(-22);

                // After the run the territory is still held and the paid flag is cleared. The
                // upkeep time has moved forward to between 7 and 14 days ago instead of 22.
                StandInLoop.Run(125f);
                Assert.False(t.IsAbandoned);
                Assert.False(t.RentPaidForCycle);
                Assert.InRange((DateTime.UtcNow - t.LastUpkeepTime).TotalDays, 7, 14);
            }
            finally
            {
                Release(x);
                RemovePeer(bob);
            }
        }

        // ===== Debts and income =====

        [Fact]
        public void ACreditorForgivesADebtWithLandlordForgive()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            try
            {
                LandlordRPC.Instance.RequestClaimTerritory(x);
                int sent = StandInWorld.SentToPeers.Count;
                // Bob (no coins) walks into the local player's land.
                PeerEnters(bob, x);
                Debt debt = Data.GetDebt(bobId);
                Assert.NotNull(debt);
                Assert.Equal(Me.GetPlayerID(), debt.CreditorPlayerId);
                // Bob is told through his own peer.
                Assert.Contains(new KeyValuePair<long, string>(bob.m_uid, "BriraVio_Notification"), StandInWorld.SentToPeers.Skip(sent));

                // Forgiving an id that has no debt fails, and Bob's debt stays.
                Assert.Contains("Failed to forgive debt", Cmd("landlord forgive 424242"));
                Assert.NotNull(Data.GetDebt(bobId));

                // Forgiving by Bob's player id removes his debt record.
                Assert.Contains("Debt forgiven!", Said(() => StandInWorld.Command("landlord forgive " + bobId)));
                Assert.Null(Data.GetDebt(bobId));
            }
            finally
            {
                Data.Debts.Remove(bobId);
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void WithdrawPaysOutTheTollIncomeOfOwnedLand()
        {
            World.Boot();
            int coins = Coins();
            ZNetPeer bob = AddPeer("Bob");
            Player bobPlayer = PlayerOf(bob);
            Vector2i x = FreeCell();
            try
            {
                LandlordRPC.Instance.RequestClaimTerritory(x);
                Territory t = Data.GetTerritory(x);
                int toll = t.CalculateToll();
                // Bob gets 500 coins, so his toll is paid and ends up as income on the local
                // player's territory.
                bobPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
                PeerEnters(bob, x);
                Assert.Equal(500 - toll, bobPlayer.GetInventory().CountItems("$item_coins"));
                Assert.Equal(toll, t.AccumulatedIncome);

                SetCoins(0);
                // withdraw pays all of the income, toll coins, into the local player's inventory
                // and sets the income back to 0.
                Assert.Contains($"Withdrew {toll} coins", Cmd("withdraw"));
                Assert.Equal(toll, Coins());
                Assert.Equal(0, t.AccumulatedIncome);

                // A second withdraw with zero income is refused.
                Assert.Contains("No income to withdraw", Cmd("withdraw"));
            }
            finally
            {
                SetCoins(coins);
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void AWeekOldDebtMakesAVassalWhoseLootPaysThirtyPercentToTheCreditor()
        {
            World.Boot();
            Vector3 home = Settle();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID(), myId = Me.GetPlayerID();
            Vector2i x = FreeCell(), wild = FreeCell();
            int wood = Me.GetInventory().CountItems("$item_wood");
            try
            {
                Claim(bob, x);
                // The debt is 8 days old, so the periodic check should turn the debtor into a
                // vassal of the creditor.
                var debt = new Debt(myId, Me.GetPlayerName(), bobId, bob.m_playerName, x, 100) { IncurredTime = DateTime.UtcNow.AddDays(-8) };
                Data.Debts[myId] = debt;

                // Running 61 seconds of loop time is enough for that check to run and announce the
                // vassal.
                Assert.Contains($"{Me.GetPlayerName()} has become a vassal of {bob.m_playerName}!", Said(() => StandInLoop.Run(61f)));

                // Unclaimed land: only the debt skims the loot, 30% once escalated, and each
                // skim takes 10 coins off the debt.
                Enter(wild);
                // Worked: 30% of 10 Wood is 3, which goes to Bob's vault. The player keeps 7 and
                // the debt drops by 10, from 100 to 90.
                StandInWorld.Pickup("Wood", 10);
                Assert.Equal(wood + 7, Me.GetInventory().CountItems("$item_wood"));
                Assert.Equal(3, Data.GetPlayerVault(bobId).Single(v => v.PrefabName == "Wood").Amount);
                Assert.Equal(90, debt.Amount);
            }
            finally
            {
                MoveTo(home);
                // Only the wood this test added is removed, keeping the player's earlier stock.
                int extra = Me.GetInventory().CountItems("$item_wood") - wood;
                if (extra > 0) Me.GetInventory().RemoveItem("$item_wood", extra);
                Data.Debts.Remove(myId);
                Data.PlayerVaults.Remove(bobId);
                Release(x);
                RemovePeer(bob);
            }
        }

        // ===== Loot tax and vaults =====

        [Fact]
        public void LootTaxFillsTheOwnersVaultWhichCanBeEmptiedOnceIn48Hours()
        {
            World.Boot();
            Vector3 home = Settle();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            int wood = Me.GetInventory().CountItems("$item_wood");
            try
            {
                Claim(bob, x);
                // A settings update with the integers 0 and 50 is sent. Under it a 10-Wood pickup
                // is split 5 and 5 between player and owner.
                Rpc(bob, "BriraVio_UpdateTerrSetting", p => { p.Write(bobId); p.Write(x.x); p.Write(x.y); p.Write(0); p.Write(50); p.Write(""); });
                Enter(x);

                string said = Said(() => StandInWorld.Pickup("Wood", 10));
                Assert.Equal(wood + 5, Me.GetInventory().CountItems("$item_wood"));
                Assert.Contains($"Loot taxed: Wood x5 -> {bob.m_playerName}", said);
                VaultItem stored = Assert.Single(Data.GetPlayerVault(bobId));
                Assert.Equal("Wood", stored.PrefabName);
                Assert.Equal(5, stored.Amount);
                // Each taxed pickup is also logged in the global tax history as a LootTaxed event.
                Assert.Equal(TaxEventType.LootTaxed, Data.GlobalTaxHistory.Last().EventType);

                // The owner's first withdrawal empties the vault and starts the cooldown.
                Rpc(bob, "BriraVio_WithdrawVault", p => p.Write(bobId));
                Assert.Empty(Data.GetPlayerVault(bobId));

                // A second taxed pickup refills the vault with 5. The withdrawal that follows is
                // rejected and the 5 stay.
                StandInWorld.Pickup("Wood", 10);
                Assert.Contains("Vault withdrawal rejected", Said(() => Rpc(bob, "BriraVio_WithdrawVault", p => p.Write(bobId))));
                Assert.Equal(5, Data.GetPlayerVault(bobId).Single().Amount);
            }
            finally
            {
                MoveTo(home);
                int extra = Me.GetInventory().CountItems("$item_wood") - wood;
                if (extra > 0) Me.GetInventory().RemoveItem("$item_wood", extra);
                Data.PlayerVaults.Remove(bobId);
                // Clearing the last withdrawal time means a later test's first withdrawal will not
                // be rejected by this test's cooldown.
                Data.PlayerLastVaultWithdraw.Remove(bobId);
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void AFullInventoryRefusesATaxedPickupWithoutTaxingIt()
        {
            World.Boot();
            Vector3 home = Settle();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            Inventory inv = Me.GetInventory();
            int wood = inv.CountItems("$item_wood"), stone = inv.CountItems("$item_stone");
            // Drops already in the scene are noted, so only stacks created by this test are
            // counted and removed.
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
            try
            {
                Claim(bob, x);
                Rpc(bob, "BriraVio_UpdateTerrSetting", p => { p.Write(bobId); p.Write(x.x); p.Write(x.y); p.Write(0); p.Write(50); p.Write(""); });
                Enter(x);
                // Stone is added until not even one more fits, then Wood, so neither a new slot
                // nor a partial stack has room.
                GameObject stonePrefab = ObjectDB.instance.GetItemPrefab("Stone"), woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                while (inv.CanAddItem(stonePrefab, 1)) inv.AddItem(stonePrefab, 1);
                while (inv.CanAddItem(woodPrefab, 1)) inv.AddItem(woodPrefab, 1);

                for (int i = 0; i < 2; i++)
                {
                    // Both pickup attempts fail. Neither shows the tax message, so nothing is
                    // taxed for an item the player could not take.
                    string said = Said(() => Assert.False(StandInWorld.Pickup("Wood", 10)));
                    Assert.DoesNotContain("Loot taxed", said);
                }
                Assert.Empty(Data.GetPlayerVault(bobId));
                // Both stacks still lie on the ground whole.
                var left = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !before.Contains(d)).ToList();
                // Each failed pickup leaves its own drop of all 10, so two new drops lie on the
                // ground.
                Assert.Equal(2, left.Count);
                Assert.All(left, d => Assert.Equal(10, d.m_itemData.m_stack));
            }
            finally
            {
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !before.Contains(d))) ZNetScene.instance.Destroy(d.gameObject);
                MoveTo(home);
                // Only the stone and wood added above are removed, back to the counts taken at the
                // start.
                inv.RemoveItem("$item_stone", inv.CountItems("$item_stone") - stone);
                inv.RemoveItem("$item_wood", inv.CountItems("$item_wood") - wood);
                Data.PlayerVaults.Remove(bobId);
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void ARaidResultIsLoggedWithItsTime()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The fields are written in the order the raid report handler reads them: raider,
                // owner, territory name, success, key tier and items summary.
                Rpc(bob, "BriraVio_ReportRaidResult", p =>
                {
                    p.Write(bob.m_playerName); p.Write("Carol"); p.Write("Carol's Hollow");
                    p.Write(true); p.Write("Gold"); p.Write("Wood x5");
                });
                RaidLogEntry entry = Data.RaidLog.Last();
                Assert.Equal(bob.m_playerName, entry.RaiderName);
                Assert.Equal("Carol's Hollow", entry.TerritoryName);
                Assert.True(entry.Success);
                Assert.Equal("Wood x5", entry.ItemsSummary);
                // The timestamp is in Unix seconds and must fall within 5 seconds of the moment
                // before the report.
                Assert.InRange(entry.Timestamp, now - 5, now + 5);
            }
            finally
            {
                Data.RaidLog.RemoveAll(e => e.RaiderName == bob.m_playerName);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void ARaidThatCannotFitAStackLeavesItInTheVault()
        {
            World.Boot();
            Vector3 home = Settle();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            Inventory inv = Me.GetInventory();
            int wood = inv.CountItems("$item_wood"), stone = inv.CountItems("$item_stone");
            // Index 2 of the key counts is the gold tier, matching the tier passed to StartRaid
            // below.
            int gold = VaultKeySetup.CountKeysInInventory(inv)[2];
            // The HUD is wrapped with Traverse so its private raid methods can be called directly.
            var hud = HarmonyLib.Traverse.Create(UnityEngine.Object.FindObjectsOfType<BriraVio.UI.LandlordHUD>().Single());
            try
            {
                Claim(bob, x);
                // The vault holds a single stack of 120 Wood for the raid to try to take.
                Data.PlayerVaults[bobId] = new List<VaultItem> { new VaultItem("Wood", "Wood", 120) };
                Enter(x);
                Assert.True(VaultKeySetup.AddKeyToInventory(inv, 2));
                GameObject stonePrefab = ObjectDB.instance.GetItemPrefab("Stone");
                while (inv.CanAddItem(stonePrefab, 1)) inv.AddItem(stonePrefab, 1);

                // A gold key; the roll succeeds, but the 120 Wood need three slots and the key frees one.
                hud.Method("StartRaid", Data.GetTerritory(x), Data, Me.GetPlayerID(), 2).GetValue();
                // Seeding Unity's random generator makes the roll in ProcessRaidResult give the
                // same result on every run.
                UnityEngine.Random.InitState(0);
                string said = Said(() => hud.Method("ProcessRaidResult").GetValue());
                Assert.Contains("Vault raided!", said);
                // The raid is reported as a success, yet all 120 Wood stay in the vault and none
                // reach the inventory, because the stack does not fit.
                Assert.Equal(120, Data.GetPlayerVault(bobId).Single(v => v.PrefabName == "Wood").Amount);
                Assert.Equal(wood, inv.CountItems("$item_wood"));
            }
            finally
            {
                MoveTo(home);
                inv.RemoveItem("$item_stone", inv.CountItems("$item_stone") - stone);
                // Removes gold keys down to the starting count, stopping if a removal fails.
                while (VaultKeySetup.CountKeysInInventory(inv)[2] > gold && VaultKeySetup.RemoveKeyFromInventory(inv, 2)) { }
                Data.PlayerVaults.Remove(bobId);
                Data.RaidLog.RemoveAll(e => e.RaiderName == Me.GetPlayerName());
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void HaulsReportedForACellAreAddedUpSavedAndSentBackOnRequest()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            Vector2i x = FreeCell();
            // The key used for this cell in the haul log. Each saved line starts with this key and
            // a tab.
            string key = TerritoryHaulLog.CellKey(x.x, x.y);
            try
            {
                int sent = StandInWorld.SentToPeers.Count;
                // Traced: 4 + 6 Wood gives a single Wood line of 10, while the zero-Stone report
                // adds no line for the cell.
                Haul(bob, x, "Wood", 4);
                Haul(bob, x, "Wood", 6);
                Haul(bob, x, "Stone", 0);
                // Each haul report is followed by a push to the reporting peer.
                Assert.Contains(new KeyValuePair<long, string>(bob.m_uid, "BriraVio_HaulPush"), StandInWorld.SentToPeers.Skip(sent));
                string file = Path.Combine(World.ConfigDir, "BriraVio", "territory_hauls.tsv");
                // The haul file is tab-separated, one cell, prefab and total per line. Only lines
                // for this cell are compared.
                Assert.Equal(new[] { key + "\tWood\t10" }, File.ReadAllLines(file).Where(l => l.StartsWith(key + "\t")).ToArray());

                sent = StandInWorld.SentToPeers.Count;
                Rpc(bob, "BriraVio_HaulRequest", p => { p.Write(x.x); p.Write(x.y); });
                // A request for the cell is answered with exactly one snapshot, sent to the
                // requesting peer.
                Assert.Equal(new KeyValuePair<long, string>(bob.m_uid, "BriraVio_HaulSnapshot"), StandInWorld.SentToPeers.Skip(sent).Single());
            }
            finally
            {
                // Setting the cell's entry to null and saving removes this test's lines from the
                // haul file.
                TerritoryHaulLog.Set(key, null);
                TerritoryHaulLog.Save();
                RemovePeer(bob);
            }
        }

        // ===== Auctions =====

        [Fact]
        public void AnAbandonedTerritoryIsAuctionedAndGoesToTheLeadingBidder()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob"), carol = AddPeer("Carol");
            long bobId = PlayerOf(bob).GetPlayerID(), carolId = PlayerOf(carol).GetPlayerID();
            Vector2i x = FreeCell();
            try
            {
                Claim(bob, x);
                // Abandoning puts the territory up for auction and takes the permit back, so Bob's
                // count drops to 0.
                Rpc(bob, "BriraVio_AbandonTerritory", p => { p.Write(bobId); p.Write(x.x); p.Write(x.y); });
                Auction auction = Data.GetAuction(x);
                Assert.NotNull(auction);
                Assert.True(Data.GetTerritory(x).IsInAuction);
                Assert.Equal(0, Data.PlayerPermitCounts[bobId]);

                int min = auction.MinimumBid;
                int sent = StandInWorld.SentToPeers.Count;
                // A bid one below the minimum is not recorded, and the bidder is sent coins back.
                Bid(carol, x, min - 1);
                Assert.Empty(auction.Bids);
                Assert.Contains(new KeyValuePair<long, string>(carol.m_uid, "BriraVio_GiveCoins"), StandInWorld.SentToPeers.Skip(sent));

                string said = Said(() => Bid(carol, x, min));
                Assert.Equal(carolId, auction.CurrentLeader.PlayerId);
                Assert.Contains($"{carol.m_playerName} bid {min} coins on", said);

                // The next bid must beat the leader by 50.
                Bid(bob, x, min + 49);
                Assert.Equal(carolId, auction.CurrentLeader.PlayerId);

                // Moving the end time into the past lets the next loop run close the auction.
                auction.EndTime = DateTime.UtcNow.AddSeconds(-1);
                // On close the leader owns the territory, it leaves auction, the auction record is
                // removed and Carol's permit count becomes 1.
                StandInLoop.Run(31f);
                Territory t = Data.GetTerritory(x);
                Assert.Equal(carolId, t.OwnerPlayerId);
                Assert.False(t.IsInAuction);
                Assert.Null(Data.GetAuction(x));
                Assert.Equal(1, Data.PlayerPermitCounts[carolId]);
            }
            finally
            {
                Release(x);
                RemovePeer(bob);
                RemovePeer(carol);
            }
        }

        [Fact]
        public void AnOutbidBidderWhoBidsAgainIsNotRefundedTwice()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob"), carol = AddPeer("Carol");
            long bobId = PlayerOf(bob).GetPlayerID(), carolId = PlayerOf(carol).GetPlayerID();
            Vector2i x = FreeCell();
            try
            {
                Claim(bob, x);
                Rpc(bob, "BriraVio_AbandonTerritory", p => { p.Write(bobId); p.Write(x.x); p.Write(x.y); });
                Auction auction = Data.GetAuction(x);
                int min = auction.MinimumBid;
                Bid(carol, x, min);
                // Bob's bid of min + 50 beats Carol's by exactly the required 50 and refunds her
                // first bid.
                Bid(bob, x, min + 50);

                // Carol had her first bid back when Bob outbid her; now only Bob is refunded.
                int sent = StandInWorld.SentToPeers.Count;
                Bid(carol, x, min + 100);
                Assert.Equal(carolId, auction.CurrentLeader.PlayerId);
                // Only GiveCoins messages sent after Carol's new bid are collected. The single
                // refund must go to Bob, because Carol's earlier bid was already returned.
                var refunded = StandInWorld.SentToPeers.Skip(sent).Where(s => s.Value == "BriraVio_GiveCoins").Select(s => s.Key);
                Assert.Equal(new[] { bob.m_uid }, refunded);
            }
            finally
            {
                Release(x);
                RemovePeer(bob);
                RemovePeer(carol);
            }
        }

        [Fact]
        public void AnAuctionWinnerEarnsNoTollForTheDaysTheAuctionRan()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob"), carol = AddPeer("Carol");
            long bobId = PlayerOf(bob).GetPlayerID(), carolId = PlayerOf(carol).GetPlayerID();
            Vector2i x = FreeCell();
            try
            {
                Claim(bob, x);
                Rpc(bob, "BriraVio_AbandonTerritory", p => { p.Write(bobId); p.Write(x.x); p.Write(x.y); });
                Auction auction = Data.GetAuction(x);
                Bid(carol, x, auction.MinimumBid);

                // The auction ran for three days, and ends now.
                Territory t = Data.GetTerritory(x);
                // The last passive income time is set three days back, as if the auction had run
                // that long.
                t.LastPassiveIncomeTime = DateTime.UtcNow.AddDays(-3);
                auction.EndTime = DateTime.UtcNow.AddSeconds(-1);
                StandInLoop.Run(95f);
                Assert.Equal(carolId, t.OwnerPlayerId);
                // After the auction closes, the new owner starts with no income, so the days spent
                // in auction earn nothing.
                Assert.Equal(0, t.AccumulatedIncome);
            }
            finally
            {
                Release(x);
                RemovePeer(bob);
                RemovePeer(carol);
            }
        }

        // ===== Tribute =====

        [Fact]
        public void TributeIsRerolledAndFedByKillsUntilFulfilledForPrestige()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            try
            {
                // The reroll message reads "Slay" for kill tributes and "Gather" otherwise,
                // followed by the new amount and target name.
                string said = Cmd("rerolltribute");
                GlobalTribute rolled = Data.CurrentTribute;
                string verb = rolled.Type == ObjectiveType.KillMonsters ? "Slay" : "Gather";
                Assert.Contains($"Tribute rerolled: {verb} {rolled.BaseRequiredAmount}x {rolled.TargetDisplayName}", said);

                Claim(bob, x);
                // A fixed three-Boar tribute with cleared contributions makes the counts exact.
                var tribute = new GlobalTribute { Type = ObjectiveType.KillMonsters, TargetPrefab = "Boar", TargetDisplayName = "Boars", BaseRequiredAmount = 3 };
                Data.CurrentTribute = tribute;
                Data.TributeContributions.Clear();

                // A kill by the local player adds 1 to the tribute and 1 to that player's
                // contribution.
                StandInWorld.Kill("Boar");
                Assert.Equal(1, tribute.CurrentAmount);
                Assert.Equal(1, Data.TributeContributions[Me.GetPlayerID()]);

                // Bob offers more than is left: only the rest counts, and the tribute is fulfilled.
                said = Said(() => Rpc(bob, "BriraVio_ContributeTribute", p => { p.Write(bobId); p.Write(bob.m_playerName); p.Write(5); }));
                Assert.Equal(3, tribute.CurrentAmount);
                Assert.Contains("The gods are pleased! Tribute fulfilled!", said);
                // Fulfilment gives Bob's territory 1 prestige, starts a new tribute object and
                // clears every contribution.
                Assert.Equal(1, Data.GetTerritory(x).Prestige);
                Assert.NotSame(tribute, Data.CurrentTribute);
                Assert.Empty(Data.TributeContributions);
            }
            finally
            {
                Release(x);
                RemovePeer(bob);
            }
        }

        [Fact]
        public void AFailedTributeAddsGlobalDebtAndOdinSeizesATerritory()
        {
            World.Boot();
            ZNetPeer bob = AddPeer("Bob");
            long bobId = PlayerOf(bob).GetPlayerID();
            Vector2i x = FreeCell();
            int debt = Data.GlobalDebt;
            try
            {
                Claim(bob, x);
                // The territories that can be seized are listed before the loop runs: not
                // abandoned, not in auction and not the emperor's.
                var eligible = Data.Territories.Where(kv => !kv.Value.IsAbandoned && !kv.Value.IsInAuction && !kv.Value.IsEmperorTerritory)
                    .Select(kv => kv.Key).ToList();
                // A tribute that started 8 days ago and is still far short should be found failed
                // by the next periodic check.
                Data.CurrentTribute = new GlobalTribute
                {
                    Type = ObjectiveType.GatherResources, TargetPrefab = "Wood", TargetDisplayName = "Wood", BaseRequiredAmount = 100,
                    StartTimestamp = DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeSeconds()
                };

                string said = Said(() => StandInLoop.Run(61f));
                Assert.Contains("Tribute to the Gods failed!", said);
                // The failure adds between 5000 and 10000 to the global debt.
                Assert.InRange(Data.GlobalDebt - debt, 5000, 10000);
                // Exactly one of the listed territories disappears. It is Bob's only by chance, so
                // the permit and message checks run only when x was taken.
                string seized = Assert.Single(eligible, k => !Data.Territories.ContainsKey(k));
                if (seized == LandlordData.GridToKey(x))
                {
                    Assert.Equal(0, Data.PlayerPermitCounts[bobId]);
                    Assert.Contains($"Odin has reclaimed {bob.m_playerName}'s territory", said);
                }
                // A new, unexpired tribute replaces the failed one.
                Assert.False(Data.CurrentTribute.IsExpired());
            }
            finally
            {
                Data.GlobalDebt = debt;
                Release(x);
                RemovePeer(bob);
            }
        }

        // ===== Boss drops =====

        [Fact]
        public void BossKillsDropTheirGuaranteedBundle()
        {
            World.Boot();
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
            var dropped = new List<ItemDrop>();
            try
            {
                // Kill returns true for each boss. The drops they leave must include CryptKey and
                // Wishbone.
                Assert.True(StandInWorld.Kill("gd_king"));
                Assert.True(StandInWorld.Kill("Bonemass"));
                dropped.AddRange(UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !before.Contains(d)));
                var names = dropped.Select(d => Utils.GetPrefabName(d.gameObject)).ToList();
                Assert.Contains("CryptKey", names);
                Assert.Contains("Wishbone", names);
            }
            finally
            {
                // Only the drops these kills created are destroyed. One step lets the removal
                // finish.
                foreach (var d in dropped) ZNetScene.instance.Destroy(d.gameObject);
                StandInLoop.Step();
            }
        }

        // ===== Helpers =====

        /// <summary>What the player reads while an action runs.</summary>
        private static string Said(Action action)
        {
            // Output written after the mark is what the action produced, so earlier lines do not
            // leak into the check.
            int mark = World.Mark();
            action();
            return World.Output(mark);
        }

        private static string Cmd(string line) => Said(() => StandInWorld.Command(line));

        private static int Coins() => Me.GetInventory().CountItems("$item_coins");

        /// <summary>
        /// Adds or removes only the difference, so the coin count ends at exactly amount. An equal
        /// count changes nothing.
        /// </summary>
        private static void SetCoins(int amount)
        {
            Inventory inv = Me.GetInventory();
            int have = inv.CountItems("$item_coins");
            if (have > amount) inv.RemoveItem("$item_coins", have - amount);
            else if (have < amount) inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), amount - have);
        }

        private static void RestoreTrialRun()
        {
            // Trial Run is applied only when missing, so calling this twice does not apply it
            // twice.
            if (!TollManager.Instance.HasTrialRunProtection(Me)) TollManager.Instance.ApplyTrialRunProtection(Me);
        }

        /// <summary>A claimable cell no test has used yet whose center lies inside it.</summary>
        private static Vector2i FreeCell()
        {
            VoronoiGrid grid = VoronoiGrid.Instance;
            // Starts at index 1, so index 0 is never handed out. The loop throws once every region
            // is used or unfit.
            for (int i = 1; i < grid.RegionCount; i++)
            {
                Vector2i cell = grid.IndexToRegionId(i);
                // Cells already handed out, claimed or under auction are skipped.
                if (s_usedCells.Contains(cell) || Data.GetTerritory(cell) != null || Data.GetAuction(cell) != null) continue;
                if (GridUtils.GridCellOverlapsSpawnProtection(cell) || !GridUtils.IsWithinMapBounds(cell) || GridUtils.CellHasMerchant(cell)) continue;
                // The cell's world center has to map back to the same cell, so that Enter(cell)
                // really puts the player inside it.
                if (GridUtils.WorldToVisualGrid(GridUtils.GridToWorldCenter(cell)) != cell) continue;
                s_usedCells.Add(cell);
                return cell;
            }
            throw new InvalidOperationException("No free cell left");
        }

        /// <summary>
        /// Stand still for a cell check, so the silent first check after a spawn is behind us.
        /// </summary>
        private static Vector3 Settle()
        {
            // 1.1 seconds is just over one check interval, so at least one cell check runs.
            StandInLoop.Run(1.1f);
            return Me.transform.position;
        }

        /// <summary>The local player stands at a place long enough for the once-a-second cell check.</summary>
        private static void MoveTo(Vector3 pos)
        {
            Me.transform.position = pos;
            StandInLoop.Run(1.1f);
        }

        private static void Enter(Vector2i cell) => MoveTo(GridUtils.GridToWorldCenter(cell));

        /// <summary>
        /// The counter is raised before use, so the first Bob is LLBob1.
        /// </summary>
        private static ZNetPeer AddPeer(string name) => StandInWorld.AddPeer($"LL{name}{++s_peerCount}");

        private static void RemovePeer(ZNetPeer peer) => StandInWorld.RemovePeer(peer.m_playerName);

        /// <summary>
        /// First throws if no player has the peer's name, which would fail the test at once.
        /// </summary>
        private static Player PlayerOf(ZNetPeer peer) => Player.GetAllPlayers().First(p => p.GetPlayerName() == peer.m_playerName);

        /// <summary>
        /// The caller's lambda writes the fields in the order the named handler reads them. The
        /// package is then delivered as if sent from that peer.
        /// </summary>
        private static void Rpc(ZNetPeer peer, string method, Action<ZPackage> write)
        {
            var pkg = new ZPackage();
            write(pkg);
            StandInWorld.RpcFromPeer(peer.m_playerName, method, pkg);
        }

        private static void Claim(ZNetPeer peer, Vector2i cell) => Rpc(peer, "BriraVio_ClaimTerritory", p =>
        {
            p.Write(PlayerOf(peer).GetPlayerID()); p.Write(peer.m_playerName); p.Write(cell.x); p.Write(cell.y);
        });

        private static string ClaimMessage(ZNetPeer peer, Vector2i cell)
        {
            string said = Said(() => Claim(peer, cell));
            string prefix = $"Claim result for {peer.m_playerName} at ({cell.x},{cell.y}): ";
            // First throws if no line carries the prefix, so a claim that prints no result fails
            // here.
            string line = said.Split('\n').First(l => l.Contains(prefix));
            // The result text is whatever follows the prefix on that line, trimmed. For example
            // "OK", or the reason for a refusal.
            return line.Substring(line.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length).Trim();
        }

        private static void Bid(ZNetPeer peer, Vector2i cell, int amount) => Rpc(peer, "BriraVio_PlaceBid", p =>
        {
            p.Write(PlayerOf(peer).GetPlayerID()); p.Write(peer.m_playerName); p.Write(cell.x); p.Write(cell.y); p.Write(amount);
        });

        private static void Haul(ZNetPeer peer, Vector2i cell, string prefab, int qty) => Rpc(peer, "BriraVio_HaulAdd", p =>
        {
            p.Write(cell.x); p.Write(cell.y); p.Write(prefab); p.Write(qty);
        });

        private static void PeerEnters(ZNetPeer peer, Vector2i cell)
        {
            Vector3 pos = GridUtils.GridToWorldCenter(cell);
            StandInWorld.MovePeer(peer.m_playerName, pos);
            // The peer is moved in the world and also reports its position, so the landlord logic
            // can apply tolls and debts for that cell.
            Rpc(peer, "BriraVio_PlayerPosition", p =>
            {
                p.Write(PlayerOf(peer).GetPlayerID()); p.Write(peer.m_playerName); p.Write(pos.x); p.Write(pos.y); p.Write(pos.z);
            });
        }

        /// <summary>Give the cells back: no territory, auction or permit left behind.</summary>
        private static void Release(params Vector2i[] cells)
        {
            foreach (Vector2i cell in cells)
            {
                Territory t = Data.GetTerritory(cell);
                // An auctioned territory already had its permit taken back when it was abandoned,
                // so only held claims lower the count. Math.Max keeps the count from going below
                // 0.
                if (t != null && Data.PlayerPermitCounts.TryGetValue(t.OwnerPlayerId, out int n))
                    Data.PlayerPermitCounts[t.OwnerPlayerId] = Math.Max(0, n - (t.IsInAuction ? 0 : 1));
                Data.RemoveTerritory(cell);
                Data.RemoveAuction(cell);
            }
            // Saving once after all removals keeps the save file in step with memory for the next
            // test's file checks.
            TerritoryManager.Instance.SaveData();
        }

        private static int SpawnLevel(string prefab)
        {
            // The creature spawns 5 units from the player. One step runs before its level is read,
            // and a second after Destroy so it is gone before the next spawn.
            GameObject go = StandInWorld.Spawn(prefab, Me.transform.position + new Vector3(5f, 0f, 0f));
            StandInLoop.Step();
            int level = go.GetComponent<Character>().GetLevel();
            UnityEngine.Object.Destroy(go);
            StandInLoop.Step();
            return level;
        }

        /// <summary>
        /// Single throws unless exactly one landlord save file exists in the config folder.
        /// </summary>
        private static string SaveFile() =>
            Directory.GetFiles(Path.Combine(World.ConfigDir, "BriraVio"), "landlord_data_*.dat").Single();
    }
}
