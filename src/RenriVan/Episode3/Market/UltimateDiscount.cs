using RenriVan.Episode3.Capital;
using RenriVan.Episode3.SkillTree;
using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>
    /// The Septagon's centre node, "Ultimate Discount": every ware in the Aurora Market costs the
    /// local player half (rounded up, never below 1) once it is unlocked.
    /// </summary>
    public static class UltimateDiscount
    {
        public const string SkillId = "ultimate_discount";

        public static int Apply(int price)
        {
            if (price <= 0 || !SkillTreeApi.IsUnlocked(CapitalApi.LocalProfile, SkillId)) return price;
            return Mathf.Max(1, Mathf.CeilToInt(price / 2f));
        }
    }
}
