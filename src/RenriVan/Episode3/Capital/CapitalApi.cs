using System;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.Capital
{
    /// <summary>Static gameplay‑facing API used by other Capital code.</summary>
    public static class CapitalApi
    {
        /// <summary>Returns the capital profile for a player, or null if no record is available.</summary>
        public static CapitalProfile GetProfile(string playerName)
        {
            // GetOrCreateRecord may create a record, so asking for a profile can add a player
            // entry.
            PlayerRecord r = Episode3Manager.Instance != null ? Episode3Manager.Instance.GetOrCreateRecord(playerName) : null;
            return r?.Capital;
        }

        /// <summary>Local player's capital profile, or null when there is no local player.</summary>
        public static CapitalProfile LocalProfile
        {
            get
            {
                Player p = Player.m_localPlayer;
                return p != null ? GetProfile(p.GetPlayerName()) : null;
            }
        }

        /// <summary>Records a haul for a player.</summary>
        public static void RecordHaul(string playerName, string item, long qty)
        {
            CapitalProfile p = GetProfile(playerName);
            if (p == null) return;
            p.AddHaul(item, qty);
            Episode3Manager.Instance?.MarkDirty();
        }

        /// <summary>Local‑player convenience wrapper.</summary>
        public static void RecordLocalHaul(string item, long qty)
        {
            Player p = Player.m_localPlayer;
            if (p != null) RecordHaul(p.GetPlayerName(), item, qty);
        }

        /// <summary>Adds points the tracker can't derive automatically.</summary>
        public static void AwardMisc(string playerName, long amount)
        {
            CapitalProfile p = GetProfile(playerName);
            if (p == null || amount == 0) return;
            // Misc points pass through the frenzy multiplier before they are added; the total is
            // then resummed.
            p.FromMisc += Boost(amount);
            p.Recalculate();
            Episode3Manager.Instance?.MarkDirty();
        }

        /// <summary>Applies the Land Rush frenzy multiplier to an earned amount.</summary>
        public static long Boost(long amount)
        {
            // Zero and negative amounts pass through unchanged, so deductions are never scaled.
            if (amount <= 0) return amount;
            float mult = Events.LandRush.CapitalMultiplier;
            // Example: 100 points at a 1.5 multiplier become 150; a multiplier at or below 1
            // leaves the amount as is.
            return mult > 1f ? (long) Math.Round(amount * mult) : amount;
        }
    }
}
