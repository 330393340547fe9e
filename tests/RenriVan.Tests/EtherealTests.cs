using System.IO;
using System.Linq;
using Ethereal;
using UnityEngine;
using Xunit;

using static RenriVan.Tests.World;

namespace RenriVan.Tests
{
    public class EtherealTests
    {
        /// <summary>
        /// The saved list holds one "name|aura" entry per player.
        /// </summary>
        private static string SavedList => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Ethereal_Players.txt"));
        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// ZNet keeps its admin list in a private field, so it is reached by reflection.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> AdminList =>
            (System.Collections.Generic.HashSet<string>)typeof(ZNet).GetField("m_adminList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ZNet.instance);

        [Fact]
        public void AddListAndRemoveKeepTheSavedEtherealList()
        {
            World.Boot();
            Assert.Contains("Added Frost Giant to Ethereal players!", Run("addethereal Frost Giant"));
            Assert.Contains("Frost Giant|None", SavedList);
            Assert.Contains("Frost Giant - Aura: None", Run("listethereals"));

            // Removal matches names regardless of case, and the reply echoes the name as typed.
            Assert.Contains("Removed frost giant from Ethereal players.", Run("removeethereal frost giant"));
            Assert.DoesNotContain("Frost Giant", SavedList);
        }

        [Fact]
        public void AdminCommandsRefuseMissingNamesDuplicatesAndUnknownPlayers()
        {
            World.Boot();
            Assert.Contains("Usage: addethereal <playername>", Run("addethereal"));
            Assert.Contains("Usage: removeethereal <playername>", Run("removeethereal"));
            Run("addethereal Twice Named");
            try
            {
                // A duplicate is found regardless of case too.
                Assert.Contains("twice named is already an Ethereal player.", Run("addethereal twice named"));
                Assert.Contains("Nobody Here is not an Ethereal player.", Run("removeethereal Nobody Here"));
            }
            finally { Run("removeethereal Twice Named"); }
        }

        [Fact]
        public void AuraMenuOpensOnlyForListedPlayersAndEscapeClosesIt()
        {
            World.Boot();
            // An unlisted player is refused and the menu stays shut.
            Assert.Contains("You don't have Ethereal status.", Run("ethereal"));
            Assert.False(EtherealPlugin.ShowColorMenu);

            Assert.Contains("You have been granted Ethereal status!", Run("addethereal " + Me.GetPlayerName()));
            try
            {
                Run("ethereal");
                Assert.True(EtherealPlugin.ShowColorMenu);
                Assert.True(Menu.IsVisible());

                Input.StandInPress(KeyCode.Escape);
                StandInLoop.Step();
                Assert.False(EtherealPlugin.ShowColorMenu);
            }
            finally { EtherealPlugin.ShowColorMenu = false; Run("removeethereal " + Me.GetPlayerName()); }
        }

        [Fact]
        public void SlashEtherealTypedInChatOpensTheMenuOnEnter()
        {
            World.Boot();
            Run("addethereal " + Me.GetPlayerName());
            try
            {
                Chat.instance.m_input.text = "/ethereal";
                Input.StandInPress(KeyCode.Return);
                StandInLoop.Step();
                Assert.True(EtherealPlugin.ShowColorMenu);
                // The command is consumed, leaving the chat input empty.
                Assert.Equal("", Chat.instance.m_input.text);
            }
            finally
            {
                EtherealPlugin.ShowColorMenu = false;
                Input.StandInPress(KeyCode.Return);
                StandInLoop.Step();
                StandInLoop.Step();
                Run("removeethereal " + Me.GetPlayerName());
            }
        }

        [Fact]
        public void ChosenColourIsAppliedSavedAndRemovedWithTheStatus()
        {
            World.Boot();
            string me = Me.GetPlayerName();
            Run("addethereal " + me);
            try
            {
                Run("ethereal");
                int mark = World.Mark();
                GUI.StandInPressButton("Crimson");
                StandInLoop.Step();
                Assert.Contains("Your Ethereal aura is now Crimson!", World.Output(mark));
                Assert.Contains(me + "|Crimson", SavedList);
                Assert.NotNull(Me.transform.Find("EtherealAura"));

                GUI.StandInPressButton("Close");
                StandInLoop.Step();
                Assert.False(EtherealPlugin.ShowColorMenu);
            }
            finally { EtherealPlugin.ShowColorMenu = false; Run("removeethereal " + me); }
            // The aura is removed along with the status on the next step.
            StandInLoop.Step();
            Assert.Null(Me.transform.Find("EtherealAura"));
        }

        [Fact]
        public void PeerColourSyncIsStoredAndTheServerAnswersDataRequests()
        {
            World.Boot();
            ZNetPeer peer = StandInWorld.AddPeer("Wisp");
            // Wisp is on the server's admin list, as a client whose admin commands sync other players.
            AdminList.Add(peer.m_socket.GetHostName());
            try
            {
                StandInWorld.RpcFromPeer("Wisp", "Ethereal_SyncColor", "Wisp", "Azure");
                Assert.Contains("Wisp - Aura: Azure", Run("listethereals"));
                Assert.Contains("Wisp|Azure", SavedList);
                Assert.NotNull(EtherealPlugin.FindPlayerByName("Wisp").transform.Find("EtherealAura"));

                int sent = StandInWorld.SentToPeers.Count;
                StandInWorld.RpcFromPeer("Wisp", "Ethereal_RequestData", "Wisp");
                // The answer goes only to the requesting peer's uid. Skip ignores sends made
                // before the request.
                Assert.Contains(new System.Collections.Generic.KeyValuePair<long, string>(peer.m_uid, "Ethereal_SendAllData"),
                    StandInWorld.SentToPeers.Skip(sent));

                // An empty colour removes the player from the saved list.
                StandInWorld.RpcFromPeer("Wisp", "Ethereal_SyncColor", "Wisp", "");
                Assert.DoesNotContain("Wisp", SavedList);
            }
            finally
            {
                // The empty sync above should already have removed Wisp, so removal runs only if
                // it is still listed.
                if (EtherealPlugin.IsEthereal("Wisp")) Run("removeethereal Wisp");
                AdminList.Remove(peer.m_socket.GetHostName());
                StandInWorld.RemovePeer("Wisp");
            }
        }

        [Fact]
        public void AnEtherealPlayerWhoJoinsLaterGetsTheirAuraWithinTwoSeconds()
        {
            World.Boot();
            // The colour is recorded before the player exists. The empty sender name is used as
            // given.
            StandInWorld.RpcFromPeer("", "Ethereal_SyncColor", "Late Glow", "Gold");
            try
            {
                StandInWorld.AddPeer("Late Glow");
                Transform glow = EtherealPlugin.FindPlayerByName("Late Glow").transform;
                // The aura is not attached on join but within the next 2.2 s.
                Assert.Null(glow.Find("EtherealAura"));
                StandInLoop.Run(2.2f);
                Assert.NotNull(glow.Find("EtherealAura"));
            }
            finally
            {
                Run("removeethereal Late Glow");
                StandInWorld.RemovePeer("Late Glow");
                StandInLoop.Step();
            }
        }

    }
}
