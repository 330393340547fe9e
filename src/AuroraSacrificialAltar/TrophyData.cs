/*
 * Holds the fixed trophy tables the sacrifice code reads: a favor value per trophy prefab name and
 * the set of boss trophy names. Lookups are exact, case-sensitive matches on prefab names. Every
 * boss trophy also has a favor entry, so a boss counts toward both the favor total and the boss
 * count.
 */
using System.Collections.Generic;

namespace AuroraSacrificialAltar
{
    /// <summary>
    /// Trophy data: favor values, boss trophy detection, and exact prefab names.
    /// </summary>
    public static class TrophyData
    {
        public static int GetFavorValue(string prefabName)
        {
            // Any name not in the table is worth 3 favor. A null name throws, since
            // Dictionary.TryGetValue rejects null keys.
            return TrophyFavorValues.TryGetValue(prefabName, out int val) ? val : 3;
        }

        public static bool IsTrophy(string prefabName)
        {
            // Only checks the name prefix, so any prefab starting with Trophy passes even if it
            // has no favor entry.
            return prefabName != null && prefabName.StartsWith("Trophy");
        }

        public static bool IsBossTrophy(string prefabName)
        {
            // A null name returns false, since HashSet<string>.Contains accepts null.
            return BossTrophies.Contains(prefabName);
        }

        /// <summary>
        /// Public and writable through Add, so names added at runtime count as bosses in every
        /// later CalculateReward call.
        /// </summary>
        public static readonly HashSet<string> BossTrophies = new HashSet<string>
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        /// <summary>
        /// Collection initializers call Add, so a repeated key here would throw when the class is
        /// first used.
        /// </summary>
        public static readonly Dictionary<string, int> TrophyFavorValues = new Dictionary<string, int>
        {
            // Meadows
            { "TrophyBoar", 1 }, { "TrophyDeer", 1 }, { "TrophyNeck", 2 },
            { "TrophyGreydwarf", 2 }, { "TrophyGreydwarfShaman", 5 }, { "TrophyGreydwarfBrute", 6 },
            { "TrophyEikthyr", 10 },
            // Black Forest
            { "TrophySkeleton", 3 }, { "TrophySkeletonPoison", 5 }, { "TrophyGhost", 30 },
            { "TrophyFrostTroll", 10 }, { "TrophyTheElder", 30 },
            // Swamp
            { "TrophyLeech", 6 }, { "TrophyDraugr", 6 }, { "TrophyDraugrElite", 12 },
            { "TrophyBlob", 4 }, { "TrophySurtling", 7 }, { "TrophyWraith", 20 },
            { "TrophyAbomination", 25 }, { "TrophyBonemass", 60 },
            // Mountains
            { "TrophyWolf", 15 }, { "TrophyHatchling", 16 }, { "TrophyUlv", 17 },
            { "TrophyFenring", 18 }, { "TrophySGolem", 22 }, { "TrophyDragonQueen", 75 },
            // Plains
            { "TrophyDeathsquito", 10 }, { "TrophyGrowth", 11 }, { "TrophyGoblin", 12 },
            { "TrophyLox", 15 }, { "TrophyGoblinShaman", 18 }, { "TrophyGoblinBrute", 50 },
            { "TrophyGoblinKing", 100 },
            // Mistlands
            { "TrophyHare", 12 }, { "TrophyTick", 15 }, { "TrophySeeker", 25 },
            { "TrophyDvergr", 30 }, { "TrophySeekerBrute", 40 }, { "TrophyGjall", 60 },
            { "TrophySeekerQueen", 200 },
            // Ashlands
            { "TrophyAsksvin", 30 }, { "TrophyCharredArcher", 60 }, { "TrophyCharredMage", 60 },
            { "TrophyCharredMelee", 60 }, { "TrophyVolture", 70 }, { "TrophyFallenValkyrie", 75 },
            { "TrophyMorgen", 85 }, { "TrophyBonemawSerpent", 90 }, { "TrophyFader", 300 },
            { "TrophySerpent", 35 }
        };
    }
}
