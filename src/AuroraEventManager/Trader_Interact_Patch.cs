using HarmonyLib;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager
{
    /// <summary>
    /// Patch to handle Hidden Haldor - reports the player who finds him
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Interact")]
    public static class Trader_Interact_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold interactions and traders without the hidden flag fall through to the normal
            // trader behaviour.
            if (__instance == null || hold) return true;
            
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null) return true;
            
            // The hidden flag is read from the ZDO, so it applies on every peer, not only the one
            // that spawned the trader.
            bool isHiddenHaldor = view.GetZDO().GetBool("AEM_HiddenHaldor", false);
            if (!isHiddenHaldor) return true;
            
            // This is Hidden Haldor - notify RewardHandler
            Player player = character as Player;
            // A non-player interactor falls through to the original method.
            if (player != null)
            {
                string playerName = player.GetPlayerName();
                
                // Notify RewardHandler that Haldor was found
                RewardHandler.NotifyHaldorFound(playerName);
                
                player.Message(MessageHud.MessageType.Center, "You found Hidden Haldor!");
                
                // __result true with a false return reports the interaction as handled and skips
                // the trade dialogue.
                __result = true;
                return false; // Skip original Haldor dialogue
            }
            
            return true;
        }
    }
}
