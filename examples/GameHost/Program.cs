// The host's part: starts the plug-in the way the game does (stand-in world, BepInEx's AddComponent,
// the game's own start calls), then plays one input line at a time. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RenriVan.Episode3.Security;
using UnityEngine;

namespace GameHost
{
    /// <summary>
    /// Replays test input against the plug-in. Each line read from standard input is split into a
    /// verb and its arguments and sent to the world, the screen or the input. After each handled
    /// line the loop advances one step.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both flags may appear anywhere in the arguments, and both are passed on to
            // StandInWorld.Setup.
            bool dedicated = Array.IndexOf(args, "--server") >= 0;
            bool client = Array.IndexOf(args, "--client") >= 0;
            string configDir = "run";
            // The first argument not starting with "--" is the config directory. Without one it is
            // "run", relative to the working directory; for example, "--server cfgA" gives cfgA.
            foreach (string a in args) if (!a.StartsWith("--")) { configDir = a; break; }

            // Made absolute so that LocalEndpoints and StandInWorld both receive the same full
            // path.
            configDir = System.IO.Path.GetFullPath(configDir);
            // Runs before the plug-in component is created, so the seeded endpoint files already
            // exist when it starts.
            LocalEndpoints.Write(configDir);
            StandInWorld.Setup(configDir, dedicated, client);
            new GameObject("BepInEx_Manager").AddComponent<RenriVan.RenriVanPlugin>();
            // --menu stays at the main menu until the line "start".
            if (Array.IndexOf(args, "--menu") >= 0) StandInWorld.StartMenu();
            else StandInWorld.StartGame();
            // One loop step after the game or menu starts, before any input line is read.
            StandInLoop.Step();

            string line;
            // The loop ends at the end of input, which then falls through to the Quit call below
            // it.
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with "#" are skipped without being echoed.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The echo shows which input line produced the output that follows it.
                System.Console.WriteLine("> " + line);
                int sp = line.IndexOf(' ');
                string verb = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                // For "click  Start  2", the verb is "click", rest is "Start  2" and parts is
                // ["Start", "2"]; rest keeps its inner spaces, while parts drops the empty
                // entries.
                string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A missing argument (an index past parts), a parse failure or a throwing call is
                // printed, and the next line is read; the Step at the end of the try is then
                // skipped for that line.
                try
                {
                    switch (verb)
                    {
                        case "say": StandInWorld.Say(rest); break;
                        case "cmd": StandInWorld.Command(rest); break;
                        case "key": foreach (var k in Keys(rest)) Input.StandInPress(k); break;
                        // The keys stay held for parts[1] seconds of loop time and are then
                        // released, all in one input line.
                        case "hold":
                            foreach (var k in Keys(parts[0])) Input.StandInHold(k, true);
                            StandInLoop.Run(Seconds(parts[1]));
                            foreach (var k in Keys(parts[0])) Input.StandInHold(k, false);
                            break;
                        case "click": Report(StandInScreen.Click(Text(parts), Nth(parts)), line); break;
                        case "show": foreach (var s in StandInScreen.Read()) System.Console.WriteLine(s); break;
                        // Only "hover" with text goes to the screen; a bare "hover" falls through
                        // to the world hover further down.
                        case "hover" when rest.Length > 0: Report(StandInScreen.Hover(Text(parts), Nth(parts)), line); break;
                        case "type": Report(StandInScreen.Type(rest), line); break;
                        case "mouse": StandInScreen.MoveMouse(new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture))); break;
                        case "mouseclick": StandInScreen.MouseClick(int.Parse(rest)); break;
                        case "wait": StandInLoop.Run(Seconds(rest)); break;
                        case "start": StandInWorld.StartGame(); break;
                        case "peer":
                            StandInWorld.AddPeer(parts[0]);
                            // "peer name" also sends that peer's mod report, while "peer name
                            // bare" only adds the peer.
                            if (parts.Length < 2 || parts[1] != "bare") SendModReport(parts[0]);
                            break;
                        // The peer's message is rest with the peer name cut off its front.
                        case "peersay": Report(StandInWorld.PeerSay(parts[0], rest.Substring(parts[0].Length).Trim()), line); break;
                        case "peerrpc": Report(PeerRpc(parts), line); break;
                        case "kill": Report(StandInWorld.Kill(rest), line); break;
                        case "pickup": Report(StandInWorld.Pickup(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1), line); break;
                        case "use": Report(StandInWorld.Use(rest), line); break;
                        case "build": Report(StandInWorld.Build(rest), line); break;
                        case "interact": Report(StandInWorld.Interact(rest == "alt"), line); break;
                        case "remove": Report(StandInWorld.Remove(), line); break;
                        case "hover": Report(StandInWorld.Hover(), line); break;
                        case "useitem": Report(StandInWorld.UseItem(rest), line); break;
                        case "goto": Report(StandInWorld.Goto(Seconds(parts[0]), Seconds(parts[1])), line); break;
                        case "biome":
                            // The biome applies within a radius of 100 around the local player, or
                            // around the origin when there is none; the biome name is matched
                            // case-insensitively.
                            StandInWorld.SetBiome(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero, 100f,
                                (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), rest, true));
                            break;
                        case "spawn": Report(StandInWorld.SpawnAt(parts[0], new Vector3(Seconds(parts[1]), Seconds(parts[2]), Seconds(parts[3]))), line); break;
                        case "location":
                            // The location's height comes from the ground height at the given x
                            // and z.
                            StandInWorld.AddLocation(parts[0], new Vector3(Seconds(parts[1]), StandInWorld.GroundHeight(Seconds(parts[1]), Seconds(parts[2])), Seconds(parts[2])));
                            break;
                        case "hurt": Report(StandInWorld.Hurt(Seconds(parts[0]), parts.Length > 1 ? parts[1] : "Boar"), line); break;
                        case "fish": Report(StandInWorld.CatchFish(rest), line); break;
                        case "sleep": Report(StandInWorld.Sleep(), line); break;
                        case "wake": StandInWorld.Wake(); break;
                        case "as": Report(StandInWorld.BecomePlayer(rest), line); break;
                        case "stat": StandInWorld.Stat(); break;
                        case "skip": StandInWorld.Skip(Seconds(rest)); break;
                        case "slay": Report(StandInWorld.Slay(rest), line); break;
                        // Set is only called with exactly two words; any other count is reported
                        // as a failure.
                        case "set": Report(parts.Length == 2 && StandInWorld.Set(parts[0], parts[1]), line); break;
                        case "relog": Report(StandInWorld.Relog(), line); break;
                        // Returns at once, skipping the Step that other verbs get.
                        case "quit": StandInWorld.Quit(); return 0;
                        default: System.Console.WriteLine("unknown input: " + line); break;
                    }
                    // Unknown verbs also reach this step, so every line that does not throw
                    // advances the loop once.
                    StandInLoop.Step();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("error: " + ex);
                }
            }
            StandInWorld.Quit();
            return 0;
        }

        /// <summary>
        /// Key names are matched case-insensitively; an unknown name throws, and the input loop
        /// catches it.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        // "LeftAlt+E": the keys pressed or held together.
        private static KeyCode[] Keys(string names) => Array.ConvertAll(names.Split('+'), Key);

        // "<text> [n]": the text, and n when the last word is a number (1 if not).
        private static string Text(string[] parts) => string.Join(" ", parts, 0, parts.Length - (Nth(parts, 0) > 0 ? 1 : 0));

        /// <summary>
        /// Nth counts the last word only when there are at least two words and it is a positive
        /// integer: "Chest 3" gives 3, and "3" alone gives none. Text asks for Nth with none set to
        /// 0, so it drops that last word only when it was counted.
        /// </summary>
        private static int Nth(string[] parts, int none = 1) => parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out int n) && n > 0 ? n : none;

        /// <summary>
        /// Also used for coordinates and amounts, always parsed with the invariant culture, so
        /// "1.5" reads the same under any locale.
        /// </summary>
        private static float Seconds(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // What this plug-in's client sends once its player is in the world: its mod guard's report of the loaded plug-ins.
        private static void SendModReport(string peer)
        {
            // The RPC name is read from a non-public static field of ModGuard through reflection.
            string rpc = (string)typeof(ModGuard).GetField("RPC_Report", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // All loaded plug-in GUIDs go as a single comma-joined string argument.
            StandInWorld.RpcFromPeer(peer, rpc, string.Join(",", ModGuard.LoadedPluginGuids()));
        }

        // peerrpc <name> <method> [p] <type>:<value>… (types l i f s b); with p the values go, in order, into one ZPackage.
        private static bool PeerRpc(string[] parts)
        {
            // An unknown peer returns false, which Report prints as "could not".
            if (StandInWorld.FindPeer(parts[0]) == null) return false;
            bool pack = parts.Length > 2 && parts[2] == "p";
            // Every word after the method name, or after "p", must be typed; for example, "peerrpc
            // bob Foo p i:3 s:hi" packs int 3 and then "hi" into one ZPackage.
            List<object> values = parts.Skip(pack ? 3 : 2).Select(Value).ToList();
            if (pack)
            {
                ZPackage pkg = new ZPackage();
                foreach (object v in values)
                    switch (v)
                    {
                        case long l: pkg.Write(l); break;
                        case int i: pkg.Write(i); break;
                        case float f: pkg.Write(f); break;
                        case bool b: pkg.Write(b); break;
                        default: pkg.Write((string)v); break;
                    }
                // In packed mode the RPC receives the package as its only argument.
                values = new List<object> { pkg };
            }
            StandInWorld.RpcFromPeer(parts[0], parts[1], values.ToArray());
            return true;
        }

        private static object Value(string typed)
        {
            // Everything after the first colon is the value, so "s:a:b" gives "a:b"; the type is
            // taken from the first character alone.
            string v = typed.Substring(typed.IndexOf(':') + 1);
            switch (typed[0])
            {
                case 'l': return long.Parse(v, CultureInfo.InvariantCulture);
                case 'i': return int.Parse(v, CultureInfo.InvariantCulture);
                case 'f': return float.Parse(v, CultureInfo.InvariantCulture);
                case 'b': return bool.Parse(v);
                case 's': return v;
                default: throw new FormatException("not <l|i|f|s|b>:<value>: " + typed);
            }
        }

        private static void Report(bool done, string line)
        {
            // Only failures are printed; success is silent.
            if (!done) System.Console.WriteLine("could not: " + line);
        }
    }
}
