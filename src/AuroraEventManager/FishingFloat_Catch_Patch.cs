using HarmonyLib;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager
{
    /// <summary>
    /// Reports a caught fish to the server for the Fishing Tournament. Only the catcher's own
    /// client reports, so one catch scores once.
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "Catch")]
    public static class FishingFloat_Catch_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Fish fish, Character owner)
        {
            Player player = owner as Player;
            if (player == null || player != Player.m_localPlayer) return;

            string playerName = player.GetPlayerName();
            if (string.IsNullOrEmpty(playerName)) return;

            RewardHandler.NotifyFishCaught(playerName);
        }
    }
}
