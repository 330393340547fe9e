/*
 * Binds the egg hunt settings to a BepInEx config file and exposes them as static entries that the
 * drop code reads each time it rolls. Initialize must run before any entry's Value is read,
 * because until then every field is null.
 */
using BepInEx.Configuration;

namespace DortaVia
{
    /// <summary>
    /// Centralized config for the Easter egg hunt system.
    /// </summary>
    public static class EggConfig
    {
        // ── Drop Rates ───────────────────────────────────────────
        public static ConfigEntry<float> PaintedEggDropRate;
        public static ConfigEntry<float> SilverEggDropRate;
        public static ConfigEntry<float> GoldenEggDropRate;

        // ── Nest System ──────────────────────────────────────────
        public static ConfigEntry<float> NestSpawnChance;
        public static ConfigEntry<int> NestMaxPerZone;

        // ── General ──────────────────────────────────────────────
        public static ConfigEntry<bool> AnnounceGoldenEggs;

        /// <summary>
        /// Bind returns the value already saved under that section and key when one exists, so
        /// these literals are only first-run defaults. The three drop rates are percents (25 means
        /// 25%), while NestSpawnChance is a 0–1 fraction.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            PaintedEggDropRate = config.Bind("Drops", "PaintedEggDropRate", 25f,
                "Percent chance for Painted Egg to drop from monsters (Meadows/BlackForest)");
            SilverEggDropRate = config.Bind("Drops", "SilverEggDropRate", 15f,
                "Percent chance for Silver Egg to drop from monsters (Swamp/Mountain)");
            GoldenEggDropRate = config.Bind("Drops", "GoldenEggDropRate", 5f,
                "Percent chance for Golden Egg to drop from monsters (Plains/Mistlands/Ashlands)");
            NestSpawnChance = config.Bind("Nests", "NestSpawnChance", 0.15f,
                "Chance per zone for an egg nest to spawn (0.0-1.0)");
            NestMaxPerZone = config.Bind("Nests", "NestMaxPerZone", 1,
                "Maximum egg nests per zone");
            AnnounceGoldenEggs = config.Bind("General", "AnnounceGoldenEggs", true,
                "Broadcast server message when a player finds a Golden Egg");
        }
    }
}
