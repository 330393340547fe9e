using System;
using HarmonyLib;

namespace AuroraBlueprints
{
    /// <summary>
    /// Hammer pick-window safety: Player.UpdateKnownRecipesList() throws when a known recipe's
    /// item has no shared data. An exception-swallowing finalizer lets the pick window open regardless.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    public static class KnownRecipesSafe
    {
        /// <summary>
        /// Every exception from UpdateKnownRecipesList is dropped, not just the missing shared data
        /// case.
        /// </summary>
        private static Exception Finalizer(Exception __exception) => null;
    }
}
