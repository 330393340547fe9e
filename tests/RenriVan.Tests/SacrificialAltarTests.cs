/*
 * Drives the sacrificial altar along the paths a player uses. Using the altar piece opens AltarUI,
 * button presses offer trophies and sacrifice them, and Odin's replies are read from console
 * output between World.Mark and World.Output. Tests that count items first clear trophies and
 * Favor so counts start from zero. Cleanup then closes the window, destroys active altars, the
 * wave runner and tagged event creatures, and clears the inventory again. Odin's dialogue tiers
 * and the rare-reward table are read by reflection, so the assertions follow whatever those tables
 * hold. The last test calls SacrificeManager.CalculateReward directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AuroraSacrificialAltar;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    public class SacrificialAltarTests
    {
        private static Inventory Inv => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Adds up the stacks of items whose drop prefab has this name. Items without a drop prefab
        /// are skipped, and a result of 0 means the player has none.
        /// </summary>
        private static int Count(string prefab) =>
            Inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static void ClearTrophiesAndFavor()
        {
            // ToList copies the items before any are removed, so the loop does not change the
            // collection it is walking.
            foreach (var it in Inv.GetAllItems().ToList())
                if (it.m_dropPrefab != null && (it.m_dropPrefab.name.StartsWith("Trophy") || it.m_dropPrefab.name == "Favor"))
                    Inv.RemoveItem(it);
        }

        private static void Press(string button)
        {
            // Each press is followed by one loop step so the UI handles it before the next
            // assertion or press.
            GUI.StandInPressButton(button);
            StandInLoop.Step();
        }

        /// <summary>Opens the altar the way the player does: uses the altar piece.</summary>
        private static void OpenAltar()
        {
            Assert.True(StandInWorld.Use(AltarPiece.PrefabName));
            Assert.True(AltarUI.IsAltarOpen());
        }

        /// <summary>Offers every trophy of that kind, one button press each, as the window lists them.</summary>
        private static void OfferAll(string trophy)
        {
            // The button label carries the count still held, so each press must use the current
            // value. With 2 boars, the labels pressed are "Offer TrophyBoar (2)" and then "(1)".
            for (int left = Count(trophy); left > 0; left--) Press($"Offer {trophy} ({left})");
        }

        private static void Cleanup()
        {
            // The window is closed first, because while it is open the player is held.
            if (AltarUI.IsAltarOpen()) AltarUI.Instance.Close();
            foreach (var altar in Object.FindObjectsOfType<AltarPiece>())
                if (altar.gameObject.activeInHierarchy) Object.Destroy(altar.gameObject);
            // The altar's creature wave belongs to the offering just made; end it with the test.
            var runner = typeof(RenriVan.Episode3.Altar.AltarEvent).Assembly.GetType("RenriVan.Episode3.Altar.AltarWaveRunner");
            foreach (var o in Object.FindObjectsOfType(runner)) Object.Destroy(((Component)o).gameObject);
            // Event creatures carry "aurora_altar_event" set to "1" in their ZDO. The
            // null-conditional chain skips characters without a ZNetView or ZDO.
            foreach (var c in Object.FindObjectsOfType<Character>())
                if (c.GetComponent<ZNetView>()?.GetZDO()?.GetString("aurora_altar_event", "") == "1") Object.Destroy(c.gameObject);
            ClearTrophiesAndFavor();
            StandInLoop.Step();
        }

        /// <summary>
        /// Returns a non-public static string array of OdinDialogue, such as SmallLines or
        /// BossLines, so a test can accept any line from a tier.
        /// </summary>
        private static string[] Lines(string field) =>
            (string[])typeof(OdinDialogue).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void OfferingTrophiesAtTheAltarGivesFavorAndWakesTheAltar()
        {
            World.Boot();
            ClearTrophiesAndFavor();
            try
            {
                // The altar must be in the Hammer's build-piece table, which is how a player gets
                // to place it.
                var hammerTable = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
                Assert.Contains(ZNetScene.instance.GetPrefab(AltarPiece.PrefabName), hammerTable);

                StandInWorld.Pickup("TrophyBoar", 2);
                StandInWorld.Pickup("TrophyNeck", 1);
                OpenAltar();

                OfferAll("TrophyBoar");
                OfferAll("TrophyNeck");
                Press("Sacrifice");
                Assert.Equal(0, Count("TrophyBoar"));
                Assert.Equal(0, Count("TrophyNeck"));

                int mark = World.Mark();
                // 1.6 seconds of loop time lets the reward and Odin's speech be printed after the
                // sacrifice.
                StandInLoop.Run(1.6f);
                string said = World.Output(mark);

                // Boar 1 + Boar 1 + Neck 2 favor.
                Assert.Equal(4, Count("Favor"));
                Assert.Contains("Odin grants you 4 Odin's Favor.", said);
                Assert.Contains(Lines("SmallLines"), line => said.Contains(line));
                // The altar may or may not raise a wave, so either message passes. If neither
                // appears, the captured output is shown in the failure.
                Assert.True(said.Contains("The altar stirs!") || said.Contains("nothing rises"), said);

                Press("Close");
                Assert.False(AltarUI.IsAltarOpen());
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void ABuiltAltarIsActiveWithItsNetworkObject()
        {
            World.Boot();
            try
            {
                // Build places the piece as a player would. Single then requires exactly one
                // active altar, and that altar must have a ZDO.
                Assert.True(StandInWorld.Build(AltarPiece.PrefabName));
                AltarPiece altar = Object.FindObjectsOfType<AltarPiece>().Single(a => a.gameObject.activeInHierarchy);
                Assert.NotNull(altar.GetComponent<ZNetView>().GetZDO());
            }
            finally { Cleanup(); }
        }

        /// <summary>
        /// Each row pairs an offering with the dialogue tier Odin must answer from: 4 boars give a
        /// medium line, 11 boars a large one, and one boss trophy a boss line.
        /// </summary>
        [Theory]
        [InlineData("TrophyBoar", 4, "MediumLines")]
        [InlineData("TrophyBoar", 11, "LargeLines")]
        [InlineData("TrophyEikthyr", 1, "BossLines")]
        public void OdinSpeaksByTheSizeOfTheOffering(string trophy, int count, string tier)
        {
            World.Boot();
            ClearTrophiesAndFavor();
            try
            {
                StandInWorld.Pickup(trophy, count);
                OpenAltar();
                OfferAll(trophy);
                Press("Sacrifice");
                int mark = World.Mark();
                StandInLoop.Run(1.6f);
                string said = World.Output(mark);
                Assert.Contains(Lines(tier), line => said.Contains(line));
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void WhileTheWindowIsOpenThePlayerIsHeldAndEscapeClosesIt()
        {
            World.Boot();
            try
            {
                OpenAltar();
                // TakeInput is non-public. It returns false while the altar window holds the
                // player and true again once Escape closes it.
                var takeInput = typeof(Player).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.False((bool)takeInput.Invoke(Player.m_localPlayer, null));

                Input.StandInPress(KeyCode.Escape);
                StandInLoop.Step();
                Assert.False(AltarUI.IsAltarOpen());
                Assert.True((bool)takeInput.Invoke(Player.m_localPlayer, null));
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void BossOfferingsPayFavorOrARareRewardScaledByTrophiesAndBosses()
        {
            World.Boot();
            // RareRewards is a private static array of named tuples. Casting to the same tuple
            // shape and keying by prefab name lets the loop look up each roll's bounds.
            var rare = ((System.Array)typeof(SacrificeManager).GetField("RareRewards", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                .Cast<(string PrefabName, string DisplayName, int MinAmount, int MaxAmount)>()
                .ToDictionary(r => r.PrefabName);

            // Without a boss the reward is always the favor sum.
            var plain = SacrificeManager.CalculateReward(new List<string> { "TrophyBoar", "TrophyDraugr", "TrophyUnknownBeast" });
            Assert.Equal("Favor", plain.PrefabName);
            // Boar 1, Draugr 6 and an unlisted trophy 3 add up to 10, so an unknown kind still
            // pays.
            Assert.Equal(1 + 6 + 3, plain.Amount);
            // An empty offering yields null rather than a zero reward.
            Assert.Null(SacrificeManager.CalculateReward(new List<string>()));

            // Two bosses among three trophies: favor 10+30+1, or a rare roll × 1.2 (trophies) × 3 (bosses).
            var offering = new List<string> { "TrophyEikthyr", "TrophyTheElder", "TrophyBoar" };
            // 200 rolls give the random choice many chances to take either branch, and each result
            // is checked against the branch it took.
            for (int i = 0; i < 200; i++)
            {
                var reward = SacrificeManager.CalculateReward(offering);
                if (reward.PrefabName == "Favor") { Assert.Equal(41, reward.Amount); continue; }
                var r = rare[reward.PrefabName];
                // The amount must be a multiple of 3, which shows the boss factor is applied after
                // rounding.
                Assert.Equal(0, reward.Amount % 3);
                // For a rare entry with MinAmount 5 and MaxAmount 10, the allowed range is
                // RoundToInt(6) × 3 = 18 to RoundToInt(12) × 3 = 36.
                Assert.InRange(reward.Amount, Mathf.RoundToInt(r.MinAmount * 1.2f) * 3, Mathf.RoundToInt(r.MaxAmount * 1.2f) * 3);
            }
        }
    }
}
