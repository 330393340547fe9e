using System.Collections.Generic;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.Capital
{
    /// <summary>One row in a player's lifetime‑haul ledger.</summary>
    [System.Serializable]
    public class HaulEntry
    {
        public string Item;
        public long Quantity;
    }

    /// <summary>
    /// Capital — a player's score, split by source, together with union
    /// crystal progress, skill-tree state and a lifetime haul ledger.
    /// </summary>
    [System.Serializable]
    public class CapitalProfile
    {
        /// <summary>Total Capital score (cached sum of the four below).</summary>
        public long TotalCapital = 0;

        // Per-category values (summed by Recalculate).
        public long FromCoins = 0;
        public long FromResources = 0;
        public long FromExploration = 0;
        public long FromMisc = 0;

        /// <summary>Highest coin stack ever seen in inventory (deliberate-earn check).</summary>
        public long CoinHighWater = 0;

        /// <summary>Skill‑Tree skills this player has unlocked.</summary>
        public List<string> UnlockedSkills = new List<string>();

        /// <summary>Lifetime haul ledger (item name → quantity ever collected).</summary>
        public List<HaulEntry> LifetimeHaul = new List<HaulEntry>();

        /// <summary>Skill points invested in the tree.</summary>
        public int SpentSkillPoints = 0;
        /// <summary>Union Crystals earned through union activity.</summary>
        public int UnionCrystals = 0;
        /// <summary>Progress toward the next crystal (1.0 = one crystal).</summary>
        public float CrystalBar = 0f;
        public int RailBuilt = 0;
        public int LootUnlockTier = 0;

        /// <summary>Records a quantity collected for the given item.</summary>
        public void AddHaul(string item, long qty)
        {
            // Zero is ignored; negative amounts are still added and lower the total.
            if (string.IsNullOrEmpty(item) || qty == 0) return;
            // Linear search by item name; one entry per name, found in insertion order.
            for (int i = 0; i < LifetimeHaul.Count; i++)
            {
                if (LifetimeHaul[i].Item == item) { LifetimeHaul[i].Quantity += qty; return; }
            }
            LifetimeHaul.Add(new HaulEntry { Item = item, Quantity = qty });
        }

        /// <summary>Lifetime quantity collected for <paramref name="item"/>, or 0.</summary>
        public long GetHaul(string item)
        {
            for (int i = 0; i < LifetimeHaul.Count; i++)
                if (LifetimeHaul[i].Item == item) return LifetimeHaul[i].Quantity;
            return 0;
        }

        public void Recalculate()
        {
            // Must be called after any category changes, or TotalCapital stays stale.
            TotalCapital = FromCoins + FromResources + FromExploration + FromMisc;
        }
    }
}
