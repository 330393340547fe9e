using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// Grows the player inventory window by one row height for every inventory
    /// row beyond the vanilla four. The original window height is captured once
    /// and the 4-row layout is left at that size.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
    public static class InvWindowResize
    {
        /// <summary>
        /// Inventory rows the vanilla window is sized for; only rows above this grow the
        /// background.
        /// </summary>
        private const int BaseRows = 4;
        private const float RowH = 70f;

        /// <summary>
        /// Negative means not yet captured; the first successful pass stores the unmodified
        /// background height.
        /// </summary>
        private static float _origH = -1f;

        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance == null) return;
                var inv = p.GetInventory();
                var rt = __instance.m_player;
                if (inv == null || rt == null) return;
                var bkg = rt.Find("Bkg") as RectTransform;
                if (bkg == null) return;
                // Captured once, before any resize, so later passes add rows to the original
                // height instead of compounding.
                if (_origH < 0f) _origH = bkg.sizeDelta.y;

                int extraRows = Mathf.Max(0, inv.GetHeight() - BaseRows);
                // Pivot at the top makes the extra height extend downward. Example: 6 rows gives 2
                // extra, so height is the original plus 140.
                bkg.pivot = new Vector2(bkg.pivot.x, 1f);
                bkg.sizeDelta = new Vector2(bkg.sizeDelta.x, _origH + extraRows * RowH);
            }
            catch { }
        }
    }
}
