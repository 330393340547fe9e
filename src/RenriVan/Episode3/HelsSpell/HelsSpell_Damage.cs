using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.HelsSpell
{
    // A Prefix on the damage RPC: it scales anything dealt to the local player by the live pact
    // stack before the hit applies.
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

                if (ReferenceEquals(__instance, local))
                {
                    float inMul = HelsSpellManager.DamageTakenMult();
                    // Near-1 multipliers are skipped so an empty or cancelled stack leaves the hit
                    // untouched.
                    if (!Mathf.Approximately(inMul, 1f)) hit.m_damage.Modify(inMul);
                }
            }
            catch { }
        }
    }

    // The dealt-damage multiplier is applied where the local player's hit starts, before it is sent
    // to the target's owner, so it counts once whichever machine owns the target. A hit the local
    // player deals to themselves gets only the damage-taken multiplier.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class HelsSpell_DamageSent
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (Episode3Config.HelsSpellEnabled != null && !Episode3Config.HelsSpellEnabled.Value) return;
                if (hit == null || __instance == null) return;
                Player local = Player.m_localPlayer;
                if (local == null || HelsSpellManager.Taken.Count == 0) return;
                if (ReferenceEquals(__instance, local) || !ReferenceEquals(hit.GetAttacker(), local)) return;
                float outMul = HelsSpellManager.DamageDealtMult();
                if (!Mathf.Approximately(outMul, 1f)) hit.m_damage.Modify(outMul);
            }
            catch { }
        }
    }
}
