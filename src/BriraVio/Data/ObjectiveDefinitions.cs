/*
 * Builds a rent or unlock objective for a territory by picking one random entry from per-biome
 * target tables. Each table maps a biome to an array of prefab, display name and required amount.
 * GenerateObjective chooses the table from the objective type and resolves the biome through
 * BiomeUtils.ResolveBiome. When the resolved biome has no usable row, it falls back to the Meadows
 * row. One shared generator is locked around each draw, and the resulting entry becomes a new
 * TerritoryObjective.
 */
using System;
using System.Collections.Generic;
using BriraVio.Utils;

namespace BriraVio.Data
{
    /// <summary>
    /// Central table of objective targets per biome. Territory rent objectives and the global
    /// tribute both pick their targets here.
    /// </summary>
    public static class ObjectiveDefinitions
    {
        /// <summary>
        /// Shared unseeded generator, so repeated calls for one biome can pick different targets.
        /// </summary>
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// One table entry; a small value type, so picking it from an array copies its three
        /// fields.
        /// </summary>
        private struct Target
        {
            /// <summary>
            /// Passed on as the objective's TargetPrefab, the prefab to kill, gather or pay.
            /// </summary>
            public string Prefab;
            /// <summary>
            /// Passed on as TargetDisplayName, which GetDescription prints, e.g. "Kill Boars: 0/5".
            /// </summary>
            public string Display;
            /// <summary>
            /// Passed on as RequiredAmount; IsComplete is true once CurrentAmount reaches it.
            /// </summary>
            public int Amount;
        }

        /// <summary>
        /// Short factory so each biome's row of targets fits on one line in the tables below.
        /// </summary>
        private static Target T(string prefab, string display, int amount) =>
            new Target { Prefab = prefab, Display = display, Amount = amount };

        // ===== Kill targets =====

        private static readonly Dictionary<Heightmap.Biome, Target[]> KillTargets = new Dictionary<Heightmap.Biome, Target[]>
        {
            [Heightmap.Biome.Meadows] = new[] { T("Boar", "Boars", 5), T("Neck", "Necks", 3), T("Deer", "Deer", 3), T("Greyling", "Greylings", 5) },
            [Heightmap.Biome.BlackForest] = new[] { T("Greydwarf", "Greydwarfs", 5), T("Greydwarf_Elite", "Greydwarf Brutes", 2), T("Skeleton", "Skeletons", 4), T("Troll", "Trolls", 1) },
            [Heightmap.Biome.Swamp] = new[] { T("Draugr", "Draugrs", 4), T("Blob", "Blobs", 3), T("Draugr_Elite", "Draugr Elites", 2), T("Wraith", "Wraiths", 1) },
            [Heightmap.Biome.Mountain] = new[] { T("Wolf", "Wolves", 4), T("Hatchling", "Drakes", 3), T("Fenring", "Fenrings", 2), T("StoneGolem", "Stone Golems", 1) },
            [Heightmap.Biome.Plains] = new[] { T("Goblin", "Fulings", 5), T("Deathsquito", "Deathsquitos", 3), T("GoblinShaman", "Fuling Shamans", 2), T("GoblinBrute", "Fuling Berserkers", 1), T("Lox", "Loxes", 1) },
            [Heightmap.Biome.Mistlands] = new[] { T("Seeker", "Seekers", 4), T("Tick", "Ticks", 3), T("SeekerBrute", "Seeker Soldiers", 1), T("Gjall", "Gjalls", 1) },
            [Heightmap.Biome.AshLands] = new[] { T("Charred_Melee", "Charred Warriors", 4), T("Charred_Archer", "Charred Archers", 3), T("Charred_Mage", "Charred Warlocks", 2), T("Asksvin", "Asksvin", 2), T("Morgen", "Morgens", 1) },
        };

        // ===== Gather targets =====

        private static readonly Dictionary<Heightmap.Biome, Target[]> GatherTargets = new Dictionary<Heightmap.Biome, Target[]>
        {
            [Heightmap.Biome.Meadows] = new[] { T("Wood", "Wood", 20), T("Stone", "Stone", 15), T("Flint", "Flint", 10), T("Raspberry", "Raspberries", 10) },
            [Heightmap.Biome.BlackForest] = new[] { T("FineWood", "Fine Wood", 10), T("Resin", "Resin", 10), T("CopperOre", "Copper Ore", 8), T("TinOre", "Tin Ore", 6) },
            [Heightmap.Biome.Swamp] = new[] { T("IronScrap", "Iron Scrap", 6), T("Guck", "Guck", 4), T("WitheredBone", "Withered Bone", 4), T("AncientSeed", "Ancient Seeds", 2) },
            [Heightmap.Biome.Mountain] = new[] { T("SilverOre", "Silver Ore", 6), T("Obsidian", "Obsidian", 10), T("WolfPelt", "Wolf Pelts", 5), T("FreezeGland", "Freeze Glands", 4) },
            [Heightmap.Biome.Plains] = new[] { T("Barley", "Barley", 10), T("Flax", "Flax", 10), T("BlackMetalScrap", "Black Metal Scrap", 6), T("Cloudberry", "Cloudberries", 8) },
            [Heightmap.Biome.Mistlands] = new[] { T("YggdrasilWood", "Yggdrasil Wood", 8), T("BlackMarble", "Black Marble", 6), T("RoyalJelly", "Royal Jelly", 4), T("BlackCore", "Black Cores", 2) },
            [Heightmap.Biome.AshLands] = new[] { T("BlackwoodLog", "Blackwood", 8), T("CharcoalResin", "Charcoal Resin", 6), T("AskHide", "Ask Hide", 4), T("FlametalOreNew", "Flametal Ore", 3) },
        };

        // ===== Payment targets (coins, or the biome's metal) =====

        private static readonly Dictionary<Heightmap.Biome, Target[]> PayTargets = new Dictionary<Heightmap.Biome, Target[]>
        {
            [Heightmap.Biome.Meadows] = new[] { T("Coins", "Coins", 50) },
            [Heightmap.Biome.BlackForest] = new[] { T("Coins", "Coins", 100), T("Bronze", "Bronze", 3) },
            [Heightmap.Biome.Swamp] = new[] { T("Coins", "Coins", 150), T("Iron", "Iron", 3) },
            [Heightmap.Biome.Mountain] = new[] { T("Coins", "Coins", 200), T("Silver", "Silver", 3) },
            [Heightmap.Biome.Plains] = new[] { T("Coins", "Coins", 250), T("BlackMetal", "Black Metal", 3) },
            [Heightmap.Biome.Mistlands] = new[] { T("Coins", "Coins", 300), T("Eitr", "Eitr", 3) },
            [Heightmap.Biome.AshLands] = new[] { T("Coins", "Coins", 400), T("FlametalNew", "Flametal", 2) },
        };

        /// <summary>
        /// Generate a new objective of the given type with a random target from the biome.
        /// Composite, ocean and unlisted biomes use the table of the biome they resolve to, and
        /// Meadows when that has no table.
        /// </summary>
        /// <param name="biome">Biome to pick the target from.</param>
        /// <param name="type">Kind of objective.</param>
        /// <param name="isForUnlockBonus">Whether the objective unlocks the territory.</param>
        /// <returns>A new objective with a target and required amount.</returns>
        public static TerritoryObjective GenerateObjective(Heightmap.Biome biome, ObjectiveType type, bool isForUnlockBonus)
        {
            // All three tables share one shape, so the lookup and random pick below work the same
            // for every objective type.
            Dictionary<Heightmap.Biome, Target[]> table;
            switch (type)
            {
                case ObjectiveType.KillMonsters: table = KillTargets; break;
                case ObjectiveType.GatherResources: table = GatherTargets; break;
                // Every type other than kill or gather, including any ObjectiveType value added
                // later, draws from the payment table.
                default: table = PayTargets; break;
            }

            // A biome with no row, an empty array or a null array all fall back to Meadows. Every
            // table must keep a Meadows key, or the indexer throws KeyNotFoundException. For a
            // payment objective, the fallback always yields 50 Coins, since that row has one
            // entry.
            Heightmap.Biome resolved = BiomeUtils.ResolveBiome(biome);
            if (!table.TryGetValue(resolved, out Target[] pool) || pool == null || pool.Length == 0)
                pool = table[Heightmap.Biome.Meadows];

            Target pick;
            // System.Random is not thread-safe; concurrent Next calls can corrupt its state, so
            // every draw holds this lock.
            lock (_random)
            {
                // Next(n) returns 0 to n-1. For example, the Plains kill row has five entries, so
                // index 3 picks one Fuling Berserker.
                pick = pool[_random.Next(pool.Length)];
            }

            // SourceBiome keeps the biome as passed in, not the resolved one. CurrentAmount starts
            // at 0, so the objective begins incomplete.
            return new TerritoryObjective(type, pick.Prefab, pick.Display, pick.Amount, isForUnlockBonus, biome);
        }
    }
}
