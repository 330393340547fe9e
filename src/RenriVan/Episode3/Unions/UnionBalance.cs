using System.Collections.Generic;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// Balance by restriction: once one union is more than <see cref="Gap"/> members ahead
    /// of the runner-up, that leading union is locked and cannot be joined.
    /// </summary>
    public static class UnionBalance
    {
        /// <summary>How far ahead a union must pull before it is locked against joining.</summary>
        public static int Gap => Episode3Config.UnionBalanceGap != null
            ? System.Math.Max(0, Episode3Config.UnionBalanceGap.Value)
            : 2;

        /// <summary>
        /// Member count per Trade Union, read from the locally known roster. Every registered
        /// union starts at zero, so when the roster isn't ready all counts stay zero and no
        /// union is locked.
        /// </summary>
        public static Dictionary<UnionType, int> Counts()
        {
            var counts = new Dictionary<UnionType, int>();
            // Seeding every registered union at zero lets an empty union count as the runner-up,
            // and ignores records naming an unregistered union.
            foreach (var def in UnionRegistry.All) counts[def.Type] = 0;

            var mgr = Episode3Manager.Instance;
            if (mgr?.Data?.Players != null)
                foreach (var rec in mgr.Data.Players)
                    if (rec != null && rec.Union != UnionType.None && counts.ContainsKey(rec.Union))
                        counts[rec.Union]++;

            return counts;
        }

        /// <summary>
        /// True when joining <paramref name="union"/> is refused: it holds the sole-leading
        /// count and stands more than <see cref="Gap"/> ahead of the runner-up. A tie is never
        /// locked, and nobody is locked out of a union with zero members.
        /// </summary>
        public static bool IsLocked(UnionType union)
        {
            if (union == UnionType.None) return false;

            var counts = Counts();
            int mine = counts.TryGetValue(union, out var c) ? c : 0;

            // With all counts at zero, top stays zero, so no union is ever locked.
            int top = 0, second = 0;
            foreach (var kv in counts)
            {
                // Tracks the two largest counts; equal leaders leave top and second the same,
                // giving a gap of zero. For counts 5, 2, 1 and Gap 2, top 5 minus second 2 is 3,
                // so the leader locks.
                if (kv.Value > top) { second = top; top = kv.Value; }
                else if (kv.Value > second) second = kv.Value;
            }

            // Strictly more than Gap: with Gap 2, a lead of exactly two still allows joining.
            return mine == top && top - second > Gap;
        }
    }
}
