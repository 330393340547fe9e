using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// Price "rising based on offerings": non‑Boss union members pay a
    /// prestige‑altar tribute (escalating coin sink). The heat is stored in a
    /// shared ZDO float on the altar with a half‑life decay — a floating
    /// market that slowly forgets.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
    public static class BossAltarCost
    {
        private const int BaseCost = 200;           // coins, at zero heat
        private const float HeatPerUse = 1f;
        private const double HalfLifeHours = 6.0;

        /// <summary>
        /// Runs only after a successful offering; the price is charged after the boss is already
        /// summoned, so a player short of coins still gets the summon and pays what they have.
        /// </summary>
        private static void Postfix(OfferingBowl __instance, Humanoid user, bool __result)
        {
            try
            {
                if (!__result) return;                            // stock altar, nothing unlocked
                Player player = user as Player;
                if (player == null || player != Player.m_localPlayer) return;

                // Bosses attune offerings; everyone else pays a rising tribute.
                if (UnionMembership.GetUnion(player) == UnionType.Boss) return;

                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                float heat = 0f;
                if (zdo != null)
                {
                    heat = zdo.GetFloat("aurora_altar_heat", 0f);
                    long last = zdo.GetLong("aurora_altar_t", 0L);
                    if (last > 0L && heat > 0f)
                    {
                        // Ticks are stored as UTC, so the elapsed time is wall-clock hours; a
                        // clock that reads earlier than the stamp gives negative hours and skips
                        // the decay.
                        double hours = (DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc)).TotalHours;
                        // Halves every six hours: heat 2 after 6 hours becomes 1, after 12 hours
                        // 0.5.
                        if (hours > 0.0) heat *= (float)Math.Pow(0.5, hours / HalfLifeHours);
                    }
                }

                // Price grows linearly with heat: heat 0 costs 200, heat 1.5 costs 500.
                int price = Mathf.RoundToInt(BaseCost * (1f + heat));
                int have = UnionSwitch.CountCoins(player);
                // Never takes more than the player holds, so a poor player pays a partial tribute
                // instead of being blocked.
                int taken = Mathf.Min(price, have);
                if (taken > 0) UnionSwitch.RemoveCoins(player, taken);

                // Only the owning client writes the ZDO, so a non-owner pays the price but does
                // not raise the heat.
                if (zdo != null && nview.IsOwner())
                {
                    // The decayed heat plus one is stored with a fresh timestamp, so the next
                    // decay starts from this use.
                    zdo.Set("aurora_altar_heat", heat + HeatPerUse);
                    zdo.Set("aurora_altar_t", DateTime.UtcNow.Ticks);
                }

                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    taken >= price
                        ? $"<color=#FFD86A>Altar tribute paid: {price:N0} coins.</color>"
                        : $"<color=#E07B6B>The altar demanded {price:N0} coins — you gave all {taken:N0} you had.</color>",
                    0, null);
            }
            catch { }
        }
    }
}
