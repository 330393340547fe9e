using System;
using System.Linq;
using HarmonyLib;

namespace RenriVan.Episode3.Stability
{
    /// <summary>
    /// Client guard against the Infinity Hammer plug-in (free building and removal anywhere).
    /// <see cref="Apply"/> looks for Harmony patches whose owner id names the Infinity Hammer and removes
    /// them with the Episode III Harmony instance, on every client and listen host.
    /// It returns false while no such patch is found, since that plug-in may patch after us;
    /// Episode3Core retries it 20 times, 2 s apart, and then takes the plug-in as absent.
    /// </summary>
    public static class InfinityHammerGuard
    {
        public static bool Apply(Harmony harmony)
        {
            if (harmony == null) return false;
            int removed = 0;
            bool found = false;
            try
            {
                foreach (var original in Harmony.GetAllPatchedMethods().ToList())
                {
                    var info = Harmony.GetPatchInfo(original);
                    if (info == null) continue;
                    foreach (var patch in info.Prefixes) Check(harmony, original, patch, ref found, ref removed);
                    foreach (var patch in info.Postfixes) Check(harmony, original, patch, ref found, ref removed);
                    foreach (var patch in info.Transpilers) Check(harmony, original, patch, ref found, ref removed);
                    foreach (var patch in info.Finalizers) Check(harmony, original, patch, ref found, ref removed);
                }
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogWarning("[InfinityHammerGuard] " + e.Message);
                return false;
            }
            if (removed > 0) Episode3Core.Log?.LogWarning($"[InfinityHammerGuard] Infinity Hammer detected — {removed} of its patch(es) removed.");
            return found;
        }

        private static bool IsInfinityHammer(string owner) =>
            !string.IsNullOrEmpty(owner) && owner.IndexOf("infinityhammer", StringComparison.OrdinalIgnoreCase) >= 0;

        private static void Check(Harmony harmony, System.Reflection.MethodBase original, Patch patch, ref bool found, ref int removed)
        {
            if (patch == null || !IsInfinityHammer(patch.owner)) return;
            found = true;
            harmony.Unpatch(original, patch.PatchMethod);
            removed++;
        }
    }
}
