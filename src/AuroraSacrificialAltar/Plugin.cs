/*
 * Starts the altar feature. Boot records a static instance and log source, applies this
 * namespace's Harmony patches under one Harmony id, and adds the AltarUI component on a persistent
 * object only when a graphics device exists. The three prefix patches check AltarUI.IsAltarOpen on
 * every call; while it is true, they skip player input and controller input and zero the mouse
 * scroll value, so an open altar window keeps the character still. OnDestroy undoes both the
 * patches and the UI object.
 */
using RenriVan;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;

namespace AuroraSacrificialAltar
{
    /// <summary>
    /// Aurora Sacrificial Altar plugin.
    /// Players place trophies on an ornate Odin altar and receive spoils back.
    /// </summary>
    public class Plugin : MonoBehaviour
    {
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;
        private GameObject _managerObj;

        public void Boot(CoreContext ctx)
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource("Aurora Sacrificial Altar");
            Log.LogInfo("Aurora Sacrificial Altar loading...");

            _harmony = new Harmony("aurora.sacrificial.altar");
            HarmonyUtil.PatchAllInNamespace(_harmony, "AuroraSacrificialAltar");

            // A Null graphics device means nothing is rendered, as on a dedicated server, so no UI
            // object is created there.
            bool isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (!isHeadless)
            {
                _managerObj = new GameObject("AuroraSacrificialAltarUI");
                // DontDestroyOnLoad keeps the UI object alive across scene changes; OnDestroy is
                // the only place it is removed.
                DontDestroyOnLoad(_managerObj);
                _managerObj.AddComponent<AltarUI>();
            }

            Log.LogInfo("Aurora Sacrificial Altar loaded!");
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches made under this Harmony id, leaving other mods'
            // patches in place.
            _harmony?.UnpatchSelf();
            if (_managerObj != null) Destroy(_managerObj);
        }
    }

    // ==================== HARMONY PATCHES ====================

    /// <summary>
    /// Prevent player movement while Altar UI is open.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class AltarPlayerInputPatch
    {
        public static bool Prefix()
        {
            if (AltarUI.IsAltarOpen()) return false;
            return true;
        }
    }

    /// <summary>
    /// Also block PlayerController input.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    public static class AltarControllerInputPatch
    {
        public static bool Prefix()
        {
            if (AltarUI.IsAltarOpen()) return false;
            return true;
        }
    }

    /// <summary>
    /// Block scroll wheel input while Altar UI is open.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    public static class AltarScrollPatch
    {
        /// <summary>
        /// Returning false skips ZInput.GetMouseScrollWheel, so __result must be set here; 0 reads
        /// as no scrolling.
        /// </summary>
        public static bool Prefix(ref float __result)
        {
            if (AltarUI.IsAltarOpen()) { __result = 0; return false; }
            return true;
        }
    }
}
