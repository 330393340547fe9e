using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Swaps reward prefabs that no longer exist in the game (old vault-key/Season-2 items still
    /// named by saved crates or reward tables) for a random potion, so no reward is lost.
    /// </summary>
    public static class DeadItemSanitizer
    {
        // The random potions a dead entry is replaced with.
        private static readonly string[] Potions =
            { "MeadHealthMinor", "MeadHealthMedium", "MeadStaminaMinor", "MeadStaminaMedium",
              "MeadPoisonResist", "MeadFrostResist", "MeadTasty" };

        /// <summary>
        /// Returns the prefab unchanged, or a random potion when the prefab no longer exists.
        /// </summary>
        public static string Sanitize(string prefab)
        {
            return IsDead(prefab) ? Replacement() : prefab;
        }

        /// <summary>
        /// A prefab is dead when the item database is loaded and has no item of that name. A
        /// "prefab@N" enchant suffix is ignored. Before the database exists nothing counts as dead.
        /// </summary>
        public static bool IsDead(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
                return false;

            ActivityCrateManager.SplitPrefab(prefab, out string basePrefab, out int _);
            return ObjectDB.instance.GetItemPrefab(basePrefab) == null;
        }

        /// <summary>A random potion prefab.</summary>
        public static string Replacement()
        {
            return Potions[Random.Range(0, Potions.Length)];
        }
    }
}
