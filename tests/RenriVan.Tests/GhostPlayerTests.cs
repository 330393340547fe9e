/*
 * Drives the ghost-player plug-in through a booted world and checks what it does from the outside:
 * the player list, ghost names, chat replies, greetings and what a client shows. Each test calls
 * World.Boot, which only boots on its first call, so cooldowns, names and peers carry over from
 * earlier tests. Each test therefore clears remote peers, advances the game loop by simulated
 * seconds, and reads console output printed after a World.Mark. Config values and added peers are
 * shared state, so tests put them back in finally blocks. One test serves a local HTTP endpoint to
 * capture the plug-in's request, and another patches ZNet.IsServer with Harmony to act as a remote
 * client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AuroraGhostPlayer;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    public class GhostPlayerTests
    {
        /// <summary>
        /// Prefix of the console line printed whenever a ghost speaks; Replies and several tests
        /// count its occurrences after a mark.
        /// </summary>
        private const string GhostChatLog = "[Ghost Chat] ";

        [Fact]
        public void GhostsStandInThePlayerListBesideARealPlayer()
        {
            World.Boot();
            StandInWorld.AddPeer("Sigvald");
            try
            {
                // Past a forced player-list broadcast (every 5 s), which must carry the ghosts too.
                StandInLoop.Run(6f);
                List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
                // Single fails if the permanent ghost is missing or listed twice.
                ZNet.PlayerInfo permanent = list.Single(p => p.m_name == Plugin.PermanentName.Value);
                Assert.Equal("Ghost_" + Plugin.PermanentName.Value, permanent.m_userInfo.m_id.m_userID);
                Assert.Contains(list, p => p.m_name == GhostController.RotatingPresence.Name && p.m_userInfo.m_id.m_userID.StartsWith("Ghost_"));

                // Any entry whose id lacks the Ghost_ prefix counts as real, so this holds the
                // host player as well as Sigvald.
                var real = list.Where(p => !p.m_userInfo.m_id.m_userID.StartsWith("Ghost_")).ToList();
                Assert.Contains(real, p => p.m_name == "Sigvald");
                // At least one real entry stands 3 units from the permanent ghost, within 0.01, as
                // the plug-in places ghosts near a real player.
                Assert.Contains(real, p => Mathf.Abs(Vector3.Distance(p.m_position, permanent.m_position) - 3f) < 0.01f);
                // Ghosts are not peers, so they don't count as real players.
                Assert.DoesNotContain(ZNet.instance.GetPeers(), p => p.m_playerName == Plugin.PermanentName.Value);
            }
            finally { StandInWorld.RemovePeer("Sigvald"); }
        }

        [Fact]
        public void WhenTheServerEmptiesTheRotatingGhostTakesANewName()
        {
            World.Boot();
            NoRemotePlayers();
            StandInWorld.AddPeer("Hallbera");
            // With a remote player present, one step settles the rotating ghost's name before the
            // server is emptied again.
            StandInLoop.Step();
            string before = GhostController.RotatingPresence.Name;
            NoRemotePlayers();
            StandInLoop.Step();
            // Emptying the server must change the name, and the new one is whatever GhostNames
            // reports for now.
            Assert.NotEqual(before, GhostController.RotatingPresence.Name);
            Assert.Equal(GhostNames.GetCurrentName(), GhostController.RotatingPresence.Name);
        }

        [Fact]
        public void AtANewTimeSlotTheRotatingGhostTakesItsName()
        {
            World.Boot();
            NoRemotePlayers();
            StandInWorld.AddPeer("Hallbera");
            StandInLoop.Step();
            NoRemotePlayers();
            StandInLoop.Step();   // the server empties: the ghost takes a picked name
            // The next name asked for falls in another time slot, whose name replaces the picked one.
            typeof(GhostNames).GetField("_slot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0L);
            // With _slot set back to 0 by reflection, the next name lookup sees a different slot
            // and replaces the picked name.
            StandInLoop.Run(6f);  // past a player-list broadcast
            Assert.Equal(GhostNames.GetCurrentName(), GhostController.RotatingPresence.Name);
            // No stale ghost remains: every ghost entry is either the permanent one or the current
            // slot's name.
            Assert.DoesNotContain(ZNet.instance.GetPlayerList(), p => p.m_userInfo.m_id.m_userID.StartsWith("Ghost_")
                && p.m_name != Plugin.PermanentName.Value && p.m_name != GhostNames.GetCurrentName());
        }

        [Fact]
        public void AGhostAnswersAPlayerWhoNamesIt()
        {
            World.Boot();
            NoRemotePlayers();
            // 91 s exceeds both cooldowns, so replies from earlier tests cannot block this one.
            StandInLoop.Run(91f); // past any earlier reply's cooldowns (25 s for all, 90 s per player)
            int mark = World.Mark();
            StandInWorld.Say("hey " + Plugin.PermanentName.Value);
            StandInLoop.Run(7f);

            string said = World.Output(mark);
            // Captures the speaking ghost's name and its text from the first ghost chat line.
            Match reply = Regex.Match(said, Regex.Escape(GhostChatLog) + @"(\w+): (.+)");
            Assert.True(reply.Success, "no ghost reply");
            // The players read it in chat, under the rotating ghost's name.
            Assert.Contains("[Chat] " + reply.Groups[1].Value + ": " + reply.Groups[2].Value.Trim(), said);
            // The permanent ghost is named, yet the reply comes under the rotating ghost's current
            // name.
            Assert.Equal(GhostNames.GetCurrentName(), reply.Groups[1].Value);
        }

        [Fact]
        public void RepliesNeedAWholeWordMentionAndKeepTheirCooldowns()
        {
            World.Boot();
            string ghost = Plugin.PermanentName.Value;
            NoRemotePlayers();
            // 26 s clears the 25 s server-wide cooldown left by earlier tests.
            StandInLoop.Run(26f);
            int mark = World.Mark();

            // The ghost name runs straight into "borealis", so the whole-word check finds no
            // mention.
            PlayerSays("Colbein", ghost + "borealis lights the sky tonight");
            StandInLoop.Run(7f);
            Assert.Equal(0, Replies(mark));           // part of a longer word is no mention

            PlayerSays("Asgerd", "hello " + ghost);
            StandInLoop.Run(7f);
            Assert.Equal(1, Replies(mark));

            PlayerSays("Bersi", "@" + ghost + " over here");
            StandInLoop.Run(7f);
            Assert.Equal(1, Replies(mark));           // 25 s server-wide cooldown

            // Trace: Asgerd's reply came at about t=0, Bersi tried at t≈7, and t is now about 26.
            // That clears the 25 s server-wide wait but not Asgerd's 90 s, so only Bersi's retry
            // answers.
            StandInLoop.Run(12f);
            PlayerSays("Asgerd", ghost + " again");
            StandInLoop.Run(7f);
            Assert.Equal(1, Replies(mark));           // 90 s cooldown per player

            PlayerSays("Bersi", "@" + ghost + " over here");
            StandInLoop.Run(7f);
            Assert.Equal(2, Replies(mark));
        }

        [Fact]
        public void WithAnApiKeyTheReplyComesFromTheConfiguredEndpointAndFallsBackOnError()
        {
            World.Boot();
            // Written by the server thread and read here, so each access takes a lock on the list.
            var requests = new List<Tuple<string, string, string>>(); // path, api key, body
            int port;
            // Binding port 0 gets a free loopback port, which is released before HttpListener
            // claims it.
            using (var probe = new TcpListenerProbe()) port = probe.Port;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var server = new Thread(() =>
            {
                try
                {
                    // Serves exactly two requests: the first succeeds with 200, the second fails
                    // with 500.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        lock (requests) requests.Add(Tuple.Create(ctx.Request.Url.AbsolutePath, ctx.Request.Headers["x-goog-api-key"], body));
                        // The first text is wrapped in quotes and has a second line; the assertion
                        // below expects it shown after ": " without the leading quote.
                        string reply = i == 0
                            ? "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"\\\"skal, friend of the fjords\\\"\\nsecond line\"}]}}]}"
                            : "{\"error\":\"overloaded\"}";
                        ctx.Response.StatusCode = i == 0 ? 200 : 500;
                        byte[] bytes = Encoding.UTF8.GetBytes(reply);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            server.Start();

            // Saved because config values are shared by every test; the finally block restores
            // them.
            string oldKey = Plugin.ApiKey.Value, oldEndpoint = Plugin.ApiEndpoint.Value;
            NoRemotePlayers();
            try
            {
                Plugin.ApiKey.Value = "test-key";
                // The asserted request path is /v1beta/models/<model>:generateContent, so the
                // plug-in appends models/... to this base.
                Plugin.ApiEndpoint.Value = $"http://127.0.0.1:{port}/v1beta/";
                StandInLoop.Run(26f);
                int mark = World.Mark();
                PlayerSays("Hrolleif", Plugin.PermanentName.Value + " where is the trader");
                // Steps the loop until a ghost line appears, since the HTTP reply arrives on
                // another thread.
                RunUntil(() => World.Output(mark).Contains(GhostChatLog), 10f);
                Assert.Contains(": skal, friend of the fjords", World.Output(mark));

                Tuple<string, string, string> first;
                lock (requests) first = requests[0];
                // Model name and API key travel in the path and a header, not in the JSON body.
                Assert.Equal("/v1beta/models/" + Plugin.ApiModel.Value + ":generateContent", first.Item1);
                Assert.Equal("test-key", first.Item2);
                JObject body = JObject.Parse(first.Item3);
                // The system prompt is read from a file in the plug-in's own config subfolder and
                // sent verbatim.
                string prompt = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "AuroraGhostPlayer", Plugin.SystemPromptFile.Value));
                Assert.Equal(prompt, (string)body["system_instruction"]["parts"][0]["text"]);
                // The last content part holds the chat line as "player: text".
                Assert.Contains("Hrolleif: " + Plugin.PermanentName.Value + " where is the trader", (string)body["contents"].Last["parts"][0]["text"]);

                // The endpoint fails: the player still gets a canned line.
                StandInLoop.Run(26f);
                mark = World.Mark();
                PlayerSays("Hallbera", "hi " + Plugin.PermanentName.Value);
                RunUntil(() => World.Output(mark).Contains(GhostChatLog), 10f);
                // Two requests means the second reply also went to the endpoint and got the 500.
                lock (requests) Assert.Equal(2, requests.Count);
                // The failure is logged, and a ghost line still follows as the fallback.
                Assert.Contains("[GeminiAPI] Request failed", World.Output(mark));
                Assert.Contains(GhostChatLog, World.Output(mark));
            }
            finally
            {
                Plugin.ApiKey.Value = oldKey;
                Plugin.ApiEndpoint.Value = oldEndpoint;
                // If fewer than two requests arrived, closing makes the blocked GetContext throw;
                // the empty catch swallows it so the background thread ends.
                listener.Close();
            }
        }

        [Fact]
        public void AFirstArrivalIsGreetedSoonAndNobodyIsGreetedTwiceBeforeSpeaking()
        {
            World.Boot();
            NoRemotePlayers();
            float oldQuiet = Plugin.QuietChatMinutes.Value, oldRandom = Plugin.QuietChatRandomMinutes.Value;
            try
            {
                // 0.5 minutes with no random part gives idle chat exactly every 30 s.
                Plugin.QuietChatMinutes.Value = 0.5f;   // idle chat every 30 s after the first
                Plugin.QuietChatRandomMinutes.Value = 0f;
                int mark = World.Mark();
                StandInWorld.AddPeer("Vebjorg");
                // Its client reports its plug-ins, as every client does; the mod guard kicks it otherwise.
                StandInWorld.RpcFromPeer("Vebjorg", "Aurora_ModGuard_Report", "");
                // 90 s covers the whole 30–90 s greeting window.
                StandInLoop.Run(90f);                   // the greeting is pulled to 30–90 s after the join
                StandInLoop.Run(65f);                   // two more idle slots

                List<string> targets = GreetTargets(mark);
                // On failure the message shows only the greeting, idle-chat and ghost log lines.
                Assert.True(targets.Count >= 2, GhostLog(mark));
                // The first two greetings go to Vebjorg and the host player, in either order.
                Assert.Equal(new[] { "Vebjorg", StandInWorld.PlayerName }.OrderBy(x => x), targets.Take(2).OrderBy(x => x));
                // No third greeting: both players now await a reply, so idle chat stays quiet.
                Assert.Equal(2, targets.Count);        // then both are awaited: quiet
                Assert.True(World.Output(mark).Contains("Every present player is already awaiting a reply"), GhostLog(mark));
                Assert.True(Regex.Matches(World.Output(mark), Regex.Escape(GhostChatLog)).Count >= 2);

                mark = World.Mark();
                PlayerSays("Vebjorg", "back from the swamp");
                // Once Vebjorg speaks, only Vebjorg may be greeted again; the host still owes an
                // answer.
                StandInLoop.Run(35f);
                Assert.Equal(new[] { "Vebjorg" }, GreetTargets(mark));
            }
            finally
            {
                Plugin.QuietChatMinutes.Value = oldQuiet;
                Plugin.QuietChatRandomMinutes.Value = oldRandom;
                StandInWorld.RemovePeer("Vebjorg");
            }
        }

        [Fact]
        public void OnAClientAGhostsLineIsShownOnceAndTheGhostIsKeptInThePlayerList()
        {
            World.Boot();
            // Picks a name other than the current rotating one, so the line cannot come from this
            // machine's own ghost.
            string ghost = GhostNames.GetCurrentName() == "Thorstein" ? "Halfdan" : "Thorstein";
            const string line = "anyone seen the troll cave";
            int mark = World.Mark();
            try
            {
                // The server's ghost speaks; this machine receives it as a remote client would.
                AsRemoteClient(() => GhostController.SendChatMessage(ghost, line));
                // Exactly one chat line, so the received message is not also echoed a second time.
                Assert.Single(Regex.Matches(World.Output(mark), Regex.Escape("[Chat] " + ghost + ": " + line)).Cast<Match>());
                ZNet.PlayerInfo entry = ZNet.instance.GetPlayerList().Single(p => p.m_name == ghost);
                Assert.Equal("Ghost_" + ghost, entry.m_userInfo.m_id.m_userID);
                // Distance compared to 2 decimal places.
                Assert.Equal(3f, Vector3.Distance(entry.m_position, Player.m_localPlayer.transform.position), 2);
                // The platform's permission check for the ghost's id is skipped but still answers.
                bool? allowed = null;
                // The callback runs before the next line, so allowed is already set when asserted.
                RelationsManager.CheckPermissionAsync(entry.m_userInfo.m_id, a => allowed = a);
                Assert.True(allowed);

                // The next list the server sends lacks it: it is put back (F2 list, map pins).
                StandInWorld.AddPeer("Gyrd");
                Assert.Contains(ZNet.instance.GetPlayerList(), p => p.m_name == ghost);
            }
            finally
            {
                StandInWorld.RemovePeer("Gyrd");
                // Clears the ghost from the injector's private set and from the list, so later
                // tests never see it put back.
                Type injector = typeof(Plugin).Assembly.GetType("AuroraProjectButter.GhostPlayerInjector");
                ((HashSet<string>)injector.GetField("_ghosts", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Remove(ghost);
                ZNet.instance.GetPlayerList().RemoveAll(p => p.m_name == ghost);
            }
        }

        /// <summary>
        /// Nobody but the host online: the ghosts' idle chat (which needs a remote player) stays
        /// out of the replies counted.
        /// </summary>
        private static void NoRemotePlayers()
        {
            // The names are copied with ToList before removal, so RemovePeer never changes the
            // collection being enumerated.
            foreach (string name in ZNet.instance.GetPeers().Select(p => p.m_playerName).ToList()) StandInWorld.RemovePeer(name);
            StandInLoop.Step();
        }

        /// <summary>A player's chat line as it reaches the server.</summary>
        private static void PlayerSays(string player, string text, Talker.Type type = Talker.Type.Normal)
        {
            // The player's name doubles as its platform user id.
            var user = new UserInfo { Name = player, UserId = new Splatform.PlatformUserID(player) };
            // Arguments follow the chat RPC's order: position, talker type as int, user info,
            // text.
            StandInWorld.RpcFromPeer(player, "ChatMessage", Vector3.zero, (int)type, user, text);
        }

        /// <summary>Runs the body with this machine acting as a remote client (not the server).</summary>
        private static void AsRemoteClient(Action body)
        {
            // A dedicated Harmony id lets UnpatchAll remove only these patches.
            var harmony = new Harmony("renrivan.tests.remote-client");
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.IsServer)),
                prefix: new HarmonyMethod(typeof(GhostPlayerTests), nameof(NotServer)));
            try { body(); }
            finally { harmony.UnpatchAll("renrivan.tests.remote-client"); }
        }

        /// <summary>
        /// Harmony prefix: setting __result and returning false skips the original, so IsServer
        /// reports false.
        /// </summary>
        private static bool NotServer(ref bool __result)
        {
            __result = false;
            return false;
        }

        /// <summary>
        /// Keeps only greeting, idle-chat and ghost lines, for readable assertion messages.
        /// </summary>
        private static string GhostLog(int mark) =>
            string.Join("\n", World.Output(mark).Split('\n').Where(l => l.Contains("Greeting") || l.Contains("IdleChat") || l.Contains("Ghost")));

        private static int Replies(int mark) => Regex.Matches(World.Output(mark), Regex.Escape(GhostChatLog)).Count;

        /// <summary>
        /// Pulls each greeting's target from the log; a target of "(none)" is not counted.
        /// </summary>
        private static List<string> GreetTargets(int mark) =>
            Regex.Matches(World.Output(mark), @"\[Greeting\] Triggering: ghost='[^']*', target='([^']+)'")
                .Cast<Match>().Select(m => m.Groups[1].Value).Where(t => t != "(none)").ToList();

        private static void RunUntil(Func<bool> done, float seconds)
        {
            // The budget adds 0.02 per step, so 10 allows at most 500 steps; the sleep gives the
            // HTTP thread time to respond.
            for (float t = 0f; t < seconds && !done(); t += 0.02f)
            {
                StandInLoop.Step();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Holds a loopback port only long enough to read its number; Dispose frees it.
        /// </summary>
        private sealed class TcpListenerProbe : IDisposable
        {
            private readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
            public TcpListenerProbe() { _l.Start(); }
            public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;
            public void Dispose() => _l.Stop();
        }
    }
}
