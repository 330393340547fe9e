using System.Collections.Generic;
using RenriVan.Episode3.Unions;
using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>
    /// The Dratania Index: live, supply-driven coin prices per resource. Each resource has a base
    /// price; the live price moves with the stock all union vaults hold between half and one and a
    /// half times the base — plenty in the vaults makes it cheap, scarcity makes it dear.
    /// </summary>
    public static class DrataniaIndex
    {
        /// <summary>Vault stock at which the live price equals the base price.</summary>
        private const long ReferenceStock = 250;

        /// <summary>Base price of anything not listed.</summary>
        private const int DefaultBase = 4;

        private static readonly Dictionary<string, int> Base = new Dictionary<string, int>
        {
            ["Wood"] = 2, ["FineWood"] = 4, ["RoundLog"] = 6, ["Resin"] = 2,
            ["Stone"] = 2, ["Grausten"] = 4,
            ["TinOre"] = 6, ["CopperOre"] = 6, ["Coal"] = 3, ["Iron"] = 16, ["SilverOre"] = 20, ["BlackMetal"] = 30,
            ["Chitin"] = 8, ["FishRaw"] = 6, ["SerpentScale"] = 16,
            ["WolfPelt"] = 12, ["DeerHide"] = 4,
            ["SurtlingCore"] = 20,
        };

        /// <summary>The resource's base price in coins per unit.</summary>
        public static int BasePrice(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return DefaultBase;
            return Base.TryGetValue(prefab, out int p) ? p : DefaultBase;
        }

        /// <summary>Live price per unit: the base scaled by supply, at least 1 coin.</summary>
        public static int Price(string prefab)
        {
            return Mathf.Max(1, Mathf.RoundToInt(BasePrice(prefab) * Factor(prefab)));
        }

        /// <summary>"cheap" / "dear" / "steady" against the base price, with an arrow.</summary>
        public static string Trend(string prefab)
        {
            float f = Factor(prefab);
            if (f <= 0.9f) return "▼ cheap";
            if (f >= 1.1f) return "▲ dear";
            return "steady";
        }

        /// <summary>Units of the resource in all union vaults together.</summary>
        private static long Supply(string prefab)
        {
            long n = 0;
            var vaults = Episode3Manager.Instance?.Data?.Vaults;
            if (vaults != null)
                foreach (UnionVault v in vaults)
                    if (v != null) n += v.GetQuantity(prefab);
            return n;
        }

        /// <summary>1.5 with empty vaults, 1 at the reference stock, falling to 0.5 at twice of it.</summary>
        private static float Factor(string prefab)
        {
            float ratio = Supply(prefab) / (float)ReferenceStock;
            return Mathf.Clamp(1.5f - 0.5f * ratio, 0.5f, 1.5f);
        }
    }
}
