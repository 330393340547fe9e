using System;
using System.Collections.Generic;
using RenriVan.Episode3.Capital;
using UnityEngine;

namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// Capital-driven progression. Your TOTAL CAPITAL decides the level and
    /// the points. Both are simple cumulative-threshold ladders, completely
    /// tunable from the BepInEx config (no dll edit needed).
    ///
    ///   CapitalPerLevel    (config: SkillPointThreshold, default 1000)
    ///       - capital needed for the first tier
    ///
    ///   TierGrowth         (config: TierCapitalGrowth,   default 750)
    ///       - how fast each level-up gets harder. Cost to advance from tier N-1
    ///         to tier N is CapitalPerLevel + TierGrowth·(N-1)
    ///
    /// Tier-N cumulative total = N·CapitalPerLevel + TierGrowth·(N(N-1)/2).
    /// With defaults: tier 1 @1000, tier 2 @2750, tier 3 @5250, tier 4 @8500 …
    ///
    /// EVERY level grants +1 skill point. A skill may cost MORE than one point
    /// (e.g. 2), so you can save for a keystone instead of buying it ASAP.
    /// </summary>
    public static class SkillTreeApi
    {
        /// <summary>
        /// Clamped to at least 1 so a zero or negative setting cannot make every tier free. The
        /// fallback applies when the config entry is absent.
        /// </summary>
        public static float CapitalPerLevel =>
            Episode3Config.SkillPointThreshold != null
                ? Mathf.Max(1f, Episode3Config.SkillPointThreshold.Value) : 1000f;

        /// <summary>
        /// Growth is clamped at 0, which gives a flat ladder of CapitalPerLevel per tier rather
        /// than a shrinking one.
        /// </summary>
        public static float TierGrowth =>
            Episode3Config.TierCapitalGrowth != null
                ? Mathf.Max(0f, Episode3Config.TierCapitalGrowth.Value) : 750f;

        public static long CumulativeForTier(int t)
        {
            if (t <= 0) return 0;
            double a = CapitalPerLevel;
            double b = TierGrowth;
            // With the defaults, t=3 gives 3·1000 + 750·3·2/2 = 5250. The sum is done in double,
            // and the cast to long truncates any fraction.
            return (long)(t * a + b * t * (t - 1) / 2.0);
        }

        /// <summary>Highest tier you can afford (capped at 999).</summary>
        public static int Level(CapitalProfile profile)
        {
            if (profile == null) return 0;
            return Level(profile.TotalCapital);
        }

        public static int Level(long total)
        {
            int t = 0;
            while (t < 999 && CumulativeForTier(t + 1) <= total) t++;
            return t;
        }

        /// <summary>How much of the capital past your current tier you've
        /// already accumulated (0 .. CurrentTierSpan()).</summary>
        public static long IntoCurrentTier(CapitalProfile profile)
        {
            if (profile == null) return 0;
            int t = Level(profile);
            return profile.TotalCapital - CumulativeForTier(t);
        }

        public static long CurrentTierSpan(CapitalProfile profile)
        {
            int t = Level(profile);
            // The span is the cost of the next tier. With the defaults at tier 1 it is 2750 - 1000
            // = 1750.
            return CumulativeForTier(t + 1) - CumulativeForTier(t);
        }

        public static int EarnedPoints(CapitalProfile profile) { return Level(profile); }

        public static int AvailablePoints(CapitalProfile profile)
        {
            if (profile == null) return 0;
            // This is floored at 0 because spent points can exceed the earned level when the
            // ladder settings are raised later.
            return Mathf.Max(0, EarnedPoints(profile) - profile.SpentSkillPoints);
        }

        public static bool IsUnlocked(CapitalProfile profile, string skillId)
        {
            return profile != null && profile.UnlockedSkills != null
                && profile.UnlockedSkills.Contains(skillId);
        }

        public static bool CanUnlock(CapitalProfile profile, SkillNode skill)
        {
            if (profile == null || skill == null) return false;
            if (IsUnlocked(profile, skill.Id)) return false;
            if (AvailablePoints(profile) < skill.Cost) return false;
            if (skill.Prereqs == null || skill.Prereqs.Length == 0) return true;
            // Any single unlocked prerequisite is enough; the skill does not need all of them.
            foreach (string pre in skill.Prereqs)
                if (IsUnlocked(profile, pre)) return true;
            return false;
        }

        public static bool Unlock(CapitalProfile profile, SkillNode skill)
        {
            if (!CanUnlock(profile, skill)) return false;
            // This creates the list lazily for profiles that have none yet. It must run before
            // Add.
            if (profile.UnlockedSkills == null) profile.UnlockedSkills = new List<string>();
            profile.UnlockedSkills.Add(skill.Id);
            // The cost is recorded after the id is added, and availability is rechecked only
            // through CanUnlock above.
            profile.SpentSkillPoints += skill.Cost;
            // Flags the data as changed so it gets saved. A missing manager skips this silently.
            Episode3Manager.Instance?.MarkDirty();
            Episode3Core.Log?.LogInfo(
                $"[SkillTree] Allocated '{skill.Id}' (cost {skill.Cost}). " +
                $"Spent={profile.SpentSkillPoints} Available={AvailablePoints(profile)}");
            return true;
        }
    }
}
