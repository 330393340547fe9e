/*
 * Xunit tests that boot a shared game world, drive it through StandInWorld and StandInLoop, and
 * check Episode III upkeep and event behaviour. Each test changes config values, the local
 * player's position, inventory or union, or the connected peers. It then advances simulated time
 * with StandInLoop.Run or Step and asserts on world objects, inventory counts or the text printed
 * between World.Mark and World.Output. The world, local player and config outlive each test, so
 * every test undoes its changes in a finally block. Some assertions are worded to tolerate state
 * that other tests leave behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RenriVan.Episode3;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Events;
using RenriVan.Episode3.Unions;
using RenriVan.Episode3.World;
using UnityEngine;
using Xunit;

using static RenriVan.Tests.World;

namespace RenriVan.Tests
{
    /// <summary>Episode III world upkeep and events: janitors, admin build, build payment, surge, delve, mod guard.</summary>
    public class Episode3WorldTests
    {
        /// <summary>
        /// Every helper and test acts on this one local player, so inventory, position and union
        /// changes carry over unless a test restores them.
        /// </summary>
        private static Player Me => Player.m_localPlayer;
        private static Inventory Inv => Me.GetInventory();
        private static CapitalProfile Profile => CapitalApi.LocalProfile;


        /// <summary>Joins (or leaves, with None) a union everywhere the game keeps it: the character, its record and the realm board.</summary>
        private static void SetUnion(UnionType u)
        {
            // The union is written to the character, its record, the record's Public view and the
            // realm board row, so whichever copy is read agrees; Public and the board row are
            // skipped when null or not found.
            UnionMembership.SetUnion(Me, u);
            var rec = Episode3Manager.Instance.GetOrCreateRecord(Me.GetPlayerName());
            rec.Union = u;
            if (rec.Public != null) rec.Public.Union = (int)u;
            var row = RenriVan.Episode3.Sync.LeaderboardSync.Snapshot?.Find(e => e != null && e.Name == Me.GetPlayerName());
            if (row != null) row.Union = (int)u;
        }

        /// <summary>
        /// Unity's overloaded null check makes a destroyed object count as null, so this is false
        /// for destroyed as well as deactivated objects.
        /// </summary>
        private static bool Alive(GameObject go) => go != null && go.activeInHierarchy;

        private static GameObject SpawnAt(string prefab, Vector3 pos)
        {
            GameObject go = StandInWorld.Spawn(prefab, pos);
            Assert.NotNull(go);
            return go;
        }

        private static void Gone(params GameObject[] objects)
        {
            // Null entries are skipped so finally blocks can pass objects a failed test never
            // created; Destroy is deferred, and Step advances the loop so the objects are really
            // gone before the next test.
            foreach (var go in objects) if (go != null) UnityEngine.Object.Destroy(go);
            StandInLoop.Step();
        }

        [Fact]
        public void LootJanitorRemovesExpiredLootAndCapsClusters()
        {
            World.Boot();
            int cap = Episode3Config.LootClusterCap.Value;
            var far = new Vector3(900f, 0f, 900f);
            // Four stones one metre apart form one cluster far from the player; with the cap set
            // to 3 below, exactly one of them must be removed.
            GameObject[] pile = Enumerable.Range(0, 4).Select(i => SpawnAt("Stone", far + new Vector3(i, 0f, 0f))).ToArray();
            // The old and fresh drops lie 400 m from the pile and 30 m from each other, so neither
            // belongs to the stone cluster and only their age decides their fate.
            GameObject old = SpawnAt("Copper", far + new Vector3(-400f, 0f, 0f));
            GameObject fresh = SpawnAt("Resin", far + new Vector3(-400f, 0f, 30f));
            try
            {
                // The cap is changed inside the try so the finally always restores the saved
                // value.
                Episode3Config.LootClusterCap.Value = 3;
                // This one has lain there for two hours (its first sighting is kept in its ZDO).
                old.GetComponent<ZNetView>().GetZDO().Set("aurora_janitor_seen", DateTime.UtcNow.AddHours(-2).Ticks);
                // Sixty-one simulated seconds give the janitor time for the sweep the asserts
                // below rely on; fresh has no seen stamp, so it survives as a new sighting.
                StandInLoop.Run(61f);
                Assert.False(Alive(old));
                Assert.True(Alive(fresh));
                // Four stones against a cap of 3 leave exactly 3.
                Assert.Equal(3, pile.Count(Alive));
            }
            finally { Episode3Config.LootClusterCap.Value = cap; Gone(pile.Append(old).Append(fresh).ToArray()); }
        }

        [Fact]
        public void SpawnJanitorClearsTheTempleButSparesAdminLandmarksAndTames()
        {
            World.Boot();
            var temple = new Vector3(-700f, 0f, -700f);
            Vector3 home = Me.transform.position;
            // Zones are 64 m squares centred on multiples of 64, so (-700 + 32) / 64 = -10.44
            // floors to -11 on both axes; the key is used in finally to remove the temple
            // location.
            var zone = new Vector2i(Mathf.FloorToInt((temple.x + 32f) / 64f), Mathf.FloorToInt((temple.z + 32f) / 64f));
            GameObject boar = null, lox = null;
            Piece landmark = null, junk = null;
            try
            {
                StandInWorld.AddLocation("StartTemple", temple);
                // Standing 2 m from the temple puts the pieces built next inside the temple area.
                Me.transform.position = temple + new Vector3(2f, 0f, 0f);
                // The chair is built while admin build is on, so it is stamped with LandmarkKey;
                // the bench is built after it is switched off and is not, as the two ZDO checks
                // confirm.
                Assert.Contains("Admin build ON", Cheat("admbuild"));
                Assert.True(StandInWorld.Build("piece_chair"));
                landmark = UnityEngine.Object.FindObjectsOfType<Piece>().Single(p => Utils.GetPrefabName(p.gameObject) == "piece_chair");
                Assert.Contains("Admin build OFF.", Cheat("admbuild"));
                Assert.True(StandInWorld.Build("piece_bench01"));
                junk = UnityEngine.Object.FindObjectsOfType<Piece>().Single(p => Utils.GetPrefabName(p.gameObject) == "piece_bench01");
                Assert.True(landmark.GetComponent<ZNetView>().GetZDO().GetBool(AdminBuild.LandmarkKey, false));
                Assert.False(junk.GetComponent<ZNetView>().GetZDO().GetBool(AdminBuild.LandmarkKey, false));

                // A wild boar, a tamed lox and a neck placed 60 m away test that the sweep removes
                // wild creatures and junk but spares tames, landmarks, the player and anything
                // outside the area.
                boar = SpawnAt("Boar", temple + new Vector3(0f, 0f, 5f));
                lox = SpawnAt("Lox", temple + new Vector3(0f, 0f, -5f));
                lox.GetComponent<Character>().SetTamed(true);
                GameObject outside = SpawnAt("Neck", temple + new Vector3(60f, 0f, 0f));
                StandInLoop.Run(31f);

                Assert.False(Alive(boar));
                // junk may already be destroyed, so its null case is passed to Alive rather than
                // read.
                Assert.False(Alive(junk != null ? junk.gameObject : null));
                Assert.True(Alive(landmark.gameObject));
                Assert.True(Alive(lox));
                Assert.True(Alive(Me.gameObject));
                Assert.True(Alive(outside));
                Gone(outside);
            }
            finally
            {
                // Admin build is forced off here in case an assert failed between the two toggles.
                AdminBuild.Active = false;
                ZoneSystem.instance.m_locationInstances.Remove(zone);
                Me.transform.position = home;
                Gone(boar, lox, landmark != null ? landmark.gameObject : null, junk != null ? junk.gameObject : null);
            }
        }

        [Fact]
        public void BuildPaymentGuardTellsWhetherThePieceWasPaidFor()
        {
            World.Boot();
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chair02");
            Piece piece = prefab.GetComponent<Piece>();
            // The prefab's Piece is shared by every placement, so its requirements are saved and
            // put back in finally.
            Piece.Requirement[] was = piece.m_resources;
            var verdicts = new System.Collections.Generic.List<bool>();
            // The handler is kept in a variable so the very same delegate can be unsubscribed in
            // finally.
            Action<bool> judged = verdicts.Add;
            BuildPaymentGuard.PlacementJudged += judged;
            try
            {
                // The chair now costs 2 wood; with 3 wood picked up, the count drops by exactly 2,
                // for example from 3 to 1 when none was held before.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
                StandInWorld.Pickup("Wood", 3);
                int wood = Inv.CountItems("$item_wood");
                Assert.True(StandInWorld.Build("piece_chair02"));
                Assert.Equal(wood - 2, Inv.CountItems("$item_wood"));

                // A piece that costs nothing went up for free.
                piece.m_resources = new Piece.Requirement[0];
                Assert.True(StandInWorld.Build("piece_chair02"));
                // One verdict is raised per placement, in order: the paid chair judged true, the
                // free one false.
                Assert.Equal(new[] { true, false }, verdicts);
            }
            finally
            {
                BuildPaymentGuard.PlacementJudged -= judged;
                piece.m_resources = was;
                // ToList copies the matching stacks first because RemoveItem changes the inventory
                // being enumerated.
                foreach (var it in Inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList()) Inv.RemoveItem(it);
                Gone(UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => Utils.GetPrefabName(p.gameObject) == "piece_chair02").Select(p => p.gameObject).ToArray());
            }
        }

        [Fact]
        public void CapitalSurgePaysKillBonusFromMidSeasonOn()
        {
            World.Boot();
            // The saved threshold is restored in finally, followed by a run so the restored value
            // takes effect.
            int mid = Episode3Config.MidSeasonDays.Value;
            try
            {
                // The season began long enough ago: mid-season, surge on.
                Episode3Config.MidSeasonDays.Value = (int)SeasonClock.DaysElapsed - 1;
                // Running 10.1 s lets the surge state catch up with the new threshold before the
                // kill is counted.
                StandInLoop.Run(10.1f);
                long misc = Profile.FromMisc;
                Assert.True(StandInWorld.Kill("Boar"));
                Assert.Equal(misc + CapitalApi.Boost(10), Profile.FromMisc);
                // A resisted hit that only looked lethal, then the kill: paid once.
                misc = Profile.FromMisc;
                // A hit that looked lethal but was resisted must not pay on its own; the later
                // kill pays once, so FromMisc rises by exactly one bonus.
                World.KillThroughResistance("Boar");
                Assert.Equal(misc + CapitalApi.Boost(10), Profile.FromMisc);

                // A threshold five days ahead turns the surge off, so a kill adds nothing to
                // FromMisc.
                Episode3Config.MidSeasonDays.Value = (int)SeasonClock.DaysElapsed + 5;
                StandInLoop.Run(10.1f);
                misc = Profile.FromMisc;
                Assert.True(StandInWorld.Kill("Boar"));
                Assert.Equal(misc, Profile.FromMisc);
            }
            finally { Episode3Config.MidSeasonDays.Value = mid; StandInLoop.Run(10.1f); }
        }

        /// <summary>
        /// DelveClient's static Active field is read and written through reflection; null is the
        /// target because the field is static.
        /// </summary>
        private static FieldInfo DelveActive =>
            typeof(DungeonDelveManager).Assembly.GetType("RenriVan.Episode3.Events.DelveClient").GetField("Active");

        [Fact]
        public void DelvePartyFormsAndSetsOffToADiscoveredDungeonWhereDeathIsDenied()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            var cave = new Vector3(1234f, 5000f, -321f);
            try
            {
                StandInWorld.AddPeer("E3aDelver");
                var pkg = new ZPackage();
                // The package carries x, y and z, then the name, in the order the found-cave RPC
                // reads them.
                pkg.Write(cave.x); pkg.Write(cave.y); pkg.Write(cave.z); pkg.Write("Crypt 4");
                StandInWorld.RpcFromPeer("E3aDelver", "Aurora_Delve_CaveFound", pkg);
                // A reported cave is kept in the registry and written to dungeons.json under the
                // config path.
                Assert.Contains("\"Name\": \"Crypt 4\"", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Aurora", "Episode3", "dungeons.json")));

                int mark = World.Mark();
                StandInWorld.Command("delve");
                // The second /delve from the same player must not join again and prints the
                // already-in-party message instead.
                StandInWorld.Command("delve");
                Assert.Contains("StandInViking is forming a Dungeon Delve — type /delve within 60 s to join.", World.Output(mark));
                Assert.Contains("You are already in the delve party.", World.Output(mark));

                // Sixty-one seconds passes the 60 s join window, so the party sets off and Active
                // turns true.
                StandInLoop.Run(61f);
                Assert.True((bool)DelveActive.GetValue(null));
                // The dungeon is picked at random among all discovered (other tests discover more).
                Assert.Contains("The delve begins: ", World.Output(mark));
                Assert.Contains("already on a delve", Run("delve"));

                // Death is denied while the delve runs.
                var hit = new HitData();
                // Blunt damage of five times max health would kill outright; with the delve
                // running, the player stays alive and is left at full health.
                hit.m_damage.m_blunt = Me.GetMaxHealth() * 5f;
                Me.Damage(hit);
                StandInLoop.Step();
                Assert.False(Me.IsDead());
                Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
                Assert.Contains("death is denied here", World.Output(mark));
            }
            finally
            {
                // Active is cleared directly so later tests do not start inside a running delve.
                DelveActive.SetValue(null, false);
                StandInWorld.RemovePeer("E3aDelver");
                StandInLoop.Run(2.1f);
                Me.transform.position = home;
            }
        }

        [Fact]
        public void GoingDownIntoACryptReportsItAsADelveDungeon()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            Vector3 at = home + new Vector3(-300f, 0f, 300f);
            StandInWorld.AddLocation("Crypt2", at);
            // Single requires exactly one Teleport at the location's position, the crypt's
            // entrance door.
            Teleport door = UnityEngine.Object.FindObjectsOfType<Teleport>().Single(t => t.transform.position == at);
            try
            {
                Me.transform.position = at + new Vector3(0f, 0f, -2f);
                StandInLoop.Run(6f);   // past the spawn and teleport grace periods
                door.Interact(Me, false, false);
                StandInLoop.Run(3f);
                Assert.True(Me.InInterior());
                Assert.Contains("\"Name\": \"Crypt 2\"", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Aurora", "Episode3", "dungeons.json")));
            }
            finally
            {
                Me.transform.position = home;
                // The door's parent is the spawned location object, so destroying it removes the
                // whole crypt.
                UnityEngine.Object.Destroy(door.transform.parent.gameObject);
                // The zone key is found by position rather than computed, so it matches wherever
                // the location was registered.
                var zone = ZoneSystem.instance.m_locationInstances.First(kv => kv.Value.m_position == at).Key;
                ZoneSystem.instance.m_locationInstances.Remove(zone);
                // The registry's private static list is edited through reflection to drop Crypt 2,
                // keeping later tests' dungeon lists as they were.
                var found = (System.Collections.Generic.List<DiscoveredDungeon>)typeof(DungeonRegistry).GetField("_list", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                found.RemoveAll(d => d.Name == "Crypt 2");
                StandInLoop.Run(2.1f);
            }
        }

        private static int Coins() => Inv.CountItems("$item_coins");

        private static void ClearItems(string prefab)
        {
            // The prefab is resolved to its item's shared name because inventory entries are
            // matched by that name; ToList copies the list so removal does not disturb the loop.
            string name = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            foreach (var it in Inv.GetAllItems().ToList())
                if (it.m_shared.m_name == name) Inv.RemoveItem(it);
        }

        [Fact]
        public void PortalsTakeAPortalScrollThatTheTraderSells()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            var a = new GameObject("portal_e3a_a").AddComponent<TeleportWorld>();
            var b = new GameObject("portal_e3a_b").AddComponent<TeleportWorld>();
            // Two portals sharing the tag e3a are partners; b stands 300 m away, so arriving near
            // it proves a teleport.
            a.m_tag = b.m_tag = "e3a";
            b.transform.position = new Vector3(300f, 0f, 300f);
            try
            {
                int mark = World.Mark();
                // Using the trader prints its store, which must list the scroll at 250 coins; the
                // trader objects are destroyed in finally.
                Assert.True(StandInWorld.Use("Haldor"));
                Assert.Contains("[Store]   Portal Scroll x1 : 250 coins", World.Output(mark));

                mark = World.Mark();
                a.Interact(Me, false, false);
                Assert.Contains("You need a Portal Scroll to use a portal.", World.Output(mark));
                // Without a scroll the portal refuses, and the player has not moved.
                Assert.Equal(home, Me.transform.position);

                // Two scrolls are added so that one is consumed and the message reports one left.
                Inv.AddItem(ObjectDB.instance.GetItemPrefab("AuroraPortalScroll"), 2);
                mark = World.Mark();
                a.Interact(Me, false, false);
                Assert.Contains("Portal Scroll consumed · 1 left", World.Output(mark));
                Assert.True(Vector3.Distance(Me.transform.position, b.transform.position) < 3f);
            }
            finally
            {
                ClearItems("AuroraPortalScroll");
                StandInLoop.Run(2.1f);
                Me.transform.position = home;
                Gone(a.gameObject, b.gameObject);
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Trader>()) UnityEngine.Object.Destroy(t.gameObject);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void APortalWithNoPartnerKeepsThePortalScroll()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            // A tag no other portal uses leaves this portal without a partner.
            var lone = new GameObject("portal_e3a_lone").AddComponent<TeleportWorld>();
            lone.m_tag = "e3a_lone";
            try
            {
                ClearItems("AuroraPortalScroll");
                Inv.AddItem(ObjectDB.instance.GetItemPrefab("AuroraPortalScroll"), 1);
                int mark = World.Mark();
                lone.Interact(Me, false, false);
                Assert.Contains("No connected portal", World.Output(mark));
                Assert.DoesNotContain("Portal Scroll consumed", World.Output(mark));
                Assert.Equal(home, Me.transform.position);
                // The scroll is not spent when there is nowhere to go, so the one added is still
                // held.
                Assert.Equal(1, Inv.CountItems("Portal Scroll"));
            }
            finally
            {
                ClearItems("AuroraPortalScroll");
                Gone(lone.gameObject);
            }
        }

        [Fact]
        public void BossOfferingsCostARisingCoinTributeExceptForTheBossUnion()
        {
            World.Boot();
            var go = new GameObject("e3a_altar");
            // A ZNetView is added before the bowl so the bowl has one to use.
            go.AddComponent<ZNetView>();
            var bowl = go.AddComponent<OfferingBowl>();
            bowl.m_bossItem = ObjectDB.instance.GetItemPrefab("TrophyDeer").GetComponent<ItemDrop>();
            try
            {
                SetUnion(UnionType.None);
                ClearItems("Coins");
                Inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 1000);
                Inv.AddItem(ObjectDB.instance.GetItemPrefab("TrophyDeer"), 4);
                // Each offering uses the first trophy stack and returns only the text printed
                // during that use.
                Func<string> offer = () =>
                {
                    int mark = World.Mark();
                    bowl.UseItem(Me, Inv.GetAllItems().First(i => i.m_shared.m_name == bowl.m_bossItem.m_itemData.m_shared.m_name));
                    return World.Output(mark);
                };

                // Tribute rises by 200 per offering: 200, then 400, then 600, so 1000 coins fall
                // to 800 and then to 400.
                Assert.Contains("Altar tribute paid: 200 coins.", offer());
                Assert.Equal(800, Coins());
                // The altar's heat rises with each offering (and halves every 6 h).
                Assert.Contains("Altar tribute paid: 400 coins.", offer());
                Assert.Equal(400, Coins());
                // The third tribute asks for 600 but only 400 are left; all of them are taken,
                // leaving 0.
                Assert.Contains("The altar demanded 600 coins — you gave all 400 you had.", offer());
                Assert.Equal(0, Coins());

                Inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 100);
                // Boss union members pay no tribute, so the 100 coins are kept.
                SetUnion(UnionType.Boss);
                Assert.DoesNotContain("tribute", offer());
                Assert.Equal(100, Coins());
            }
            finally
            {
                SetUnion(UnionType.None);
                ClearItems("Coins");
                ClearItems("TrophyDeer");
                Gone(go);
            }
        }

        [Fact]
        public void ReachingALootTierShowsTheBiomeBannerOnce()
        {
            World.Boot();
            int tier = Profile.LootUnlockTier;
            // The grant is whatever capital is still missing to reach tier 5, for example 5000 -
            // 3200 = 1800, and 0 when the profile is already past it.
            long grant = Math.Max(0, RenriVan.Episode3.SkillTree.SkillTreeApi.CumulativeForTier(5) - Profile.TotalCapital);
            try
            {
                // Resetting the unlocked tier to 0 makes reaching tier 5 count as new, so the
                // banner fires.
                Profile.LootUnlockTier = 0;
                Profile.FromMisc += grant;
                Profile.Recalculate();
                int mark = World.Mark();
                StandInLoop.Run(1.6f);
                Assert.Contains("MEADOWS LOOT UNLOCKED", World.Output(mark));
                Assert.Equal(5, Profile.LootUnlockTier);
                mark = World.Mark();
                // A second run with the tier already recorded must not repeat the banner.
                StandInLoop.Run(1.6f);
                Assert.DoesNotContain("LOOT UNLOCKED", World.Output(mark));
            }
            finally
            {
                // The grant is taken back and the tier restored, so the profile matches what the
                // test found.
                Profile.FromMisc -= grant;
                Profile.Recalculate();
                Profile.LootUnlockTier = tier;
            }
        }

        [Fact]
        public void ABiomeLootDropBesideABaseGetsItsBeam()
        {
            World.Boot();
            Vector3 at = Me.transform.position + new Vector3(3f, 0f, 0f);
            // The test relies on these 130 wooden chests at the drop point to place the drop
            // beside a base.
            var objects = Enumerable.Range(0, 130).Select(i => SpawnAt("piece_chest_wood", at)).ToList();
            GameObject drop = SpawnAt("SwordIron", at);
            objects.Add(drop);
            try
            {
                // This ZDO flag marks the sword as biome loot, which should earn it a
                // BiomeLootBeacon child.
                drop.GetComponent<ZNetView>().GetZDO().Set("aurora_biomeloot", 1);
                StandInLoop.Run(0.6f);
                Assert.NotNull(drop.transform.Find("BiomeLootBeacon"));
            }
            finally { Gone(objects.ToArray()); }
        }

        [Fact]
        public void TheServerExportsTheRealmLeaderboardWithoutHiddenNames()
        {
            World.Boot();
            // The cheat grants 4321 capital to E3aBoardTop, which must appear by name in the
            // export.
            Assert.Contains("Granted", Cheat("addcapital E3aBoardTop 4321"));
            // Hidden Keeper gets 99 capital but must still be left out of the exported file.
            var hidden = Episode3Manager.Instance.GetOrCreateRecord("Hidden Keeper").Capital;
            hidden.FromMisc += 99;
            hidden.Recalculate();
            // Ninety-two seconds give the server time to write leaderboard.json.
            StandInLoop.Run(92f);
            string json = File.ReadAllText(Path.Combine(AuroraPaths.ConfigDir, "Episode3", "leaderboard.json"));
            Assert.Contains("\"name\": \"E3aBoardTop\"", json);
            Assert.Contains("\"capital\": 4321", json);
            Assert.DoesNotContain("Hidden Keeper", json);
        }

        [Fact]
        public void ModGuardKicksUnapprovedAndSilentClientsAndKeepsApprovedOnes()
        {
            World.Boot();
            try
            {
                int mark = World.Mark();
                StandInWorld.AddPeer("E3aCheater");
                StandInWorld.AddPeer("E3aHonest");
                StandInWorld.AddPeer("E3aSilent");
                // The peers are given 1.1 s after joining before their reports arrive.
                StandInLoop.Run(1.1f);
                // Reports are comma-separated plug-in IDs; one unapproved ID is enough to kick the
                // cheater at once, as the peer check below confirms.
                StandInWorld.RpcFromPeer("E3aCheater", "Aurora_ModGuard_Report", "aurora.engine,evil.infinityhammer");
                StandInWorld.RpcFromPeer("E3aHonest", "Aurora_ModGuard_Report", "aurora.engine,marcopogo.PlanBuild");
                string log = World.Output(mark);
                Assert.Contains("[ModGuard] E3aCheater", log);
                Assert.Contains("unapproved plug-ins: evil.infinityhammer — kicked.", log);
                Assert.Contains("[ModGuard] E3aHonest: plug-ins approved.", log);
                Assert.DoesNotContain(ZNet.instance.GetPeers(), p => p.m_playerName == "E3aCheater");

                // Running past the grace period kicks the peer that never reported, while the
                // approved peer stays connected.
                StandInLoop.Run(Episode3Config.ModGuardGraceSeconds.Value + 2f);
                var names = ZNet.instance.GetPeers().Select(p => p.m_playerName).ToList();
                Assert.DoesNotContain("E3aSilent", names);
                Assert.Contains("E3aHonest", names);
                // Single requires exactly one log line about a missing report, and that line must
                // name the silent peer.
                Assert.Contains("E3aSilent", World.Output(mark).Split('\n').Single(l => l.Contains("no mod report within")));
            }
            finally
            {
                foreach (var n in new[] { "E3aCheater", "E3aHonest", "E3aSilent" }) StandInWorld.RemovePeer(n);
                StandInLoop.Step();
            }
        }
    }
}
