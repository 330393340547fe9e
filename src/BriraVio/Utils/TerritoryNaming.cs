using System;
using System.Collections.Generic;

namespace BriraVio.Utils
{
    /// <summary>
    /// Names territories from their cell and biomes. A name depends only on its inputs, so every
    /// machine gives a cell the same name.
    /// </summary>
    public static class TerritoryNaming
    {
        private static readonly string[] Adjectives =
        {
            "Silent", "Golden", "Iron", "Raven", "Wolf", "Elder", "Frost", "Ember",
            "Storm", "Hollow", "Shadow", "Bright", "Grey", "Old", "Wild", "Thunder"
        };

        private static readonly Dictionary<Heightmap.Biome, string[]> NounsByBiome = new Dictionary<Heightmap.Biome, string[]>
        {
            [Heightmap.Biome.Meadows] = new[] { "Meadow", "Vale", "Field", "Heath", "Glade" },
            [Heightmap.Biome.BlackForest] = new[] { "Wood", "Weald", "Hollow", "Thicket", "Grove" },
            [Heightmap.Biome.Swamp] = new[] { "Mire", "Bog", "Fen", "Marsh", "Sump" },
            [Heightmap.Biome.Mountain] = new[] { "Peak", "Crag", "Summit", "Ridge", "Spire" },
            [Heightmap.Biome.Plains] = new[] { "Steppe", "Plain", "Reach", "Expanse", "Flats" },
            [Heightmap.Biome.Mistlands] = new[] { "Mists", "Veil", "Shroud", "Gloom", "Haze" },
            [Heightmap.Biome.AshLands] = new[] { "Ashes", "Cinders", "Embers", "Scorch", "Pyre" },
            [Heightmap.Biome.DeepNorth] = new[] { "Frost", "Tundra", "Glacier", "Rime", "Drift" },
            [Heightmap.Biome.Ocean] = new[] { "Shore", "Strand", "Coast", "Bay", "Isles" },
        };

        /// <summary>
        /// Generate a territory name, e.g. "Raven Mire", "Golden Vale Market" (merchant) or
        /// "Iron Crag Keep" (point of interest).
        /// </summary>
        /// <param name="gridPos">Region id of the cell.</param>
        /// <param name="biomeComposition">Biome (as int) → percentage of the cell.</param>
        /// <param name="hasMerchant">Whether the cell holds a merchant.</param>
        /// <param name="hasPOI">Whether the cell holds a point of interest.</param>
        public static string GenerateTerritoryName(Vector2i gridPos, Dictionary<int, float> biomeComposition, bool hasMerchant, bool hasPOI)
        {
            Heightmap.Biome dominant = BiomeUtils.ResolveBiome(BiomeUtils.GetDominantBiome(biomeComposition));
            if (!NounsByBiome.TryGetValue(dominant, out string[] nouns))
                nouns = NounsByBiome[Heightmap.Biome.Meadows];

            // Same mixing of the two coordinates as the claim objectives use for their seed.
            int hash = unchecked(gridPos.x * 73856093 ^ gridPos.y * 19349663);
            uint h = unchecked((uint)hash);
            string adjective = Adjectives[h % (uint)Adjectives.Length];
            string noun = nouns[(h / (uint)Adjectives.Length) % (uint)nouns.Length];

            string name = $"{adjective} {noun}";
            if (hasMerchant)
                name += " Market";
            else if (hasPOI)
                name += " Keep";
            return name;
        }

        /// <summary>
        /// Describe a composition, largest first, e.g. "Meadows 70%, Black Forest 30%".
        /// Biomes under 1% are left out; an empty composition gives "Unknown".
        /// </summary>
        /// <param name="biomeComposition">Biome (as int) → percentage of the cell.</param>
        public static string GetBiomeCompositionDescription(Dictionary<int, float> biomeComposition)
        {
            if (biomeComposition == null || biomeComposition.Count == 0)
                return "Unknown";

            // Composite flags are merged under the name they display as.
            var byName = new Dictionary<string, float>();
            foreach (var kvp in biomeComposition)
            {
                string biomeName = BiomeUtils.GetBiomeName((Heightmap.Biome)kvp.Key);
                byName.TryGetValue(biomeName, out float percent);
                byName[biomeName] = percent + kvp.Value;
            }

            var sorted = new List<KeyValuePair<string, float>>(byName);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));

            var parts = new List<string>();
            foreach (var kvp in sorted)
            {
                if (kvp.Value < 1f) continue;
                parts.Add($"{kvp.Key} {Math.Round(kvp.Value)}%");
            }
            if (parts.Count == 0)
                parts.Add(sorted[0].Key);

            return string.Join(", ", parts);
        }
    }
}
