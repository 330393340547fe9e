/*
 * xUnit tests that drive the plugin's main menu inside a booted world and check its look, its Play
 * Aurora flow, its bot tags and its music and audio settings. Each test boots the world and often
 * takes a log mark first. It then acts through button clicks, mouse moves, key presses or direct
 * calls, advances StandInLoop, and checks either the log written since the mark or the state of
 * screens and components. Shared state such as config entries, the matchmaking instance, the mouse
 * position, peers and panels is changed inside try and put back in finally, so later tests find
 * the world as it was. Every test that opens a menu closes it in finally.
 */
using System.Linq;
using System.Reflection;
using AuroraMainMenu;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RenriVan.Tests
{
    public class MainMenuTests
    {
        [Fact]
        public void StartButtonReadsPlayAurora()
        {
            World.Boot();
            FejdStartup menu = OpenMenu();
            try { Assert.Equal("Play Aurora", Label(menu.m_mainMenu, "StartGame").text); }
            finally { CloseMenu(menu); }
        }

        [Fact]
        public void MenuSceneIsBuiltWithMistAndThePlayButtonSwapsItsTextOnHover()
        {
            World.Boot();
            // The mark is taken before OpenMenu, so the scene-building lines logged while the menu
            // sets up fall inside Output(mark).
            int mark = World.Mark();
            FejdStartup menu = OpenMenu();
            try
            {
                // The mouse is parked far off-screen at 5000,5000 so the Play button is not
                // hovered while the scene builds, and its label must still read Play Aurora at the
                // first check.
                Input.StandInMouseMove(new Vector2(5000f, 5000f));
                // Runs half a second of loop time so the scene steps, mist and music lookup have
                // logged before the log is read.
                StandInLoop.Run(0.5f);
                string log = World.Output(mark);
                Assert.Contains("[AuroraMenu] Plains scene applied (all steps attempted).", log);
                Assert.Contains("[AuroraMenu] Music not found", log);
                Assert.NotNull(menu.transform.Find("AuroraMenuMist").GetComponent<MenuMistMB>());

                TextMeshProUGUI label = Label(menu.m_mainMenu, "StartGame");
                Assert.Equal("Play Aurora", label.text);
                var corners = new Vector3[4];
                ((RectTransform)menu.m_mainMenu.transform.Find("StartGame")).GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                // averaging corners 0 and 2 gives the button's centre. For example, (0,0) and
                // (200,50) give (100,25).
                Input.StandInMouseMove((corners[0] + corners[2]) / 2f);
                // One step is enough for the hover handler to swap the label; moving off-screen
                // and stepping again must restore it.
                StandInLoop.Step();
                Assert.Equal("ENTER HEL'S LEDGER", label.text);
                Input.StandInMouseMove(new Vector2(5000f, 5000f));
                StandInLoop.Step();
                Assert.Equal("Play Aurora", label.text);
            }
            finally { Input.StandInMouseMove(Vector2.zero); CloseMenu(menu); }
        }

        [Fact]
        public void MenuSceneStandsTheStoneGolemOrItsObsidianRockByTheFire()
        {
            World.Boot();
            int mark = World.Mark();
            FejdStartup menu = OpenMenu();
            try
            {
                StandInLoop.Run(0.5f);
                // The log may name either prefab, so the regex accepts both names.
                Assert.Matches(@"\[AuroraMenu\] Placed (StoneGolem|MineRock_Obsidian) at", World.Output(mark));
            }
            finally { CloseMenu(menu); }
        }

        [Fact]
        public void MenuSceneCharactersStayInertProps()
        {
            World.Boot();
            FejdStartup menu = OpenMenu();
            try
            {
                StandInLoop.Run(0.5f);
                // The GoblinBrute clone must exist as an object, yet no registered Character may
                // carry a Goblin name, so the prop never joins the game's character list.
                Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "GoblinBrute(Clone)");
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Goblin"));
            }
            finally { CloseMenu(menu); }
        }

        [Fact]
        public void PlayAuroraJoinsTheConfiguredServerWithTheChosenCharacter()
        {
            World.Boot();
            ConfigEntry<string> address = Entry<string>("ServerAddressEntry");
            // The saved address is written back in finally, so other tests keep their configured
            // server.
            string saved = address.Value;
            address.Value = "127.0.0.1";
            FejdStartup menu = OpenMenu();
            try
            {
                int mark = World.Mark();
                Click(menu.m_mainMenu, "StartGame");
                Assert.True(menu.m_characterSelectScreen.activeSelf);
                Assert.False(menu.m_mainMenu.activeSelf);

                Click(menu.m_characterSelectScreen, "Start");
                // The queued join shows the configured host with port 2470 appended by the menu
                // code.
                Assert.Contains("Queued server join: 127.0.0.1:2470", World.Output(mark));
                Assert.False(menu.m_characterSelectScreen.activeSelf);
            }
            finally
            {
                // onClick.Invoke does not check activeSelf, so Back runs even when Start has
                // already hidden the selection screen.
                Click(menu.m_characterSelectScreen, "Back");
                CloseMenu(menu);
                address.Value = saved;
            }
        }

        [Fact]
        public void WithNoMatchmakingTheCharacterScreenComesBackAndPlayAuroraStillLeadsTheJoin()
        {
            World.Boot();
            ZSteamMatchmaking matchmaking = ZSteamMatchmaking.instance;
            // Clearing the matchmaking instance makes Start fail to queue a join. The selection
            // screen stays active, and the original instance is restored first in finally.
            ZSteamMatchmaking.instance = null;
            FejdStartup menu = OpenMenu();
            try
            {
                int mark = World.Mark();
                Click(menu.m_mainMenu, "StartGame");
                Click(menu.m_characterSelectScreen, "Start");
                Assert.True(menu.m_characterSelectScreen.activeSelf);

                Click(menu.m_characterSelectScreen, "Back");
                Click(menu.m_mainMenu, "StartGame");
                // Two matches mean each StartGame click, before and after Back, logged its own
                // Play Aurora click.
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(World.Output(mark), "Play Aurora clicked").Count);
            }
            finally
            {
                ZSteamMatchmaking.instance = matchmaking;
                Click(menu.m_characterSelectScreen, "Back");
                CloseMenu(menu);
            }
        }

        [Fact]
        public void ASecondPlayAuroraClickLeavesTheSelectionToTheGame()
        {
            World.Boot();
            FejdStartup menu = OpenMenu();
            try
            {
                int mark = World.Mark();
                Click(menu.m_mainMenu, "StartGame");
                // The second click comes while the selection screen is open and must not log
                // again. Only after Back does a third click log, bringing the count to two.
                Click(menu.m_mainMenu, "StartGame");
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(World.Output(mark), "Play Aurora clicked"));
                Click(menu.m_characterSelectScreen, "Back");
                Click(menu.m_mainMenu, "StartGame");
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(World.Output(mark), "Play Aurora clicked").Count);
            }
            finally { Click(menu.m_characterSelectScreen, "Back"); CloseMenu(menu); }
        }

        [Fact]
        public void AltWOpensTheGamesOwnSelectionWithoutJoiningAndBackReturnsToTheMenu()
        {
            World.Boot();
            FejdStartup menu = OpenMenu();
            try
            {
                int mark = World.Mark();
                // Alt is held while W is pressed in the same step and released on the next, so the
                // shortcut sees both keys down together.
                Input.StandInHold(KeyCode.LeftAlt, true);
                Input.StandInPress(KeyCode.W);
                StandInLoop.Step();
                Input.StandInHold(KeyCode.LeftAlt, false);
                StandInLoop.Step();
                Assert.True(menu.m_characterSelectScreen.activeSelf);

                Click(menu.m_characterSelectScreen, "Start");
                string log = World.Output(mark);
                // The Start click must go to the game's own flow and queue no server join.
                Assert.Contains("routing to vanilla", log);
                Assert.DoesNotContain("Queued server join", log);

                Click(menu.m_characterSelectScreen, "Back");
                Assert.True(menu.m_mainMenu.activeSelf);
                Assert.False(menu.m_characterSelectScreen.activeSelf);
            }
            finally { CloseMenu(menu); }
        }

        [Fact]
        public void PlayersNamedAuroraAreShownAsBots()
        {
            World.Boot();
            // The added peer is named Aurora, so the player list should already report it with the
            // BOT display name.
            ZNetPeer peer = StandInWorld.AddPeer("Aurora");
            GameObject panel = new GameObject("ConnectPanel", typeof(RectTransform));
            try
            {
                ZNet.PlayerInfo info = ZNet.instance.GetPlayerList().Single(p => p.m_name == "Aurora");
                Assert.Equal("BOT", info.m_userInfo.m_displayName);

                panel.AddComponent<ConnectPanel>();
                GameObject row = new GameObject("Row", typeof(RectTransform));
                row.transform.SetParent(panel.transform, false);
                TextMeshProUGUI text = row.AddComponent<TextMeshProUGUI>();
                // The row holds the name, two spaces and the user id. After one step the
                // ConnectPanel must replace the id with a coloured BOT tag.
                text.text = "Aurora  " + info.m_userInfo.m_id.m_userID;
                StandInLoop.Step();
                Assert.Equal("Aurora  <color=#FFB863>BOT</color>", text.text);
            }
            finally
            {
                // The panel and peer are removed, and the step lets the deferred Destroy take
                // effect before the next test.
                Object.Destroy(panel);
                StandInWorld.RemovePeer("Aurora");
                StandInLoop.Step();
            }
        }

        [Fact]
        public void EnteringTheWorldGivesTheGameItsMusicBack()
        {
            World.Boot();
            // m_musicSource is private, so it is read by reflection from the MusicMan instance.
            var source = (AudioSource)typeof(MusicMan).GetField("m_musicSource", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(MusicMan.instance);
            // The source starts muted at 0.2 volume. OnSpawned must unmute it and raise the volume
            // to 1.
            source.mute = true;
            source.volume = 0.2f;
            Player.m_localPlayer.OnSpawned();
            Assert.False(source.mute);
            Assert.Equal(1f, source.volume);
        }

        [Fact]
        public void AudioTabGetsLoginVolumeAndMuteControlsThatWriteTheConfig()
        {
            World.Boot();
            ConfigEntry<float> volume = Entry<float>("LoginVolume");
            ConfigEntry<bool> mute = Entry<bool>("MuteLoginSoundtrack");
            float savedVolume = volume.Value;
            bool savedMute = mute.Value;
            GameObject panel = new GameObject("AudioSettings", typeof(RectTransform));
            panel.AddComponent<Valheim.SettingsGui.AudioSettings>();
            try
            {
                StandInLoop.Run(5.1f); // the tab is looked for every 5 s once in the world
                // Setting value and isOn fires their change handlers. The config file read next
                // must already hold the new values.
                panel.GetComponentsInChildren<Slider>(true).Single(x => x.name == "AuroraLoginVolumeSlider").value = 0.8f;
                panel.GetComponentsInChildren<Toggle>(true).Single(x => x.name == "AuroraMuteLoginToggle").isOn = true;
                string cfg = System.IO.File.ReadAllText(RenriVan.AuroraPaths.ConfigFile("com.aurora.mainmenu.cfg"));
                Assert.Contains("LoginVolume = 0.8", cfg);
                // (?i) accepts the bool whether it is written True or true.
                Assert.Matches("(?i)MuteLoginSoundtrack = true", cfg);
            }
            finally
            {
                // Both entries get their saved values back, so the config file is rewritten for
                // later tests.
                volume.Value = savedVolume;
                mute.Value = savedMute;
                Object.Destroy(panel);
                StandInLoop.Step();
            }
        }

        // ---- helpers ----

        private static ConfigEntry<T> Entry<T>(string field) =>
            (ConfigEntry<T>)typeof(AuroraMenuPlugin).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        // The main menu scene opens again; the game's object database stays the world's.
        private static FejdStartup OpenMenu()
        {
            // ObjectDB.instance is captured before the component is added and put back after, so
            // whatever the new menu's setup does to it is undone.
            ObjectDB db = ObjectDB.instance;
            FejdStartup menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            ObjectDB.instance = db;
            // One step lets the menu finish setting up its screens before the test touches them.
            StandInLoop.Step();
            return menu;
        }

        private static void CloseMenu(FejdStartup menu)
        {
            // Destroy is deferred to the end of the frame, so the step makes the menu actually go
            // away.
            Object.Destroy(menu.gameObject);
            StandInLoop.Step();
        }

        /// <summary>
        /// Passing true finds the label even when the button's children are inactive.
        /// </summary>
        private static TextMeshProUGUI Label(GameObject screen, string button) =>
            screen.transform.Find(button).GetComponentInChildren<TextMeshProUGUI>(true);

        private static void Click(GameObject screen, string button)
        {
            // The handler is invoked directly, without a pointer event, and the following step
            // lets anything it queued run before the caller asserts.
            screen.transform.Find(button).GetComponent<Button>().onClick.Invoke();
            StandInLoop.Step();
        }
    }
}
