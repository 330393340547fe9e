/*
 * Tests message stones from both sides of play. The local player uses a glyph, kneels and confirms
 * a template in MessageUI. Other players are peers whose place, vote and sync-request RPCs reach
 * MessageManagerAlt through StandInWorld.RpcFromPeer. Results are checked in the manager's
 * messages and leaderboard, in MessageStone objects, in per-world JSON save files found by
 * SaveFile, in console output between World.Mark and World.Output, and in the top-three reputation
 * status effect. KeptBag restores the inventory around tests that spend or refund glyphs, and
 * every test that adds peers removes them in finally. The first template category and word
 * category, read through Keys.First, are taken as the ones a plain confirm chooses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using VikingMessages;
using Xunit;

namespace RenriVan.Tests
{
    public class VikingMessagesTests
    {
        /// <summary>
        /// Prefab name of the glyph item, matched against m_dropPrefab.name when counting or
        /// picking glyphs.
        /// </summary>
        private const string Glyph = "MessageGlyph";

        [Fact]
        public void UsingAGlyphPlacesAMessageStoneThatTheServerSaves()
        {
            World.Boot();
            // The bag is restored on dispose, so the glyph added here does not carry over into
            // other tests.
            using (new KeptBag())
            {
                Player player = Player.m_localPlayer;
                Inventory inv = player.GetInventory();
                inv.AddItem(ObjectDB.instance.GetItemPrefab(Glyph), 1);
                int glyphs = Glyphs();
                // Ids that exist before the test let Single pick out the one new message
                // afterwards.
                var known = new HashSet<string>(MessageManagerAlt.GetAllMessages().Select(m => m.Id));
                int mark = World.Mark();

                UseGlyph();
                // The glyph is taken and the notice printed as soon as it is used, before the
                // kneel or the panel.
                Assert.Contains("Placing message...", World.Output(mark));
                Assert.Equal(glyphs - 1, Glyphs());
                StandInLoop.Run(2.1f);                     // kneeling, then the create panel opens
                Assert.True(MessageUI.Instance.IsUIOpen);

                Press(KeyCode.E);                           // confirm the first template and word
                // Confirming closes the panel within the same step.
                Assert.False(MessageUI.Instance.IsUIOpen);

                // Single fails if the confirm created no message or more than one.
                VikingMessage msg = MessageManagerAlt.GetAllMessages().Single(m => !known.Contains(m.Id));
                string category = MessageTemplates.Categories.Keys.First();
                // A plain confirm stores template 0 of the first category and word 0 of the first
                // word category, the same values PeerPlaces sends.
                Assert.Equal(MessageTemplates.GetTemplatesByCategory(category)[0], msg.Template);
                Assert.Equal(MessageTemplates.GetWordsByCategory(MessageTemplates.WordCategories.Keys.First())[0], msg.Words);
                Assert.Equal(StandInWorld.PlayerName, msg.AuthorName);

                MessageStone stone = StoneOf(msg.Id);
                // The stone must stand 1.5 units from the player, compared to two decimal places.
                Assert.Equal(1.5f, Vector3.Distance(stone.transform.position, player.transform.position), 2);
                Assert.Contains("Rate Message", stone.GetHoverText());

                // The save files are written right away. Placing a message also puts its author
                // into the leaderboard file.
                string saved = File.ReadAllText(SaveFile("messages"));
                Assert.Contains("\"Id\": \"" + msg.Id + "\"", saved);
                Assert.Contains("\"AuthorName\": \"" + StandInWorld.PlayerName + "\"", saved);
                Assert.Contains("\"PlayerName\": \"" + StandInWorld.PlayerName + "\"", File.ReadAllText(SaveFile("leaderboard")));
            }
        }

        [Fact]
        public void LargePlayerIdsInTheSavedFilesAreKeptWhenTheServerLoadsThem()
        {
            World.Boot();
            ZNetPeer ragna = StandInWorld.AddPeer("Ragna");
            ZNetPeer sveinn = StandInWorld.AddPeer("Sveinn");
            string messages = SaveFile("messages"), leaderboard = SaveFile("leaderboard");
            string keptMessages = null, keptLeaderboard = null;
            try
            {
                // Ragna's message is the one checked after the reload. Sveinn places one too so
                // both ids are in the messages file, and Sveinn's appraisal gives Ragna a
                // reputation of 1.
                string id = PeerPlaces("Ragna");
                PeerPlaces("Sveinn");
                PeerVotes("Sveinn", id, true);
                // The files are kept so finally can restore them and reload, whatever fails in
                // between.
                keptMessages = File.ReadAllText(messages);
                keptLeaderboard = File.ReadAllText(leaderboard);

                // The same files with the large session ids the game hands out; these two differ
                // only past a float's precision.
                const long ragnaId = 7654321098765432101L, sveinnId = 7654321098765432202L;
                // Each replacement includes the field name and trailing comma, so only the whole
                // id is swapped and never the start of a longer number.
                File.WriteAllText(messages, keptMessages
                    .Replace("\"AuthorId\": " + ragna.m_uid + ",", "\"AuthorId\": " + ragnaId + ",")
                    .Replace("\"AuthorId\": " + sveinn.m_uid + ",", "\"AuthorId\": " + sveinnId + ","));
                File.WriteAllText(leaderboard, keptLeaderboard
                    .Replace("\"PlayerId\": " + ragna.m_uid + ",", "\"PlayerId\": " + ragnaId + ",")
                    .Replace("\"PlayerId\": " + sveinn.m_uid + ",", "\"PlayerId\": " + sveinnId + ","));

                // After reloading, the exact long must come back, and Ragna's reputation of 1 and
                // Sveinn's entry must both survive. This requires the two ids to stay distinct.
                MessageManagerAlt.LoadMessages();
                Assert.Equal(ragnaId, MessageManagerAlt.GetMessage(id).AuthorId);
                Assert.Equal(1, Reputation("Ragna"));
                Assert.Contains(MessageManagerAlt.GetLeaderboard(), p => p.PlayerName == "Sveinn");
            }
            finally
            {
                // Only files that were read are written back. The reload then returns the
                // manager's in-memory state to match them.
                if (keptMessages != null) File.WriteAllText(messages, keptMessages);
                if (keptLeaderboard != null) File.WriteAllText(leaderboard, keptLeaderboard);
                MessageManagerAlt.LoadMessages();
                StandInWorld.RemovePeer("Ragna");
                StandInWorld.RemovePeer("Sveinn");
            }
        }

        [Fact]
        public void DamageCancelsThePlacementAndCancellingThePanelGivesTheGlyphBack()
        {
            World.Boot();
            using (new KeptBag())
            {
                Player player = Player.m_localPlayer;
                // Two glyphs are given: one for the kneel that damage cancels, and one for the
                // panel that Escape cancels.
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Glyph), 2);
                int glyphs = Glyphs();
                int count = MessageManagerAlt.GetMessageCount();
                int mark = World.Mark();

                UseGlyph();
                var hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                // One point of blunt damage during the kneel is enough to cancel the placement.
                player.Damage(hit);
                // 2.5 seconds is longer than the 2.1 seconds after which the panel opens in the
                // other tests, so the panel would be open had the damage not cancelled the kneel.
                StandInLoop.Run(2.5f);
                Assert.Contains("Placement cancelled", World.Output(mark));
                Assert.False(MessageUI.Instance.IsUIOpen);
                Assert.Equal(glyphs - 1, Glyphs());         // the glyph of a cancelled kneel is spent

                UseGlyph();
                StandInLoop.Run(2.1f);
                Assert.True(MessageUI.Instance.IsUIOpen);
                // Escape on the create panel cancels it and refunds that glyph.
                Press(KeyCode.Escape);
                Assert.False(MessageUI.Instance.IsUIOpen);
                Assert.Contains("Message cancelled, glyph returned", World.Output(mark));
                // Still glyphs - 1 after both tries: the first glyph was spent, and the second was
                // taken on use and given back on Escape.
                Assert.Equal(glyphs - 1, Glyphs());
                // No message was added by either attempt.
                Assert.Equal(count, MessageManagerAlt.GetMessageCount());
            }
        }

        [Fact]
        public void AReaderSeesTheMessageAndAppraisesItForItsAuthor()
        {
            World.Boot();
            ZNetPeer sigrid = StandInWorld.AddPeer("Sigrid");
            try
            {
                string id = PeerPlaces("Sigrid");
                MessageStone stone = StoneOf(id);
                VikingMessage msg = MessageManagerAlt.GetMessage(id);
                // FormatMessage gives the text the reader must see once the stone is interacted
                // with.
                string text = MessageTemplates.FormatMessage(msg.Template, msg.Words);
                int rep = Reputation("Sigrid");
                int mark = World.Mark();

                // A plain interaction, without Shift, shows the text rather than opening the read
                // panel.
                Assert.True(stone.Interact(Player.m_localPlayer, false, false));   // E: the author's phantom and the text
                Assert.Contains(text, World.Output(mark));

                OpenReadPanel(stone);
                // SentToPeers only grows, so only entries after this count are searched.
                int sent = StandInWorld.SentToPeers.Count;
                // Mouse button 0 in the read panel; button 1 disparages, as the next test shows.
                Click(0);                               // appraise
                Assert.Contains("Appraised!", World.Output(mark));
                Assert.Equal(1, MessageManagerAlt.GetMessage(id).Reputation);
                Assert.Equal(rep + 1, Reputation("Sigrid"));
                // The author's own client is told of the appraisal through
                // VikingMessages_NotifyAppraise.
                Assert.Contains(StandInWorld.SentToPeers.Skip(sent), s => s.Key == sigrid.m_uid && s.Value == "VikingMessages_NotifyAppraise");
                // The new reputation is in the save file at once.
                Assert.Contains("\"Reputation\": 1,", File.ReadAllText(SaveFile("messages")));

                Press(KeyCode.Escape);
                Assert.False(MessageUI.Instance.IsUIOpen);
            }
            finally { StandInWorld.RemovePeer("Sigrid"); }
        }

        [Fact]
        public void OneVotePerReaderNoneOnOnesOwnAndADisparagedMessageFallsAtMinReputation()
        {
            World.Boot();
            StandInWorld.AddPeer("Hjalti");
            // MinReputation is a plugin setting. Its old value is put back in finally so it does
            // not change other tests.
            int oldMin = VikingMessagesPlugin.MinReputation.Value;
            try
            {
                string id = PeerPlaces("Hjalti");
                OpenReadPanel(StoneOf(id));
                Click(0);
                int mark = World.Mark();
                // A second appraisal from the same reader is refused, and the reputation stays at
                // 1.
                Click(0);
                Assert.Contains("You have already rated this message!", World.Output(mark));
                Assert.Equal(1, MessageManagerAlt.GetMessage(id).Reputation);
                Press(KeyCode.Escape);

                string own = PlaceOwn();
                OpenReadPanel(StoneOf(own));
                mark = World.Mark();
                // On the player's own message, even a disparagement is refused and the reputation
                // stays at 0.
                Click(1);
                Assert.Contains("You cannot appraise your own message!", World.Output(mark));
                Assert.Equal(0, MessageManagerAlt.GetMessage(own).Reputation);
                Press(KeyCode.Escape);

                // With the minimum at -1, a single disparagement from 0 reaches it. The message
                // must then be gone from the manager, the scene and the save file.
                VikingMessagesPlugin.MinReputation.Value = -1;
                string poor = PeerPlaces("Hjalti");
                OpenReadPanel(StoneOf(poor));
                Click(1);                               // disparage: -1 reaches the minimum
                Press(KeyCode.Escape);
                Assert.Null(MessageManagerAlt.GetMessage(poor));
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MessageStone>(), s => s.MessageId == poor);
                Assert.DoesNotContain(poor, File.ReadAllText(SaveFile("messages")));
            }
            finally
            {
                VikingMessagesPlugin.MinReputation.Value = oldMin;
                StandInWorld.RemovePeer("Hjalti");
            }
        }

        [Fact]
        public void F7ShowsTheReputationLeaderboardUnlessTheInventoryIsOpen()
        {
            World.Boot();
            StandInWorld.AddPeer("Eyvind");
            try
            {
                PeerPlaces("Eyvind");
                // F7 opens the panel, and LeaderboardTexts reads every Text under it, inactive
                // ones included.
                Press(KeyCode.F7);
                List<string> texts = LeaderboardTexts();
                Assert.Contains("Reputation Leaderboard", texts);
                Assert.Contains("Eyvind", texts);
                // A second F7 closes the panel again, leaving no texts.
                Press(KeyCode.F7);
                Assert.Empty(LeaderboardTexts());

                // While the inventory is shown, F7 must not open the leaderboard.
                InventoryGui.instance.Show(null);
                Press(KeyCode.F7);
                Assert.Empty(LeaderboardTexts());
                InventoryGui.instance.Hide();
            }
            finally { StandInWorld.RemovePeer("Eyvind"); }
        }

        [Fact]
        public void TheTopThreeAuthorsGetTheReputationBuffAndLoseItWhenOvertaken()
        {
            World.Boot();
            var peers = new[] { "Kolfinna", "Leiknir", "Myrun" };
            foreach (string p in peers) StandInWorld.AddPeer(p);
            try
            {
                var theirs = peers.Select(p => PeerPlaces(p)).ToArray();
                // Index (i + 1) % 3 sends each vote to the next peer's message (0 to 1, 1 to 2, 2
                // to 0), so each peer ends with reputation 1.
                for (int i = 0; i < 3; i++) PeerVotes(peers[i], theirs[(i + 1) % 3], true);   // one appraisal each

                string mine = PlaceOwn();
                // Three appraisals give the local player at least 3, above every peer's 1, which
                // puts them in the top three.
                foreach (string p in peers) PeerVotes(p, mine, true);
                Assert.True(Reputation(StandInWorld.PlayerName) >= 3);
                SE_Stats buff = Buff();
                Assert.NotNull(buff);
                // The buff adds 500 carry weight and doubles stamina regeneration.
                Assert.Equal(500f, buff.m_addMaxCarryWeight);
                Assert.Equal(2f, buff.m_staminaRegenMultiplier);

                int mark = World.Mark();
                string second = PlaceOwn();
                // Three disparagements on a second message bring the total below 1. The player
                // drops out of the top three, losing the buff and printing the removal notice.
                foreach (string p in peers) PeerVotes(p, second, false);
                Assert.True(Reputation(StandInWorld.PlayerName) < 1);
                Assert.Null(Buff());
                Assert.Contains("Reputation Bonus Removed", World.Output(mark));
            }
            finally { foreach (string p in peers) StandInWorld.RemovePeer(p); }
        }

        [Fact]
        public void ATopThreeAuthorWhoLogsBackInHasTheReputationBuffAgain()
        {
            World.Boot();
            var peers = new[] { "Oddny", "Runolf", "Steinvor", "Thorgils" };
            foreach (string p in peers) StandInWorld.AddPeer(p);
            // Status effects are copied before the relog so finally can give them to the new
            // character.
            var effects = Player.m_localPlayer.GetSEMan().GetStatusEffects().ToList();
            try
            {
                string mine = PlaceOwn();
                // Four appraisals put the local player in the top three, above the four peers.
                foreach (string p in peers) PeerVotes(p, mine, true);
                Assert.NotNull(Buff());

                // Relog creates a new character, which starts without the buff until the
                // leaderboard comes back.
                StandInWorld.Relog();
                StandInLoop.Run(4f);                    // the new character asks the server for the leaderboard
                Assert.NotNull(Buff());

                // Their votes are taken back on a second message, so the standings are as before.
                string second = PlaceOwn();
                foreach (string p in peers) PeerVotes(p, second, false);
            }
            finally
            {
                foreach (string p in peers) StandInWorld.RemovePeer(p);
                // The new character gets back the effects the old one had (Trial Run, union buffs), for the tests after this one.
                foreach (StatusEffect se in effects) Player.m_localPlayer.GetSEMan().AddStatusEffect(se);
            }
        }

        [Fact]
        public void AClientThatAsksGetsTheMessagesTemplatesAndLeaderboard()
        {
            World.Boot();
            ZNetPeer ulla = StandInWorld.AddPeer("Ulla");
            try
            {
                int sent = StandInWorld.SentToPeers.Count;
                // An empty package is enough, because the request carries no data.
                StandInWorld.RpcFromPeer("Ulla", MessageManagerAlt.RPC_RequestSync, new ZPackage());
                var answered = StandInWorld.SentToPeers.Skip(sent).Where(s => s.Key == ulla.m_uid).Select(s => s.Value).ToList();
                // Among messages sent to Ulla's uid, exactly these three RPCs must arrive, and in
                // this order.
                Assert.Equal(new[] { MessageManagerAlt.RPC_SyncMessages, MessageManagerAlt.RPC_SyncTemplates, MessageManagerAlt.RPC_SyncLeaderboard }, answered);
                // Answering also leaves a templates.json under the VikingMessages config folder.
                Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "VikingMessages", "templates.json")));
            }
            finally { StandInWorld.RemovePeer("Ulla"); }
        }

        // ── helpers ──

        /// <summary>Puts the local player's bag back as it was (glyphs given and refunded go again).</summary>
        private sealed class KeptBag : IDisposable
        {
            /// <summary>
            /// The field initializer records each item object with its stack size when the bag is
            /// created, because stacks are changed in place during the test.
            /// </summary>
            private readonly List<Tuple<ItemDrop.ItemData, int>> _kept =
                Player.m_localPlayer.GetInventory().GetAllItems().Select(i => Tuple.Create(i, i.m_stack)).ToList();

            public void Dispose()
            {
                Inventory inv = Player.m_localPlayer.GetInventory();
                // RemoveAll drops everything, including items added during the test. Each saved
                // item then gets its old stack back and is appended to the list that GetAllItems
                // returns.
                inv.RemoveAll();
                foreach (var k in _kept) { k.Item1.m_stack = k.Item2; inv.GetAllItems().Add(k.Item1); }
            }
        }

        /// <summary>
        /// Total glyphs across all stacks, or 0 if there are none.
        /// </summary>
        private static int Glyphs() => Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Glyph).Sum(i => i.m_stack);

        private static void UseGlyph()
        {
            Inventory inv = Player.m_localPlayer.GetInventory();
            // First throws if the player holds no glyph, so callers add glyphs beforehand.
            ItemDrop.ItemData item = inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Glyph);
            Player.m_localPlayer.UseItem(inv, item, true);
        }

        private static void Press(KeyCode key)
        {
            // One loop step after the key press lets the UI react before the next check.
            Input.StandInPress(key);
            StandInLoop.Step();
        }

        private static void Click(int button)
        {
            // Clicks go to whatever panel is open, followed by one loop step.
            Input.StandInMouseClick(button);
            StandInLoop.Step();
        }

        /// <summary>Shift+E on the stone, then past the panel's input delay.</summary>
        private static void OpenReadPanel(MessageStone stone)
        {
            // Left Shift is held across a step so that Interact sees it and opens the read panel
            // instead of just showing the text.
            Input.StandInHold(KeyCode.LeftShift, true);
            StandInLoop.Step();
            stone.Interact(Player.m_localPlayer, false, false);
            Input.StandInHold(KeyCode.LeftShift, false);
            // Shift is released before the wait, and the panel must still be open afterwards.
            StandInLoop.Run(0.4f);
            Assert.True(MessageUI.Instance.IsUIOpen);
        }

        /// <summary>
        /// Single fails if no stone or more than one stone has this id.
        /// </summary>
        private static MessageStone StoneOf(string id) =>
            UnityEngine.Object.FindObjectsOfType<MessageStone>().Single(s => s.MessageId == id);

        /// <summary>A message as another player's client sends it.</summary>
        private static string PeerPlaces(string peer)
        {
            // A fresh Guid makes the id unique, so StoneOf and GetMessage find only this message.
            string id = Guid.NewGuid().ToString();
            var pkg = new ZPackage();
            pkg.Write(id);
            // The stone is set 4 units out on x and z, away from PlaceOwn's stones at -3 on x.
            pkg.Write(Player.m_localPlayer.transform.position + new Vector3(4f, 0f, 4f));
            pkg.Write(Quaternion.identity);
            // Field order must match what the place RPC reads: id, position, rotation, template
            // and word, then the remaining values as they stand, with the peer's name among them.
            pkg.Write(MessageTemplates.GetTemplatesByCategory(MessageTemplates.Categories.Keys.First())[0]);
            pkg.Write(MessageTemplates.GetWordsByCategory(MessageTemplates.WordCategories.Keys.First())[0]);
            pkg.Write(0);
            pkg.Write(peer);
            pkg.Write(new Vector3(0f, 0f, 1f));
            pkg.Write(0);
            // The RPC arrives as if sent by this peer, so the peer becomes the message's author.
            StandInWorld.RpcFromPeer(peer, MessageManagerAlt.RPC_PlaceMessage, pkg);
            return id;
        }

        private static void PeerVotes(string peer, string id, bool like)
        {
            var pkg = new ZPackage();
            pkg.Write(id);
            // true appraises and false disparages, as the vote tests show.
            pkg.Write(like);
            StandInWorld.RpcFromPeer(peer, MessageManagerAlt.RPC_VoteMessage, pkg);
        }

        /// <summary>The local player's own message, placed as the create panel's confirm does.</summary>
        private static string PlaceOwn()
        {
            // The new message's id is found by comparing the ids present before and after placing.
            var known = new HashSet<string>(MessageManagerAlt.GetAllMessages().Select(m => m.Id));
            // An empty words string is passed with the first template. The stone is placed 3 units
            // along -x, apart from peers' stones.
            MessageManagerAlt.PlaceMessage(Player.m_localPlayer.transform.position + new Vector3(-3f, 0f, 0f), Quaternion.identity,
                MessageTemplates.GetTemplatesByCategory(MessageTemplates.Categories.Keys.First())[0], "", 0);
            return MessageManagerAlt.GetAllMessages().Single(m => !known.Contains(m.Id)).Id;
        }

        private static int Reputation(string name) =>
            MessageManagerAlt.GetLeaderboard().FirstOrDefault(p => p.PlayerName == name)?.TotalReputation ?? 0;

        private static SE_Stats Buff() =>
            Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_ReputationTop3".GetStableHashCode()) as SE_Stats;

        private static List<string> LeaderboardTexts()
        {
            // _leaderboardUI is private and static. When it is null the panel is closed, which is
            // reported as an empty list.
            var ui = (GameObject)typeof(LeaderboardManager).GetField("_leaderboardUI", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return ui == null ? new List<string>() : ui.GetComponentsInChildren<Text>(true).Select(t => t.text).ToList();
        }

        private static string SaveFile(string kind) =>
            Path.Combine(BepInEx.Paths.ConfigPath, "VikingMessages", kind + "_" + ZNet.instance.GetWorldName() + ".json");
    }
}
