/*
 * While the start screen exists and custom music is playing, the game's music manager is kept from
 * updating, and the custom music is stopped once the local player spawns.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Jotunn.Managers;

namespace AuroraMainMenu
{
    [HarmonyPatch]
    public static class MusicPatches
    {
        [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
        [HarmonyPrefix]
        public static bool UpdateMusic_Prefix()
        {
            // Returning false makes Harmony skip the original UpdateMusic for that call.
            if (FejdStartup.instance != null && MountainAtmospherePatches.IsCustomMusicPlaying()) return false;
            return true;
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void OnSpawned_Postfix()
        {
            MountainAtmospherePatches.StopCustomMusic();
        }
    }
}
