using System.Collections.Generic;
using UnityEngine;

namespace BriraVio.Utils
{
    /// <summary>
    /// Utility class for biome-related operations in the BriraVio System.
    /// Provides biome color mapping, merchant detection, and biome composition calculations.
    /// </summary>
    public static class BiomeUtils
    {
        /// <summary>
        /// Cache for merchant detection results (cellPosition -> hasMerchant)
        /// </summary>
        private static Dictionary<Vector2i, bool> _merchantCache = new Dictionary<Vector2i, bool>();

        /// <summary>
        /// Time when merchant cache was last cleared
        /// </summary>
        private static float _merchantCacheTime = 0f;

        /// <summary>
        /// Cache lifetime for merchant detection (60 seconds)
        /// </summary>
        private const float MerchantCacheLifetime = 60f;

        /// <summary>
        /// Gets the biome at a specific world position using WorldGenerator.
        /// </summary>
        /// <param name="position">World position to check.</param>
        /// <returns>The biome at the position, or Meadows if WorldGenerator unavailable.</returns>
        public static Heightmap.Biome GetBiomeAt(Vector3 position)
        {
            if (WorldGenerator.instance == null)
                return Heightmap.Biome.Meadows;

            return WorldGenerator.instance.GetBiome(position);
        }

        /// <summary>
        /// Samples biome composition across a grid cell for composite calculation.
        /// Returns biome as percentage (Biome -> percentage 0-100).
        /// </summary>
        /// <param name="gridPos">Cell position in grid coordinates.</param>
        /// <param name="sampleCount">Number of sample points to take (default 100).</param>
        /// <returns>Dictionary of biome types to their percentage in the cell.</returns>
        public static Dictionary<int, float> SampleBiomeComposition(Vector2i gridPos, int sampleCount = 100)
        {
            var composition = new Dictionary<int, float>();
            Vector3 cellCenter = VoronoiGrid.Instance.GetRegionCenter(gridPos);
            float faceRadius = VoronoiGrid.Instance.GetApproximateRegionRadius(gridPos);

            // Clamp radius for reasonable sampling bounds
            if (faceRadius < 200f) faceRadius = 200f;
            if (faceRadius > 2000f) faceRadius = 2000f;

            // Sample in a grid pattern around the cell center
            int sampleGridSize = (int)Mathf.Sqrt(sampleCount);
            // The grid is at least 5 by 5. The default sampleCount of 100 gives a 10 by 10 grid,
            // and any value below 25 still gives 25 points.
            if (sampleGridSize < 5) sampleGridSize = 5;

            // The sampled square reaches out to twice the radius on each side, so irregular
            // regions are covered, and points outside the cell are dropped below.
            float sampleRadius = faceRadius * 2f;
            // For example, a radius of 500 gives a sampleRadius of 1000, a square 2000 units wide,
            // and a step of 200 on a 10 by 10 grid.
            float step = sampleRadius * 2f / sampleGridSize;
            int actualSamples = 0;

            for (int ix = 0; ix < sampleGridSize; ix++)
            {
                for (int iz = 0; iz < sampleGridSize; iz++)
                {
                    float x = cellCenter.x - sampleRadius + (ix + 0.5f) * step;
                    float z = cellCenter.z - sampleRadius + (iz + 0.5f) * step;
                    Vector3 samplePos = new Vector3(x, 0f, z);

                    // Only count if the sample point is actually in our cell
                    Vector2i sampleCell = VoronoiGrid.Instance.GetRegion(samplePos);
                    if (sampleCell.x != gridPos.x || sampleCell.y != gridPos.y)
                        continue;

                    Heightmap.Biome biome = GetBiomeAt(samplePos);
                    int biomeInt = (int)biome;

                    // Keys are the integer biome values, so composite flag values are counted as
                    // separate entries.
                    if (!composition.ContainsKey(biomeInt))
                        composition[biomeInt] = 0f;

                    composition[biomeInt] += 1f;
                    actualSamples++;
                }
            }

            // Convert counts to percentages
            if (actualSamples > 0)
            {
                var keys = new List<int>(composition.Keys);
                foreach (int key in keys)
                {
                    // Counts become percentages of the samples that fell inside the cell. For
                    // example, 30 of 60 samples gives 50.
                    composition[key] = (composition[key] / actualSamples) * 100f;
                }
            }

            // Fallback if no samples were taken
            if (actualSamples == 0)
            {
                // If no sample point fell inside the cell, the biome at the centre is reported as
                // 100% of the cell.
                Heightmap.Biome fallbackBiome = GetBiomeAt(cellCenter);
                composition[(int)fallbackBiome] = 100f;
            }

            return composition;
        }

        /// <summary>
        /// Checks if a grid cell contains any merchant location (Haldor or Hildir).
        /// Results are cached to avoid repeated ZoneSystem lookups.
        /// </summary>
        /// <param name="gridPos">Cell position in grid coordinates.</param>
        /// <returns>True if the cell contains a merchant location.</returns>
        public static bool CellHasMerchant(Vector2i gridPos)
        {
            if (ZoneSystem.instance == null) return false;

            // Expire the cache, then check it
            if (Time.time - _merchantCacheTime > MerchantCacheLifetime)
            {
                _merchantCache.Clear();
                _merchantCacheTime = Time.time;
            }

            if (_merchantCache.TryGetValue(gridPos, out bool cached))
            {
                return cached;
            }

            // Check all locations in ZoneSystem
            bool hasMerchant = false;
            foreach (var kvp in ZoneSystem.instance.m_locationInstances)
            {
                var instance = kvp.Value;
                if (instance.m_location == null) continue;

                // A null prefab name becomes an empty string, so the Contains checks never throw.
                string prefabName = instance.m_location.m_prefabName?.ToLower() ?? "";

                // Check for merchant locations (Haldor and Hildir)
                if (prefabName.Contains("haldor") || prefabName.Contains("hildir"))
                {
                    // The height is zeroed to match the flat points used to look up cells
                    // elsewhere in this file.
                    Vector3 pos = new Vector3(instance.m_position.x, 0f, instance.m_position.z);
                    Vector2i locationCell = VoronoiGrid.Instance.GetRegion(pos);

                    if (locationCell.x == gridPos.x && locationCell.y == gridPos.y)
                    {
                        hasMerchant = true;
                        break;
                    }
                }
            }

            // Negative results are cached too, so a cell with no merchant is not scanned again
            // within the cache lifetime.
            _merchantCache[gridPos] = hasMerchant;
            return hasMerchant;
        }

        /// <summary>
        /// Determines the dominant biome from a biome composition dictionary.
        /// </summary>
        /// <param name="composition">Biome composition from SampleBiomeComposition.</param>
        /// <returns>The biome with the highest percentage.</returns>
        public static Heightmap.Biome GetDominantBiome(Dictionary<int, float> composition)
        {
            if (composition == null || composition.Count == 0)
                return Heightmap.Biome.Meadows;

            // Meadows is the starting default, so an empty or zero-filled composition still
            // returns a valid biome.
            int maxBiome = (int)Heightmap.Biome.Meadows;
            float maxPercent = 0f;

            // Only a strictly greater value replaces the current winner, so on a tie the first
            // entry enumerated wins. If every value is 0 or below, the result is Meadows.
            foreach (var kvp in composition)
            {
                if (kvp.Value > maxPercent)
                {
                    maxPercent = kvp.Value;
                    maxBiome = kvp.Key;
                }
            }

            return (Heightmap.Biome)maxBiome;
        }

        /// <summary>
        /// Determines if a cell has POI (Point of Interest) locations like Haldor, Hildir, Altars, Bosses or dungeon entrances.
        /// </summary>
        /// <param name="gridPos">Cell position in grid coordinates.</param>
        /// <returns>True if the cell contains POI locations.</returns>
        public static bool HasPointOfInterest(Vector2i gridPos)
        {
            // Unlike CellHasMerchant, this check is not cached and scans every location instance
            // on each call.
            if (ZoneSystem.instance == null) return false;

            foreach (var kvp in ZoneSystem.instance.m_locationInstances)
            {
                var instance = kvp.Value;
                if (instance.m_location == null) continue;

                string prefabName = instance.m_location.m_prefabName ?? "";

                // Check for POI-specific locations
                if (IsPOILocation(prefabName))
                {
                    Vector3 pos = new Vector3(instance.m_position.x, 0f, instance.m_position.z);
                    Vector2i locationCell = VoronoiGrid.Instance.GetRegion(pos);

                    if (locationCell.x == gridPos.x && locationCell.y == gridPos.y)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a location prefab name represents a POI that boosts toll multiplier.
        /// </summary>
        /// <param name="prefabName">The location prefab name.</param>
        /// <returns>True if this location type should boost territory value.</returns>
        private static bool IsPOILocation(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;

            // Matching is by lowercase substring, so any prefab whose name contains one of these
            // words counts as a point of interest.
            string lower = prefabName.ToLower();

            // Altars and bosses
            if (lower.Contains("altar") || lower.Contains("boss"))
                return true;

            // Merchants (Haldor and Hildir)
            if (lower.Contains("haldor") || lower.Contains("hildir"))
                return true;

            // Dungeon entrances
            if (lower.Contains("infectedmine") ||
                lower.Contains("sunkencrypt") ||
                lower.Contains("mountaincave") ||
                lower.Contains("goblinking"))
                return true;

            return false;
        }

        /// <summary>
        /// Gets the color associated with a biome for visual representation.
        /// </summary>
        /// <param name="biome">The biome type.</param>
        /// <returns>The color for the biome.</returns>
        public static Color GetBiomeColor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    return new Color(0.4f, 0.8f, 0.3f); // Light green
                case Heightmap.Biome.BlackForest:
                    return new Color(0.2f, 0.4f, 0.2f); // Dark green
                case Heightmap.Biome.Swamp:
                    return new Color(0.4f, 0.35f, 0.2f); // Brownish-green
                case Heightmap.Biome.Mountain:
                    return new Color(0.8f, 0.8f, 0.9f); // Light blue-white
                case Heightmap.Biome.Plains:
                    return new Color(0.9f, 0.85f, 0.4f); // Yellow/gold
                case Heightmap.Biome.Mistlands:
                    return new Color(0.5f, 0.3f, 0.6f); // Purple
                case Heightmap.Biome.AshLands:
                    return new Color(0.8f, 0.3f, 0.2f); // Red/orange
                case Heightmap.Biome.DeepNorth:
                    return new Color(0.7f, 0.9f, 1f); // Ice white/blue
                case Heightmap.Biome.Ocean:
                    return new Color(0.2f, 0.4f, 0.8f); // Deep blue
                default:
                    return Color.gray;
            }
        }

        /// <summary>
        /// Gets a human-readable name for a biome.
        /// </summary>
        /// <param name="biome">The biome type.</param>
        /// <returns>Display name for the biome.</returns>
        public static string GetBiomeName(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    return "Meadows";
                case Heightmap.Biome.BlackForest:
                    return "Black Forest";
                case Heightmap.Biome.Swamp:
                    return "Swamp";
                case Heightmap.Biome.Mountain:
                    return "Mountain";
                case Heightmap.Biome.Plains:
                    return "Plains";
                case Heightmap.Biome.Mistlands:
                    return "Mistlands";
                case Heightmap.Biome.AshLands:
                    return "Ashlands";
                case Heightmap.Biome.DeepNorth:
                    return "Deep North";
                case Heightmap.Biome.Ocean:
                    return "Ocean";
            }

            // Fallback for composite/unknown flags.
            int v = (int)biome;
            if ((v & 32) != 0) return "Ashlands";
            if ((v & 64) != 0) return "Deep North";
            if ((v & 512) != 0) return "Mistlands";
            if ((v & 16) != 0) return "Plains";
            if ((v & 4) != 0) return "Mountain";
            if ((v & 2) != 0) return "Swamp";
            if ((v & 8) != 0) return "Black Forest";
            if ((v & 1) != 0) return "Meadows";
            if ((v & 256) != 0) return "Ocean";
            // A value that matches no known flag bit is shown as "Wilds", while ResolveBiome maps
            // the same value to Meadows.
            return "Wilds";
        }

        /// <summary>
        /// Gets the toll multiplier for a specific biome based on configuration.
        /// Legacy function - use LandlordConfig.GetBiomeMultiplier instead.
        /// </summary>
        /// <param name="biome">The biome type.</param>
        /// <returns>Toll multiplier for the biome.</returns>
        public static float GetBiomeTollMultiplier(Heightmap.Biome biome)
        {
            // Resolve composite/Ocean flags to a primary biome for lookup.
            Heightmap.Biome resolved = ResolveBiome(biome);

            // Default multipliers (legacy behavior)
            switch (resolved)
            {
                case Heightmap.Biome.Meadows:
                    return 1.0f;      // 1x (base)
                case Heightmap.Biome.BlackForest:
                    return 1.5f;      // 1.5x
                case Heightmap.Biome.Swamp:
                    return 2.0f;      // 2x
                case Heightmap.Biome.Mountain:
                    return 2.5f;      // 2.5x
                case Heightmap.Biome.Plains:
                    return 3.0f;      // 3x
                case Heightmap.Biome.Mistlands:
                    return 4.0f;      // 4x
                case Heightmap.Biome.AshLands:
                    return 5.0f;      // 5x
                case Heightmap.Biome.DeepNorth:
                    return 3.0f;      // 3x
                case Heightmap.Biome.Ocean:
                    return 0.5f;      // 0.5x (open water)
                default:
                    // This line is reached only if ResolveBiome returns a biome with no case here.
                    // With the current cases, every value it returns is listed.
                    return 1.0f;
            }
        }

        /// <summary>
        /// Resolves a biome value to a primary biome for lookup.
        /// </summary>
        /// <param name="biome">The biome type (may be composite/ocean flags).</param>
        /// <returns>The primary biome type.</returns>
        public static Heightmap.Biome ResolveBiome(Heightmap.Biome biome)
        {
            // Check primary biomes first
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.BlackForest:
                case Heightmap.Biome.Plains:
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                case Heightmap.Biome.Ocean:
                case Heightmap.Biome.Mistlands:
                    return biome;
            }

            // Bitwise checks for composite regions (Valheim uses flags).
            // ORDER: AshLands / DeepNorth / Mistlands before Plains / Mountain /
            // Swamp / BlackForest / Meadows / Ocean.
            int v = (int)biome;
            // The first matching bit wins, so a value with both the 32 and 16 bits set resolves to
            // AshLands, not Plains.
            if ((v & 32) != 0) return Heightmap.Biome.AshLands;
            if ((v & 64) != 0) return Heightmap.Biome.DeepNorth;
            if ((v & 512) != 0) return Heightmap.Biome.Mistlands;

            if ((v & 16) != 0) return Heightmap.Biome.Plains;
            if ((v & 4) != 0) return Heightmap.Biome.Mountain;
            if ((v & 2) != 0) return Heightmap.Biome.Swamp;
            if ((v & 8) != 0) return Heightmap.Biome.BlackForest;
            if ((v & 1) != 0) return Heightmap.Biome.Meadows;
            if ((v & 256) != 0) return Heightmap.Biome.Ocean;

            // An unknown value or 0 falls back to Meadows, which gets the base multiplier of 1.0.
            return Heightmap.Biome.Meadows; // Default fallback
        }

        /// <summary>
        /// Gets a list of kill objectives for a biome's typical monsters.
        /// </summary>
        /// <param name="biome">The biome type.</param>
        /// <returns>List of kill objectives for monsters common to the biome.</returns>
        public static List<Data.TerritoryObjective> GetObjectivesForBiome(Heightmap.Biome biome)
        {
            var objectives = new List<Data.TerritoryObjective>();

            // There is no resolving step here, so combined flag values, Ocean and DeepNorth all
            // fall to the default Greyling objective.
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Boar", "Boars", 5, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Neck", "Necks", 3, true, biome));
                    break;

                case Heightmap.Biome.BlackForest:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Greydwarf", "Greydwarfs", 10, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Troll", "Trolls", 1, true, biome));
                    break;

                case Heightmap.Biome.Swamp:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Draugr", "Draugrs", 10, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Blob", "Blobs", 5, true, biome));
                    break;

                case Heightmap.Biome.Mountain:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Wolf", "Wolves", 5, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Drake", "Drakes", 3, true, biome));
                    break;

                case Heightmap.Biome.Plains:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Goblin", "Fulings", 10, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Lox", "Loxes", 2, true, biome));
                    break;

                case Heightmap.Biome.Mistlands:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Seeker", "Seekers", 10, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Gjall", "Gjalls", 1, true, biome));
                    break;

                case Heightmap.Biome.AshLands:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Charred_Melee", "Charred Warriors", 15, true, biome));
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Morgen", "Morgens", 2, true, biome));
                    break;

                default:
                    objectives.Add(new Data.TerritoryObjective(Data.ObjectiveType.KillMonsters, "Greyling", "Greylings", 5, true, biome));
                    break;
            }

            return objectives;
        }
    }
}
