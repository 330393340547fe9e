using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.HelsSpell
{
    // A Prefix on the damage RPC: it scales what the local player deals to a target this machine
    // owns, and anything dealt to the local player, by the live pact stack before the hit applies.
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

    // Hits the local player sends to a character owned by another machine never reach the local
    // RPC_Damage, so the dealt-damage multiplier is applied here before the hit is sent.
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
                // A locally owned target runs RPC_Damage here, which already applies the multiplier.
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || nview.IsOwner()) return;
                float outMul = HelsSpellManager.DamageDealtMult();
                if (!Mathf.Approximately(outMul, 1f)) hit.m_damage.Modify(outMul);
            }
            catch { }
        }
    }
}
