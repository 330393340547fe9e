/*
 * Works out what a trophy sacrifice pays. CalculateReward sums each trophy's favor from TrophyData
 * and counts the boss trophies. Without a boss the reward is always that favor total; with one,
 * there is a 20% chance of a random rare item instead, scaled by trophy and boss count.
 * GenerateFlickerOptions builds a separate list of random candidate rewards from a favor total and
 * the same rare table, independent of the result CalculateReward gives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AuroraSacrificialAltar
{
    public class SacrificeReward
    {
        public string PrefabName;
        public string DisplayName;
        public int Amount;
    }

    public static class SacrificeManager
    {
        public static SacrificeReward CalculateReward(List<string> trophyPrefabs)
        {
            // A null or empty list yields null rather than a zero reward, so callers must check
            // for null.
            if (trophyPrefabs == null || trophyPrefabs.Count == 0)
                return null;

            int favorAmount = 0;
            int bossCount = 0;

            foreach (var prefab in trophyPrefabs)
            {
                favorAmount += TrophyData.GetFavorValue(prefab);
                if (TrophyData.IsBossTrophy(prefab))
                    bossCount++;
            }

            if (bossCount == 0)
            {
                return new SacrificeReward { PrefabName = "Favor", DisplayName = "Odin's Favor", Amount = favorAmount };
            }

            // Random.value lies between 0 and 1, so testing below 0.80 gives about an 80% chance
            // of plain favor even when a boss is present.
            float roll = Random.value;
            if (roll < 0.80f)
            {
                return new SacrificeReward { PrefabName = "Favor", DisplayName = "Odin's Favor", Amount = favorAmount };
            }

            int rareIndex = Random.Range(0, RareRewards.Length);
            var rare = RareRewards[rareIndex];
            int trophyCount = trophyPrefabs.Count;
            // Worked example: 5 trophies with 1 boss and Ruby drawn at base 6 gives a multiplier
            // of 1.4. Then 6 × 1.4 = 8.4, which rounds to 8, and 8 × (1 + 1) = 16 Rubies.
            float trophyMultiplier = 1f + (trophyCount - 1) * 0.1f;
            // Int Random.Range excludes its upper bound, hence MaxAmount + 1 so the table's
            // maximum can be reached.
            int baseAmount = Random.Range(rare.MinAmount, rare.MaxAmount + 1);
            int scaledAmount = Mathf.RoundToInt(baseAmount * trophyMultiplier);
            int finalAmount = scaledAmount * (1 + bossCount);

            return new SacrificeReward
            {
                PrefabName = rare.PrefabName,
                DisplayName = rare.DisplayName,
                Amount = finalAmount
            };
        }

        public static List<SacrificeReward> GenerateFlickerOptions(int count, int favorAmount, bool hasBoss)
        {
            var options = new List<SacrificeReward>();

            for (int i = 0; i < count; i++)
            {
                // Without a boss every option is favor. With a boss, each option independently has
                // a 60% chance of favor and a 40% chance of a rare item.
                if (!hasBoss || Random.value < 0.6f)
                {
                    // The favor amount is drawn from favorAmount / 2 up to but not including
                    // favorAmount * 2, so a total of 10 gives 5 to 19.
                    options.Add(new SacrificeReward
                    {
                        PrefabName = "Favor",
                        DisplayName = "Odin's Favor",
                        Amount = Random.Range(favorAmount / 2, favorAmount * 2)
                    });
                }
                else
                {
                    int rareIndex = Random.Range(0, RareRewards.Length);
                    var rare = RareRewards[rareIndex];
                    // Rare options use the table's unscaled range, unlike CalculateReward, which
                    // multiplies by trophy and boss counts.
                    options.Add(new SacrificeReward
                    {
                        PrefabName = rare.PrefabName,
                        DisplayName = rare.DisplayName,
                        Amount = Random.Range(rare.MinAmount, rare.MaxAmount + 1)
                    });
                }
            }

            return options;
        }

        /// <summary>
        /// Each entry is equally likely to be drawn regardless of its worth. MinAmount and
        /// MaxAmount are inclusive bounds, so the 1-to-1 key entries always give exactly one.
        /// </summary>
        private static readonly (string PrefabName, string DisplayName, int MinAmount, int MaxAmount)[] RareRewards = new[]
        {
            ("Veridium",            "Veridium",          1, 3),
            ("GoldIngot",           "Gold Ingot",        1, 3),
            ("Coins",               "Coins",            50, 150),
            ("Amber",               "Amber",             5, 15),
            ("Ruby",                "Ruby",              3, 10),
            ("SilverNecklace",      "Silver Necklace",   2, 5),
            ("Iron",                "Iron",              5, 15),
            ("Bronze",              "Bronze",            5, 15),
            ("Tin",                 "Tin",               5, 15),
            ("Copper",              "Copper",            5, 15),
            ("Silver",              "Silver",            3, 10),
            ("Wood",                "Wood",             50, 150),
            ("Stone",               "Stone",            50, 150),
            ("FineWood",            "Fine Wood",        30, 80),
            ("RevivePotion",        "Revive Potion",     3, 5),
            // Vault keys
            ("dratania_vaultkey_bronze", "Bronze Vault Key", 1, 1),
            ("dratania_vaultkey_silver", "Silver Vault Key", 1, 1),
            ("dratania_vaultkey_gold",   "Gold Vault Key",   1, 1),
            // Repair items
            ("JF_ItemsRepairKit",      "Repair Kit",        5, 15),
            ("JF_ArmorRepairKit",      "Armor Repair Kit",  5, 15)
        };
    }
}
