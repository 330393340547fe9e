using HarmonyLib;
using System.Collections.Generic;
using Jotunn.Managers;

namespace BriraVio.Patches
{
    /// <summary>
    /// Patches for new player detection and trial run protection
    /// </summary>
    [HarmonyPatch]
    public static class NewPlayerPatches
    {
        // Track players who have already been checked this session
        private static HashSet<long> _playersGivenTrialRun = new HashSet<long>();

        /// <summary>
        /// The set is static and never cleared, so each player ID is evaluated at most once for the
        /// life of the process.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            if (__instance == null) return;

            long playerId = __instance.GetPlayerID();

            // Check if we've already processed this session
            if (_playersGivenTrialRun.Contains(playerId))
                return;

            // Recorded before detection, so a player who errors out or is not new is never checked
            // again on a later spawn.
            _playersGivenTrialRun.Add(playerId);

            // Check if this is a new player
            // A new player typically has very low skill levels (no skills trained)
            bool isNewPlayer = false;

            try
            {
                Skills skills = __instance.GetSkills();
                if (skills != null)
                {
                    // Six skills are summed against a threshold of 10. Six skills at 1.5 each
                    // total 9, which counts as new. A single skill at 10 does not.
                    float totalSkill = 0f;

                    // Sum up key skills
                    totalSkill += skills.GetSkillLevel(Skills.SkillType.Run);
                    totalSkill += skills.GetSkillLevel(Skills.SkillType.Jump);
                    totalSkill += skills.GetSkillLevel(Skills.SkillType.Swords);
                    totalSkill += skills.GetSkillLevel(Skills.SkillType.Clubs);
                    totalSkill += skills.GetSkillLevel(Skills.SkillType.Axes);
                    totalSkill += skills.GetSkillLevel(Skills.SkillType.WoodCutting);

                    Plugin.Log.LogInfo($"Player skill total: {totalSkill}");

                    // If total skill is very low, they're probably new
                    isNewPlayer = totalSkill < 10f;
                }
            }
            catch
            {
                // Any failure while reading skills counts as not new, so no protection is applied.
                isNewPlayer = false;
            }

            // Check if player has trial run protection
            bool hasTrialRun = Core.TollManager.Instance?.HasTrialRunProtection(__instance) ?? false;

            Plugin.Log.LogInfo($"Player OnSpawned - isNew: {isNewPlayer}, hasTrial: {hasTrialRun}");

            // Only apply trial run if player is new AND doesn't already have it
            if (!hasTrialRun && isNewPlayer)
            {
                // Nothing happens if TollManager has no instance. A missing instance above also
                // reads as having no trial run.
                Core.TollManager.Instance?.ApplyTrialRunProtection(__instance);
            }
        }
    }
}
