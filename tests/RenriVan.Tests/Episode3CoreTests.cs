/*
 * Tests that boot a simulated game world with World.Boot and drive the local player through
 * console commands, pickups, kills, sleep, hotkeys and UI clicks. They then assert on console
 * output, profile counters, inventory contents and the saved JSON. The helpers at the top read the
 * current player, backpack and capital profile, and put state back afterwards by clearing items,
 * resetting the union and destroying spawned objects. Every test boots first and snapshots the
 * values it will compare. Config values, unions, unlocks and cooldown keys it changes are restored
 * in finally, so leftovers do not leak into other tests. Many checks depend on time advanced
 * through StandInLoop.Run, so the order of stepping and asserting matters.
 */
using System;
using System.IO;
using System.Linq;
using RenriVan.Episode3;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Events;
using RenriVan.Episode3.ExtraInventory;
using RenriVan.Episode3.Unions;
using UnityEngine;
using Xunit;

using static RenriVan.Tests.World;

namespace RenriVan.Tests
{
    public class Episode3CoreTests
    {
        /// <summary>
        /// These are read through on every use and never cached, so each test sees the player,
        /// inventory and profile that exist after its own Boot.
        /// </summary>
        private static Player Me => Player.m_localPlayer;
        private static Inventory Inv => Me.GetInventory();
        private static CapitalProfile Profile => CapitalApi.LocalProfile;

        /// <summary>
        /// Gives the shared name token of an item prefab, such as "$item_wood". Backpack items are
        /// matched by this token, not by prefab name.
        /// </summary>
        private static string SharedName(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        private static void Clear(string prefab)
        {
            // Every stack whose shared name matches is removed. The ToList copy lets RemoveItem
            // run without changing the collection being enumerated.
            string name = SharedName(prefab);
            foreach (var it in Inv.GetAllItems().ToList())
                if (it.m_shared.m_name == name) Inv.RemoveItem(it);
        }

        /// <summary>Runs cheat command lines with devcommands on, then puts the switch back.</summary>
        private static string Cheat(params string[] lines)
        {
            // devcommands toggles the cheat switch, so it is sent only when cheats were off, and
            // sent again in finally to turn them back off even if a command throws.
            bool was = Terminal.m_cheat;
            if (!was) StandInWorld.Command("devcommands");
            // The commands run in the given order, and their outputs are joined into one string
            // for Contains checks.
            try { return string.Concat(lines.Select(Run)); }
            finally { if (!was) StandInWorld.Command("devcommands"); }
        }

        /// <summary>Joins (or leaves, with None) a union everywhere the game keeps it: the character, its record and the realm board.</summary>
        private static void SetUnion(UnionType u)
        {
            UnionMembership.SetUnion(Me, u);
            // GetOrCreateRecord means a record exists after this call even for a player who had
            // none.
            var rec = Episode3Manager.Instance.GetOrCreateRecord(Me.GetPlayerName());
            rec.Union = u;
            // Public and the leaderboard snapshot may be absent, so each is updated only when
            // present. Both hold the union as an int.
            if (rec.Public != null) rec.Public.Union = (int)u;
            // The realm board row is found by player name, and null entries are skipped.
            var row = RenriVan.Episode3.Sync.LeaderboardSync.Snapshot?.Find(e => e != null && e.Name == Me.GetPlayerName());
            if (row != null) row.Union = (int)u;
        }

        /// <summary>
        /// The same file the manager writes on its saves. The tests read it back as text and look
        /// for JSON fragments.
        /// </summary>
        private static string SavePath => Path.Combine(AuroraPaths.ConfigDir, "Episode3", "episode3_data.json");

        private static void DestroyNamed(string prefab)
        {
            // Only root objects whose prefab name matches are destroyed, so child transforms are
            // never removed on their own.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t != null && t.parent == null && Utils.GetPrefabName(t.gameObject) == prefab) UnityEngine.Object.Destroy(t.gameObject);
            // Destroy takes effect at the end of a frame, so one loop step is needed before later
            // code stops seeing the object.
            StandInLoop.Step();
        }

        [Fact]
        public void AdminGrantOfCapitalShowsInTheBreakdownAndIsSaved()
        {
            World.Boot();
            // The Misc total is taken before the grant, so the breakdown check adds exactly the 7
            // granted to the local player.
            long before = Profile.FromMisc;

            // The first grant goes to the local player. The second goes to a name with no session,
            // which creates a saved record for it.
            string said = Cheat($"addcapital {Me.GetPlayerName()} 7", "addcapital E3aGrantee 1234");
            Assert.Contains("Granted 7 Capital to StandInViking.", said);
            Assert.Contains("Granted 1,234 Capital to E3aGrantee. New total: 1,234.", said);
            // N0 formatting gives group separators, matching how the capital command prints its
            // breakdown line.
            Assert.Contains($"Other {before + 7:N0}", Run("capital"));
            // The grant is saved at once: the record is on disk.
            Assert.Contains("\"PlayerName\": \"E3aGrantee\"", File.ReadAllText(SavePath));
        }

        [Fact]
        public void AddCapitalRefusesWithoutCheatsOrANumber()
        {
            World.Boot();
            // Cheats are forced off for the first command and switched back on afterwards only if
            // they were on before.
            bool was = Terminal.m_cheat;
            if (was) StandInWorld.Command("devcommands");
            Assert.Contains("Cheats are not enabled", Run("addcapital E3aNobody 5"));
            if (was) StandInWorld.Command("devcommands");
            // A refused command must not create a record for the named player.
            Assert.Null(Episode3Manager.Instance.FindRecord("E3aNobody"));

            // Here cheats are on, so the refusals come from argument checks. "lots" fails to
            // parse, and a missing amount gives the usage line.
            string said = Cheat("addcapital E3aNobody lots", "addcapital E3aNobody");
            Assert.Contains("'lots' is not a number.", said);
            Assert.Contains("Usage: /addcapital <name> <amount>", said);
            Assert.Null(Episode3Manager.Instance.FindRecord("E3aNobody"));
        }

        [Fact]
        public void UnionCommandNamesTheUnionAndItsScore()
        {
            World.Boot();
            try
            {
                // With no union the command prints the not-joined message. After joining, it shows
                // the union's registry name and the total capital formatted with N0.
                SetUnion(UnionType.None);
                Assert.Contains("You have not joined a union yet.", Run("union"));
                SetUnion(UnionType.Marine);
                Assert.Contains($"Union: {UnionRegistry.Get(UnionType.Marine).Name}   |   Capital Score: {Profile.TotalCapital:N0}", Run("union"));
            }
            finally { SetUnion(UnionType.None); }
        }

        [Fact]
        public void PickingUpResourcesScoresHaulAndTheSaveHookWritesIt()
        {
            World.Boot();
            try
            {
                long misc = Profile.FromMisc;
                // Haul is counted in raw units per shared name, separately from the points added
                // to Misc.
                long haul = Profile.GetHaul("$item_wood");
                Assert.True(StandInWorld.Pickup("Wood", 10));
                // Wood's base price 2 → max(1, 2/4) = 1 point a unit, through the Land Rush boost.
                Assert.Equal(misc + CapitalApi.Boost(10), Profile.FromMisc);
                Assert.Equal(haul + 10, Profile.GetHaul("$item_wood"));

                // The game's profile save carries the Episode III save with it.
                int mark = World.Mark();
                // Saving the game profile triggers the Episode III save. The log line and the
                // written FromMisc value are both checked.
                Game.instance.SavePlayerProfile(false);
                Assert.Contains("[Episode3] Saved", World.Output(mark));
                Assert.Contains($"\"FromMisc\": {Profile.FromMisc}", File.ReadAllText(SavePath));
            }
            finally { Clear("Wood"); }
        }

        [Fact]
        public void APickupRefusedByAFullPackScoresNothingUntilItSucceeds()
        {
            World.Boot();
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            GameObject lying = null;
            try
            {
                Clear("Wood");
                Clear("Stone");
                // The pack is filled with stone to its last free unit.
                int room = 0;
                while (Inv.CanAddItem(stone, room + 1)) room++;
                Inv.AddItem(stone, room);
                // The wood is spawned 3 units in front of the player, and its stack is set to 10
                // so one pickup carries ten units.
                lying = StandInWorld.Spawn("Wood", Me.transform.position + Me.transform.forward * 3f);
                lying.GetComponent<ItemDrop>().m_itemData.m_stack = 10;
                long misc = Profile.FromMisc;
                long haul = Profile.GetHaul("$item_wood");

                // The full pack refuses the pickup, and neither Misc nor haul may change.
                Assert.False(Me.Pickup(lying));
                Assert.Equal(misc, Profile.FromMisc);
                Assert.Equal(haul, Profile.GetHaul("$item_wood"));

                // With room again, the same wood is picked up and scores then.
                Clear("Stone");
                // The stones are gone now, so picking up the same lying object succeeds and scores
                // the full 10.
                Assert.True(Me.Pickup(lying));
                Assert.Equal(misc + CapitalApi.Boost(10), Profile.FromMisc);
                Assert.Equal(haul + 10, Profile.GetHaul("$item_wood"));
            }
            finally
            {
                // The dropped wood is destroyed and the frame stepped, so the object is gone
                // before the backpack is cleared.
                if (lying != null) UnityEngine.Object.Destroy(lying);
                StandInLoop.Step();
                Clear("Wood");
                Clear("Stone");
            }
        }

        [Fact]
        public void DirtyDataIsAutosavedOnItsInterval()
        {
            World.Boot();
            float interval = Episode3Config.AutosaveIntervalSeconds.Value;
            try
            {
                Episode3Config.AutosaveIntervalSeconds.Value = 1f;   // floored at 15 s
                // The pickup marks the data as changed, giving the autosave something to write.
                Assert.True(StandInWorld.Pickup("Resin", 3));
                long misc = Profile.FromMisc;
                // 15.1 seconds passes the 15-second floor by a little, so exactly one autosave
                // interval has elapsed.
                StandInLoop.Run(15.1f);
                Assert.Contains($"\"FromMisc\": {misc}", File.ReadAllText(SavePath));
            }
            finally { Episode3Config.AutosaveIntervalSeconds.Value = interval; Clear("Resin"); }
        }

        [Fact]
        public void CoinsScoreOnlyANewHighWaterMark()
        {
            World.Boot();
            try
            {
                // Coins are cleared first, so after the pickup the backpack holds mark + 40 coins,
                // which is 40 above the previous high-water mark.
                Clear("Coins");
                long misc = Profile.FromMisc;
                long mark = Profile.CoinHighWater;
                long coinHaul = Profile.GetHaul("$item_coins");
                // The long mark is cast to int for the pickup amount.
                Assert.True(StandInWorld.Pickup("Coins", (int)mark + 40));
                // Coins are no haul …
                Assert.Equal(coinHaul, Profile.GetHaul("$item_coins"));
                // 2.1 seconds lets the 2-second coin poll run once.
                StandInLoop.Run(2.1f);
                // … they score through the high-water mark, polled every 2 s.
                Assert.Equal(mark + 40, Profile.CoinHighWater);
                Assert.Equal(mark + 40, Profile.FromCoins);
                // Misc gains only the Land Rush's extra share of the 40 coins, not the coins
                // themselves.
                Assert.Equal(misc + LandRushShare(40), Profile.FromMisc);

                // Dropping below the mark and coming back scores nothing.
                Clear("Coins");
                StandInLoop.Run(2.1f);
                Assert.True(StandInWorld.Pickup("Coins", (int)mark + 40));
                StandInLoop.Run(2.1f);
                Assert.Equal(mark + 40, Profile.FromCoins);
                Assert.Equal(misc + LandRushShare(40), Profile.FromMisc);
            }
            finally { Clear("Coins"); }
        }

        // The Land Rush gives coins their extra share in Misc (zero once the rush is over).
        private static long LandRushShare(long coins)
        {
            // Example: a multiplier of 1.25 on 40 coins gives Round(40 × 0.25) = 10. Any
            // multiplier of 1 or less gives 0.
            float mult = LandRush.CapitalMultiplier;
            return mult > 1f ? (long)Math.Round(coins * (mult - 1f)) : 0L;
        }

        [Fact]
        public void RunnersScoreTenfoldInTodaysHuntBiome()
        {
            World.Boot();
            // The rotation is one biome a day from the season start.
            Heightmap.Biome[] rotation = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
                Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands };
            // Whole days since the season start are counted, with the configured date read as UTC.
            // For example, 9 days gives 9 % 7 = 2, which is Swamp.
            int day = (int)Math.Floor((DateTime.UtcNow - DateTime.Parse(Episode3Config.SeasonStartDateUtc.Value,
                null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)).TotalDays);
            Heightmap.Biome hunt = rotation[day % rotation.Length];
            // The test's own computation must agree with RotatingBiomeFocus.Current.
            Assert.Equal(hunt, RotatingBiomeFocus.Current);
            // This picks a biome that is surely not the hunt biome: Plains when the hunt is Swamp,
            // otherwise Swamp.
            Heightmap.Biome other = hunt == Heightmap.Biome.Swamp ? Heightmap.Biome.Plains : Heightmap.Biome.Swamp;

            try
            {
                SetUnion(UnionType.Runner);
                // The biome is painted within 50 units of the player, so the pickup happens inside
                // it.
                StandInWorld.SetBiome(Me.transform.position, 50f, hunt);
                long misc = Profile.FromMisc;
                Assert.True(StandInWorld.Pickup("Stone", 5));   // 1 point a stone, ×10 on the hunt
                Assert.Equal(misc + CapitalApi.Boost(50), Profile.FromMisc);

                StandInWorld.SetBiome(Me.transform.position, 50f, other);
                misc = Profile.FromMisc;
                Assert.True(StandInWorld.Pickup("Stone", 5));
                // Outside the hunt biome the same 5 stones give 5 points, boosted only by the Land
                // Rush.
                Assert.Equal(misc + CapitalApi.Boost(5), Profile.FromMisc);
            }
            finally
            {
                // Meadows is restored around the player, together with no union and no stones.
                StandInWorld.SetBiome(Me.transform.position, 50f, Heightmap.Biome.Meadows);
                SetUnion(UnionType.None);
                Clear("Stone");
            }
        }

        /// <summary>
        /// Trophies are counted both lying active in the world and in the backpack, so loot counts
        /// whether or not it was picked up automatically.
        /// </summary>
        private static int Trophies() =>
            UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.gameObject.activeInHierarchy && Utils.GetPrefabName(d.gameObject) == "TrophyBoar")
            + Inv.CountItems(SharedName("TrophyBoar"));

        [Fact]
        public void RunnerKillsInTheHuntBiomeDropTheirLootAgain()
        {
            World.Boot();
            Heightmap.Biome hunt = RotatingBiomeFocus.Current;
            Heightmap.Biome other = hunt == Heightmap.Biome.Swamp ? Heightmap.Biome.Plains : Heightmap.Biome.Swamp;
            try
            {
                SetUnion(UnionType.Runner);
                StandInWorld.SetBiome(Me.transform.position, 50f, hunt);
                int before = Trophies();
                Assert.True(StandInWorld.Kill("Boar"));
                // A Runner's kill in the hunt biome adds two trophies. The same kill elsewhere
                // adds one.
                Assert.Equal(before + 2, Trophies());

                StandInWorld.SetBiome(Me.transform.position, 50f, other);
                before = Trophies();
                Assert.True(StandInWorld.Kill("Boar"));
                Assert.Equal(before + 1, Trophies());
            }
            finally
            {
                StandInWorld.SetBiome(Me.transform.position, 50f, Heightmap.Biome.Meadows);
                SetUnion(UnionType.None);
                Clear("TrophyBoar");
                // Trophies are removed from the backpack and from the world, because either place
                // may hold them.
                DestroyNamed("TrophyBoar");
            }
        }

        [Fact]
        public void SleepingWithAnotherPlayerOnlineExtendsRested()
        {
            World.Boot();
            // Status effects are keyed by the stable hash of their name.
            int rested = "Rested".GetStableHashCode();
            try
            {
                // Rested is removed first, so the ttl checked later comes from this sleep.
                Me.GetSEMan().RemoveStatusEffect(rested, true);
                StandInWorld.AddPeer("E3aSleeper");
                // The step lets the added peer register as online before the sleep.
                StandInLoop.Step();
                int mark = World.Mark();
                Assert.True(StandInWorld.Sleep());
                StandInWorld.Wake();
                Assert.Contains("Co-Op Sleep bonus: +15min comfort buff", World.Output(mark));
                // 900 seconds is the 15-minute bonus, so the Rested ttl must be at least that
                // long.
                Assert.True(Me.GetSEMan().GetStatusEffect(rested).m_ttl >= 900f);
            }
            finally
            {
                StandInWorld.RemovePeer("E3aSleeper");
                // The beds left by sleeping are destroyed so they do not pile up across tests.
                foreach (Bed bed in UnityEngine.Object.FindObjectsOfType<Bed>()) UnityEngine.Object.Destroy(bed.gameObject);
                Me.GetSEMan().RemoveStatusEffect(rested, true);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void SleepingAloneBesideTheGhostsGivesNoBonus()
        {
            World.Boot();
            int rested = "Rested".GetStableHashCode();
            try
            {
                // The names are copied with ToList before removal, because each RemovePeer changes
                // the peer list. Afterwards no real peer remains.
                foreach (string name in ZNet.instance.GetPeers().Select(p => p.m_playerName).ToList()) StandInWorld.RemovePeer(name);
                Me.GetSEMan().RemoveStatusEffect(rested, true);
                // Six seconds pass, and the player list then holds ghost entries whose user ids
                // carry the ghost prefix. The test shows these do not count for the co-op bonus.
                StandInLoop.Run(6f);
                Assert.Contains(ZNet.instance.GetPlayerList(), p => p.m_userInfo.m_id.m_userID.StartsWith(AuroraGhostPlayer.GhostPresence.UserIdPrefix));
                int mark = World.Mark();
                StandInWorld.Sleep();
                Assert.DoesNotContain("Co-Op Sleep bonus", World.Output(mark));
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect(rested, true);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void RunnersFortuneComesTwoMinutesAfterJoiningTheRunnerUnion()
        {
            World.Boot();
            // A fresh power, as Episode3Core adds it at the start of a session.
            var go = new GameObject("RunnerGuardianPower");
            // The component is added to a new object, so its timing starts with this test.
            go.AddComponent<RunnerGuardianPower>();
            try
            {
                // Leaving the union and stepping first means the next SetUnion is seen as a fresh
                // join.
                SetUnion(UnionType.None);
                StandInLoop.Step();
                SetUnion(UnionType.Runner);
                int mark = World.Mark();
                // 121 seconds is just past the two-minute delay.
                StandInLoop.Run(121f);
                Assert.Contains("Runner's Fortune", World.Output(mark));
            }
            finally
            {
                SetUnion(UnionType.None);
                UnityEngine.Object.Destroy(go);
                // Each listed guardian power effect is removed, so whichever one the fortune gave
                // is cleared.
                foreach (string gp in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth" })
                    Me.GetSEMan().RemoveStatusEffect(gp.GetStableHashCode(), true);
                StandInLoop.Step();
            }
        }

        private static void Unlock(UnionType union, bool on)
        {
            // The skill id is the companion node of the given union.
            string id = RenriVan.Episode3.SkillTree.SkillTreeRegistry.Companion(union).Id;
            // Removing first means a second call with on = true does not add the id again, and on
            // = false leaves it locked.
            Profile.UnlockedSkills.Remove(id);
            if (on) Profile.UnlockedSkills.Add(id);
        }

        private static string CtrlS()
        {
            int mark = World.Mark();
            // Control is held while S is pressed, and the frame is stepped, so the hotkey reads
            // Ctrl+S. It is then released and stepped again so later presses start from nothing
            // held.
            Input.StandInHold(KeyCode.LeftControl, true);
            Input.StandInPress(KeyCode.S);
            StandInLoop.Step();
            Input.StandInHold(KeyCode.LeftControl, false);
            StandInLoop.Step();
            return World.Output(mark);
        }

        private static int Charters() => Inv.GetAllItems().Count(RenriVan.Episode3.Companions.FleetCharter.IsCharter);

        [Fact]
        public void TheCharterIsGrantedToCharteredUnionsAndCallsTheirCompanion()
        {
            World.Boot();
            try
            {
                // With no union and no charter, the hotkey only reports that a charter is needed.
                Assert.Contains("You need a Union Companion Charter to summon a companion.", CtrlS());

                SetUnion(UnionType.Fortress);
                Unlock(UnionType.Fortress, true);
                // 3.1 seconds lets the periodic charter check grant exactly one charter.
                StandInLoop.Run(3.1f);
                Assert.Equal(1, Charters());

                Assert.Contains("War Lox summoned.", CtrlS());
                // Exactly one tamed Lox must exist after the summon.
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Character>(), c => Utils.GetPrefabName(c.gameObject) == "Lox" && c.IsTamed());
                // Using the charter from the inventory does the same as the hotkey.
                int mark = World.Mark();
                // Using the charter item while the Lox is out dismisses it, and that starts the
                // 10-minute cooldown.
                Me.UseItem(Inv, Inv.GetAllItems().First(RenriVan.Episode3.Companions.FleetCharter.IsCharter), false);
                StandInLoop.Step();
                Assert.Contains("War Lox dismissed. 10-min cooldown.", World.Output(mark));
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Character>(), c => Utils.GetPrefabName(c.gameObject) == "Lox");
                // The hotkey right after the dismissal is refused with the full cooldown left.
                Assert.Contains("War Lox on cooldown — 10.0 min.", CtrlS());

                SetUnion(UnionType.Lumber);
                Unlock(UnionType.Lumber, true);
                // The Lumber companion uses its own cooldown key, so the Lox cooldown does not
                // block it.
                Assert.Contains("Your dragon answers the call.", CtrlS());
                Assert.Contains("Dragon dismissed. 10-min cooldown.", CtrlS());

                // Leaving the union takes the charter back.
                SetUnion(UnionType.None);
                // After leaving the union, the next charter check removes the charter.
                StandInLoop.Run(3.1f);
                Assert.Equal(0, Charters());
            }
            finally
            {
                SetUnion(UnionType.None);
                Unlock(UnionType.Fortress, false);
                Unlock(UnionType.Lumber, false);
                // The cooldown timestamps live in the player's custom data. Removing them lets the
                // next run summon at once.
                Me.m_customData.Remove("aurora_lox_cd");
                Me.m_customData.Remove("aurora_dragon_cd");
                foreach (var it in Inv.GetAllItems().Where(RenriVan.Episode3.Companions.FleetCharter.IsCharter).ToList()) Inv.RemoveItem(it);
                DestroyNamed("Lox");
            }
        }

        [Fact]
        public void FleetCommandSummonsAndDismissesTheMarineShip()
        {
            World.Boot();
            try
            {
                // Fleet commands are refused until the Marine companion node is unlocked.
                Assert.Contains("Unlock the Marine 'Grand Fleet' node first.", Run("fleet karve"));
                Unlock(UnionType.Marine, true);

                int mark = World.Mark();
                StandInWorld.Command("fleet karve");
                // The second summon is refused while the first ship is out, so the only ship is
                // the Karve.
                StandInWorld.Command("fleet longship");
                Assert.Contains("Fleet summoned.", World.Output(mark));
                Assert.Contains("You already have a fleet ship out.", World.Output(mark));
                Ship ship = UnityEngine.Object.FindObjectsOfType<Ship>().Single();
                Assert.Equal("Karve", Utils.GetPrefabName(ship.gameObject));
                // The ship's ZDO records who owns it under aurora_fleet_owner.
                Assert.Equal(Me.GetPlayerName(), ship.GetComponent<ZNetView>().GetZDO().GetString("aurora_fleet_owner", ""));

                mark = World.Mark();
                StandInWorld.Command("fleet despawn");
                // The step lets the despawned ship be destroyed before the next command and the
                // ship count.
                StandInLoop.Step();
                StandInWorld.Command("fleet drakkar");
                Assert.Contains("Fleet dismissed. 15-min cooldown.", World.Output(mark));
                Assert.Contains("Fleet on cooldown — 15.0 min left.", World.Output(mark));
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<Ship>());
                // Any ship name outside karve, longship and drakkar gives the usage line.
                Assert.Contains("Usage: /fleet <karve|longship|drakkar> | despawn", Run("fleet galleon"));
            }
            finally
            {
                Unlock(UnionType.Marine, false);
                Me.m_customData.Remove("aurora_fleet_cd");
                DestroyNamed("Karve");
            }
        }

        [Fact]
        public void EquippedArmourMovesToTheGearSlotsAndIsSavedWithThePlayer()
        {
            World.Boot();
            var gear = AuroraEquipmentManager.Instance.Gear;
            ItemDrop.ItemData helmet = null;
            try
            {
                // A snapshot of the backpack lets Except find the one helmet the pickup added.
                var had = Inv.GetAllItems().ToList();
                Assert.True(StandInWorld.Pickup("HelmetLeather", 1));
                helmet = Inv.GetAllItems().Except(had).Single();
                // Equipping moves the helmet out of the backpack into the gear inventory.
                Assert.True(Me.EquipItem(helmet));
                Assert.False(Inv.ContainsItem(helmet));
                Assert.True(gear.ContainsItem(helmet));

                // The player's save carries the gear slots in its custom data.
                Me.Save(new ZPackage());
                var saved = new Inventory("check", null, AuroraEquipmentManager.GearSlots, 1);
                saved.Load(new ZPackage(Me.m_customData[AuroraEquipmentManager.GearKey]));
                Assert.Contains(saved.GetAllItems(), i => i.m_shared.m_name == helmet.m_shared.m_name);

                // Broken gear stays strapped on.
                float full = helmet.m_durability;
                // With durability 0, unequipping is refused and the helmet stays in the gear
                // slots.
                helmet.m_durability = 0f;
                Me.UnequipItem(helmet);
                Assert.True(helmet.m_equipped);
                Assert.True(gear.ContainsItem(helmet));

                // With durability restored, unequipping returns the helmet to the backpack.
                helmet.m_durability = full;
                Me.UnequipItem(helmet);
                Assert.False(helmet.m_equipped);
                Assert.True(Inv.ContainsItem(helmet));
                Assert.False(gear.ContainsItem(helmet));
            }
            finally
            {
                if (helmet != null)
                {
                    // Durability is raised first, because unequipping broken gear is refused.
                    if (helmet.m_durability <= 0f) helmet.m_durability = 100f;
                    if (helmet.m_equipped) Me.UnequipItem(helmet);
                    gear.RemoveItem(helmet);
                    Inv.RemoveItem(helmet);
                }
            }
        }

        private static UnityEngine.UI.Button SpellButton(Func<UnityEngine.UI.Button, bool> which) =>
            UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy && which(b));

        private static bool IsOptOut(UnityEngine.UI.Button b) =>
            b.GetComponentsInChildren<UnityEngine.UI.Text>(true).Any(t => t.text == "Ahh, f*** off...");

        [Fact]
        public void HelsSpellOffersAPactAfterActivePlayAndHoldsWhileIdle()
        {
            World.Boot();
            var mgr = RenriVan.Episode3.HelsSpell.HelsSpellManager.Instance;
            float interval = Episode3Config.HelsSpellIntervalMinutes.Value;
            Vector3 home = Me.transform.position;
            int rested = "Rested".GetStableHashCode();
            try
            {
                mgr.ResetSession();
                // 0.25 minutes is 15 seconds, so 15.5 seconds of play passes one interval.
                Episode3Config.HelsSpellIntervalMinutes.Value = 0.25f;
                // Moving the player counts as activity, which the spell clock needs in order to
                // run.
                Me.transform.position = home + new Vector3(1f, 0f, 0f);   // the player is active
                StandInLoop.Run(15.5f);
                Assert.True(RenriVan.Episode3.HelsSpell.HelsSpellManager.DrawPending);
                // A draw shows three active spell cards.
                Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Count(b => b.name == "SpellCard" && b.gameObject.activeInHierarchy));

                // No pact: +10 minutes Rested.
                StandInLoop.Run(61f);
                // Rested is removed right before opting out, so its ttl is exactly the 600 seconds
                // granted, compared with zero decimal places.
                Me.GetSEMan().RemoveStatusEffect(rested, true);
                int mark = World.Mark();
                SpellButton(IsOptOut).onClick.Invoke();
                Assert.Contains("+10 minutes Rested", World.Output(mark));
                Assert.Equal(600f, Me.GetSEMan().GetStatusEffect(rested).m_ttl, 0);

                // The player has been idle for over a minute: the clock holds.
                StandInLoop.Run(20f);
                Assert.False(RenriVan.Episode3.HelsSpell.HelsSpellManager.DrawPending);

                // Moving back counts as activity again, so the clock resumes and a new draw comes
                // after 15.5 seconds.
                Me.transform.position = home;
                StandInLoop.Run(15.5f);
                Assert.True(RenriVan.Episode3.HelsSpell.HelsSpellManager.DrawPending);
                mark = World.Mark();
                SpellButton(b => b.name == "SpellCard").onClick.Invoke();
                StandInLoop.Step();
                // Clicking the first card takes one pact. Its name is printed, its status effect
                // is applied and the cards close.
                Assert.Single(RenriVan.Episode3.HelsSpell.HelsSpellManager.Taken);
                Assert.Contains(RenriVan.Episode3.HelsSpell.HelsSpellManager.Taken[0].Name, World.Output(mark));
                Assert.NotNull(Me.GetSEMan().GetStatusEffect("AuroraHelsSpell".GetStableHashCode()));
                Assert.Null(SpellButton(b => b.name == "SpellCard"));
            }
            finally
            {
                Episode3Config.HelsSpellIntervalMinutes.Value = interval;
                mgr.ResetSession();
                Me.GetSEMan().RemoveStatusEffect(rested, true);
                Me.transform.position = home;
                StandInLoop.Step();
            }
        }

        [Fact]
        public void FoodInTheFoodRowIsEatenAutomatically()
        {
            World.Boot();
            Inventory row = AuroraEquipmentManager.Instance.Inv;
            try
            {
                Clear("CookedMeat");
                Assert.True(Inv.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 3));
                // The inventory screen is shown and stepped once so its grids exist before
                // clicking.
                InventoryGui.instance.Show(null);
                StandInLoop.Step();
                // The meat is clicked in the backpack, then on the food row's first slot.
                Assert.True(StandInScreen.Click("CookedMeat") && StandInScreen.Click("FoodGrid 0,0"));
                // All three meats have moved from the backpack to the food row.
                Assert.Equal(0, Inv.CountItems("$item_cookedmeat"));
                Me.transform.position += new Vector3(1f, 0f, 0f);   // the player is active
                // 2.05 seconds lets the food check run once while the player counts as active.
                StandInLoop.Run(2.05f);
                // One is eaten; the same food is not eaten again while it lasts.
                Assert.Equal(2, row.CountItems("$item_cookedmeat"));
            }
            finally
            {
                InventoryGui.instance.Hide();
                foreach (var it in row.GetAllItems().ToList()) row.RemoveItem(it);
                // The player is moved back by the same step, restoring the starting position.
                Me.transform.position -= new Vector3(1f, 0f, 0f);
            }
        }

        [Fact]
        public void CompanionTestCommandSpawnsATamedCompanion()
        {
            World.Boot();
            try
            {
                // "fortified" spawns a Lox, "runner" only prints a message, "lumber" spawns the
                // dragon, unknown names are refused, and no argument gives the usage line.
                string said = Cheat("companion fortified", "companion runner", "companion lumber", "companion kraken", "companion");
                Assert.Contains("Spawned Lox (tamed).", said);
                var lox = UnityEngine.Object.FindObjectsOfType<Character>().Single(c => Utils.GetPrefabName(c.gameObject) == "Lox");
                Assert.True(lox.IsTamed());
                Assert.Contains("Runner companion (offline NPC) — coming soon.", said);
                Assert.Contains("Spawned Dragon_Horntail_Ygg3 (tamed).", said);
                Assert.Contains("Unknown union 'kraken'.", said);
                Assert.Contains("Usage: /companion", said);
            }
            finally { DestroyNamed("Lox"); DestroyNamed("Dragon_Horntail_Ygg3"); }
        }

        /// <summary>
        /// A trivial target and prefix, used to plant a Harmony patch under the owner id
        /// test.infinityhammer.
        /// </summary>
        private static int HammerTarget() => 1;
        private static bool HammerPrefix() => true;

        [Fact]
        public void TheHammerGuardRemovesTheInfinityHammersPatches()
        {
            World.Boot();
            // The target is private and static, so its binding flags must say so.
            var target = typeof(Episode3CoreTests).GetMethod(nameof(HammerTarget), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            new HarmonyLib.Harmony("test.infinityhammer").Patch(target, new HarmonyLib.HarmonyMethod(typeof(Episode3CoreTests), nameof(HammerPrefix)));
            // The core's own guard, as it runs after boot: it finds the patch at its first try and stops.
            var guard = (System.Collections.IEnumerator)typeof(Episode3Core).GetMethod("GuardInfinityHammer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Episode3Core.Instance, null);
            // MoveNext returning false means the guard found the patch on its first step and ended
            // without yielding.
            Assert.False(guard.MoveNext());
            // After the guard, no prefix from that owner remains on the target.
            Assert.DoesNotContain(HarmonyLib.Harmony.GetPatchInfo(target).Prefixes, p => p.owner == "test.infinityhammer");
        }
    }
}
