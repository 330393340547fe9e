using System;
using HarmonyLib;

namespace RenriVan.Episode3.World
{
    /// <summary>
    /// Judges every placement by the local player: was the piece's cost actually taken from the
    /// inventory? The counts of each required item are read before <c>Player.PlacePiece</c> and
    /// again after it; <see cref="PlacementJudged"/> then reports the verdict (AuroraBlueprints
    /// destroys a free placement of a blueprinted piece on <c>paid == false</c>).
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class BuildPaymentGuard
    {
        /// <summary>Raised once per placement attempt of the local player, after the payment check.</summary>
        public static event Action<bool> PlacementJudged;

        private static void Prefix(Player __instance, Piece piece, out int[] __state)
        {
            __state = null;
            try
            {
                if (__instance != Player.m_localPlayer || piece == null || piece.m_resources == null) return;
                var inv = __instance.GetInventory();
                if (inv == null) return;
                __state = new int[piece.m_resources.Length];
                for (int i = 0; i < piece.m_resources.Length; i++)
                {
                    var req = piece.m_resources[i];
                    var shared = req?.m_resItem?.m_itemData?.m_shared;
                    __state[i] = shared != null ? inv.CountItems(shared.m_name) : 0;
                }
            }
            catch { __state = null; }
        }

        // Runs after every other postfix, so the blueprint postfix has recorded its candidate
        // before the verdict arrives.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, Piece piece, bool __result, int[] __state)
        {
            if (__instance != Player.m_localPlayer) return;
            bool paid;
            try { paid = !__result || Paid(__instance, piece, __state); }
            catch { paid = true; }
            // A failed placement built nothing, so nothing went up for free.
            try { PlacementJudged?.Invoke(paid); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[BuildPaymentGuard] verdict handler failed: " + e.Message); }
        }

        // Paid when the piece has a cost and every required item dropped by at least its amount.
        private static bool Paid(Player p, Piece piece, int[] before)
        {
            if (piece == null || piece.m_resources == null || before == null) return false;
            var inv = p.GetInventory();
            if (inv == null) return false;
            bool hasCost = false;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                var req = piece.m_resources[i];
                var shared = req?.m_resItem?.m_itemData?.m_shared;
                if (shared == null || req.m_amount <= 0) continue;
                hasCost = true;
                if (before[i] - inv.CountItems(shared.m_name) < req.m_amount) return false;
            }
            return hasCost;
        }
    }
}
