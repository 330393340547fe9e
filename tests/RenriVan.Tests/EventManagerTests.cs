using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AuroraEventManager;
using AuroraEventManager.Core;
using AuroraEventManager.Data;
using AuroraEventManager.Events;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    /// <summary>
    /// Tests drive the plugin through the World, StandInWorld, StandInLoop and GUI helpers. Plugin
    /// config toggles and the on-disk files are shared, so each test puts back what it changes.
    /// </summary>
    public class EventManagerTests
    {
        // ---------------------------------------------------------------- jobs

        [Fact]
        public void SchedulerStartsAnEnabledEventOnceTheDelayHasPassed()
        {
            World.Boot();
            StopActiveEvents();
            // Every event with a toggle is switched off; only the untoggled instant/short global
            // events remain for the scheduler's pick.
            var toggles = typeof(AuroraEventManagerPlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(BepInEx.Configuration.ConfigEntry<bool>) && f.Name.StartsWith("Enable")
                            && !f.Name.StartsWith("EnableHourly") && f.Name != "EnableDailyGift" && f.Name != "EnableActivityCrate")
                .Select(f => (BepInEx.Configuration.ConfigEntry<bool>)f.GetValue(null)).ToList();
            // Values are saved in the same order as the list, so the finally block can restore
            // each toggle by its index.
            var saved = toggles.Select(t => t.Value).ToList();
            try
            {
                toggles.ForEach(t => t.Value = false);
                // Output(mark) returns only what was written after this mark, so text from earlier
                // tests cannot satisfy the asserts.
                int mark = World.Mark();
                // The delay is at most 45 minutes (MaxEventDelay clamped to 40..60, default 45).
                for (int i = 0; i < 47; i++) StandInLoop.Step(60f);
                string read = World.Output(mark);
                // Any one of these announcements passes, because the test does not fix which
                // untoggled event the scheduler picks.
                Assert.Matches("Ullr blesses every viking|\\[REJUVENATION\\]|Free teleport to <color=#FFD700>(Academy|Colosseum)|Fishing Tournament</color> registration", read);
                // Trivia and Guess the Number have toggles, so with those off their banners must
                // never appear.
                Assert.DoesNotContain("[TRIVIA]", read);
                Assert.DoesNotContain("[GUESS THE NUMBER]", read);
            }
            finally
            {
                for (int i = 0; i < toggles.Count; i++) toggles[i].Value = saved[i];
                StopActiveEvents();
            }
        }

        [Fact]
        public void MonsterEventsPassOverAVikingInsideADungeon()
        {
            World.Boot();
            StandInWorld.AddPeer("Delver");
            StandInWorld.AddPeer("Walker");
            try
            {
                // Delver is placed 5000 above the terrain, which the test treats as inside a
                // dungeon. Walker stands on the ground 10 units away, so only height separates the
                // two.
                float ground = StandInWorld.GroundHeight(300f, 300f);
                StandInWorld.MovePeer("Delver", new Vector3(300f, ground + 5000f, 300f));
                StandInWorld.MovePeer("Walker", new Vector3(310f, ground, 300f));

                var names = PlayerBehaviorTracker.Instance.GetEligiblePlayers().Select(p => p.Name).ToList();
                Assert.Contains("Walker", names);
                Assert.DoesNotContain("Delver", names);
            }
            finally
            {
                StandInWorld.RemovePeer("Delver");
                StandInWorld.RemovePeer("Walker");
            }
        }

        [Fact]
        public void TriviaIsWonByTheFirstCorrectChatAnswer()
        {
            World.Boot();
            StopActiveEvents();
            var trivia = Event<TriviaEvent>();
            int mark = World.Mark();
            var snapshot = Snapshot();
            int before = InventoryTotal();

            trivia.Start();
            Assert.Contains("[TRIVIA] [", World.Output(mark));
            // This reads the private field _currentQuestion. If the field is renamed, GetField
            // returns null and this line throws.
            var question = (TriviaQuestion)typeof(TriviaEvent).GetField("_currentQuestion", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(trivia);
            // The answer is wrapped in other words, so a match anywhere in the chat line must
            // count.
            StandInWorld.Say("I think it is " + question.AcceptedAnswers[0] + "!");
            StandInLoop.Step();

            string read = World.Output(mark);
            // The quantity is read from the win message, so the inventory check below does not
            // depend on the reward table.
            Match won = Regex.Match(read, "Congratulations <color=yellow>" + StandInWorld.PlayerName + "</color>! You answered correctly and won <color=orange>(\\d+)x ");
            Assert.True(won.Success, read);
            Assert.False(trivia.IsActive);
            int quantity = int.Parse(won.Groups[1].Value);
            // This assumes the reward went into the inventory and was not dropped at the player's
            // feet.
            Assert.Equal(before + quantity, InventoryTotal());
            Restore(snapshot);
        }

        [Fact]
        public void GuessTheNumberJackpotPaysTheExactGuesser()
        {
            World.Boot();
            StopActiveEvents();
            var snapshot = Snapshot();
            int coins = Count("Coins");
            int mark = World.Mark();

            Event<GuessNumberEvent>().Start();
            // The target is taken from the log line written at start.
            int target = int.Parse(Regex.Match(World.Output(mark), "Guess the Number started\\. Target: (\\d+)").Groups[1].Value);
            StandInWorld.Say("/s " + target);
            StandInLoop.Step();

            Assert.Contains("JACKPOT!", World.Output(mark));
            // An exact guess pays 5000 Coins, while the theory below pays 1000 for a guess within
            // five.
            Assert.Equal(coins + 5000, Count("Coins"));
            Assert.False(Event<GuessNumberEvent>().IsActive);
            Restore(snapshot);
        }

        [Fact]
        public void ActivityCrateButtonOpensTheCrateAndTakeMovesTheItemsIntoTheInventory()
        {
            World.Boot();
            // Crate keys are lower-case player names. AddItemToCrate gets the mixed-case name, yet
            // the file line uses the lower-case key.
            string key = StandInWorld.PlayerName.ToLower();
            EmptyCrate(key);
            int before = Count("Amber");
            ActivityCrateManager.Instance.AddItemToCrate(StandInWorld.PlayerName, "Amber", 7);
            // Each crate entry is written as "key|Prefab:amount".
            Assert.Contains(key + "|Amber:7", File.ReadAllText(CrateFile()));

            // Every button press is followed by one loop step, so the GUI handles it before the
            // next press.
            GUI.StandInPressButton("Activity Crate");
            StandInLoop.Step();
            GUI.StandInPressButton("Take Amber");
            StandInLoop.Step();
            GUI.StandInPressButton("Close");
            StandInLoop.Step();

            Assert.Equal(before + 7, Count("Amber"));
            Assert.Empty(ActivityCrateManager.Instance.GetCrateContents(key));
            Assert.DoesNotContain(key + "|", File.ReadAllText(CrateFile()));
            // This takes back the 7 Amber so the player's inventory ends as it began.
            Player.m_localPlayer.GetInventory().RemoveItem("$item_amber", 7);
        }

        [Fact]
        public void WeeklyActivityPayoutFillsCratesByFullActiveHours()
        {
            World.Boot();
            // A server restart with last week's counts on disk: the tracker reloads its file.
            UnityEngine.Object.Destroy(GameObject.Find("AEM_ActivityTracker"));
            StandInLoop.Step();
            string file = Path.Combine(World.ConfigDir, "AuroraEventManager", "activity_tracker.txt");
            // The last payout is 8 days old, so a weekly payout is due. The asserts expect 200
            // Coins for the count 125 and nothing for 30.
            File.WriteAllLines(file, new[] { "#lastpayout|" + DateTime.Now.AddDays(-8).Ticks, "weeklyviking|125", "briefviking|30" });
            ActivityTracker.Initialize();
            var toggle = AuroraEventManagerPlugin.EnableActivityCrate;
            int mark = World.Mark();
            try
            {
                // With the crate toggle off, a full 61 seconds must pass without a payout even
                // though one is due.
                toggle.Value = false;
                Wait(61f, 1f);
                Assert.Empty(ActivityCrateManager.Instance.GetCrateContents("weeklyviking"));

                toggle.Value = true;
                Wait(61f, 1f);
            }
            finally { toggle.Value = true; }

            var paid = ActivityCrateManager.Instance.GetCrateContents("weeklyviking");
            Assert.Equal(200, paid.Single(i => i.PrefabName == "Coins").Amount);
            Assert.Empty(ActivityCrateManager.Instance.GetCrateContents("briefviking"));
            Assert.Contains("The weekly activity rewards are in!", World.Output(mark));
            // Paid counts are removed from the tracker file.
            Assert.DoesNotContain("weeklyviking|", File.ReadAllText(file));
            EmptyCrate("weeklyviking");
        }

        [Fact]
        public void FirstTimePlayerIsWelcomedAndEveryoneGetsAGift()
        {
            World.Boot();
            // A fresh name is used each run, because a name already in known_players.txt is never
            // welcomed again.
            string name = "Newcomer" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Rested is removed first, so the later check proves the gift added it.
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("Rested".GetStableHashCode());
            int mark = World.Mark();
            StandInWorld.AddPeer(name);
            try
            {
                // The welcome is expected within 6 seconds of joining, and the gift within the
                // next 6.
                Wait(6f);
                Assert.Contains(name + "</color> has joined <color=#FFD700>Aurora</color> for the first time", World.Output(mark));
                // Known players are stored lower-case.
                Assert.Contains(name.ToLower(), File.ReadAllLines(Path.Combine(World.ConfigDir, "AuroraEventManager", "known_players.txt")));

                Wait(6f);
                Assert.Contains("To celebrate, all players received a gift", World.Output(mark));
                Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()));
                Assert.NotEmpty(ActivityCrateManager.Instance.GetCrateContents(name));
            }
            finally
            {
                StandInWorld.RemovePeer(name);
                EmptyCrate(name.ToLower());
            }
        }

        [Fact]
        public void DuelMatchTeleportsTheDuellistIntoTheArenaImmuneUntilTheFight()
        {
            World.Boot();
            // A cooldown left by an earlier duel would block the request. Time moves in 60-second
            // steps until it reaches zero.
            WaitOutDuelCooldown();
            Player host = Player.m_localPlayer;
            Vector3 home = host.transform.position;
            StandInWorld.AddPeer("DuelRival");
            int mark = World.Mark();
            try
            {
                // The host shouts "pvp?" to queue, and the peer's request that follows is matched
                // against it.
                StandInWorld.Say("/s pvp?");
                Assert.Contains(StandInWorld.PlayerName + "</color> is looking for a duel opponent!", World.Output(mark));
                StandInWorld.RpcFromPeer("DuelRival", "AEM_DuelRequest", "DuelRival");

                Assert.Contains("[DUEL MATCHED]</color> " + StandInWorld.PlayerName + " vs DuelRival!", World.Output(mark));
                // The arena spot is a fixed point and is compared exactly.
                Assert.Equal(new Vector3(-4591, 105, -16783), host.transform.position);
                // God mode protects the duellist through the 30-second countdown and is off once
                // FIGHT is announced.
                Assert.True(host.InGodMode());

                Wait(31f);
                Assert.Contains("vs DuelRival - FIGHT!", World.Output(mark));
                Assert.False(host.InGodMode());
            }
            finally
            {
                Wait(12f);
                StandInWorld.RemovePeer("DuelRival");
                host.SetGodMode(false);
                host.transform.position = home;
            }
        }

        [Fact]
        public void FishingTournamentScoresCatchesAndRewardsTheTopTwo()
        {
            World.Boot();
            StopActiveEvents();
            Player host = Player.m_localPlayer;
            Vector3 home = host.transform.position;
            string hostKey = StandInWorld.PlayerName.ToLower();
            StandInWorld.AddPeer("Angler");
            Wait(12f);                       // the newcomer's welcome gift lands in crates first
            // The scheduler may have started something during the 12-second wait, so active events
            // are stopped again.
            StopActiveEvents();
            EmptyCrate(hostKey);
            EmptyCrate("angler");
            var fishing = Event<FishingTournamentEvent>();
            var timers = new[] { AuroraEventManagerPlugin.EnableHourlyBlueprintReward, AuroraEventManagerPlugin.EnableDailyGift };
            int mark = World.Mark();
            try
            {
                // These timers are turned off so nothing but the tournament adds to the crate
                // totals asserted below.
                foreach (var t in timers) t.Value = false;
                fishing.Start();
                StandInWorld.Say("/s GO");
                PeerSays("Angler", "GO");
                // Two entrants are needed, since a single entrant cancels the tournament.
                Assert.Contains("(2 participants)", World.Output(mark));

                // After 120 seconds of registration, entrants are moved to within 5 units of the
                // venue.
                Wait(121f);
                Assert.True(Vector3.Distance(host.transform.position, new Vector3(-7171f, 32f, 9920f)) <= 5.01f);
                Wait(31f);
                Assert.Contains("[FISHING TOURNAMENT BEGINS!]", World.Output(mark));

                var rod = new GameObject("TestFishingFloat").AddComponent<FishingFloat>();
                var fish = new GameObject("TestFish").AddComponent<Fish>();
                // The host catches twice with the same fish object, and Angler's single catch
                // arrives by RPC.
                rod.Catch(fish, host);
                rod.Catch(fish, host);
                StandInWorld.RpcFromPeer("Angler", "AEM_FishCaught", "Angler");
                Assert.Contains(StandInWorld.PlayerName + "</color> caught a fish! (Total: 2)", World.Output(mark));

                // After 300 seconds of fishing the results are announced.
                Wait(301f);
                string read = World.Output(mark);
                Assert.Contains("1ST PLACE:</color> <color=#FFFF00>" + StandInWorld.PlayerName + "</color> with 2 fish!", read);
                Assert.Contains("2ND PLACE:</color> <color=#FFFF00>Angler</color> with 1 fish!", read);
                // First place ends with 3 items in its crate and second place with 1.
                Assert.Equal(3, ActivityCrateManager.Instance.GetCrateContents(hostKey).Sum(i => i.Amount));
                Assert.Equal(1, ActivityCrateManager.Instance.GetCrateContents("angler").Sum(i => i.Amount));
                Assert.False(fishing.IsActive);
                UnityEngine.Object.Destroy(rod.gameObject);
                UnityEngine.Object.Destroy(fish.gameObject);
            }
            finally
            {
                foreach (var t in timers) t.Value = true;
                fishing.Stop();
                StandInWorld.RemovePeer("Angler");
                EmptyCrate(hostKey);
                EmptyCrate("angler");
                host.transform.position = home;
            }
        }

        [Fact]
        public void HourlyGiftGivesOneOnlineVikingTheGiantsBlessing()
        {
            World.Boot();
            SEMan se = Player.m_localPlayer.GetSEMan();
            int blessing = "AEM_GiantsBlessing".GetStableHashCode();
            se.RemoveStatusEffect(blessing, true);
            int mark = World.Mark();

            // HourlyWeightBuffIntervalMinutes defaults to 60.
            for (int i = 0; i < 61; i++) StandInLoop.Step(60f);

            string chosen = Regex.Match(World.Output(mark), "chooses <color=#ffd700>([^<]+)</color> to bear the strength of giants").Groups[1].Value;
            // Any online viking may be chosen, and the carry weight can only be checked on the
            // host's own SEMan.
            Assert.True(chosen == StandInWorld.PlayerName || ZNet.instance.GetPeers().Any(p => p.m_playerName == chosen), chosen);
            if (chosen == StandInWorld.PlayerName)
                Assert.Equal(1000f, ((SE_Stats)se.GetStatusEffect(blessing)).m_addMaxCarryWeight);
            se.RemoveStatusEffect(blessing, true);
        }

        [Fact]
        public void FreeTeleportSendsEachPeerThatShoutsGoOnce()
        {
            World.Boot();
            StopActiveEvents();
            ZNetPeer peer = StandInWorld.AddPeer("Traveller");
            // Only messages sent after this count are checked below.
            int sent = StandInWorld.SentToPeers.Count;
            int mark = World.Mark();
            try
            {
                Event<TeleportHaldorEvent>().Start();
                // Two shouts that differ only in case must still produce a single teleport to this
                // peer.
                PeerSays("Traveller", "go");
                PeerSays("Traveller", "GO");
                Wait(16f);

                string read = World.Output(mark);
                Assert.Contains("Traveller</color> has teleported to <color=#FFD700>Haldor the Trader</color>!", read);
                Assert.Contains("Teleport to Haldor the Trader has ended. 1 vikings traveled!", read);
                Assert.Single(StandInWorld.SentToPeers.Skip(sent), m => m.Key == peer.m_uid && m.Value == "AEM_Teleport");
            }
            finally { StandInWorld.RemovePeer("Traveller"); }
        }

        [Fact]
        public void AmbushGoesOnToCombatWhenASignedUpVikingHasLeft()
        {
            World.Boot();
            StopActiveEvents();
            StandInWorld.AddPeer("Deserter");
            int mark = World.Mark();
            try
            {
                Event<AmbushEvent>().Start();
                PeerSays("Deserter", "I AM READY");
                Assert.Contains("Deserter</color> answers Tyr's call!", World.Output(mark));
                // The viking leaves after signing up, and the ambush must still reach combat.
                StandInWorld.RemovePeer("Deserter");

                Wait(71f);
                Assert.Contains("All attackers have been unleashed!", World.Output(mark));
            }
            finally
            {
                StandInWorld.RemovePeer("Deserter");
                StopActiveEvents();
            }
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void TriviaIgnoresWrongAnswersAndGivesTheAnswerWhenTimeRunsOut()
        {
            World.Boot();
            StopActiveEvents();
            var trivia = Event<TriviaEvent>();
            int before = InventoryTotal();
            int mark = World.Mark();

            trivia.Start();
            StandInWorld.Say("xyzzy plugh");
            // The wait is one second past the configured answer time.
            Wait(AuroraEventManagerPlugin.TriviaAnswerTime.Value + 1f);

            string read = World.Output(mark);
            Assert.DoesNotContain("Congratulations", read);
            Assert.Contains("[TRIVIA] Time's up! No one answered correctly. The answer was:", read);
            Assert.Equal(before, InventoryTotal());
            Assert.False(trivia.IsActive);
        }

        /// <summary>
        /// A guess 2 off is within five and pays 1000 Coins. A guess 6 off pays nothing.
        /// </summary>
        [Theory]
        [InlineData(2, 1000)]
        [InlineData(6, 0)]
        public void GuessTheNumberPaysTheClosestGuessWithinFive(int off, int reward)
        {
            World.Boot();
            StopActiveEvents();
            StandInWorld.AddPeer("Guesser");
            var snapshot = Snapshot();
            int coins = Count("Coins");
            int mark = World.Mark();
            try
            {
                Event<GuessNumberEvent>().Start();
                int target = int.Parse(Regex.Match(World.Output(mark), "Guess the Number started\\. Target: (\\d+)").Groups[1].Value);
                // If adding the offset would pass 100, the guess goes below the target instead,
                // keeping it in range. The peer's guess is always one further off, so the host is
                // closest.
                int mine = target + off <= 100 ? target + off : target - off;
                int theirs = target + off + 1 <= 100 ? target + off + 1 : target - off - 1;
                StandInWorld.Say("/s " + mine);
                StandInWorld.Say("/s 150");      // out of range: dropped, the earlier guess stays
                PeerSays("Guesser", theirs.ToString());
                Wait(61f);

                string read = World.Output(mark);
                if (reward > 0)
                    Assert.Contains(StandInWorld.PlayerName + "</color> was closest with <color=#00FF00>" + mine + "</color>!", read);
                else
                    Assert.Contains("No one was close enough!", read);
                Assert.Equal(coins + reward, Count("Coins"));
            }
            finally
            {
                StandInWorld.RemovePeer("Guesser");
                Restore(snapshot);
            }
        }

        [Fact]
        public void CrateSwapsDeadPrefabsAndWithdrawalKeepsTheEnchantLevel()
        {
            World.Boot();
            string key = StandInWorld.PlayerName.ToLower();
            EmptyCrate(key);
            var crate = ActivityCrateManager.Instance;

            // A prefab that no longer exists is swapped for a Mead item of the same amount.
            crate.AddItemToCrate(key, "dratania_vaultkey_old", 2);
            // The "@3" suffix carries enchant level 3, which withdrawal writes into the item's
            // custom data.
            crate.AddItemToCrate(key, "SwordIron@3", 1);
            var contents = crate.GetCrateContents(key);
            Assert.DoesNotContain(contents, i => i.PrefabName.StartsWith("dratania_vaultkey"));
            Assert.Contains(contents, i => i.PrefabName.StartsWith("Mead") && i.Amount == 2);
            Assert.Contains(contents, i => i.PrefabName == "SwordIron@3");

            ActivityCrateManager.RequestWithdraw("SwordIron@3", 1);
            // The last matching sword is the one just withdrawn.
            var sword = Player.m_localPlayer.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == "$item_swordiron");
            Assert.Equal("{\"level\":3}", sword.m_customData["kg.ValheimEnchantmentSystem.Enchantment_Core+Enchanted"]);
            Player.m_localPlayer.GetInventory().RemoveItem(sword);
            EmptyCrate(key);
        }

        [Fact]
        public void PeerCanWithdrawOnlyWhatItsCrateHolds()
        {
            World.Boot();
            StandInWorld.AddPeer("Crater");
            EmptyCrate("crater");
            var crate = ActivityCrateManager.Instance;
            crate.AddItemToCrate("Crater", "Coins", 50);
            try
            {
                // A request for more than the crate holds is rejected whole, not partly paid.
                StandInWorld.RpcFromPeer("Crater", "AEM_WithdrawItem", "Coins", 80);
                Assert.Equal(50, crate.GetCrateContents("crater").Single().Amount);

                // A valid withdrawal of 30 leaves 20, and that amount is written to the file.
                StandInWorld.RpcFromPeer("Crater", "AEM_WithdrawItem", "Coins", 30);
                Assert.Equal(20, crate.GetCrateContents("crater").Single().Amount);
                Assert.Contains("crater|Coins:20", File.ReadAllText(CrateFile()));
            }
            finally
            {
                StandInWorld.RemovePeer("Crater");
                EmptyCrate("crater");
            }
        }

        [Fact]
        public void NewPlayerTrackerWelcomesANameOnlyOnce()
        {
            World.Boot();
            string name = "Returner" + Guid.NewGuid().ToString("N").Substring(0, 6);
            StandInWorld.AddPeer(name);
            // The first join, with its welcome and gift, finishes within 12 seconds.
            Wait(12f);
            StandInWorld.RemovePeer(name);
            Wait(1f);

            int mark = World.Mark();
            StandInWorld.AddPeer(name);
            Wait(12f);
            StandInWorld.RemovePeer(name);
            Assert.DoesNotContain(name + "</color> has joined", World.Output(mark));
            EmptyCrate(name.ToLower());
        }

        [Fact]
        public void DuelGoesToTheOneStillStandingAndACooldownFollows()
        {
            World.Boot();
            WaitOutDuelCooldown();
            ZNetPeer a = StandInWorld.AddPeer("DuelAsa");
            ZNetPeer b = StandInWorld.AddPeer("DuelBo");
            int sent = StandInWorld.SentToPeers.Count;
            int mark = World.Mark();
            try
            {
                StandInWorld.RpcFromPeer("DuelAsa", "AEM_DuelRequest", "DuelAsa");
                StandInWorld.RpcFromPeer("DuelBo", "AEM_DuelRequest", "DuelBo");
                Assert.Contains("[DUEL MATCHED]</color> DuelAsa vs DuelBo!", World.Output(mark));
                Wait(31f);
                // A health of 0 in the rival's ZDO counts as defeat, and the result follows within
                // 11 seconds.
                ZDOMan.instance.GetZDO(b.m_characterID).Set("health", 0f);
                Wait(11f);

                string read = World.Output(mark);
                Assert.Contains("[VICTORY]</color> DuelAsa has defeated DuelBo!", read);
                Assert.Contains("DuelBo receives a consolation prize", read);
                var toPeers = StandInWorld.SentToPeers.Skip(sent).ToList();
                // The winner and the loser both get an item, and only the loser is sent a teleport
                // position.
                Assert.Contains(new KeyValuePair<long, string>(a.m_uid, "AEM_GiveItem"), toPeers);
                Assert.Contains(new KeyValuePair<long, string>(b.m_uid, "AEM_GiveItem"), toPeers);
                Assert.Contains(new KeyValuePair<long, string>(b.m_uid, "AEM_DuelTeleportPos"), toPeers);

                mark = World.Mark();
                StandInWorld.Say("/s pvp?");
                // A finished duel starts a 60-minute cooldown.
                Assert.Contains("Duel is on cooldown. 60 minutes remaining.", World.Output(mark));
            }
            finally
            {
                StandInWorld.RemovePeer("DuelAsa");
                StandInWorld.RemovePeer("DuelBo");
            }
        }

        [Fact]
        public void DuelRequestsAreIgnoredWhenPvPDuelIsDisabled()
        {
            World.Boot();
            int mark = World.Mark();
            // The toggle is static config, so the finally block turns it back on for the other
            // tests.
            AuroraEventManagerPlugin.EnablePvPDuel.Value = false;
            try { StandInWorld.Say("/s pvp?"); }
            finally { AuroraEventManagerPlugin.EnablePvPDuel.Value = true; }
            Assert.DoesNotContain("[DUEL]", World.Output(mark));
        }

        [Fact]
        public void FishingTournamentIsCancelledWithFewerThanTwoEntrantsAndEarlyCatchesDoNotScore()
        {
            World.Boot();
            StopActiveEvents();
            var fishing = Event<FishingTournamentEvent>();
            Player host = Player.m_localPlayer;
            Vector3 home = host.transform.position;
            int mark = World.Mark();

            fishing.Start();
            StandInWorld.Say("/s GO");
            var rod = new GameObject("TestFishingFloat").AddComponent<FishingFloat>();
            // A catch made during registration must not score.
            rod.Catch(null, host);
            UnityEngine.Object.Destroy(rod.gameObject);
            Wait(121f);

            string read = World.Output(mark);
            Assert.DoesNotContain("caught a fish", read);
            Assert.Contains("Not enough participants. Tournament cancelled.", read);
            // When the tournament is cancelled, nobody is teleported.
            Assert.Equal(home, host.transform.position);
            Assert.False(fishing.IsActive);
        }

        [Fact]
        public void FishingTournamentSendsItsRegistrationCountdownOnce()
        {
            World.Boot();
            StopActiveEvents();
            var fishing = Event<FishingTournamentEvent>();
            int mark = World.Mark();
            try
            {
                fishing.Start();
                // Running continuously, every OPEN announcement must be paired with exactly one
                // 1-minute warning.
                StandInLoop.Run(61f);
                string read = World.Output(mark);
                Assert.Equal(Regex.Matches(read, "registration is now OPEN!").Count, Regex.Matches(read, "1 minute left to register!").Count);
            }
            finally { fishing.Stop(); }
        }

        [Fact]
        public void SwiftHuntGivesEveryVikingTheSprintEffect()
        {
            World.Boot();
            StopActiveEvents();
            SEMan se = Player.m_localPlayer.GetSEMan();
            int sprint = "AuroraSprint".GetStableHashCode();
            try
            {
                Event<SwiftHuntEvent>().Start();
                // The null-conditional makes a missing effect fail the equality check instead of
                // throwing.
                Assert.Equal(60f, se.GetStatusEffect(sprint)?.m_ttl);
            }
            finally { se.RemoveStatusEffect(sprint, true); }
        }

        [Fact]
        public void RewardToAFullInventoryIsDroppedAtThePlayersFeet()
        {
            World.Boot();
            Inventory inv = Player.m_localPlayer.GetInventory();
            var fillers = new List<ItemDrop.ItemData>();
            GameObject sword = ObjectDB.instance.GetItemPrefab("SwordBronze");
            // Separate sword clones fill every free slot until the inventory refuses one more.
            while (inv.CanAddItem(sword, 1))
            {
                var item = sword.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = sword;
                inv.AddItem(item);
                fillers.Add(item);
            }
            int mark = World.Mark();
            try
            {
                // The reward is given by player name. With no room left, it must be dropped at the
                // player's feet.
                RewardHandler.GiveItemToPlayer(StandInWorld.PlayerName, "SwordBronze", 1);
                Assert.Contains("Inventory full! 1x SwordBronze dropped at your feet.", World.Output(mark));
            }
            finally { fillers.ForEach(i => inv.RemoveItem(i)); }
        }

        // ---------------------------------------------------------------- helpers

        private static List<BaseEvent> Events() =>
            (List<BaseEvent>)typeof(EventManagerCore).GetField("_registeredEvents", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(EventManagerCore.Instance);

        /// <summary>
        /// First throws if no event of type T is registered.
        /// </summary>
        private static T Event<T>() where T : BaseEvent => Events().OfType<T>().First();

        // Ends whatever the scheduler started meanwhile, as EventManagerCore.Shutdown does.
        private static void StopActiveEvents()
        {
            foreach (var e in Events().Where(e => e.IsActive)) e.Stop();
            // One step lets the stops take effect before the test goes on.
            StandInLoop.Step();
        }

        private static void Wait(float seconds, float dt = 0.5f)
        {
            // This takes ceil(seconds/dt) steps. For example, Wait(6f) is 12 steps of 0.5 and
            // Wait(61f, 1f) is 61 steps.
            for (float t = 0f; t < seconds; t += dt) StandInLoop.Step(dt);
        }

        /// <summary>
        /// Loops until the duel cooldown reports zero minutes left.
        /// </summary>
        private static void WaitOutDuelCooldown()
        {
            while (PvPDuelEvent.Instance.GetCooldownMinutesRemaining() > 0f) StandInLoop.Step(60f);
        }

        private static void PeerSays(string peer, string text)
        {
            // This sends the peer's text as a shout-type chat RPC.
            StandInWorld.RpcFromPeer(peer, "ChatMessage", Vector3.zero, (int)Talker.Type.Shout, new UserInfo { Name = peer }, text);
        }

        /// <summary>
        /// Counts by item name, so "Coins" becomes "$item_coins".
        /// </summary>
        private static int Count(string prefab) => Player.m_localPlayer.GetInventory().CountItems("$item_" + prefab.ToLowerInvariant());

        /// <summary>
        /// Adds up the stack sizes of every item in the inventory.
        /// </summary>
        private static int InventoryTotal() => Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_stack);

        private static string CrateFile() => Path.Combine(World.ConfigDir, "AuroraEventManager", "crate_contents.json");

        private static void EmptyCrate(string key)
        {
            foreach (var item in ActivityCrateManager.Instance.GetCrateContents(key))
                ActivityCrateManager.Instance.WithdrawItem(key, item.PrefabName, item.Amount);
        }

        // What the inventory holds now, so a test can put it back after its rewards arrived.
        private static Dictionary<ItemDrop.ItemData, int> Snapshot() =>
            Player.m_localPlayer.GetInventory().GetAllItems().ToDictionary(i => i, i => i.m_stack);

        /// <summary>
        /// Items are matched by reference. A reward that merged into an existing stack is trimmed
        /// back, and any new item is removed. Items that left the inventory are not re-added.
        /// </summary>
        private static void Restore(Dictionary<ItemDrop.ItemData, int> snapshot)
        {
            Inventory inv = Player.m_localPlayer.GetInventory();
            foreach (var item in inv.GetAllItems().ToList())
            {
                if (snapshot.TryGetValue(item, out int stack)) item.m_stack = stack;
                else inv.RemoveItem(item);
            }
        }
    }
}
