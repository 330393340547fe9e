/*
 * Holds the fixed catalogue of trade unions. The static constructor builds seven UnionDef entries
 * once, on first access to the class. Each entry goes through Add into two collections: a lookup
 * keyed by UnionType and a list kept in registration order. Get serves lookups by type. All and
 * TerritoryUnions expose the ordered list, and that list decides card order in the selection
 * panel. Nothing is added after construction.
 */
using System.Collections.Generic;

namespace RenriVan.Episode3.Unions
{
    public static class UnionRegistry
    {
        /// <summary>
        /// Lookup by type; if a type were registered twice, only its last definition would remain
        /// here.
        /// </summary>
        private static readonly Dictionary<UnionType, UnionDef> _defs =
            new Dictionary<UnionType, UnionDef>();

        // Ordered list in registration order
        private static readonly List<UnionDef> _ordered = new List<UnionDef>();

        public static int Count => _ordered.Count;
        public static IReadOnlyList<UnionDef> All => _ordered;

        static UnionRegistry()
        {
            // Registration order below is the display order. With two columns, Lumber and Metal
            // fill the first row, and Thief, the seventh entry, sits alone in the fourth row.
            Add(new UnionDef(UnionType.Lumber,
                "Lumber Union",
                "Lumber",
                "The forest answers to no axe but yours.",
                "Increased wood, resin and forest-resource yield within Lumber territory. Trees fell faster and give more.",
                "Wood, resin, forest goods",
                holdsTerritory: true,
                colorHex: "#3FA34D",
                emblemItem: "AxeIron"));

            Add(new UnionDef(UnionType.Metal,
                "Metal Union",
                "Metal",
                "From ore and ash, an empire.",
                "Increased ore and metal yield within Metal territory. Mining and smelting favour the Metal Union.",
                "Ore, ingots, metal",
                holdsTerritory: true,
                colorHex: "#6E7F8D",
                emblemItem: "PickaxeIron"));

            Add(new UnionDef(UnionType.Marine,
                "Marine Union",
                "Marine",
                "The tide is a road, and a larder.",
                "Bonus to all sea activity — fishing, seafood, chitin — and faster, sturdier ships.",
                "Fish, seafood, chitin, ships",
                holdsTerritory: true,
                colorHex: "#2E8BC0",
                emblemItem: "FishingRod"));

            Add(new UnionDef(UnionType.Fortress,
                "Fortified Union",
                "Fortified",
                "Stone remembers. Stone endures.",
                "Raise stone and grausten structures without a stonecutter, at reduced cost. Bonus stone yield within Fortified territory.",
                "Stone, grausten",
                holdsTerritory: true,
                colorHex: "#A8946B",
                emblemItem: "Hammer"));

            // Runner and Thief pass holdsTerritory false, so TerritoryUnions skips them and yields
            // the other five.
            Add(new UnionDef(UnionType.Runner,
                "Runner Union",
                "Runner",
                "No walls. No master. Only the hunt.",
                "Holds no territory. A Target Biome rotates every 24 hours — within it, bonus monster yield and rare treasure: coin caches and biome-grade gear.",
                "Monster drops & treasure (rotating biome)",
                holdsTerritory: false,
                colorHex: "#E08A2B",
                emblemItem: "BowFineWood"));

            Add(new UnionDef(UnionType.Boss,
                "Hunter Union",
                "Hunter",
                "Where the Forsaken fall, the Union rises.",
                "Reduced boss-summoning costs, and richer boss drops and trophies within Hunter territory.",
                "Trophies, boss drops, summon materials",
                holdsTerritory: true,
                colorHex: "#B23A48",
                emblemItem: "TrophyTheElder"));

            Add(new UnionDef(UnionType.Thief,
                "Thief Union",
                "Thief",
                "What is hoarded is merely... waiting.",
                "Holds no territory. A rare cut of everything you gather is siphoned from a rival union's vault. Enough thefts flip a territory to the Thief Union — but in your mark's land you are open to PvP.",
                "Siphoned goods (all unions)",
                holdsTerritory: false,
                colorHex: "#6B4E9A",
                emblemItem: "Coins"));
        }

        /// <summary>
        /// Writes both collections together. The dictionary overwrites on a repeated key but the
        /// list appends, so each type must be registered once for Count, All and Get to agree.
        /// </summary>
        private static void Add(UnionDef def)
        {
            _defs[def.Type] = def;
            _ordered.Add(def);
        }

        /// <summary>
        /// Returns null for any type that is not registered, including UnionType.None, because
        /// TryGetValue leaves the out value at its default. Callers in the selection panel and
        /// switch code check for null.
        /// </summary>
        public static UnionDef Get(UnionType type)
        {
            _defs.TryGetValue(type, out var def);
            return def;
        }

        /// <summary>All unions that hold territory.</summary>
        public static IEnumerable<UnionDef> TerritoryUnions
        {
            // The iterator walks the ordered list again on every enumeration and keeps
            // registration order; nothing is cached.
            get
            {
                foreach (var d in _ordered)
                    if (d.HoldsTerritory) yield return d;
            }
        }
    }
}
