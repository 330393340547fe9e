// The host's part: starts the plug-in the way the game does (stand-in world, BepInEx's AddComponent,
// the game's own start calls), then plays one input line at a time. See README.md.
using System;
using System.Globalization;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool dedicated = Array.IndexOf(args, "--server") >= 0;
            string configDir = "run";
            foreach (string a in args) if (!a.StartsWith("--")) { configDir = a; break; }

            configDir = System.IO.Path.GetFullPath(configDir);
            LocalEndpoints.Write(configDir);
            StandInWorld.Setup(configDir, dedicated);
            new GameObject("BepInEx_Manager").AddComponent<RenriVan.RenriVanPlugin>();
            StandInWorld.StartGame();
            StandInLoop.Step();

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                int sp = line.IndexOf(' ');
                string verb = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (verb)
                    {
                        case "say": StandInWorld.Say(rest); break;
                        case "cmd": StandInWorld.Command(rest); break;
                        case "key": foreach (var k in Keys(rest)) Input.StandInPress(k); break;
                        case "hold":
                            foreach (var k in Keys(parts[0])) Input.StandInHold(k, true);
                            StandInLoop.Run(Seconds(parts[1]));
                            foreach (var k in Keys(parts[0])) Input.StandInHold(k, false);
                            break;
                        case "click": Report(StandInScreen.Click(Text(parts), Nth(parts)), line); break;
                        case "show": foreach (var s in StandInScreen.Read()) System.Console.WriteLine(s); break;
                        case "hover" when rest.Length > 0: Report(StandInScreen.Hover(Text(parts), Nth(parts)), line); break;
                        case "type": Report(StandInScreen.Type(rest), line); break;
                        case "mouse": StandInScreen.MoveMouse(new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture))); break;
                        case "mouseclick": StandInScreen.MouseClick(int.Parse(rest)); break;
                        case "wait": StandInLoop.Run(Seconds(rest)); break;
                        case "peer": StandInWorld.AddPeer(rest); break;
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
                            StandInWorld.SetBiome(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero, 100f,
                                (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), rest, true));
                            break;
                        case "spawn": Report(StandInWorld.SpawnAt(parts[0], new Vector3(Seconds(parts[1]), Seconds(parts[2]), Seconds(parts[3]))), line); break;
                        case "location":
                            StandInWorld.AddLocation(parts[0], new Vector3(Seconds(parts[1]), StandInWorld.GroundHeight(Seconds(parts[1]), Seconds(parts[2])), Seconds(parts[2])));
                            break;
                        case "hurt": Report(StandInWorld.Hurt(Seconds(parts[0]), parts.Length > 1 ? parts[1] : "Boar"), line); break;
                        case "fish": Report(StandInWorld.CatchFish(rest), line); break;
                        case "sleep": Report(StandInWorld.Sleep(), line); break;
                        case "wake": StandInWorld.Wake(); break;
                        case "as": Report(StandInWorld.BecomePlayer(rest), line); break;
                        case "stat": StandInWorld.Stat(); break;
                        case "skip": StandInWorld.Skip(Seconds(rest)); break;
                        case "quit": StandInWorld.Quit(); return 0;
                        default: System.Console.WriteLine("unknown input: " + line); break;
                    }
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

        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        // "LeftAlt+E": the keys pressed or held together.
        private static KeyCode[] Keys(string names) => Array.ConvertAll(names.Split('+'), Key);

        // "<text> [n]": the text, and n when the last word is a number (1 if not).
        private static string Text(string[] parts) => string.Join(" ", parts, 0, parts.Length - (Nth(parts, 0) > 0 ? 1 : 0));

        private static int Nth(string[] parts, int none = 1) => parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out int n) && n > 0 ? n : none;

        private static float Seconds(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Report(bool done, string line)
        {
            if (!done) System.Console.WriteLine("could not: " + line);
        }
    }
}
