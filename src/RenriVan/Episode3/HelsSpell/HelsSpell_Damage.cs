using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.HelsSpell
{
    // One Prefix on the damage RPC: it scales anything the local player deals, and anything dealt
    // to the local player, by the live pact stack before the hit applies.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class HelsSpell_Damage
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (Episode3Config.HelsSpellEnabled != null && !Episode3Config.HelsSpellEnabled.Value) return;
                if (hit == null || __instance == null) return;
                Player local = Player.m_localPlayer;
                // An empty stack exits before any multiplier is computed.
                if (local == null || HelsSpellManager.Taken.Count == 0) return;

                // The target is checked first, so a hit the local player deals to themselves gets
                // only the damage-taken multiplier.
                if (ReferenceEquals(__instance, local))
                {
                    float inMul = HelsSpellManager.DamageTakenMult();
                    // Near-1 multipliers are skipped so an empty or cancelled stack leaves the hit
                    // untouched.
                    if (!Mathf.Approximately(inMul, 1f)) hit.m_damage.Modify(inMul);
                }
                else if (ReferenceEquals(hit.GetAttacker(), local))
                {
                    float outMul = HelsSpellManager.DamageDealtMult();
                    if (!Mathf.Approximately(outMul, 1f)) hit.m_damage.Modify(outMul);
                }
            }
            catch { }
        }
    }
}
