using System.Linq;
using System.Reflection;
using Berserkir;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    public class BerserkirTests
    {
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Reflection on the HUD's private _data field, so tests can read and replace the live rage
        /// state; if GetField finds no such field it gives null, and every use of it then fails.
        /// </summary>
        private static readonly FieldInfo DataField = typeof(BerserkHUD).GetField("_data", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The HUD's live rage state.</summary>
        private static BerserkData Data() => (BerserkData)DataField.GetValue(BerserkHUD.Instance);

        /// <summary>What is saved on the character.</summary>
        private static BerserkData Saved() => JsonUtility.FromJson<BerserkData>(Me.m_customData["Berserkir_v1"]);

        /// <summary>Puts the character in a given rage state, as if loaded from the save.</summary>
        private static void SetRage(float progress = 0f, int checkpoint = 0, bool unlocked = false, int charges = 0)
        {
            // A fresh object replaces the HUD's state, and Save writes that same object to the
            // character, so Data() and Saved() agree right after the call; the defaults give a
            // locked, empty bar with no charges.
            var d = new BerserkData { RageProgress = progress, RageCheckpoint = checkpoint, IsUnlocked = unlocked, ZerkCharges = charges };
            DataField.SetValue(BerserkHUD.Instance, d);
            d.Save(Me);
        }

        /// <summary>
        /// Holds Q and E together for the given loop time. The finally releases both keys even if
        /// the run throws, and one more Step lets the release be handled, so a later call starts
        /// from released keys.
        /// </summary>
        private static void HoldQE(float seconds)
        {
            Input.StandInHold(KeyCode.Q, true);
            Input.StandInHold(KeyCode.E, true);
            try { StandInLoop.Run(seconds); }
            finally
            {
                Input.StandInHold(KeyCode.Q, false);
                Input.StandInHold(KeyCode.E, false);
                StandInLoop.Step();
            }
        }

        private static bool Has(int hash) => Me.GetSEMan().HaveStatusEffect(hash);

        /// <summary>
        /// Berserk is removed and a step is run before fatigue is removed, so fatigue that appears
        /// as the rage ends within that step is cleared too; the rage then goes back to zero,
        /// locked, with no charges.
        /// </summary>
        private static void Reset()
        {
            if (Has(SE_Berserk.EffectHash)) { Me.GetSEMan().RemoveStatusEffect(SE_Berserk.EffectHash); StandInLoop.Step(); }
            Me.GetSEMan().RemoveStatusEffect(SE_Fatigue.EffectHash, true);
            SetRage();
            StandInLoop.Step();
        }

        /// <summary>
        /// The devcommands command toggles cheats, so it is sent only when the current state
        /// differs from the one wanted; a call with the current state does nothing.
        /// </summary>
        private static void Devcommands(bool on)
        {
            if (Terminal.m_cheat != on) StandInWorld.Command("devcommands");
        }

        [Fact]
        public void FillCommandUnlocksRageWithFiveCharges()
        {
            World.Boot();
            // The cheat state before the test, restored in finally so later tests see it
            // unchanged.
            bool cheats = Terminal.m_cheat;
            Reset();
            try
            {
                Devcommands(true);
                int mark = World.Mark();
                StandInWorld.Command("berserkir_fill");
                Assert.Contains("Berserkir: all bars filled — RAGE READY!", World.Output(mark));

                // A full fill, read back from the save rather than the HUD: bar at 100, checkpoint
                // 5 (one per 20 points) and five charges.
                var saved = Saved();
                Assert.True(saved.IsUnlocked);
                Assert.Equal(5, saved.ZerkCharges);
                Assert.Equal(100f, saved.RageProgress);
                Assert.Equal(5, saved.RageCheckpoint);
            }
            finally { Devcommands(cheats); Reset(); }
        }

        [Fact]
        public void HoldingQAndEForASecondUnleashesBerserkir()
        {
            World.Boot();
            Reset();
            try
            {
                SetRage(100f, 5, true, 5);
                int mark = World.Mark();
                // Half a second is not enough. The keys are released between calls, so the 1.1 s
                // hold must pass the threshold on its own.
                HoldQE(0.5f);
                Assert.False(Has(SE_Berserk.EffectHash));
                HoldQE(1.1f);

                Assert.True(Has(SE_Berserk.EffectHash));
                Assert.True(BerserkHUD.Instance.IsBerserking);
                // Starting the rage spends all five charges, and the save shows it at once.
                Assert.Equal(0, Saved().ZerkCharges);
                Assert.Contains(StandInWorld.PlayerName + " has entered Berserkir state!", World.Output(mark));
            }
            finally { Reset(); }
        }

        [Fact]
        public void RageWillNotStartShortOfChargesOrWhileFatigued()
        {
            World.Boot();
            Reset();
            try
            {
                // Four charges is one short of the five a rage needs, so the hold does nothing.
                SetRage(100f, 5, true, 4);
                HoldQE(1.2f);
                Assert.False(Has(SE_Berserk.EffectHash));

                SetRage(100f, 5, true, 5);
                // With five charges, fatigue alone now blocks the start; no charge is spent and
                // the refusal is printed.
                SE_Fatigue.ApplyFatigue(Me);
                int mark = World.Mark();
                HoldQE(1.2f);
                Assert.False(Has(SE_Berserk.EffectHash));
                Assert.Equal(5, Data().ZerkCharges);
                Assert.Contains("You are too exhausted to rage...", World.Output(mark));
            }
            finally { Reset(); }
        }

        [Fact]
        public void RageLastsSixtySecondsThenFatigueTriplesStagger()
        {
            World.Boot();
            Reset();
            try
            {
                SetRage(100f, 5, true, 5);
                HoldQE(1.1f);
                Assert.True(Has(SE_Berserk.EffectHash));
                // The 1.1 s hold plus 55 s is about 56 s, still inside the rage; 6 s more passes
                // 60 s and ends it.
                StandInLoop.Run(55f);
                Assert.True(BerserkHUD.Instance.IsBerserking);
                StandInLoop.Run(6f);

                Assert.False(BerserkHUD.Instance.IsBerserking);
                Assert.False(Has(SE_Berserk.EffectHash));
                Assert.True(SE_Fatigue.HasFatigue(Me));

                // A default hit on the fatigued player leaves with its stagger multiplier at 3.
                var hit = new HitData();
                Me.Damage(hit);
                Assert.Equal(3f, hit.m_staggerMultiplier);
            }
            finally { Reset(); }
        }

        [Fact]
        public void AnotherPlayersBerserkirReleasesNoNovaWhenTheLocalCirclesFade()
        {
            World.Boot();
            Reset();
            StandInWorld.AddPeer("Skald");
            Player skald = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Skald");
            // The boar stands 2 m from the peer player, in reach of anything centred on it.
            Character boar = StandInWorld.Spawn("Boar", skald.transform.position + new Vector3(0f, 0f, 2f)).GetComponent<Character>();
            try
            {
                // The peer carries the berserk effect with no rage of its own on this machine; the
                // local rage then runs 12 s of loop time, and the boar must stay at full health.
                skald.GetSEMan().AddStatusEffect(SE_Berserk.EffectHash);
                SetRage(100f, 5, true, 5);
                HoldQE(1.1f);
                StandInLoop.Run(12f);
                Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
            }
            finally
            {
                // Cleanup undoes setup in reverse: the peer's effect, the boar, the peer, then the
                // local state.
                skald.GetSEMan().RemoveStatusEffect(SE_Berserk.EffectHash, true);
                Object.Destroy(boar.gameObject);
                StandInWorld.RemovePeer("Skald");
                Reset();
            }
        }

        [Fact]
        public void KillsBuildRageToCheckpointsAndUnlockAtHundred()
        {
            World.Boot();
            Reset();
            try
            {
                // A boar kill adds 2 points: 18.5 becomes 20.5, which crosses 20 and sets
                // checkpoint 1.
                SetRage(18.5f);
                StandInWorld.Kill("Boar");
                Assert.Equal(20.5f, Saved().RageProgress, 2);
                Assert.Equal(1, Saved().RageCheckpoint);
                // A resisted hit that only looked lethal, then the kill: counted once.
                World.KillThroughResistance("Boar");
                // Only 2 more points (20.5 to 22.5), not 4.
                Assert.Equal(22.5f, Saved().RageProgress, 2);

                // Out of combat the rage drains, but never below the last checkpoint.
                SetRage(21f, 1);
                // From 21 with checkpoint 1: after 7 s the bar has drained below 21 but not under
                // 20; after 15 s more it rests at exactly 20.
                StandInLoop.Run(7f);
                Assert.InRange(Data().RageProgress, 20f, 20.99f);
                StandInLoop.Run(15f);
                Assert.Equal(20f, Data().RageProgress);

                // 99 + 2 passes 100, which unlocks the rage and grants five charges.
                SetRage(99f, 4);
                StandInWorld.Kill("Boar");
                Assert.True(Saved().IsUnlocked);
                Assert.Equal(5, Saved().ZerkCharges);
            }
            finally { Reset(); }
        }

        [Fact]
        public void RefillPotionRefillsOnlyOnceUnlocked()
        {
            World.Boot();
            Reset();
            var inv = Me.GetInventory();
            try
            {
                Assert.True(StandInWorld.Pickup(BerserkRefillPotion.PrefabName, 2));
                var potion = inv.GetAllItems().First(i => i.m_shared.m_name == BerserkRefillPotion.SharedName);

                int mark = World.Mark();
                Me.UseItem(inv, potion, true);
                Assert.Contains("You have not unlocked Berserkir mode yet!", World.Output(mark));
                // A refused use takes no potion.
                Assert.Equal(2, potion.m_stack);

                // Unlocked with no charges: one use refills all five and takes one potion.
                SetRage(100f, 5, true, 0);
                mark = World.Mark();
                Me.UseItem(inv, potion, true);
                Assert.Contains("RAGE REFILLED!", World.Output(mark));
                Assert.Equal(5, Saved().ZerkCharges);
                Assert.Equal(1, potion.m_stack);
            }
            finally
            {
                // ToList takes a copy, so items can be removed while going over them.
                foreach (var it in inv.GetAllItems().Where(i => i.m_shared.m_name == BerserkRefillPotion.SharedName).ToList()) inv.RemoveItem(it);
                Reset();
            }
        }

        /// <summary>
        /// Besides a plain spawn, the boar gets a collider and the character layer, so a search for
        /// nearby characters by collider and layer can find it as a neighbour.
        /// </summary>
        private static Character SpawnBoar(Vector3 pos)
        {
            GameObject go = StandInWorld.Spawn("Boar", pos);
            go.AddComponent<Collider>();
            go.layer = LayerMask.NameToLayer("character");
            return go.GetComponent<Character>();
        }

        private static void Hit(Character target, float slash, float fire)
        {
            // The hit lands at the target's own position and names the local player as attacker.
            var hit = new HitData { m_point = target.transform.position };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(Me);
            target.Damage(hit);
        }

        [Fact]
        public void BerserkHitsDoubleSplashOntoNeighboursAndBreakObjectsFaster()
        {
            World.Boot();
            Reset();
            Vector3 at = Me.transform.position + new Vector3(30f, 0f, 0f);
            Character target = SpawnBoar(at);
            Character neighbour = SpawnBoar(at + new Vector3(1f, 0f, 0f));
            Destructible barrel = null;
            try
            {
                // Outside rage, 5 slash takes a 50-health boar to 45 and leaves the neighbour
                // untouched.
                Hit(target, 5f, 0f);
                Assert.Equal(45f, target.GetHealth());
                Assert.Equal(50f, neighbour.GetHealth());

                SetRage(100f, 5, true, 5);
                HoldQE(1.1f);
                Assert.True(BerserkHUD.Instance.IsBerserking);
                Hit(target, 5f, 2f);
                // (5 slash + 2 fire) doubled on the target; 35 % of the doubled slash on the neighbour.
                Assert.Equal(31f, target.GetHealth());
                Assert.Equal(46.5f, neighbour.GetHealth(), 3);

                // Barrels and rocks: physical damage doubles, fire does not.
                barrel = new GameObject("BerserkTestBarrel").AddComponent<Destructible>();
                barrel.m_health = 100f;
                var hit = new HitData();
                hit.m_damage.m_slash = 5f;
                hit.m_damage.m_fire = 2f;
                hit.SetAttacker(Me);
                barrel.Damage(hit);
                // 10 doubled slash plus 2 plain fire: 100 − 12 = 88.
                Assert.Equal(88f, barrel.m_health);
            }
            finally
            {
                // Each object is destroyed only if it was created, so a failure early in the test
                // still cleans up.
                if (barrel != null) Object.Destroy(barrel.gameObject);
                foreach (var c in new[] { target, neighbour }) if (c != null) Object.Destroy(c.gameObject);
                Reset();
            }
        }
    }
}
