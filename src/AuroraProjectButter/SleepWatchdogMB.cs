using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AuroraProjectButter
{
    /// <summary>
    /// Client-side guard for the sleep-voting flow.
    ///
    /// If the local player stays asleep longer than the configured timeout, the watchdog
    /// clears Game.m_sleeping and the player's sleeping state so the movement/fight locks
    /// are released.
    /// </summary>
    internal class SleepWatchdogMB : MonoBehaviour
    {
        private float _sleepingSince = -1f;

        private void Update()
        {
            // A null setting counts as enabled, so the guard still runs before the config entry
            // has been bound.
            if (ButterPlugin.SleepWatchdogEnabled != null && !ButterPlugin.SleepWatchdogEnabled.Value)
                return;

            var player = Player.m_localPlayer;
            if (player == null || !player.IsSleeping())
            {
                _sleepingSince = -1f;
                return;
            }

            // The first sleeping frame only records the start time, so the timeout counts from
            // when sleep was first seen and any frame awake resets it through the branch above.
            if (_sleepingSince < 0f) { _sleepingSince = Time.realtimeSinceStartup; return; }
            // Falls back to 30 seconds when the timeout entry is not bound.
            float timeout = ButterPlugin.SleepWatchdogTimeout?.Value ?? 30f;
            if (Time.realtimeSinceStartup - _sleepingSince < timeout) return;

            // Sleeping past the grace timeout with no server stop — force the local state off.
            _sleepingSince = -1f;
            try
            {
                // Game.m_sleeping is cleared by reflection and only when a Game instance exists;
                // the player state is cleared either way.
                if (Game.instance != null)
                    AccessTools.Field(typeof(Game), "m_sleeping")?.SetValue(Game.instance, false);
                player.SetSleeping(false);
                ButterPlugin.Logger?.LogWarning(
                    $"[SleepWatchdog] SleepStop never arrived — force-woke the local player after {timeout:0}s of sleeping.");
            }
            catch (System.Exception ex)
            {
                ButterPlugin.Logger?.LogWarning("[SleepWatchdog] force-wake failed: " + ex.Message);
            }
        }
    }
}
