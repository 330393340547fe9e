using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriVan.Tests
{
    /// <summary>
    /// Boots the plug-in once per test run the way the host does (stand-in world, BepInEx's
    /// AddComponent, the game's start calls) and records everything printed.
    /// </summary>
    public static class World
    {
        private static readonly StringBuilder s_out = new StringBuilder();
        private static bool s_booted;

        public static string ConfigDir { get; private set; }

        public static void Boot()
        {
            if (s_booted) return;
            s_booted = true;
            ConfigDir = Path.Combine(Path.GetTempPath(), "renrivan-tests-" + Guid.NewGuid().ToString("N"));
            System.Console.SetOut(new Tee(System.Console.Out, s_out));
            GameHost.LocalEndpoints.Write(ConfigDir);
            StandInWorld.Setup(ConfigDir, false);
            new GameObject("BepInEx_Manager").AddComponent<RenriVanPlugin>();
            StandInWorld.StartGame();
            StandInLoop.Step();
        }

        /// <summary>Everything printed so far; pass Mark() to read only what came after it.</summary>
        public static string Output(int from = 0)
        {
            lock (s_out) return s_out.ToString(from, s_out.Length - from);
        }

        public static int Mark()
        {
            lock (s_out) return s_out.Length;
        }

        /// <summary>Runs a console line as the host's `cmd` does and returns what it printed.</summary>
        public static string Run(string line)
        {
            int mark = Mark();
            StandInWorld.Command(line);
            return Output(mark);
        }

        /// <summary>Runs a cheat command line with devcommands on, then puts the switch back.</summary>
        public static string Cheat(string line)
        {
            bool was = Terminal.m_cheat;
            if (!was) StandInWorld.Command("devcommands");
            try { return Run(line); }
            finally { if (!was) StandInWorld.Command("devcommands"); }
        }

        /// <summary>
        /// The player kills a creature that resists slash in two hits: the first looks lethal
        /// before the resistance halves it, the second kills.
        /// </summary>
        public static void KillThroughResistance(string prefab)
        {
            Player me = Player.m_localPlayer;
            Character c = StandInWorld.Spawn(prefab, me.transform.position + me.transform.forward * 3f).GetComponent<Character>();
            var resist = ScriptableObject.CreateInstance<SE_Stats>();
            resist.name = "test_resist_slash";
            resist.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant });
            c.GetSEMan().AddStatusEffect(resist);
            StandInLoop.Step();
            for (int i = 0; i < 2; i++)
            {
                var hit = new HitData();
                hit.m_damage.m_slash = c.GetMaxHealth();
                hit.SetAttacker(me);
                c.Damage(hit);
            }
            Assert.True(c.IsDead());
            StandInLoop.Step();
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _copy;
            public Tee(TextWriter inner, StringBuilder copy) { _inner = inner; _copy = copy; }
            public override Encoding Encoding => _inner.Encoding;
            public override void Write(char value) { lock (_copy) _copy.Append(value); _inner.Write(value); }
            public override void Write(string value) { lock (_copy) _copy.Append(value); _inner.Write(value); }
            public override void WriteLine(string value) { lock (_copy) _copy.Append(value).Append('\n'); _inner.WriteLine(value); }
        }
    }
}
