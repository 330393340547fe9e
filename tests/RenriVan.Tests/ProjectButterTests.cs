/*
 * Checks AuroraProjectButter's behaviour by booting the world, running the game loop with
 * StandInLoop and reading console output between World.Mark and World.Output. The main cases are
 * surface dungeon generators and objects spawned high in the sky. Dungeon generators are queued
 * until a nearby entrance is used, and sky objects are withheld while the local player stands on
 * the surface. Status runs the butter_status command and Queued parses the queue count out of its
 * text, so the dungeon tests compare counts before and after an action. Tests that move the player
 * or create objects undo that in finally and step the loop so the destruction takes effect. Two
 * further tests cover the sleep watchdog and how coloured chat is wrapped.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    public class ProjectButterTests
    {
        /// <summary>
        /// Shorthand for the local player. Each test that moves the player records its start
        /// position as home and puts it back in finally.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void ButterStatusPrintsTheCountersAndSettings()
        {
            World.Boot();
            string status = Status();
            Assert.Contains("[AuroraProjectButter v1.4.2]", status);
            // The counters are matched as digit runs because other tests change them. Queued
            // depends on this same "N queued" wording.
            Assert.Matches(@"Dungeon Deferral: \d+ deferred, \d+ allowed, \d+ queued", status);
            Assert.Matches(@"Sky Filter: \d+ blocked, \d+ allowed", status);
            // The sky test's spawn at x 16000 is chosen to lie outside this radius.
            Assert.Contains("World radius: 15000", status);
        }

        [Fact]
        public void DungeonOnTheSurfaceWaitsUntilItsEntranceIsUsed()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            StandInLoop.Run(6f); // past the spawn and teleport grace periods
            GameObject crypt = new GameObject("TestCrypt");
            // The crypt sits 5000 units above home, and the entrance is only 40 units away
            // horizontally with a 5-unit offset. The far-entrance test places its entrance 1000
            // units out to show the opposite case.
            crypt.transform.position = home + new Vector3(40f, 5000f, 0f);
            GameObject entrance = new GameObject("TestCryptEntrance");
            entrance.transform.position = home + new Vector3(40f, 0f, 5f);
            GameObject exit = new GameObject("TestCryptExit");
            // The exit sits at the crypt itself, so a finished teleport shows up as the player's
            // height rising above 4000.
            exit.transform.position = crypt.transform.position;
            try
            {
                int queued = Queued();
                // The player is on the surface and past the grace periods, so adding a generator
                // queues it and raises the count by exactly one.
                crypt.AddComponent<DungeonGenerator>();
                Assert.Equal(queued + 1, Queued());

                Teleport door = entrance.AddComponent<Teleport>();
                door.m_targetPoint = exit.AddComponent<Teleport>();
                int mark = World.Mark();
                // Interact returns false because this first use only starts loading the deferred
                // dungeon and prints the notice; it does not teleport yet.
                Assert.False(door.Interact(Me, false, false));
                Assert.Contains("Loading dungeon...", World.Output(mark));
                // One loop step replays the generator's Awake, which takes it back out of the
                // queue.
                StandInLoop.Step();
                Assert.Contains("[REPLAY] Awake()", World.Output(mark));
                Assert.Equal(queued, Queued());

                StandInLoop.Run(3f); // TeleportDelay 2.5 s, then the entrance takes the player in
                // The player can only get above 4000 through the exit at 5000, so this shows the
                // delayed teleport ran.
                Assert.True(Me.transform.position.y > 4000f);
            }
            finally
            {
                Me.transform.position = home;
                Object.Destroy(crypt);
                Object.Destroy(entrance);
                Object.Destroy(exit);
                // One second of loop time lets the Destroy calls take effect before the next test.
                StandInLoop.Run(1f);
            }
        }

        [Fact]
        public void EntranceFarFromAnyDeferredDungeonTeleportsAtOnce()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            StandInLoop.Run(6f);
            // NewCrypt leaves a deferred dungeon 60 units from home, far from this entrance at
            // 1000 units.
            GameObject crypt = NewCrypt(home);
            GameObject entrance = new GameObject("FarEntrance");
            entrance.transform.position = home + new Vector3(1000f, 0f, 0f);
            GameObject exit = new GameObject("FarExit");
            exit.transform.position = home + new Vector3(1000f, 5000f, 0f);
            try
            {
                Teleport door = entrance.AddComponent<Teleport>();
                door.m_targetPoint = exit.AddComponent<Teleport>();
                int mark = World.Mark();
                // With no deferred dungeon near the entrance, Interact teleports within the same
                // call and returns true, with no loading notice.
                Assert.True(door.Interact(Me, false, false));
                Assert.DoesNotContain("Loading dungeon...", World.Output(mark));
                Assert.True(Me.transform.position.y > 4000f);
            }
            finally
            {
                Me.transform.position = home;
                Object.Destroy(crypt);
                Object.Destroy(entrance);
                Object.Destroy(exit);
                StandInLoop.Run(1f);
            }
        }

        [Fact]
        public void DungeonLoadsAtOnceInsideADungeonAndRightAfterSpawning()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            StandInLoop.Run(6f);
            var crypts = new System.Collections.Generic.List<GameObject>();
            try
            {
                int queued = Queued();
                // At 5000 units up the player counts as inside a dungeon, so a new generator loads
                // at once and the queue stays the same.
                Me.transform.position = home + new Vector3(0f, 5000f, 0f);
                crypts.Add(NewCrypt(home));
                Assert.Equal(queued, Queued());

                Me.transform.position = home;
                // OnSpawned starts a fresh spawn grace period, during which a generator on the
                // surface also loads at once.
                Me.OnSpawned();
                crypts.Add(NewCrypt(home));
                Assert.Equal(queued, Queued());

                // Six more seconds end the grace period, so the next surface generator is queued
                // again.
                StandInLoop.Run(6f);
                crypts.Add(NewCrypt(home));
                Assert.Equal(queued + 1, Queued());
            }
            finally
            {
                Me.transform.position = home;
                foreach (var c in crypts) Object.Destroy(c);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void SkyObjectsAreNotCreatedWhileThePlayerIsOnTheSurface()
        {
            World.Boot();
            Vector3 home = Me.transform.position;
            StandInLoop.Run(6f);
            var made = new System.Collections.Generic.List<GameObject>();
            try
            {
                // The player stands on the surface, so a spawn 5000 up inside the world radius is
                // refused and Spawn returns null.
                Assert.Null(StandInWorld.Spawn("Wood", new Vector3(100f, 5000f, 100f)));
                // Beyond the world radius (custom sky zones) and below the threshold: created.
                made.Add(StandInWorld.Spawn("Wood", new Vector3(16000f, 5000f, 0f)));
                made.Add(StandInWorld.Spawn("Wood", new Vector3(100f, 900f, 100f)));
                // Both spawns outside the filtered case must have produced objects.
                Assert.DoesNotContain(null, made);

                Me.transform.position = home + new Vector3(0f, 5000f, 0f);
                // Once the player is in the sky, a spawn at the same spot that was refused before
                // is allowed.
                made.Add(StandInWorld.Spawn("Wood", new Vector3(100f, 5000f, 100f)));
                Assert.NotNull(made[2]);
            }
            finally
            {
                Me.transform.position = home;
                // The null check skips any spawn that returned nothing.
                foreach (var go in made) if (go != null) ZNetScene.instance.Destroy(go);
                StandInLoop.Step();
            }
        }

        [Fact]
        public void SleepWatchdogWakesAPlayerWhoseSleepNeverStops()
        {
            World.Boot();
            // SleepStart is non-public, so reflection is used to begin a sleep that nothing else
            // ends.
            typeof(Game).GetMethod("SleepStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game.instance, null);
            try
            {
                int mark = World.Mark();
                // After 20 seconds the player must still be asleep, which shows the watchdog does
                // not fire early.
                StandInLoop.Run(20f);
                Assert.True(Me.IsSleeping());
                // Eleven more seconds bring the total to 31, past the 30 seconds named in the log
                // line. By then the player must be awake and Game's private m_sleeping flag
                // cleared.
                StandInLoop.Run(11f);
                Assert.False(Me.IsSleeping());
                Assert.False((bool)typeof(Game).GetField("m_sleeping", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.instance));
                Assert.Contains("force-woke the local player after 30s", World.Output(mark));
            }
            finally { Me.SetSleeping(false); }
        }

        [Fact]
        public void ColouredChatFromAPlayerIsNotWrappedInASecondColour()
        {
            World.Boot();
            ZNetPeer peer = StandInWorld.AddPeer("Painter");
            try
            {
                // The id comes from the player-list entry that AddPeer created, so the sender is a
                // known peer.
                var user = new UserInfo { Name = "Painter", UserId = ZNet.instance.GetPlayerList().Single(p => p.m_name == "Painter").m_userInfo.m_id };
                Chat.instance.RPC_ChatMessage(peer.m_uid, Vector3.zero, (int)Talker.Type.Shout, user, "<color=red>hi</color>");
                // The expected last buffer line keeps the sender's own red colour and adds only
                // the orange name tag.
                Assert.Equal("<color=orange>Painter</color>: <color=red>hi</color>", Chat.instance.m_chatBuffer[Chat.instance.m_chatBuffer.Count - 1]);
            }
            finally { StandInWorld.RemovePeer("Painter"); }
        }

        // ---- helpers ----

        private static GameObject NewCrypt(Vector3 home)
        {
            // Whether this generator is queued depends on where the player is and on the grace
            // periods, so callers check Queued afterwards.
            GameObject go = new GameObject("TestCrypt");
            go.transform.position = home + new Vector3(60f, 5000f, 0f);
            go.AddComponent<DungeonGenerator>();
            return go;
        }

        /// <summary>
        /// Marking the log before the command means only butter_status's own output is returned.
        /// </summary>
        private static string Status()
        {
            int mark = World.Mark();
            StandInWorld.Command("butter_status");
            return World.Output(mark);
        }

        /// <summary>
        /// Each call runs butter_status again, so the count reflects the current state.
        /// </summary>
        private static int Queued() => int.Parse(Regex.Match(Status(), @"(\d+) queued").Groups[1].Value);
    }
}
