/*
 * Turns union-specific activity into Union Crystals. Pickup and kill hooks choose a point amount
 * from the player's union and pass it to Award, which fills the profile's crystal bar and turns
 * each full bar into one crystal with a floating popup. The four gathering unions earn from
 * pickups only while standing on territory held by their own union, while Thief valuables count
 * anywhere. Boss members earn from boss kills, and Runners earn from kills inside the biome
 * currently in focus.
 */
using UnityEngine;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// Union Crystals: union-specific activity fills the crystal bar;
    /// every full bar becomes one crystal.
    /// </summary>
    public static class CrystalActivity
    {
        /// <summary>
        /// 100 points fill one bar, so picking up 20 Wood on own land adds 0.2 of a bar.
        /// </summary>
        public const float PointsPerCrystal = 100f;

        public static void Award(UnionType union, float points, Player p, string suffix = "")
        {
            if (p == null || union == UnionType.None || points <= 0f) return;
            CapitalProfile profile = CapitalApi.GetProfile(p.GetPlayerName());
            if (profile == null) return;
            // Award checks the union again, so a caller passing a union the player no longer
            // belongs to credits nothing.
            if (UnionMembership.GetUnion(p) != union) return;

            // The bar is capped at 5, so one award yields at most five crystals. For example, 700
            // points on an empty bar gives 7.0, which is clamped to 5.0, and the rest is lost.
            profile.CrystalBar = Mathf.Clamp(profile.CrystalBar + points / PointsPerCrystal, 0f, 5f);
            Episode3Manager.Instance?.MarkDirty();
            // Each whole bar becomes one crystal and one popup. A bar of 2.3 gives two crystals
            // and leaves 0.3.
            while (profile.CrystalBar >= 1f)
            {
                profile.CrystalBar -= 1f;
                profile.UnionCrystals++;
                ShowCrystalPopup(p, union, suffix);
            }
        }

        public static bool OnOwnUnionLand(Player p, UnionType union)
        {
            try
            {
                // Any exception from the territory lookup counts as being off own land, so the
                // gathering unions earn nothing.
                return War.WarManager.TerritoryUnionAt(p.transform.position) == union;
            }
            catch { return false; }
        }

        private static void ShowCrystalPopup(Player p, UnionType union, string suffix)
        {
            UnionDef def = UnionRegistry.Get(union);
            Color color = def != null ? def.Color : new Color(0.6f, 0.85f, 1f);
            // A small random horizontal offset keeps popups from repeated crystals from stacking
            // exactly on top of each other.
            Vector3 pos = p.transform.position + Vector3.up * 2.4f
                + new Vector3(Random.Range(-0.2f, 0.2f), 0f, Random.Range(-0.2f, 0.2f));
            string text = "+1 Union Crystal" + (string.IsNullOrEmpty(suffix) ? "" : "  " + suffix);
            WorldFadeText.Show(pos, text, color);
        }

        public static void OnPickup(Player p, string prefab, int stack)
        {
            if (p == null || string.IsNullOrEmpty(prefab) || stack <= 0) return;
            UnionType union = UnionMembership.GetUnion(p);
            if (union == UnionType.None) return;
            // This is computed for every union, but the Thief case ignores it.
            bool ownLand = OnOwnUnionLand(p, union);
            switch (union)
            {
                case UnionType.Lumber:
                    if (ownLand && IsLumberResource(prefab)) Award(union, stack * 1f, p);
                    break;
                case UnionType.Metal:
                    // Metal and Marine resources give 1.5 points per unit. Thief valuables give 4,
                    // so 3 Ruby give 12 points.
                    if (ownLand && IsMetalResource(prefab)) Award(union, stack * 1.5f, p);
                    break;
                case UnionType.Marine:
                    if (ownLand && IsMarineResource(prefab)) Award(union, stack * 1.5f, p);
                    break;
                case UnionType.Fortress:
                    if (ownLand && IsFortressResource(prefab)) Award(union, stack * 1f, p);
                    break;
                case UnionType.Thief:
                    if (IsValuable(prefab)) Award(union, stack * 4f, p);
                    break;
            }
        }

        public static void OnKill(Player killer, Character victim)
        {
            if (killer == null || victim == null) return;
            UnionType union = UnionMembership.GetUnion(killer);
            if (union == UnionType.None) return;
            switch (union)
            {
                case UnionType.Boss:
                    // A boss kill gives 60 points, which is 0.6 of a bar, and the popup is tagged.
                    if (victim.IsBoss()) Award(union, 60f, killer, "<size=14>(boss)</size>");
                    break;
                case UnionType.Runner:
                {
                    // Without a world generator the biome is None. That matches the focus only if
                    // the focus was set to None.
                    Heightmap.Biome biome = WorldGenerator.instance != null
                        ? WorldGenerator.instance.GetBiome(killer.transform.position)
                        : Heightmap.Biome.None;
                    if (biome == RotatingBiomeFocus.Current) Award(union, 5f, killer);
                    break;
                }
            }
        }

        /// <summary>
        /// The lists compare prefab names exactly and are case-sensitive. Lumber also counts crops
        /// such as Carrot and Barley.
        /// </summary>
        private static bool IsLumberResource(string p) =>
            p == "Wood" || p == "FineWood" || p == "RoundLog" || p == "Resin" || p == "ElderBark" ||
            p == "YggdrasilWood" || p == "Carrot" || p == "Turnip" || p == "Onion" || p == "Barley" || p == "Flax";

        private static bool IsMetalResource(string p) =>
            p == "CopperOre" || p == "TinOre" || p == "Iron" || p == "IronScrap" || p == "SilverOre" ||
            p == "BlackMetalScrap" || p == "Copper" || p == "Bronze" || p == "Silver" || p == "BlackMetal" ||
            p == "Coal" || p == "SurtlingCore" || p == "FlametalOreNew";

        private static bool IsMarineResource(string p) =>
            p == "FishRaw" || p == "Chitin" || p == "SerpentScale" || p == "SerpentMeat" || p == "FishingBait";

        private static bool IsFortressResource(string p) =>
            p == "Stone" || p == "Grausten" || p == "Crystal" || p == "Obsidian" || p == "BlackMarble";

        private static bool IsValuable(string p) =>
            p == "Amber" || p == "AmberPearl" || p == "Ruby" || p == "SilverNecklace" ||
            p == "DragonTear" || p == "RoyalJelly" || p == "BlackCore";
    }
}
