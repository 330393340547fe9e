using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.UI;

namespace RenriVan.Episode3.Loot
{
    /// <summary>
    /// End-game loot: every Aurora skill-tree milestone (every 5 levels) unlocks one more
    /// biome's gear into a shared "biome loot" drop pool. Killing a hostile creature gives a
    /// chance to drop one of the unlocked biomes' gear (rolled evenly across unlocked biomes).
    ///
    /// Unlock mapping: tier 5 -> Meadows, 10 -> Black Forest, 15 -> Swamp, 20 -> Mountain,
    /// 25 -> Plains, 30 -> Mistlands, 35 -> Ashlands.
    /// </summary>
    public static class BiomeLoot
    {
        /// <summary>
        /// Gear holds item prefab names resolved through ObjectDB at drop time. A name that doesn't
        /// resolve is only skipped by the retry loop in BiomeLootDrops.
        /// </summary>
        public class Biome
        {
            public string Name;
            public Color Glow;
            public string[] Gear;
        }

        /// <summary>Biome drop gear, one entry per tier bracket (5T..35T => tiers 1..7).</summary>
        public static readonly Biome[] Biomes =
        {
            new Biome { Name = "MEADOWS", Glow = new Color(0.36f, 0.9f, 0.36f), Gear = new[] {
                "ArmorLeatherChest","ArmorLeatherLegs","HelmetLeather","CapeDeerHide",
                "SwordBronze","AxeBronze","MaceBronze","SpearFlint","ShieldWood","BowFineWood","KnifeChitin" } },
            new Biome { Name = "BLACK FOREST", Glow = new Color(0.2f, 0.62f, 0.36f), Gear = new[] {
                "ArmorTrollLeatherChest","ArmorTrollLeatherLegs","HelmetTrollLeather","ArmorBronzeChest","ArmorBronzeLegs","HelmetBronze",
                "AtgeirBronze","SwordBronze","ShieldBronzeBuckler","BowFineWood","PickaxeBronze" } },
            new Biome { Name = "SWAMP", Glow = new Color(0.55f, 0.48f, 0.18f), Gear = new[] {
                "ArmorIronChest","ArmorIronLegs","HelmetIron","ArmorRootChest","ArmorRootLegs","HelmetRoot",
                "SwordIron","MaceIron","Battleaxe","IronSledge","ShieldIronTower","ShieldBanded","BowHuntsman" } },
            new Biome { Name = "MOUNTAIN", Glow = new Color(0.66f, 0.85f, 1f), Gear = new[] {
                "ArmorWolfChest","ArmorWolfLegs","HelmetDrake","CapeWolf",
                "SwordSilver","MaceSilver","SpearWolfFang","FistFenrirClaw","ShieldSilver","BowDraugrFang" } },
            new Biome { Name = "PLAINS", Glow = new Color(0.91f, 0.76f, 0.29f), Gear = new[] {
                "ArmorPaddedCuirass","ArmorPaddedGreaves","HelmetPadded","CapeLox",
                "SwordBlackmetal","MaceNeedle","AtgeirBlackmetal","KnifeBlackMetal","ShieldBlackmetal","ShieldBlackmetalTower","CrossbowArbalest" } },
            new Biome { Name = "MISTLANDS", Glow = new Color(0.61f, 0.5f, 0.82f), Gear = new[] {
                "ArmorCarapaceChest","ArmorCarapaceLegs","HelmetCarapace","CapeFeather",
                "THSwordKrom","SwordMistwalker","AtgeirHimminAfl","SledgeDemolisher","SpearCarapace",
                "KnifeSkollAndHati","ShieldCarapace","ShieldCarapaceBuckler","BowSpineSnap","StaffFireball" } },
            new Biome { Name = "ASHLANDS", Glow = new Color(1f, 0.33f, 0.13f), Gear = new[] {
                "ArmorFlametalChest","ArmorFlametalLegs","HelmetFlametal","ArmorMageChest_Ashlands","ArmorMageLegs_Ashlands",
                "THSwordSlayer","AxeBerzerkr","SpearSplitner","MaceEldner","StaffGreenRoots","StaffRedTroll",
                "ShieldFlametal","CrossbowRipper" } },
        };

        /// <summary>
        /// Levels per milestone; UnlockedCount and MilestoneTier both derive from it, so changing
        /// it moves every unlock point.
        /// </summary>
        public const int TierStep = 5;

        /// <summary>
        /// Integer division floors, then clamps to the table size. Tier 14 gives 2 (Meadows and
        /// Black Forest), tier 4 gives 0, and tier 50 gives 7.
        /// </summary>
        public static int UnlockedCount(int tier) =>
            Mathf.Clamp(tier / TierStep, 0, Biomes.Length);

        /// <summary>
        /// Inverse of UnlockedCount for a zero-based index. Index 0 gives 5 and index 6 gives 35.
        /// </summary>
        public static int MilestoneTier(int biomeIndex) => (biomeIndex + 1) * TierStep;
    }

    /// <summary>
    /// When a new biome unlocks: show an unlock banner in the biome's colour and record the
    /// reached unlock tier on the profile.
    /// </summary>
    public class BiomeLootClient : MonoBehaviour
    {
        private float _t;
        private void Update()
        {
            var local = Player.m_localPlayer;
            if (local == null) return;
            _t += Time.deltaTime;
            // Milestone checks run at most every 1.5 seconds rather than every frame.
            if (_t < 1.5f) return;
            _t = 0f;
            var profile = CapitalApi.LocalProfile;
            if (profile == null) return;
            var cap = SkillTreeApi.Level(profile);
            var nowUnlocked = BiomeLoot.UnlockedCount(cap);
            // The profile stores the unlock tier, not the count, so dividing by TierStep recovers
            // the number of biomes already announced.
            var prev = Mathf.Clamp(profile.LootUnlockTier / BiomeLoot.TierStep, 0, BiomeLoot.Biomes.Length);
            // No banner appears if the level dropped or didn't change. The stored tier is never
            // lowered here.
            if (nowUnlocked <= prev) return;
            // Several milestones crossed at once, such as loading a profile at tier 20 with 5
            // stored, show one banner per newly unlocked biome, in table order.
            for (int i = prev; i < nowUnlocked; i++)
            {
                var b = BiomeLoot.Biomes[i];
                BiomeUnlockBanner.Show(b.Name + " LOOT UNLOCKED", b.Glow);
            }
            // This is stored as a tier (count × TierStep) to match how it is read back above. For
            // example, 3 unlocked biomes are saved as 15.
            profile.LootUnlockTier = nowUnlocked * BiomeLoot.TierStep;
            Episode3Manager.Instance?.MarkDirty();
        }
    }

    /// <summary>
    /// On death of a hostile, untamed creature, roll the biome-loot chance and spawn one random
    /// unlocked-biome gear item, possibly enchanted.
    /// 6% for bosses, 1% for other creatures.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    public static class BiomeLootDrops
    {
        private const string EnchantKey = "kg.ValheimEnchantmentSystem.Enchantment_Core+Enchanted";
        private static readonly System.Random Rng = new System.Random();

        private static void Postfix(CharacterDrop __instance)
        {
            try
            {
                if (__instance == null) return;
                var z = __instance.GetComponent<ZNetView>();
                // Only the owner of the dying creature's network object rolls, so one kill makes
                // at most one roll across connected clients.
                if (z == null || !z.IsValid() || !z.IsOwner()) return;

                var ch = __instance.GetComponent<Character>();
                if (ch == null) return;
                if (ch.IsTamed()) return;
                // Tamed animals and player-faction characters never drop biome loot.
                if (ch.GetFaction() == Character.Faction.Players) return;

                // The roll uses the local player's profile level, not the killer's, so the pool
                // depends on whoever owns the creature.
                var profile = CapitalApi.LocalProfile;
                if (profile == null) return;
                var cap = SkillTreeApi.Level(profile);
                var unlocked = BiomeLoot.UnlockedCount(cap);
                if (unlocked <= 0) return;

                // 6% for bosses, 1% for everything else.
                double chance = ch.IsBoss() ? 0.06 : 0.01;
                // NextDouble is in [0,1), so a boss drops when the value is below 0.06, which is
                // 6% of kills.
                if (Rng.NextDouble() >= chance) return;

                // Every unlocked biome has equal weight regardless of gear count. With 3 unlocked,
                // each biome has a 1/3 chance.
                var pick = Rng.Next(unlocked);
                var biome = BiomeLoot.Biomes[pick];
                GameObject prefab = null;
                // Up to 6 random picks within the chosen biome allow for names missing from
                // ObjectDB. If all 6 miss, nothing drops.
                for (int a = 0; a < 6 && prefab == null; a++)
                {
                    var gear = biome.Gear[Rng.Next(biome.Gear.Length)];
                    prefab = ObjectDB.instance?.GetItemPrefab(gear);
                }
                var src = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                if (src == null) return;

                // The prefab's item data is cloned so the changes below don't alter the shared
                // prefab template.
                var data = src.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = 1;
                // Drops always start at full durability.
                data.m_durability = data.m_shared.m_maxDurability;

                // Every drop gets an enchant level of at least 1, since RollChaosEnchant never
                // returns 0. The key > 0 guard only matters if that changes.
                var key = RollChaosEnchant();
                if (key > 0)
                {
                    if (data.m_customData == null)
                        data.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                    // This is written under the enchantment mod's custom-data key as JSON such as
                    // {"level":5}. The mod only sees it if it reads that key and format.
                    data.m_customData[EnchantKey] = "{\"level\":" + key + "}";
                }

                var spot = ch.GetCenterPoint() + Vector3.up * 0.4f;
                var drop = ItemDrop.DropItem(data, 1, spot, Quaternion.Euler(0, Rng.Next(360), 0));
                var zdo = drop != null ? drop.GetComponent<ZNetView>()?.GetZDO() : null;
                // The tag is biome index + 1, so the default of 0 from GetInt means untagged.
                // BiomeLootBeacons reads this value to colour the beam.
                zdo?.Set("aurora_biomeloot", pick + 1);
                Episode3Core.Log?.LogInfo($"[BiomeLoot] {biome.Name} drop ({prefab.name} +{key}) from {ch.name} — tier {cap}, {unlocked} biome(s) unlocked.");
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed so the game's own death handling and drops
                // still finish.
                Episode3Core.Log?.LogWarning($"[BiomeLoot] drop failed: {e}");
            }
        }

        /// <summary>Enchant level for a drop (Valheim Enchantment System levels):
        /// 40% +1..3, 35% +3..5, 18% +5..7, otherwise +8.</summary>
        private static int RollChaosEnchant()
        {
            var roll = Rng.NextDouble();
            // Next's upper bound is exclusive. Rolls in [0,0.4) give 1–3, [0.4,0.75) give 3–5, and
            // [0.75,0.93) give 5–7. The remaining 7% give 8, so levels 3 and 5 come from two
            // bands.
            if (roll < 0.4) return Rng.Next(1, 4);
            if (roll < 0.75) return Rng.Next(3, 6);
            if (roll < 0.93) return Rng.Next(5, 8);
            return 8;
        }
    }
}
