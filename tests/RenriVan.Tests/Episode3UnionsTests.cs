/*
 * Exercises the union side of Episode III end to end inside a booted in-process world, using xUnit
 * facts. Covered are picking and switching unions, the crowding lock, the membership buff, union
 * chat, grand modifiers, territory founding, renaming and admin grants, land perks (haul tax,
 * Fortress damage cut, vault feeding), border clashes, vault withdrawals, Septagon skill nodes and
 * the intro text. Each test calls World.Boot, then changes shared state: the local player's union,
 * manager records, config entries, inventory and position. It checks results through fields and
 * through text captured between World.Mark and World.Output. A finally block puts state back, and
 * most tests end by joining no union, so later tests start from a player without one. Peer traffic
 * is simulated by writing a ZPackage and handing it to StandInWorld.RpcFromPeer under a peer name.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RenriVan.Episode3;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.Territory;
using RenriVan.Episode3.UI;
using RenriVan.Episode3.Unions;
using RenriVan.Episode3.War;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

using static RenriVan.Tests.World;

namespace RenriVan.Tests
{
    /// <summary>Episode III: unions, territory, war and the union vault.</summary>
    public class Episode3UnionsTests
    {
        /// <summary>
        /// Read fresh on every use, so after each World.Boot it points at whatever player is
        /// current then.
        /// </summary>
        private static Player Me => Player.m_localPlayer;
        private static Inventory Inv => Me.GetInventory();
        private static Episode3Manager Mgr => Episode3Manager.Instance;

        /// <summary>
        /// Takes the shared item name token such as "$item_coins", unlike Give and Clear, which
        /// take prefab names such as "Coins".
        /// </summary>
        private static int Count(string shared) => Inv.CountItems(shared);

        /// <summary>
        /// Resolves the prefab through ObjectDB and adds n of it to the local inventory.
        /// </summary>
        internal static void Give(string prefab, int n) => Inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), n);

        internal static void Clear(params string[] prefabs)
        {
            // Walks a copied list so removals do not alter the sequence being iterated. Whole
            // stacks are removed when their drop prefab's name is listed, and items without a drop
            // prefab are left alone.
            foreach (var it in Inv.GetAllItems().ToList())
                if (it.m_dropPrefab != null && prefabs.Contains(it.m_dropPrefab.name)) Inv.RemoveItem(it);
        }

        /// <summary>Joins the local player to a union both where the character and the manager keep it.</summary>
        internal static void Join(UnionType u)
        {
            // Membership is written in three places: on the character, in the manager, and in the
            // realm leaderboard entries below. Writing only one place could leave a stale union
            // visible through the others.
            UnionMembership.SetUnion(Me, u);
            Mgr.SetUnion(Me.GetPlayerName(), u);
            // The realm leaderboard is the last fallback; keep it in step so "None" really is none.
            var rec = Mgr.FindRecord(Me.GetPlayerName());
            // The record or its public part may be absent; the null-conditional skips the write
            // instead of throwing.
            if (rec?.Public != null) rec.Public.Union = (int)u;
            // The leaderboard snapshot may not exist yet; Find then is never reached and nothing
            // is updated.
            var row = RenriVan.Episode3.Sync.LeaderboardSync.Snapshot?.Find(e => e.Name == Me.GetPlayerName());
            if (row != null) row.Union = (int)u;
        }

        /// <summary>Sets a config value for the duration of a test; the returned action puts it back.</summary>
        private static Action Set<T>(ConfigEntry<T> entry, T value)
        {
            // The previous value is captured before the assignment, so the returned closure
            // restores it. Calling that closure twice restores the same value twice, which the
            // Land Rush test relies on.
            T old = entry.Value;
            entry.Value = value;
            return () => entry.Value = old;
        }

        /// <summary>Ends the Land Rush (which waives haul tax and clashes) until the returned action runs.</summary>
        private static Action NoLandRush() => Set(Episode3Config.LandRushEndUtc, "2000-01-01 00:00");

        /// <summary>A peer's building reaches the server: influence for a union at a spot (Aurora_Infl_Add).</summary>
        private static void InfluenceFromPeer(Vector3 pos, UnionType u, float amount, string player)
        {
            // The write order is the package layout: position, union as an int, influence amount,
            // then player name. ZPackage reads are positional, so reordering these writes changes
            // what the receiver gets.
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write((int)u);
            pkg.Write(amount);
            pkg.Write(player);
            // Delivered as if the named peer sent it, so the server side credits that name rather
            // than the local player.
            StandInWorld.RpcFromPeer(player, "Aurora_Infl_Add", pkg);
        }

        /// <summary>Far from the spawn island (1 km of neutral ground), one spot per test.</summary>
        private static Vector3 Far(float x) => new Vector3(x, 0f, 4000f);

        /// <summary>
        /// Moves the local player to a spot, runs the body there and returns its result. The
        /// finally puts the player back even if the body throws. For example, With(Far(5000f), ...)
        /// runs at (5000, 0, 4000).
        /// </summary>
        private static T With<T>(Vector3 at, Func<T> body)
        {
            Vector3 home = Me.transform.position;
            Me.transform.position = at;
            try { return body(); }
            finally { Me.transform.position = home; }
        }

        /// <summary>
        /// Matches a Button that has any child Text, inactive ones included, whose text equals the
        /// label exactly. When several match, the last found wins; null means none is present,
        /// which some tests assert on purpose.
        /// </summary>
        private static Button ButtonLabelled(string text) =>
            UnityEngine.Object.FindObjectsOfType<Button>().LastOrDefault(b =>
                b.GetComponentsInChildren<Text>(true).Any(t => t.text == text));

        // ───────────────────────── Unions ─────────────────────────

        [Fact]
        public void PickerOpensForAPlayerWithoutAUnionAndJoiningStoresTheChoice()
        {
            World.Boot();
            try
            {
                // Starting without a union is what makes the picker eligible to open at all.
                Join(UnionType.None);
                // The gate opens the picker five seconds in; the HUD key opens it for a player without a union too.
                if (!UnionSelectionUI.IsOpen) StandInLoop.Run(6f);
                if (!UnionSelectionUI.IsOpen) { Input.StandInPress(Episode3Config.HudToggleKey.Value); StandInLoop.Step(); }
                Assert.True(UnionSelectionUI.IsOpen);

                var def = UnionRegistry.Get(UnionType.Metal);
                // Cards are found by the GameObject name "Card_" plus the union's ShortName.
                // Clicking a card selects it before the join button confirms.
                GameObject.Find("Card_" + def.ShortName).GetComponent<Button>().onClick.Invoke();
                // Marked after selecting so the captured text holds only what the join click
                // prints.
                int mark = World.Mark();
                ButtonLabelled("Join Union").onClick.Invoke();

                Assert.False(UnionSelectionUI.IsOpen);
                Assert.Contains($"You have joined the {def.Name}!", World.Output(mark));
                Assert.Equal(UnionType.Metal, UnionMembership.LocalUnion);
                Assert.Equal(UnionType.Metal, Mgr.GetUnion(Me.GetPlayerName()));
                // The new member lands in the HUD (its Septagon).
                Assert.True(Episode3HUD.Instance.IsOpen);
            }
            finally
            {
                // Joining showed the HUD, so after clearing membership Escape and one step close
                // it, leaving no window to steal keys in later tests.
                Join(UnionType.None);
                // Joining drops the player into the HUD's Septagon; Escape closes it.
                Input.StandInPress(KeyCode.Escape);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void HoveringAUnionCardShowsItsTooltip()
        {
            World.Boot();
            // Saved so the finally returns the player to whatever union the test started with.
            UnionType was = UnionMembership.LocalUnion;
            try
            {
                Join(UnionType.Metal);
                // Opens the HUD only when it is not already showing; pressing the toggle while it
                // is open would close it again.
                if (Episode3HUD.Instance?.IsOpen != true) { Input.StandInPress(Episode3Config.HudToggleKey.Value); StandInLoop.Step(); }
                ButtonLabelled("Unions").onClick.Invoke();
                // The EventSystem's pointer-enter on the first card.
                UnityEngine.Object.FindObjectsOfType<UnionHoverDescription>().First().OnPointerEnter(null);
                StandInLoop.Step();
                // Single also asserts that exactly one tooltip exists after the hover.
                SkillTooltip tip = UnityEngine.Object.FindObjectsOfType<SkillTooltip>().Single();
                // Which card is first is not fixed, so the check only requires that the tooltip
                // name contains some registered union's name.
                Assert.Contains(UnionRegistry.All.Select(d => d.Name), name => tip.NameText.text.Contains(name));
            }
            finally
            {
                Input.StandInPress(KeyCode.Escape);
                StandInLoop.Step();
                Join(was);
            }
        }

        [Fact]
        public void UnionSwitchCostsCoinsResetsTheSkillTreeAndThenCoolsDown()
        {
            World.Boot();
            // The record's unlocked nodes and spent points are copied here so the finally can
            // restore them after the switch resets the tree.
            var rec = Mgr.GetOrCreateRecord(Me.GetPlayerName());
            var skills = rec.Capital.UnlockedSkills.ToList();
            int spent = rec.Capital.SpentSkillPoints;
            try
            {
                Join(UnionType.Marine);
                // Clears the last-switch stamp so the Marine join above does not count as a recent
                // switch.
                rec.LastUnionSwitchTicks = 0;
                Clear("Coins");
                // With zero coins the replies show the checks in turn: an unknown name, the
                // current union, then the 5,000-coin price.
                Assert.Contains("Unknown union 'nowhere'.", Run("unionswitch nowhere"));
                Assert.Contains("You're already in that union.", Run("unionswitch marine"));
                Assert.Contains("You need 5,000 coins (you have 0).", Run("unionswitch lumber"));
                Assert.Equal(UnionType.Marine, UnionMembership.LocalUnion);

                // 5,200 coins minus the 5,000 price leaves the 200 asserted below.
                Give("Coins", 5200);
                // A planted node and three spent points give the reset something to clear, so the
                // empty list and zero afterwards prove the reset ran.
                rec.Capital.UnlockedSkills.Add("e3b_test_node");
                rec.Capital.SpentSkillPoints = 3;
                // The full display name "Lumber Union" is accepted as well as the lower-case short
                // names used above.
                string said = Run("unionswitch Lumber Union");
                Assert.Contains("Switched to Lumber Union. -5,000 coins. Skill tree reset & points refunded.", said);
                Assert.Equal(200, Count("$item_coins"));
                Assert.Equal(UnionType.Lumber, UnionMembership.LocalUnion);
                Assert.Equal(UnionType.Lumber, Mgr.GetUnion(Me.GetPlayerName()));
                Assert.Empty(rec.Capital.UnlockedSkills);
                Assert.Equal(0, rec.Capital.SpentSkillPoints);

                // Enough coins again, so the only remaining reason to refuse is the seven-day
                // cooldown just started.
                Give("Coins", 5000);
                Assert.Contains("Union switch on cooldown — 7.0 day(s) left.", Run("unionswitch metal"));
                Assert.Equal(UnionType.Lumber, UnionMembership.LocalUnion);
            }
            finally
            {
                Clear("Coins");
                // Zeroed again so a later test that switches unions is not blocked by this one's
                // cooldown.
                rec.LastUnionSwitchTicks = 0;
                rec.Capital.UnlockedSkills.Clear();
                rec.Capital.UnlockedSkills.AddRange(skills);
                rec.Capital.SpentSkillPoints = spent;
                Join(UnionType.None);
            }
        }

        [Fact]
        public void AUnionFarAheadOfTheRunnerUpIsLockedAgainstJoining()
        {
            World.Boot();
            // Four throwaway records named E3bCrowd0 to E3bCrowd3, created only to shift the head
            // counts.
            var added = Enumerable.Range(0, 4).Select(i => Mgr.GetOrCreateRecord("E3bCrowd" + i)).ToList();
            try
            {
                Join(UnionType.Marine);
                // With these records counted, Thief has four members and the player's Marine has
                // one: a lead of three, which is locked. Moving one record out leaves three
                // against one, a lead of two, which the assertion below shows is still open.
                added.ForEach(r => r.Union = UnionType.Thief);
                // Three ahead of the runner-up (this player's Marine) with a gap of 2: locked.
                Assert.True(UnionBalance.IsLocked(UnionType.Thief));
                // Coins are given so the refusal text can only come from the crowding lock, not
                // from the price.
                Give("Coins", 5000);
                Assert.Contains("That union is too crowded right now.", Run("unionswitch thief"));
                // Two ahead is still open.
                added[3].Union = UnionType.None;
                Assert.False(UnionBalance.IsLocked(UnionType.Thief));
            }
            finally
            {
                Clear("Coins");
                // Removes exactly the four records created above, by reference, leaving any others
                // untouched.
                Mgr.Data.Players.RemoveAll(r => added.Contains(r));
                Join(UnionType.None);
            }
        }

        [Fact]
        public void UnionBuffFollowsMembership()
        {
            World.Boot();
            // The union buff is looked up by the stable hash of its status effect name.
            int hash = "SE_AuroraUnion".GetStableHashCode();
            try
            {
                Join(UnionType.Lumber);
                // Just over three seconds pass after each membership change before the effect is
                // read.
                StandInLoop.Run(3.1f);
                var se = Me.GetSEMan().GetStatusEffect(hash) as SE_Stats;
                Assert.NotNull(se);
                // Lumber gives +50 carry weight, and its tooltip says so.
                Assert.Equal(50f, se.m_addMaxCarryWeight);
                Assert.Contains("+50 carry weight", se.m_tooltip);

                Join(UnionType.Fortress);
                StandInLoop.Run(3.1f);
                se = Me.GetSEMan().GetStatusEffect(hash) as SE_Stats;
                // After the move to Fortress, the same effect carries 5 armor and no carry bonus,
                // so the Lumber value was replaced, not added on.
                Assert.Equal(5f, se.m_addArmor);
                Assert.Equal(0f, se.m_addMaxCarryWeight);

                Join(UnionType.None);
                StandInLoop.Run(3.1f);
                // With no union the effect is gone altogether.
                Assert.Null(Me.GetSEMan().GetStatusEffect(hash));
            }
            finally { Join(UnionType.None); }
        }

        [Fact]
        public void UnionChatReachesOnlyTheSendersUnion()
        {
            World.Boot();
            try
            {
                Join(UnionType.None);
                int mark = World.Mark();
                // Without a union the /u command only answers with a hint and sends nothing.
                StandInWorld.Say("/u anyone?");
                Assert.Contains("Join a union to use union chat.", World.Output(mark));

                Join(UnionType.Marine);
                mark = World.Mark();
                StandInWorld.Say("/u ships at dawn");
                // The console echo shows the union name in brackets, then the sender and the text.
                Assert.Contains("[Chat] [Marine] StandInViking: ships at dawn", World.Output(mark));

                // Union mode: plain lines go to the union, slash commands still reach the game.
                StandInWorld.Say("/u");
                // A bare /u turned union mode on, so the plain line below goes to the union
                // without a prefix.
                mark = World.Mark();
                StandInWorld.Say("bring <b>rope</b>");
                // A zero-width space follows each '<', so the sender's tags show as literal text
                // instead of bold rich text.
                Assert.Contains("[Marine] StandInViking: bring <\u200Bb>rope<\u200B/b>", World.Output(mark));
                // A second bare /u toggles union mode back off.
                StandInWorld.Say("/u");
                Assert.False(UnionChat.UnionMode);

                // Another union's message is dropped by this receiver.
                var pkg = new ZPackage();
                // Package layout: the sender's union as an int, the sender's name, then the
                // message text.
                pkg.Write((int)UnionType.Lumber);
                pkg.Write("E3bLogger");
                pkg.Write("secret grove");
                mark = World.Mark();
                StandInWorld.RpcFromPeer("E3bLogger", "Aurora_UnionChat", pkg);
                // The player is in Marine, so a Lumber message is dropped on receipt and never
                // printed.
                Assert.DoesNotContain("secret grove", World.Output(mark));
            }
            finally
            {
                // Forced off here as well, so an assertion failure while union mode is on cannot
                // leave chat redirected for later tests.
                UnionChat.UnionMode = false;
                Join(UnionType.None);
            }
        }

        [Fact]
        public void GrandModifierClaimedByAMemberBuffsTheWholeUnion()
        {
            World.Boot();
            // The list may be absent in fresh data; it is created so Count and RemoveRange have a
            // list to work on.
            if (Mgr.Data.GrandMods == null) Mgr.Data.GrandMods = new System.Collections.Generic.List<GrandModEntry>();
            // Only entries appended after this count belong to the test; the finally trims back to
            // it.
            int before = Mgr.Data.GrandMods.Count;
            var rec = Mgr.GetOrCreateRecord(Me.GetPlayerName());
            int claimed = rec.GrandModsClaimed;
            try
            {
                Join(UnionType.None);
                // A claim made without a union adds nothing to the list.
                GrandModifiers.Claim(Me, "weight");
                Assert.Equal(before, Mgr.Data.GrandMods.Count);

                Join(UnionType.Boss);
                // Two weight claims and one regen claim give the claimed counter +3 and the
                // summary "×2" and "×1".
                GrandModifiers.Claim(Me, "weight");
                GrandModifiers.Claim(Me, "weight");
                GrandModifiers.Claim(Me, "hpregen");
                Assert.Equal(claimed + 3, rec.GrandModsClaimed);
                Assert.Equal("+10 Carry Weight ×2   +4% Health Regen ×1", GrandModifiers.Summary(UnionType.Boss));

                // Just over a second passes before the grand-modifier effect is read.
                StandInLoop.Run(1.1f);
                var se = Me.GetSEMan().GetStatusEffect("AuroraGrandMods".GetStableHashCode()) as SE_Stats;
                Assert.NotNull(se);
                // Two weight claims at +10 each give 20 carry weight. One regen claim at 4% gives
                // a multiplier of 1.04, compared to three decimals.
                Assert.Equal(20f, se.m_addMaxCarryWeight);
                Assert.Equal(1.04f, se.m_healthRegenMultiplier, 3);
                // The claim is also found in the saved JSON under the config folder's Episode3
                // directory, not only in memory.
                Assert.Contains("\"Mod\": \"hpregen\"", File.ReadAllText(Path.Combine(AuroraPaths.ConfigDir, "Episode3", "episode3_data.json")));
            }
            finally
            {
                // Drops what the test appended: with before at 2 and a count of 5, RemoveRange(2,
                // 3) removes the last three.
                Mgr.Data.GrandMods.RemoveRange(before, Mgr.Data.GrandMods.Count - before);
                rec.GrandModsClaimed = claimed;
                Join(UnionType.None);
                // Lets the effect refresh with no union so the buff does not carry into the next
                // test.
                StandInLoop.Run(1.1f);
            }
        }

        // ───────────────────────── Territory ─────────────────────────

        [Fact]
        public void BuildingFarFromSpawnFoundsAndClaimsATerritoryThatTearingDownDissolves()
        {
            World.Boot();
            // One piece per influence point and a claim cost of 1 make a single placed piece
            // enough to found a territory. Each Set returns its own undo, kept in this array for
            // the finally.
            var undo = new Action[]
            {
                Set(Episode3Config.InfluencePerPiecesMin, 1), Set(Episode3Config.InfluencePerPiecesMax, 1),
                Set(Episode3Config.InfluenceClaimCost, 1f),
            };
            try
            {
                Join(UnionType.Metal);
                Vector3 at = Far(1000f);
                // The loop below builds at most six chests at the spot and stops as soon as a zone
                // covers a point 3 m east of it. Chests left from an earlier run may already count
                // toward the claim.
                int mark = World.Mark();
                // One piece per point now; a count left over from earlier building ends within six.
                for (int i = 0; i < 6 && UnionInfluence.ZoneAt(at + new Vector3(3f, 0f, 0f)) == null; i++)
                    With(at, () => { Give("Wood", 20); return StandInWorld.Build("piece_chest_wood"); });
                // Just over a second passes so the claim announcement reaches the captured output.
                StandInLoop.Run(1.1f);
                string said = World.Output(mark);

                // The probe is 3 m from the build spot, so the zone has to cover more than the
                // exact placement point.
                var zone = UnionInfluence.ZoneAt(at + new Vector3(3f, 0f, 0f));
                Assert.NotNull(zone);
                Assert.Equal(UnionType.Metal, zone.Union);
                Assert.Equal(1, zone.Level);
                Assert.Equal("StandInViking", zone.OwnerName);
                Assert.Contains($"StandInViking has claimed {zone.Name} for the Metal Union!", said);
                // The war side reports the same owner for that point as the influence side does.
                Assert.Equal(UnionType.Metal, WarManager.TerritoryUnionAt(at + new Vector3(3f, 0f, 0f)));

                // The piece that earned the point is stamped; tearing it down takes the point back.
                var piece = Influence_TrackPlacedPiece.LastPlaced;
                // The last placed piece carries a positive "aurora_infl_w" value in its ZDO,
                // marking it as a piece that earned influence.
                Assert.True(piece.GetComponent<ZNetView>().GetZDO().GetFloat("aurora_infl_w") > 0f);
                mark = World.Mark();
                // Tearing the piece down takes its point back; with claim cost 1 that dissolves
                // the zone, and a crumbled message is printed.
                piece.DropResources();
                Assert.Null(UnionInfluence.ZoneAt(at + new Vector3(3f, 0f, 0f)));
                Assert.Contains($"{zone.Name} has crumbled", World.Output(mark));
            }
            finally
            {
                // Cleans up the last placed piece in case the test stopped before it was torn
                // down.
                if (Influence_TrackPlacedPiece.LastPlaced != null) UnityEngine.Object.Destroy(Influence_TrackPlacedPiece.LastPlaced.gameObject);
                // Runs every undo, restoring all three influence settings.
                foreach (var u in undo) u();
                Clear("Wood");
                Join(UnionType.None);
            }
        }

        [Fact]
        public void NothingIsFoundedOnTheNeutralSpawnIsland()
        {
            World.Boot();
            // The zone count before the attempt; it must be unchanged afterwards.
            int zones = UnionInfluence.Zones.Count;
            // The grid's 2D spawn centre maps x to world x and y to world z, and the probe sits
            // 300 m east of it.
            Vector2 c = BriraVio.Utils.VoronoiGrid.Instance.SpawnCenter;
            var spawn = new Vector3(c.x + 300f, 0f, c.y);
            // One hundred influence, more than the 60 that founds zones in the other tests, still
            // founds nothing on the spawn island.
            InfluenceFromPeer(spawn, UnionType.Lumber, 100f, "E3bSettler");
            Assert.Equal(zones, UnionInfluence.Zones.Count);
            Assert.Equal(UnionType.None, UnionInfluence.OwnerAt(spawn));
        }

        [Fact]
        public void OnlyTheFounderRenamesAZoneAndTheNameIsCleaned()
        {
            World.Boot();
            Vector3 at = Far(2000f);
            // The influence is credited under the local player's own name, so the local player
            // counts as this zone's founder.
            InfluenceFromPeer(at, UnionType.Marine, 60f, "StandInViking");
            var zone = UnionInfluence.ZoneAt(at);
            Assert.NotNull(zone);

            // A registered peer gets a uid, so replies sent to it can be picked out of
            // SentToPeers.
            var peer = StandInWorld.AddPeer("E3bRival");
            try
            {
                // A rival's request is refused and the answer goes back to the rival only.
                var pkg = new ZPackage();
                // Package layout: zone id, requested name, then the requesting player's name.
                pkg.Write(zone.Id); pkg.Write("Stolen Hold"); pkg.Write("E3bRival");
                // Only messages sent after this count are examined below.
                int sent = StandInWorld.SentToPeers.Count;
                StandInWorld.RpcFromPeer("E3bRival", "Aurora_Infl_Rename", pkg);
                Assert.NotEqual("Stolen Hold", zone.Name);
                // Each sent entry pairs a peer uid with the RPC name. The result reply must go to
                // the rival's uid.
                Assert.Contains(StandInWorld.SentToPeers.Skip(sent), s => s.Key == peer.m_uid && s.Value == "Aurora_Infl_Result");

                int mark = World.Mark();
                // A single "!" is outside the 2 to 18 character rule quoted in the reply.
                UnionInfluenceRPC.Instance.RequestRename(zone.Id, "!");
                Assert.Contains("Name must be 2-18 letters, digits, spaces or dashes.", World.Output(mark));

                string old = zone.Name;
                mark = World.Mark();
                // The expected name keeps the inner double space but drops the angle brackets and
                // everything after "Keep". It equals the first 18 characters of the trimmed input,
                // "Tide<Watch>  Keep ", with the brackets and the trailing space removed.
                UnionInfluenceRPC.Instance.RequestRename(zone.Id, "  Tide<Watch>  Keep of the Far North ");
                Assert.Equal("TideWatch  Keep", zone.Name);
                // The announcement names the zone by its old name, which was read before the
                // rename.
                Assert.Contains($"{old} is now known as TideWatch  Keep.", World.Output(mark));
            }
            finally { StandInWorld.RemovePeer("E3bRival"); }
        }

        [Fact]
        public void AdminInfluenceGrantGoesToThePlayersBiggestZone()
        {
            World.Boot();
            Vector3 at = Far(3000f);
            // Five influence founds a zone below level 1. When the exact spot is not inside it,
            // the nearest Lumber zone is used instead.
            InfluenceFromPeer(at, UnionType.Lumber, 5f, "E3bForester");
            var seed = UnionInfluence.ZoneAt(at) ?? UnionInfluence.NearestFor(at, UnionType.Lumber);
            Assert.Equal(0, seed.Level);

            // The admin command first reports the request, then the grant.
            string said = Cheat("addinfluence E3bForester 50");
            Assert.Contains("Requested +50 influence for E3bForester…", said);
            Assert.Contains("Granted 50 influence to", said);
            // 5 + 50 = 55 influence, which is enough for level 1.
            Assert.Equal(1, seed.Level);
            Assert.Equal(55f, seed.Influence);

            // A player with no founded or credited territory, and an amount that does not parse as
            // a number, each get their own error.
            Assert.Contains("No territory founded by or credited to 'E3bNobody' was found.", Cheat("addinfluence E3bNobody 5"));
            Assert.Contains("'lots' is not a number.", Cheat("addinfluence E3bForester lots"));
        }

        // ───────────────────────── Land perks ─────────────────────────

        [Fact]
        public void PickupsOnUnionLandAreTaxedIntoThatUnionsVault()
        {
            World.Boot();
            // Taxes are waived while the Land Rush runs, so it is ended here and brought back near
            // the end of the test.
            var undo = NoLandRush();
            Vector3 at = Far(5000f);
            InfluenceFromPeer(at, UnionType.Metal, 60f, "E3bMiner");
            var vault = Mgr.GetVault(UnionType.Metal);
            // A baseline is used because the vault may already hold Stone from earlier runs.
            long before = vault.GetQuantity("Stone");
            try
            {
                Join(UnionType.Lumber);
                Clear("Stone", "Coins");
                int mark = World.Mark();
                // A Lumber player picking up 10 Stone on Metal land keeps 5; the other 5 go to the
                // Metal vault.
                With(at, () => StandInWorld.Pickup("Stone", 10));
                Assert.Equal(5, Count("$item_stone"));
                Assert.Equal(before + 5, vault.GetQuantity("Stone"));
                Assert.Contains("Taxed: Stone x5 → Metal Union", World.Output(mark));

                // Half of one is carried over to the next pickup; coins are never taxed.
                With(at, () => StandInWorld.Pickup("Stone", 1));
                With(at, () => StandInWorld.Pickup("Stone", 1));
                Assert.Equal(6, Count("$item_stone"));
                // Coins pass in full: 10 picked up, 10 held.
                With(at, () => StandInWorld.Pickup("Coins", 10));
                Assert.Equal(10, Count("$item_coins"));

                // Members pay into their own vault, told so as a tithe.
                Join(UnionType.Metal);
                mark = World.Mark();
                // A member picking up 2 gives 1 to the union's own vault, announced as a tithe
                // rather than a tax. That leaves 7 Stone.
                With(at, () => StandInWorld.Pickup("Stone", 2));
                Assert.Contains("Vault tithe: Stone x1 → Metal Union", World.Output(mark));

                // While the Land Rush runs nothing is taken.
                undo();
                With(at, () => StandInWorld.Pickup("Stone", 4));
                Assert.Equal(11, Count("$item_stone"));
            }
            finally
            {
                // Calling the undo again is harmless; it sets the same saved value a second time.
                undo();
                Clear("Stone", "Coins");
                Join(UnionType.None);
            }
        }

        [Fact]
        public void FortressLandHalvesMonsterHitsOnPlayers()
        {
            World.Boot();
            Vector3 fort = Far(6000f);
            InfluenceFromPeer(fort, UnionType.Fortress, 60f, "E3bMason");
            // The troll is spawned only to be the attacker on the hit; the hits are taken at the
            // Fortress spot through With.
            var troll = StandInWorld.Spawn("Troll", Me.transform.position + new Vector3(2f, 0f, 0f)).GetComponent<Character>();
            float health = Me.GetHealth();
            // A no-op to start with, so the finally can call undo even if the Set below never ran.
            var undo = (Action)(() => { });
            try
            {
                float Taken() => With(fort, () =>
                {
                    // Full health before each hit makes the health lost equal to that one hit's
                    // damage.
                    Me.SetHealth(Me.GetMaxHealth());
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 4f;   // a fresh character has 10 health
                    hit.SetAttacker(troll);
                    Me.Damage(hit);
                    return Me.GetMaxHealth() - Me.GetHealth();
                });

                // On Fortress land the 4 blunt damage is halved to 2, compared to two decimals.
                Assert.Equal(2f, Taken(), 2);
                undo = Set(Episode3Config.FortressDamageReductionEnabled, false);
                // With the reduction switched off, the full 4 lands.
                Assert.Equal(4f, Taken(), 2);
            }
            finally
            {
                undo();
                UnityEngine.Object.Destroy(troll.gameObject);
                // Puts back the health the player had before the test.
                Me.SetHealth(health);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void CreaturesSlainOnUnionLandMayFeedTheVaultInsteadOfDropping()
        {
            World.Boot();
            // A feed chance of 1 makes every kill on union land go to the vault instead of
            // dropping.
            var undo = Set(Episode3Config.VaultFeedChance, 1f);
            Vector3 at = Far(7000f);
            InfluenceFromPeer(at, UnionType.Boss, 60f, "E3bHunter");
            var vault = Mgr.GetVault(UnionType.Boss);
            long before = vault.GetQuantity("TrophyBoar");
            try
            {
                // Kill returns whether the boar died. The trophy lands in the Boss vault, and no
                // TrophyBoar item lies within 10 m of the spot.
                Assert.True(With(at, () => StandInWorld.Kill("Boar")));
                Assert.Equal(before + 1, vault.GetQuantity("TrophyBoar"));
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemDrop>(),
                    d => d.name.StartsWith("TrophyBoar") && Vector3.Distance(d.transform.position, at) < 10f);
            }
            finally { undo(); }
        }

        // ───────────────────────── War ─────────────────────────

        [Fact]
        public void TouchingBordersStartAClashThatTheFirstKillDecides()
        {
            World.Boot();
            var undo = NoLandRush();
            var wars = Mgr.Data.Wars;
            // Only wars added after this count are searched for the new clash.
            int warsBefore = wars.Count;
            try
            {
                // Metal founds right at the edge of a Lumber territory: a clash starts and PvP is forced on.
                Vector3 a = Far(8000f);
                InfluenceFromPeer(a, UnionType.Lumber, 60f, "E3bAxe");
                var lumber = UnionInfluence.ZoneAt(a);
                // Looks at each Lumber cell's east and west neighbours, packed with Key, KeyX and
                // KeyY, and takes the first unowned one. Founding there makes the Metal zone
                // border Lumber land.
                long edge = lumber.Cells.SelectMany(k => new[]
                {
                    UnionInfluence.Key(UnionInfluence.KeyX(k) + 1, UnionInfluence.KeyY(k)),
                    UnionInfluence.Key(UnionInfluence.KeyX(k) - 1, UnionInfluence.KeyY(k)),
                }).First(k => UnionInfluence.OwnerOfCell(k) == UnionType.None);
                // The centre of that free cell becomes the Metal founding spot.
                Vector3 b = UnionInfluence.CellCenter(UnionInfluence.KeyX(edge), UnionInfluence.KeyY(edge));
                InfluenceFromPeer(b, UnionType.Metal, 60f, "E3bPick");
                Assert.Equal(UnionType.Metal, UnionInfluence.OwnerAt(b));
                // A clash involving both unions must appear among the wars created by the
                // founding.
                var clash = wars.Skip(warsBefore).FirstOrDefault(w => w.IsClash && w.Involves(UnionType.Lumber, UnionType.Metal));
                Assert.NotNull(clash);

                Join(UnionType.Lumber);
                // PvP is switched off by hand; after a second, the clash involving the player's
                // union has forced it back on.
                Me.SetPVP(false);
                StandInLoop.Run(1.1f);
                Assert.True(Me.IsPVPEnabled());

                // A Metal player kills a Lumber player: Metal takes the Lumber zone.
                var pkg = new ZPackage();
                // Package layout: killer name, killer union, victim name, victim union.
                pkg.Write("E3bPick"); pkg.Write((int)UnionType.Metal);
                pkg.Write("E3bAxe"); pkg.Write((int)UnionType.Lumber);
                int mark = World.Mark();
                StandInWorld.RpcFromPeer("E3bPick", "Aurora_War_Kill", pkg);
                // The first kill ends the clash: Metal wins and takes over the Lumber zone at a.
                Assert.False(clash.Active);
                Assert.Equal(UnionType.Metal, clash.Winner);
                Assert.Equal(UnionType.Metal, UnionInfluence.OwnerAt(a));
                Assert.Contains("E3bPick of the Metal Union struck down E3bAxe", World.Output(mark));
                // A cooldown entry is recorded for the Metal and Lumber pair.
                Assert.Contains(Mgr.Data.ClashCooldowns, c => c.Matches(UnionType.Metal, UnionType.Lumber));

                // Peace: PvP goes back as it was.
                StandInLoop.Run(1.1f);
                // After the clash, PvP returns to the off state set before it.
                Assert.False(Me.IsPVPEnabled());
            }
            finally
            {
                undo();
                // Removing the pair's cooldown lets this clash start again in a later run.
                Mgr.Data.ClashCooldowns.RemoveAll(c => c.Matches(UnionType.Metal, UnionType.Lumber));
                Join(UnionType.None);
            }
        }

        // ───────────────────────── Vault ─────────────────────────

        [Fact]
        public void OnlyTheUnionLeaderTakesFromTheVaultWindow()
        {
            World.Boot();
            var rec = Mgr.GetOrCreateRecord(Me.GetPlayerName());
            // A rival member whose capital is set above the player's.
            var rival = Mgr.GetOrCreateRecord("E3bBigShot");
            var vault = Mgr.GetVault(UnionType.Runner);
            try
            {
                Join(UnionType.Runner);
                vault.Deposit("DeerHide", 12);
                Clear("DeerHide");
                rival.Union = UnionType.Runner;
                // A freshly created record may have no capital profile.
                if (rival.Capital == null) rival.Capital = new CapitalProfile();
                // The rival's capital is set 1,000 above the player's total, so the rival is the
                // top earner and leads the Runner union.
                rival.Capital.FromMisc = rec.Capital.TotalCapital + 1000;
                // Recalculated after FromMisc changes, as the restore in KeepSkills also does, so
                // the rival's total reflects the added amount.
                rival.Capital.Recalculate();

                // A member sees the vault but has no Take button; the server refuses a request anyway.
                OpenHud("Overview");
                // The vault window opens from the Overview tab.
                Click(ButtonLabelled("Union Vault"));
                // Shown strips rich-text tags, so the plain sentence matches even when parts of it
                // are styled.
                Assert.True(Shown("Members can view the vault. Only the union leader withdraws."));
                Assert.Null(ButtonLabelled("Take 10"));
                // A direct request from a non-leader is refused by the server side too, and no
                // hide reaches the inventory.
                string said = WithOutput(() => UnionVaultRPC.Instance.RequestWithdraw(UnionType.Runner, "DeerHide", 5));
                Assert.Contains("The vault refused the withdrawal.", said);
                Assert.Equal(0, Count("$item_deerhide"));

                // The top earner leads and withdraws.
                rival.Union = UnionType.None;
                // Closing and reopening rebuilds the window after the rival has left, so the
                // player now shows as leader.
                Click(ButtonLabelled("Close"));
                Click(ButtonLabelled("Union Vault"));
                Assert.True(Shown("You are the union LEADER — you may withdraw from the vault."));
                // Twelve in the vault minus 10 taken leaves 2, and the button then offers "Take
                // 2".
                said = Click(ButtonLabelled("Take 10"));
                Assert.Contains("Withdrew 10 DeerHide from the union vault.", said);
                Assert.Equal(10, Count("$item_deerhide"));
                Assert.Equal(2, vault.GetQuantity("DeerHide"));
                Assert.NotNull(ButtonLabelled("Take 2"));

                // Never more than the vault holds.
                UnionVaultRPC.Instance.RequestWithdraw(UnionType.Runner, "DeerHide", 50);
                // Asking for 50 when 2 remain leaves the inventory at 10: nothing is handed over,
                // not even the 2.
                Assert.Equal(10, Count("$item_deerhide"));
            }
            finally
            {
                CloseAll();
                Clear("DeerHide");
                // Removes the test's DeerHide from the vault contents.
                vault.Items.RemoveAll(e => e.Item == "DeerHide");
                Mgr.Data.Players.Remove(rival);
                Join(UnionType.None);
            }
        }

        // ───────────────────────── Septagon ─────────────────────────

        // Keeps the profile's unlocked nodes, spent points and capital; the action returned puts them back.
        private static Action KeepSkills(CapitalProfile prof)
        {
            // The list is copied, so the restore refills it with the nodes unlocked when
            // KeepSkills was called, even after the test clears the original.
            long misc = prof.FromMisc;
            int spent = prof.SpentSkillPoints;
            var unlocked = prof.UnlockedSkills.ToList();
            return () =>
            {
                // The same list object is cleared and refilled rather than replaced. FromMisc is
                // restored before Recalculate so the totals match it.
                prof.UnlockedSkills.Clear();
                prof.UnlockedSkills.AddRange(unlocked);
                prof.SpentSkillPoints = spent;
                prof.FromMisc = misc;
                prof.Recalculate();
            };
        }

        // The Septagon tab's clickable button of that node, if it is shown.
        private static Button Node(string id) => UnityEngine.Object.FindObjectsOfType<SkillHoverWatcher>()
            .Where(w => w.SkillId == id).Select(w => w.GetComponent<Button>()).LastOrDefault(b => b != null);

        [Fact]
        public void SeptagonNodesOfTheOwnUnionUnlockWithCapitalPointsAndTakeEffect()
        {
            World.Boot();
            var prof = CapitalApi.LocalProfile;
            Action restore = KeepSkills(prof);
            // Hauler is a Fortress node; its first prerequisite is the root that must be unlocked
            // before it.
            var hauler = SkillTreeRegistry.ForUnion(UnionType.Fortress).First(n => n.Name == "Hauler");
            string root = hauler.Prereqs[0];
            try
            {
                Join(UnionType.Fortress);
                prof.UnlockedSkills.Clear();
                // Spent equal to earned leaves no free points, so the first click below must fail.
                prof.SpentSkillPoints = SkillTreeApi.EarnedPoints(prof);
                float carry = Me.GetMaxCarryWeight();

                OpenHud("Septagon");
                // Every point spent: the click does nothing.
                Click(Node(root));
                Assert.DoesNotContain(root, prof.UnlockedSkills);

                // Capital for at least two points (tiers at 1,000 and 2,750); a node needs a prerequisite first.
                prof.FromMisc += Math.Max(0, 3000 - prof.TotalCapital);
                // Capital is topped up to at least 3,000, for example +1,800 from 1,200. After
                // recalculating and zeroing spent points, at least two points are free.
                prof.Recalculate();
                prof.SpentSkillPoints = 0;
                // Hauler before its root is refused. Root then Hauler succeed, using 2 points and
                // adding 10 carry weight.
                Click(Node(hauler.Id));
                Assert.DoesNotContain(hauler.Id, prof.UnlockedSkills);
                Click(Node(root));
                Click(Node(hauler.Id));
                Assert.Contains(hauler.Id, prof.UnlockedSkills);
                Assert.Equal(2, prof.SpentSkillPoints);
                // Carry weight is compared with the value read before any node was unlocked.
                Assert.Equal(carry + 10f, Me.GetMaxCarryWeight());

                // Another union's nodes are shown but not clickable.
                Assert.Null(Node(SkillTreeRegistry.ForUnion(UnionType.Lumber)[0].Id));
            }
            finally
            {
                CloseAll();
                restore();
                Join(UnionType.None);
            }
        }

        [Fact]
        public void SeptagonSwimSprintStaminaGearSellAndSummonNodesChangeTheirValuesByTheirPercent()
        {
            // KeepSkills snapshots the profile before it is cleared and topped up; the finally
            // calls the restore.
            World.Boot();
            var prof = CapitalApi.LocalProfile;
            Action restore = KeepSkills(prof);
            // One node of each kind, with its percent: swim, sprint cost, stamina regen, durability, sell, summon cost.
            string[] names = { "Wader", "Pathfinder", "Endurance", "Tinkerer", "Haggler", "Pactseeker" };
            // Each node is found across all unions by name.
            var nodes = names.Select(n => SkillTreeRegistry.All.First(x => x.Name == n)).ToArray();
            float[] pct = { 0.05f, 0.05f, 0.15f, 0.25f, 0.05f, 0.10f };
            // Builds the click order root first by following each node's first prerequisite. A
            // two-level node gives its root, then itself.
            System.Collections.Generic.IEnumerable<string> PathTo(SkillNode n) =>
                (n.Prereqs == null || n.Prereqs.Length == 0 ? Enumerable.Empty<string>() : PathTo(SkillTreeRegistry.Get(n.Prereqs[0]))).Concat(new[] { n.Id });
            // An offering bowl asking for 10 TrophyDeer, used to count how many trophies a summon
            // takes.
            var altar = new GameObject("sk_altar").AddComponent<OfferingBowl>();
            altar.m_bossItem = ObjectDB.instance.GetItemPrefab("TrophyDeer").GetComponent<ItemDrop>();
            altar.m_bossItems = 10;
            float[] Measure()
            {
                Join(UnionType.Boss);   // no altar tribute and no union speed buff
                // Each measurement waits just over three seconds after joining Boss.
                StandInLoop.Run(3.1f);
                var m = new float[6];
                // m[0] is swim speed, read directly.
                m[0] = Me.GetSwimSpeed();
                // m[1] is the stamina one second of sprinting costs, starting from full.
                Me.AddStamina(Me.GetMaxStamina());
                Input.StandInHold(KeyCode.LeftShift, true);
                StandInLoop.Run(1f);
                Input.StandInHold(KeyCode.LeftShift, false);
                m[1] = Me.GetMaxStamina() - Me.GetStamina();
                // m[2] is the stamina regained in one second after using 50.
                Me.UseStamina(50f);
                float low = Me.GetStamina();
                StandInLoop.Run(1f);
                m[2] = Me.GetStamina() - low;
                // The durability read between the two builds makes m[3] the wear that the second
                // build alone put on the held tool.
                Assert.True(StandInWorld.Build("piece_chair02"));
                var tool = Me.GetCurrentWeapon();
                float was = tool.m_durability;
                Assert.True(StandInWorld.Build("piece_chair02"));
                m[3] = was - tool.m_durability;
                // m[4] is the coins paid for the 10-Amber stack.
                Give("Amber", 10);
                int coins = Count("$item_coins");
                Assert.True(StoreGui.instance.SellItem(Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_amber")));
                m[4] = Count("$item_coins") - coins;
                // m[5] is how many of 10 trophies the altar consumed.
                Give("TrophyDeer", 10);
                Assert.True(altar.UseItem(Me, Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_trophydeer")));
                m[5] = 10 - Count("$item_trophydeer");
                return m;
            }
            try
            {
                Clear("Amber", "TrophyDeer", "Coins");
                // Selling needs a trader, so Haldor is used first to open the store.
                Assert.True(StandInWorld.Use("Haldor"));
                prof.UnlockedSkills.Clear();
                // Capital is raised to the cumulative amount for tier 30 at least, giving enough
                // points for all six paths.
                prof.FromMisc += Math.Max(0, SkillTreeApi.CumulativeForTier(30) - prof.TotalCapital);
                prof.Recalculate();
                prof.SpentSkillPoints = 0;
                float[] before = Measure();

                foreach (var n in nodes)
                {
                    // Each node's own union is joined first, because only the player's own union's
                    // nodes are clickable.
                    Join(n.Union);
                    OpenHud("Septagon");
                    foreach (string id in PathTo(n)) Click(Node(id));
                    CloseAll();
                    Assert.Contains(n.Id, prof.UnlockedSkills);
                }
                float[] after = Measure();

                // Each value is compared to three decimals against before times one plus or minus
                // its percent. For example, 100 coins for the Amber becomes 105.
                Assert.Equal(before[0] * (1f + pct[0]), after[0], 3);   // swim speed
                Assert.Equal(before[1] * (1f - pct[1]), after[1], 3);   // stamina a second of running costs
                Assert.Equal(before[2] * (1f + pct[2]), after[2], 3);   // stamina regenerated in a second
                Assert.Equal(before[3] * (1f - pct[3]), after[3], 3);   // durability one build takes off the hammer
                Assert.Equal(before[4] * (1f + pct[4]), after[4], 3);   // coins for ten Amber
                Assert.Equal(before[5] * (1f - pct[5]), after[5], 3);   // trophies the altar takes
            }
            finally
            {
                CloseAll();
                Clear("Amber", "TrophyDeer", "Coins");
                UnityEngine.Object.Destroy(altar.gameObject);
                // Removes the chairs built while measuring and every Trader in the scene.
                foreach (var p in UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => Utils.GetPrefabName(p.gameObject) == "piece_chair02")) UnityEngine.Object.Destroy(p.gameObject);
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Trader>()) UnityEngine.Object.Destroy(t.gameObject);
                StoreGui.instance.Hide();
                restore();
                Join(UnionType.None);
                StandInLoop.Step();
            }
        }

        // ───────────────────────── Intro ─────────────────────────

        [Fact]
        public void TheGameIntroTellsTheStoryOfHelsLedger()
        {
            World.Boot();
            // What the game shows a new character: the intro text viewer.
            string said = WithOutput(() => TextViewer.instance.ShowText(TextViewer.Style.Intro, "$intro_topic", "$intro_text", false));
            // The viewer's output lines start with "[Text]".
            Assert.Contains("[Text] Aurora · Episode III", said);
            Assert.Contains("[Text] Long ago the Allfather bound his fallen foes within the tenth world", said);
        }

        private static void OpenHud(string tab)
        {
            // The gate may have prompted during an earlier union-less moment; its picker owns the keys.
            if (UnionSelectionUI.IsOpen) UnionSelectionUI.Close();
            // Opens the HUD with its toggle key unless it is already showing; pressing while open
            // would shut it.
            var hud = Episode3HUD.Instance;
            if (hud == null || !hud.IsOpen) { Input.StandInPress(Episode3Config.HudToggleKey.Value); StandInLoop.Step(); }
            // On failure the message reports which other menu, inventory, console or chat focus
            // was active.
            Assert.True(Episode3HUD.Instance.IsOpen, $"HUD shut: menu={Menu.IsVisible()} inventory={InventoryGui.IsVisible()} " +
                $"console={(global::Console.IsVisible())} chat={Chat.instance.HasFocus()}");
            // Tabs are buttons found by their label text.
            Click(ButtonLabelled(tab));
        }

        private static void CloseAll()
        {
            // Escape is pressed once, then two steps run before the next action.
            Input.StandInPress(KeyCode.Escape);
            StandInLoop.Step();
            StandInLoop.Step();
        }

        private static string Click(Button b)
        {
            // Returns whatever was printed by the click and the one step after it.
            int mark = World.Mark();
            b.onClick.Invoke();
            StandInLoop.Step();
            return World.Output(mark);
        }

        private static string WithOutput(Action a)
        {
            // Captures output without stepping, so it holds only what the action itself prints at
            // once.
            int mark = World.Mark();
            a();
            return World.Output(mark);
        }

        /// <summary>
        /// Rich-text tags are removed with the pattern &lt;[^&gt;]+&gt; before matching, and a null
        /// text counts as empty.
        /// </summary>
        private static bool Shown(string text) => UnityEngine.Object.FindObjectsOfType<Text>()
            .Any(t => System.Text.RegularExpressions.Regex.Replace(t.text ?? "", "<[^>]+>", "").Contains(text));
    }
}
