/*
 * Gives each map cell three objectives (kill, collect and survive), chosen from per-biome pools,
 * and advances them from game events. GetForCell builds a cell's list on the first request, using
 * the cell's biome mix and random picks seeded from the cell coordinates. It caches the list in a
 * shared static dictionary, and later calls return the same mutable objects. OnKill, OnPickup and
 * OnSurviveTick map a world position to a cell and update only cells that already have a cached
 * list, so a cell must be requested through GetForCell before its progress counts. Survive
 * progress uses one shared timer that restarts whenever the player changes cell or dies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BriraVio.Utils;

namespace BriraVio.Core
{
    /// <summary>
    /// One objective's target and progress. The tracker's event handlers change CurrentAmount in
    /// place, and it counts kills, items or seconds depending on Kind.
    /// </summary>
    [Serializable]
    public class ClaimObjective
    {
        public ClaimObjectiveKind Kind;
        /// <summary>
        /// Compared case-insensitively with the prefab names passed to OnKill and OnPickup; empty
        /// for Survive objectives.
        /// </summary>
        public string TargetPrefab;
        public string TargetDisplayName;
        public Heightmap.Biome Biome;
        /// <summary>
        /// For Survive objectives this is a number of seconds, not minutes.
        /// </summary>
        public int RequiredAmount;
        public int CurrentAmount;

        public bool IsComplete => CurrentAmount >= RequiredAmount;
        /// <summary>
        /// Fraction done, clamped to 0..1; for example, 3 of 8 gives 0.375. A RequiredAmount of
        /// zero or less counts as fully done (1).
        /// </summary>
        public float Progress01 => RequiredAmount > 0 ? Mathf.Clamp01((float)CurrentAmount / RequiredAmount) : 1f;
        public string ProgressString => $"{CurrentAmount} / {RequiredAmount}";

        /// <summary>
        /// Any kind other than Kill or Collect reads as Survive.
        /// </summary>
        public string Verb => Kind switch
        {
            ClaimObjectiveKind.Kill => "Kill",
            ClaimObjectiveKind.Collect => "Collect",
            _ => "Survive"
        };
    }

    /// <summary>
    /// Generates and tracks 3 objectives per claimed cell, biased by the cell's
    /// dominant biome so each region has a distinct "personality" of challenges.
    /// </summary>
    public static class ClaimObjectiveTracker
    {
        /// <summary>
        /// Cache keyed by CellKey. An entry exists only after GetForCell has been called for that
        /// cell, and the event handlers ignore cells without one.
        /// </summary>
        private static readonly Dictionary<string, List<ClaimObjective>> _byCell = new Dictionary<string, List<ClaimObjective>>();

        /// <summary>
        /// Gives a string key such as "4,-2" for cell (4,-2).
        /// </summary>
        public static string CellKey(Vector2i cell) => $"{cell.x},{cell.y}";

        public static List<ClaimObjective> GetForCell(Vector2i cell)
        {
            var key = CellKey(cell);
            // A cache hit returns the same list instance, so progress made through the event
            // handlers is kept across calls.
            if (_byCell.TryGetValue(key, out var cached)) return cached;
            // The biome shares are read only on the first request for a cell; later changes to the
            // composition do not regenerate its objectives.
            var comp = GridUtils.GetCellBiomeComposition(cell);
            var objs = Generate(cell, comp);
            _byCell[key] = objs;
            return objs;
        }

        private static List<ClaimObjective> Generate(Vector2i cell, Dictionary<Heightmap.Biome, float> biomes)
        {
            // The seed mixes both coordinates, so a given cell gets the same picks whenever its
            // list is generated. For example, cell (1,0) seeds with 73856093 and cell (0,0) with
            // 0.
            var rng = new System.Random(cell.x * 73856093 ^ cell.y * 19349663);
            var ordered = new List<KeyValuePair<Heightmap.Biome, float>>();
            if (biomes != null) foreach (var kv in biomes) ordered.Add(kv);
            // Sorts by descending share so index 0 is the dominant biome; with no composition data
            // the cell is treated as Meadows.
            ordered.Sort((a, b) => b.Value.CompareTo(a.Value));
            var main = ordered.Count > 0 ? ordered[0].Key : Heightmap.Biome.Meadows;
            // The runner-up biome supplies the collect goal only if its share is above 0.15.
            // {Meadows 0.6, BlackForest 0.3} collects from BlackForest, while {Meadows 0.9, Swamp
            // 0.1} collects from Meadows.
            var alt  = ordered.Count > 1 && ordered[1].Value > 0.15f ? ordered[1].Key : main;

            var objs = new List<ClaimObjective>(3);
            // All three builders draw from the same rng in this order, so reordering them changes
            // which targets a seeded cell gets.
            objs.Add(MakeKill(main, rng));
            objs.Add(MakeCollect(alt, rng));
            objs.Add(MakeSurvive(main, rng));
            return objs;
        }

        private static ClaimObjective MakeKill(Heightmap.Biome biome, System.Random rng)
        {
            // Biomes without a pool fall back to Meadows, so the Meadows entry has to stay in
            // KillByBiome.
            if (!KillByBiome.TryGetValue(biome, out var pool) || pool == null || pool.Length == 0)
                pool = KillByBiome[Heightmap.Biome.Meadows];
            var pick = pool[rng.Next(pool.Length)];
            return new ClaimObjective
            {
                Kind = ClaimObjectiveKind.Kill,
                TargetPrefab = pick.Prefab,
                TargetDisplayName = pick.Display,
                Biome = biome,
                RequiredAmount = pick.Required,
            };
        }

        private static ClaimObjective MakeCollect(Heightmap.Biome biome, System.Random rng)
        {
            // Uses the same Meadows fallback as MakeKill, applied to CollectByBiome.
            if (!CollectByBiome.TryGetValue(biome, out var pool) || pool == null || pool.Length == 0)
                pool = CollectByBiome[Heightmap.Biome.Meadows];
            var pick = pool[rng.Next(pool.Length)];
            return new ClaimObjective
            {
                Kind = ClaimObjectiveKind.Collect,
                TargetPrefab = pick.Prefab,
                TargetDisplayName = pick.Display,
                Biome = biome,
                RequiredAmount = pick.Required,
            };
        }

        private static ClaimObjective MakeSurvive(Heightmap.Biome biome, System.Random rng)
        {
            // rng.Next(3) returns 0 to 2, so the goal is 3 to 5 minutes, stored as 180 to 300
            // seconds.
            int minutes = 3 + rng.Next(3);
            return new ClaimObjective
            {
                Kind = ClaimObjectiveKind.Survive,
                TargetPrefab = "",
                TargetDisplayName = $"{minutes} min in this region without dying",
                Biome = biome,
                RequiredAmount = minutes * 60,
            };
        }

        // ---- Event hookups ----

        public static void OnKill(Vector3 worldPos, string prefab)
        {
            // With no grid instance the position maps to the default cell (0,0).
            var cell = VoronoiGrid.Instance?.GetRegion(worldPos) ?? default;
            if (!_byCell.TryGetValue(CellKey(cell), out var list)) return;
            foreach (var obj in list)
            {
                if (obj.Kind != ClaimObjectiveKind.Kill) continue;
                if (!string.Equals(obj.TargetPrefab, prefab, StringComparison.OrdinalIgnoreCase)) continue;
                if (obj.IsComplete) continue;
                // Each matching kill adds exactly one, and completed objectives stop counting.
                obj.CurrentAmount++;
            }
        }

        public static void OnPickup(Vector3 worldPos, string prefab, int qty)
        {
            var cell = VoronoiGrid.Instance?.GetRegion(worldPos) ?? default;
            if (!_byCell.TryGetValue(CellKey(cell), out var list)) return;
            foreach (var obj in list)
            {
                if (obj.Kind != ClaimObjectiveKind.Collect) continue;
                if (!string.Equals(obj.TargetPrefab, prefab, StringComparison.OrdinalIgnoreCase)) continue;
                if (obj.IsComplete) continue;
                // Adds the picked-up quantity but caps it at RequiredAmount; for example, 12 of 15
                // plus 5 becomes 15.
                obj.CurrentAmount = Mathf.Min(obj.RequiredAmount, obj.CurrentAmount + qty);
            }
        }

        /// <summary>
        /// Cell and elapsed seconds of the current uninterrupted stay. These are shared across all
        /// cells, since only one position is tracked at a time.
        /// </summary>
        private static Vector2i _surviveCell;
        private static float _surviveSeconds;

        public static void OnSurviveTick(Vector3 worldPos, float dt)
        {
            var cell = VoronoiGrid.Instance?.GetRegion(worldPos) ?? default;
            // Entering a different cell restarts the timer from zero.
            if (cell.x != _surviveCell.x || cell.y != _surviveCell.y)
            {
                _surviveCell = cell;
                _surviveSeconds = 0f;
            }
            // Time accumulates even in cells without a cached list. If a cell's objectives are
            // requested partway through a stay, the time already spent there counts.
            _surviveSeconds += dt;
            if (!_byCell.TryGetValue(CellKey(cell), out var list)) return;
            foreach (var obj in list)
            {
                if (obj.Kind != ClaimObjectiveKind.Survive) continue;
                if (obj.IsComplete) continue;
                // Progress is overwritten, not added: it equals the rounded seconds of the current
                // stay, capped at RequiredAmount. A 200.4 s stay against a goal of 180 gives 180,
                // and re-entering the cell later restarts it from zero.
                obj.CurrentAmount = Mathf.Min(obj.RequiredAmount, Mathf.RoundToInt(_surviveSeconds));
            }
        }

        public static void OnPlayerDeath()
        {
            // Resets only the cell the survive tick last saw. Its Survive objectives drop to zero
            // even if they are already complete.
            _surviveSeconds = 0f;
            if (_byCell.TryGetValue(CellKey(_surviveCell), out var list))
                foreach (var obj in list)
                    if (obj.Kind == ClaimObjectiveKind.Survive) obj.CurrentAmount = 0;
        }

        // ---- Target pools per biome ----

        private struct Spec { public string Prefab; public string Display; public int Required; }

        /// <summary>
        /// Kill targets per biome, each with prefab name, display name and required count. Meadows
        /// also serves as the fallback for any biome not listed here.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, Spec[]> KillByBiome = new Dictionary<Heightmap.Biome, Spec[]>
        {
            [Heightmap.Biome.Meadows] = new[] {
                S("Boar", "Boar", 6), S("Neck", "Neck", 10), S("Deer", "Deer", 4), S("Greyling", "Greyling", 8),
            },
            [Heightmap.Biome.BlackForest] = new[] {
                S("Greydwarf", "Greydwarf", 10), S("Greydwarf_Elite", "Greydwarf Brute", 4),
                S("Greydwarf_Shaman", "Greydwarf Shaman", 4), S("Skeleton", "Skeleton", 8),
            },
            [Heightmap.Biome.Swamp] = new[] {
                S("Draugr", "Draugr", 8), S("Blob", "Blob", 6), S("Leech", "Leech", 6), S("Draugr_Elite", "Draugr Elite", 3),
            },
            [Heightmap.Biome.Mountain] = new[] {
                S("Wolf", "Wolf", 8), S("Hatchling", "Drake", 4), S("Fenring", "Fenring", 4),
            },
            [Heightmap.Biome.Plains] = new[] {
                S("Goblin", "Fuling", 8), S("GoblinBrute", "Fuling Berserker", 2),
                S("Deathsquito", "Deathsquito", 6), S("Lox", "Lox", 2),
            },
            [Heightmap.Biome.Mistlands] = new[] {
                S("Seeker", "Seeker", 6), S("SeekerBrute", "Seeker Soldier", 3), S("Tick", "Tick", 6),
            },
            [Heightmap.Biome.AshLands] = new[] {
                S("Charred_Twitcher", "Charred Twitcher", 6), S("Charred_Melee", "Charred Warrior", 4),
                S("Charred_Archer", "Charred Archer", 4), S("Asksvin", "Asksvin", 3),
            },
            [Heightmap.Biome.DeepNorth] = new[] {
                S("Wolf", "Wolf", 8), S("Hatchling", "Drake", 4),
            },
            [Heightmap.Biome.Ocean] = new[] {
                S("Serpent", "Serpent", 1),
            },
        };

        /// <summary>
        /// Collect targets per biome, with the same shape and Meadows fallback as KillByBiome; the
        /// required number is a total item quantity.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, Spec[]> CollectByBiome = new Dictionary<Heightmap.Biome, Spec[]>
        {
            [Heightmap.Biome.Meadows] = new[] {
                S("Wood", "Wood", 40), S("Raspberry", "Raspberries", 25),
                S("Stone", "Stone", 30), S("Mushroom", "Mushrooms", 15),
            },
            [Heightmap.Biome.BlackForest] = new[] {
                S("FineWood", "Fine Wood", 20), S("Resin", "Resin", 30),
                S("CopperOre", "Copper Ore", 15), S("TinOre", "Tin Ore", 12),
            },
            [Heightmap.Biome.Swamp] = new[] {
                S("IronScrap", "Iron Scrap", 10), S("AncientSeed", "Ancient Seed", 4),
                S("Guck", "Guck", 6), S("WitheredBone", "Withered Bone", 6),
            },
            [Heightmap.Biome.Mountain] = new[] {
                S("SilverOre", "Silver Ore", 12), S("Obsidian", "Obsidian", 20),
                S("FreezeGland", "Freeze Gland", 6), S("WolfPelt", "Wolf Pelt", 10),
            },
            [Heightmap.Biome.Plains] = new[] {
                S("Barley", "Barley", 15), S("Flax", "Flax", 15),
                S("BlackMetalScrap", "Black Metal Scrap", 10), S("Cloudberry", "Cloudberries", 12),
            },
            [Heightmap.Biome.Mistlands] = new[] {
                S("BlackCore", "Black Core", 4), S("YggdrasilWood", "Yggdrasil Wood", 15),
                S("RoyalJelly", "Royal Jelly", 6), S("BlackMarble", "Black Marble", 10),
            },
            [Heightmap.Biome.AshLands] = new[] {
                S("FlametalOreNew", "Flametal Ore", 6), S("CharcoalResin", "Charcoal Resin", 10),
                S("AskHide", "Ask Hide", 8), S("BlackwoodLog", "Blackwood", 12),
            },
            [Heightmap.Biome.DeepNorth] = new[] {
                S("FreezeGland", "Freeze Gland", 6), S("SilverOre", "Silver Ore", 8),
            },
            [Heightmap.Biome.Ocean] = new[] {
                S("FishRaw", "Fish", 10), S("Chitin", "Chitin", 6),
            },
        };

        private static Spec S(string prefab, string display, int req) =>
            new Spec { Prefab = prefab, Display = display, Required = req };
    }
}
