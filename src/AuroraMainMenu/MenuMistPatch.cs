/*
 * After the start screen's Start runs, creates one GameObject named AuroraMenuMist with a
 * MenuMistMB component under the FejdStartup object. A name lookup stops a second one being made
 * when one is already active, and any exception is logged as a warning.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AuroraMainMenu
{
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class MenuMistPatch
    {
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                if (__instance == null || GameObject.Find("AuroraMenuMist") != null) return;
                var mistGO = new GameObject("AuroraMenuMist");
                mistGO.transform.SetParent(__instance.transform, false);
                mistGO.AddComponent<MenuMistMB>();
            }
            catch (Exception e)
            {
                AuroraMenuPlugin.Instance?.WarnLog("[MenuMist] " + e.Message);
            }
        }
    }
}
