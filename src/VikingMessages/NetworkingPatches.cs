using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace VikingMessages
{
    [HarmonyPatch]
    public static class NetworkingPatches
    {
        // Register RPCs when peer connects using ZRoutedRpc (proper method)
        [HarmonyPatch(typeof(ZRoutedRpc), "AddPeer")]
        [HarmonyPostfix]
        public static void ZRoutedRpc_AddPeer_Postfix(ZRoutedRpc __instance)
        {
            // The check only guards the instance; MessageManagerAlt.RegisterRPCs runs again for
            // every peer that is added, so it has to tolerate being called more than once.
            if (__instance != null)
            {
                MessageManagerAlt.RegisterRPCs();
            }
        }

        // Load data on server start
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        public static void ZNet_Awake_Postfix(ZNet __instance)
        {
            if (__instance.IsServer())
            {
                // The coroutine runs on the ZNet object, so it stops if that object is destroyed
                // before the two seconds pass and no messages get loaded.
                __instance.StartCoroutine(DelayedLoad());
            }
        }

        private static System.Collections.IEnumerator DelayedLoad()
        {
            // The two seconds give the world time to come up on the server before saved messages
            // are read.
            yield return new WaitForSeconds(2f);
            MessageManagerAlt.LoadMessages();
        }

        // Auto-save on world save
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPostfix]
        public static void ZNet_Save_Postfix(ZNet __instance)
        {
            if (__instance.IsServer())
            {
                // Messages and leaderboard are saved together, only on the server, right after the
                // game has saved the world.
                MessageManagerAlt.SaveMessages();
                MessageManagerAlt.SaveLeaderboard();
            }
        }

        // Sync messages to client when player spawns and world is ready
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void Player_OnSpawned_Postfix(Player __instance)
        {
            // Only the local player asks for a sync; OnSpawned also runs for other players'
            // characters.
            if (__instance == Player.m_localPlayer)
            {
                // Delay to ensure ZRoutedRpc is ready
                __instance.StartCoroutine(DelayedRequestSync());
            }
        }

        /// <summary>
        /// Timeline: first request three seconds after spawn, one possible retry eight seconds
        /// after spawn.
        /// </summary>
        private static System.Collections.IEnumerator DelayedRequestSync()
        {
            // Wait for world and RPCs to be fully initialized
            yield return new WaitForSeconds(3f);

            // First request
            MessageManagerAlt.RequestMessages();

            // Retry once after 5 seconds if failed
            yield return new WaitForSeconds(5f);

            // A count of zero cannot tell a failed first request apart from a world with no
            // messages, so an empty world always gets the second request.
            if (MessageManagerAlt.GetMessageCount() == 0)
            {
                MessageManagerAlt.RequestMessages();
            }
        }
    }
}
