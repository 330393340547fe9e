using HarmonyLib;
using UnityEngine;
using BriraVio.UI;
using Jotunn.Managers;

namespace BriraVio.Patches
{
    [HarmonyPatch]
    public static class InputBlockingPatches
    {
        // Block player input when HUD is focused
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        public static bool Player_TakeInput_Prefix()
        {
            // If HUD is focused and not in pre-game, block gameplay input
            if (LandlordHUD.ShouldBlockInput())
            {
                // Returning false from a Harmony prefix skips the original method, so the player
                // gets no gameplay input for this frame while the HUD holds focus.
                return false; // Skip original TakeInput
            }
            return true;
        }

        // Block PlayerController input (for mouse look, movement, etc.)
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPrefix]
        public static bool PlayerController_TakeInput_Prefix()
        {
            if (LandlordHUD.ShouldBlockInput())
            {
                // Blocks the controller as well, because stopping only Player.TakeInput would
                // still leave mouse look and movement from this path active.
                return false;
            }
            return true;
        }
    }

    // Block camera input
    [HarmonyPatch]
    public static class CameraPatches
    {
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        [HarmonyPrefix]
        public static bool ZInput_GetMouseScrollWheel_Prefix(ref float __result)
        {
            if (LandlordHUD.ShouldBlockInput())
            {
                // Zero is what the game reads when it gets no scroll input, so camera zoom stays
                // still while the HUD is focused.
                __result = 0f;
                return false;
            }
            return true;
        }
    }

    // Block cursor lock/unlock toggling
    [HarmonyPatch]
    public static class CursorPatches
    {
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPrefix]
        public static bool GameCamera_UpdateMouseCapture_Prefix()
        {
            // Skipping the original keeps the game from locking the cursor again each frame while
            // the HUD needs the mouse.
            if (LandlordHUD.ShouldBlockInput())
            {
                // Ensure cursor stays unlocked when HUD is focused
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
            return true;
        }
    }
}
