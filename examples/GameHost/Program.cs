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
                        case "key": Input.StandInPress(Key(rest)); break;
                        case "hold":
                            Input.StandInHold(Key(parts[0]), true);
                            StandInLoop.Run(Seconds(parts[1]));
                            Input.StandInHold(Key(parts[0]), false);
                            break;
                        case "wait": StandInLoop.Run(Seconds(rest)); break;
                        case "peer": StandInWorld.AddPeer(rest); break;
                        case "kill": Report(StandInWorld.Kill(rest), line); break;
                        case "pickup": Report(StandInWorld.Pickup(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1), line); break;
                        case "use": Report(StandInWorld.Use(rest), line); break;
                        case "build": Report(StandInWorld.Build(rest), line); break;
                        case "relog": Report(StandInWorld.Relog(), line); break;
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

        private static float Seconds(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Report(bool done, string line)
        {
            if (!done) System.Console.WriteLine("could not: " + line);
        }
    }
}
