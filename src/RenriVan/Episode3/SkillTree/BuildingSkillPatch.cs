/*
 * Harmony postfixes on WearNTear scale two support values by a constant factor: the float returned
 * by GetMinSupport, and the private m_support field right after UpdateSupport recomputes it.
 */
using HarmonyLib;

namespace RenriVan.Episode3.SkillTree
{
    [HarmonyPatch(typeof(WearNTear), "GetMinSupport")]
    public static class BuildingSkill_MinSupportPatch
    {
        private static void Postfix(ref float __result)
        {
            __result = __result * 1.0f;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    public static class BuildingSkill_UpdateSupportPatch
    {
        private static readonly AccessTools.FieldRef<WearNTear, float> SupportRef =
            AccessTools.FieldRefAccess<WearNTear, float>("m_support");

        private static void Postfix(WearNTear __instance)
        {
            if (__instance == null) return;
            float m = SupportRef(__instance);
            // Only positive support is rescaled, so zero or negative values pass through
            // untouched.
            if (m > 0f) SupportRef(__instance) = m * 1.0f;
        }
    }
}
