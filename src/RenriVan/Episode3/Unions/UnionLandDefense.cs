using HarmonyLib;
using UnityEngine;
using RenriVan.Episode3.War;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// <para><b>Fortress — the land is the kit.</b> Damage a player <i>takes</i> from a
    /// non-player, non-friendly attacker is scaled down while the player stands on ground
    /// held by the Fortress union.</para>
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class UnionLandDefense
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // A missing config entry disables the reduction.
                if (Episode3Config.FortressDamageReductionEnabled == null ||
                    !Episode3Config.FortressDamageReductionEnabled.Value) return;

                if (__instance == null || hit == null) return;
                var p = __instance as Player;
                if (p == null) return;

                var attacker = hit.GetAttacker();
                if (attacker == null) return;
                // Only the Players faction is spared; other friendly factions still count as
                // attackers.
                if (attacker is Player) return; // damage from other players is left unchanged

                // Tame followers and friendlies are not enemies for ground defence.
                if (attacker.GetFaction() == Character.Faction.Players) return;

                // Fortress ground, by whoever holds the ground the player stands on.
                if (WarManager.TerritoryUnionAt(p.transform.position) != UnionType.Fortress) return;

                // Only multipliers in [0, 1) apply; values of one or more, or negative, leave
                // damage unchanged, so this can only reduce it.
                var m = Episode3Config.FortressDamageTakenMult.Value;
                if (m >= 0f && m < 1f) hit.m_damage.Modify(m);
            }
            catch { }
        }
    }
}
