using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DortaVia;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    public class EggHuntTests
    {
        /// <summary>
        /// The server's stats file, located through AuroraPaths.ConfigFile; the tests read it as a
        /// JSON array of objects, one per player, with PlayerId, PlayerName and EggsByTier.
        /// </summary>
        private const string StatsFile = "aurora.dortavia.eggstats.json";

        [Fact]
        public void KillingACreatureDropsAnEggThatTheServerCountsAndSaves()
        {
            World.Boot();
            InBiome(new Vector3(41000f, 0f, 0f), Heightmap.Biome.Meadows, () =>
            {
                Inventory inv = Player.m_localPlayer.GetInventory();
                // The count before the kill is the baseline, so whatever the bag already held
                // doesn't matter: exactly one more tier 0 egg is expected.
                int before = inv.CountItems("$aurora_egg_0");
                int mark = World.Mark();

                // Kill has to report success; with every rate at 100 % inside InBiome, a Meadows
                // boar must give one Painted Egg.
                Assert.True(StandInWorld.Kill("Boar"));

                Assert.Equal(before + 1, inv.CountItems("$aurora_egg_0"));
                Assert.Contains("You found a Painted Egg!", World.Output(mark));
                // Saved by the server in the config folder ...
                JObject saved = JArray.Parse(File.ReadAllText(AuroraPaths.ConfigFile(StatsFile)))
                    .Cast<JObject>().Single(s => (string)s["PlayerName"] == StandInWorld.PlayerName);
                // The check is at least 1, not exactly 1, because the file outlives a single kill
                // and also holds this player's painted finds from the other tests' kills.
                int painted = (int)saved["EggsByTier"][0];
                Assert.True(painted >= 1);
                // ... and sent back: the HUD's leaderboard shows the same count.
                EggPlayerStats shown = EggStats.GetLeaderboard().Single(s => s.PlayerName == StandInWorld.PlayerName);
                // The leaderboard on the client side must equal the saved painted count exactly,
                // which is what shows the server's count came back to the player.
                Assert.Equal(painted, shown.EggsByTier[0]);
            });
        }

        [Theory]
        [InlineData(Heightmap.Biome.BlackForest, 0, "Painted Egg")]
        [InlineData(Heightmap.Biome.Swamp, 1, "Silver Egg")]
        [InlineData(Heightmap.Biome.Mountain, 1, "Silver Egg")]
        [InlineData(Heightmap.Biome.Plains, 2, "Golden Egg")]
        [InlineData(Heightmap.Biome.Mistlands, 2, "Golden Egg")]
        [InlineData(Heightmap.Biome.Ocean, 0, "Painted Egg")]
        public void TheBiomeSetsTheEggTier(Heightmap.Biome biome, int tier, string eggName)
        {
            World.Boot();
            // Ocean rolls at half the painted rate: 200 % makes that a sure drop too.
            InBiome(new Vector3(42000f + 500f * (int)biome, 0f, 0f), biome, () =>
            {
                Inventory inv = Player.m_localPlayer.GetInventory();
                int before = inv.CountItems("$aurora_egg_" + tier);
                int mark = World.Mark();

                // Kill's result isn't asserted here; the bag count below is what proves the kill
                // gave an egg of the expected tier.
                StandInWorld.Kill("Greyling");

                Assert.Equal(before + 1, inv.CountItems("$aurora_egg_" + tier));
                string said = World.Output(mark);
                Assert.Contains("You found a " + eggName + "!", said);
                // Only a tier 2 find is announced with the player's name, so for tiers 0 and 1 the
                // announcement must be missing from the output.
                Assert.Equal(tier == 2, said.Contains(StandInWorld.PlayerName + " found a Golden Egg! The gods smile upon them!"));
            }, paintedRate: 200f);
        }

        [Fact]
        public void NoEggAtAZeroRateAndAnEggOnTheGroundWhenTheBagIsFull()
        {
            World.Boot();
            Inventory inv = Player.m_localPlayer.GetInventory();
            InBiome(new Vector3(46000f, 0f, 0f), Heightmap.Biome.Meadows, () =>
            {
                // Set inside InBiome, so its finally puts the configured rate back even if an
                // assertion below fails.
                EggConfig.PaintedEggDropRate.Value = 0f;
                int before = inv.CountItems("$aurora_egg_0");
                int mark = World.Mark();
                StandInWorld.Kill("Boar");
                Assert.Equal(before, inv.CountItems("$aurora_egg_0"));
                Assert.DoesNotContain("Painted Egg", World.Output(mark));

                // A creature that no player hit (it fell, drowned ...) drops nothing either.
                EggConfig.PaintedEggDropRate.Value = 100f;
                // The boar is placed two units beside the player, and one Step runs before the
                // hits begin.
                Character boar = StandInWorld.Spawn("Boar", Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 0f)).GetComponent<Character>();
                StandInLoop.Step();
                // At most 100 hits of 50 blunt each, so the loop ends even if the boar never dies;
                // the HitData names no attacker, which is the case of a creature no player hit.
                for (int i = 0; i < 100 && !boar.IsDead(); i++)
                {
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 50f;
                    boar.Damage(hit);
                }
                StandInLoop.Step();
                // A destroyed Unity object compares equal to null, so a boar that was removed
                // passes as well as one that is only dead.
                Assert.True(boar == null || boar.IsDead());
                Assert.Equal(before, inv.CountItems("$aurora_egg_0"));
            });

            // A second spot, 500 units from the first, with its own InBiome call so the bag
            // emptied here is restored by that call's finally.
            InBiome(new Vector3(46500f, 0f, 0f), Heightmap.Biome.Meadows, () =>
            {
                inv.RemoveAll();
                ItemDrop.ItemData stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
                // 32 clones of the Stone item go straight into the item list, the count the test
                // takes to fill the bag, so the egg has no room and must fall to the ground.
                for (int i = 0; i < 8 * 4; i++) inv.GetAllItems().Add(stone.Clone());
                int mark = World.Mark();
                StandInWorld.Kill("Boar");
                Assert.Equal(0, inv.CountItems("$aurora_egg_0"));
                Assert.Contains("An egg dropped on the ground! (inventory full)", World.Output(mark));
                // The fallen egg must be an object whose name starts with aurora_egg_painted,
                // lying within 1 unit of the player.
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d =>
                    d.name.StartsWith("aurora_egg_painted") && Vector3.Distance(d.transform.position, Player.m_localPlayer.transform.position) < 1f);
            });
        }

        [Fact]
        public void TheServerCountsEachPlayersTiersRanksThemAndAnswersARequest()
        {
            World.Boot();
            ZNetPeer ragna = StandInWorld.AddPeer("Ragna");
            StandInWorld.AddPeer("Tove");
            try
            {
                // Baseline of the recorded peer sends; five reports minus the ignored tier 7 leave
                // four finds, and since each find goes to every client, Ragna must receive exactly
                // four DortaVia_Stats sends after this point.
                int sent = StandInWorld.SentToPeers.Count;
                Report("Ragna", 900001L, 2);
                Report("Ragna", 900001L, 2);
                Report("Ragna", 900001L, 0);
                Report("Tove", 900002L, 1);
                Report("Tove", 900002L, 7);             // no such tier: ignored

                EggPlayerStats r = Find(900001L), t = Find(900002L);
                // Ragna reported tiers 2, 2 and 0, which counts to [1, 0, 2]; Tove's tier 7 was
                // dropped, so only the tier 1 find remains.
                Assert.Equal(new[] { 1, 0, 2 }, r.EggsByTier);
                Assert.Equal(new[] { 0, 1, 0 }, t.EggsByTier);
                List<EggPlayerStats> board = EggStats.GetLeaderboard();
                // Ragna, with three eggs of which two are golden, must come before Tove, who has a
                // single silver egg.
                Assert.True(board.FindIndex(s => s.PlayerId == 900001L) < board.FindIndex(s => s.PlayerId == 900002L));
                // Every find goes out to every client.
                Assert.Equal(4, StandInWorld.SentToPeers.Skip(sent).Count(s => s.Key == ragna.m_uid && s.Value == "DortaVia_Stats"));

                // The saved entry is looked up by PlayerId and must carry Ragna's name and the
                // same three counts the leaderboard shows.
                JObject saved = JArray.Parse(File.ReadAllText(AuroraPaths.ConfigFile(StatsFile)))
                    .Cast<JObject>().Single(s => (long)s["PlayerId"] == 900001L);
                Assert.Equal("Ragna", (string)saved["PlayerName"]);
                Assert.Equal(new[] { 1, 0, 2 }, saved["EggsByTier"].Select(x => (int)x));

                // A client that asks (as each does on spawning) gets the stats, and only it.
                sent = StandInWorld.SentToPeers.Count;
                // The request carries an empty package; exactly one DortaVia_Stats send must
                // follow, and it must not be addressed to Ragna.
                StandInWorld.RpcFromPeer("Tove", "DortaVia_RequestStats", new ZPackage());
                var answers = StandInWorld.SentToPeers.Skip(sent).Where(s => s.Value == "DortaVia_Stats").ToList();
                Assert.Single(answers);
                Assert.NotEqual(ragna.m_uid, answers[0].Key);
            }
            finally
            {
                // Removed in finally so the two peers don't stay connected for later tests, even
                // when an assertion above fails.
                StandInWorld.RemovePeer("Ragna");
                StandInWorld.RemovePeer("Tove");
            }
        }

        [Fact]
        public void BackspaceTogglesTheHudUnlessChatHasFocus()
        {
            World.Boot();
            EggHUD hud = EggHUD.Instance;
            // _expanded is private and is read by reflection; start is whatever state the HUD has
            // after boot, so the test only checks flips relative to it.
            FieldInfo expanded = typeof(EggHUD).GetField("_expanded", BindingFlags.Instance | BindingFlags.NonPublic);
            bool start = (bool)expanded.GetValue(hud);

            // One Backspace press and one Step flip the flag once.
            Input.StandInPress(KeyCode.Backspace);
            StandInLoop.Step();
            Assert.Equal(!start, (bool)expanded.GetValue(hud));

            Input.StandInPress(KeyCode.Return);        // open the chat box
            StandInLoop.Step();
            Assert.True(Chat.instance.HasFocus());
            Input.StandInPress(KeyCode.Backspace);
            StandInLoop.Step();
            // With chat focused, Backspace must leave the flag as the first toggle left it.
            Assert.Equal(!start, (bool)expanded.GetValue(hud));

            Input.StandInPress(KeyCode.Return);        // close it (nothing typed)
            StandInLoop.Step();
            Input.StandInPress(KeyCode.Backspace);
            StandInLoop.Step();
            // Once chat is closed, Backspace toggles again, bringing the flag back to its starting
            // value.
            Assert.Equal(start, (bool)expanded.GetValue(hud));
        }

        private static void Report(string peer, long playerId, int tier)
        {
            // The package holds a long player id, a string name and an int tier, in that order;
            // SetPos(0) rewinds the shared stream, since writing left the position at the end and
            // the handler would otherwise read nothing.
            var pkg = new ZPackage();
            pkg.Write(playerId);
            pkg.Write(peer);
            pkg.Write(tier);
            pkg.SetPos(0);
            StandInWorld.RpcFromPeer(peer, "DortaVia_EggFound", pkg);
        }

        /// <summary>
        /// Single throws unless the leaderboard holds exactly one entry for the id, so a duplicate
        /// or missing player fails the test.
        /// </summary>
        private static EggPlayerStats Find(long id) => EggStats.GetLeaderboard().Single(s => s.PlayerId == id);

        /// <summary>
        /// Runs the body with the player standing in a spot of the given biome, every tier's drop
        /// rate at 100 %, and puts the player, the bag and the rates back afterwards.
        /// </summary>
        private static void InBiome(Vector3 spot, Heightmap.Biome biome, Action body, float paintedRate = 100f)
        {
            Transform player = Player.m_localPlayer.transform;
            Vector3 home = player.position;
            Inventory inv = Player.m_localPlayer.GetInventory();
            // Each item is kept with its stack count, because the same item objects are put back
            // afterwards and the body may have changed their stacks.
            var kept = inv.GetAllItems().Select(i => Tuple.Create(i, i.m_stack)).ToList();
            // The three rates as configured before the call, put back in finally.
            float painted = EggConfig.PaintedEggDropRate.Value, silver = EggConfig.SilverEggDropRate.Value, golden = EggConfig.GoldenEggDropRate.Value;
            try
            {
                EggConfig.PaintedEggDropRate.Value = paintedRate;
                EggConfig.SilverEggDropRate.Value = 100f;
                EggConfig.GoldenEggDropRate.Value = 100f;
                // The biome is set at the spot before the player is moved onto it, so the body's
                // kills happen in that biome.
                StandInWorld.SetBiome(spot, 50f, biome);
                player.position = spot;
                body();
            }
            finally
            {
                // The eggs found (and any loot) go again: the bag is as it was.
                inv.RemoveAll();
                foreach (var k in kept) { k.Item1.m_stack = k.Item2; inv.GetAllItems().Add(k.Item1); }
                player.position = home;
                EggConfig.PaintedEggDropRate.Value = painted;
                EggConfig.SilverEggDropRate.Value = silver;
                EggConfig.GoldenEggDropRate.Value = golden;
            }
        }
    }
}
