/*
 * Holds the Landlord core's settings as static BepInEx config entries. The fields stay null until
 * Initialize binds each one, so code that reads a field's Value before that call would dereference
 * null. Each Bind call gives a section, a key, a default and a description. Bind returns the entry
 * holding the value saved in the file when one exists, and otherwise the default. The HUD, grid,
 * territory, toll and debt settings are grouped by section name in the file.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BriraVio.Core
{
    /// <summary>
    /// Settings of the Landlord core, bound to dratania.landlord.cfg by Initialize. The grid and
    /// spawn entries are overwritten on clients by the server's values when data is synced.
    /// </summary>
    public static class LandlordConfig
    {
        // HUD
        public static ConfigEntry<KeyCode> HUDToggleKey;
        public static ConfigEntry<bool> HUDExpanded;

        // Grid
        public static ConfigEntry<float> WorldRadius;
        public static ConfigEntry<int> TerritoryCount;
        public static ConfigEntry<float> SpawnCenterX;
        /// <summary>
        /// Unity's Y axis is height, so the spawn center is given on the horizontal X and Z plane;
        /// with the defaults it sits at (2128, -8596).
        /// </summary>
        public static ConfigEntry<float> SpawnCenterZ;
        public static ConfigEntry<float> SpawnProtectionRadius;

        // Territories
        public static ConfigEntry<int> MaxTerritoriesPerPlayer;
        public static ConfigEntry<int> MaxGuardiansPerTerritory;
        public static ConfigEntry<float> POIMultiplier;
        public static ConfigEntry<float> PassiveIncomeIntervalHours;

        // Tolls
        public static ConfigEntry<int> TollCooldownMinutes;

        // Debt
        public static ConfigEntry<int> MaxDebtStarBonus;
        public static ConfigEntry<int> BanDurationDays;

        /// <summary>
        /// Bind every entry. Called once from Plugin.Boot before the server check.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // Entries are looked up by section and key, so renaming either here leaves players'
            // saved values for that setting unused and brings back the default.
            HUDToggleKey = config.Bind("HUD", "HUDToggleKey", KeyCode.F4,
                "Key that opens and closes the Landlord HUD.");
            HUDExpanded = config.Bind("HUD", "HUDExpanded", false,
                "Whether the Landlord HUD opens in its expanded layout (remembered between sessions).");

            WorldRadius = config.Bind("Grid", "WorldRadius", 10500f,
                "Radius of the world in meters that the territory grid covers.");
            TerritoryCount = config.Bind("Grid", "TerritoryCount", 180,
                "Number of main territory regions generated on the grid.");
            SpawnCenterX = config.Bind("Grid", "SpawnCenterX", 2128f,
                "World X of the spawn center (the spawn zone region and its protection circle).");
            SpawnCenterZ = config.Bind("Grid", "SpawnCenterZ", -8596f,
                "World Z of the spawn center.");
            SpawnProtectionRadius = config.Bind("Grid", "SpawnProtectionRadius", 1000f,
                "Radius in meters around the spawn center where no territory can be claimed.");

            MaxTerritoriesPerPlayer = config.Bind("Territories", "MaxTerritoriesPerPlayer", 3,
                "Territories a player may own before boss kills add slots (hard cap 10).");
            MaxGuardiansPerTerritory = config.Bind("Territories", "MaxGuardiansPerTerritory", 2,
                "Guardians (toll-exempt players) a territory may have.");
            POIMultiplier = config.Bind("Territories", "POIMultiplier", 1.5f,
                "Multiplier on objective amounts and minimum bids for territories with a point of interest or merchant.");
            // The interval is a float, so fractions work: 0.5 pays out every 30 minutes.
            PassiveIncomeIntervalHours = config.Bind("Territories", "PassiveIncomeIntervalHours", 1f,
                "Hours between passive income payouts; each payout adds one toll to the territory's income.");

            TollCooldownMinutes = config.Bind("Tolls", "TollCooldownMinutes", 60,
                "Minutes before the same player pays the toll of the same territory again.");

            // With the default cap of 10 and one star per 5000 coins, the bonus stops growing once
            // global debt reaches 10 × 5000 = 50000 coins.
            MaxDebtStarBonus = config.Bind("Debt", "MaxDebtStarBonus", 10,
                "Most extra star levels monsters gain from global debt (one per 5000 coins).");
            BanDurationDays = config.Bind("Debt", "BanDurationDays", 7,
                "Days a player is banned for bankruptcy.");
        }
    }
}
