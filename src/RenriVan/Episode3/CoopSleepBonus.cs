/*
 * Grants a co-op sleep bonus when the local player wakes. A Harmony prefix on Game.SleepStop
 * records whether the local player was sleeping. The postfix then acts only if they were and at
 * least two non-ghost entries are in the player list. In that case it extends, or first adds, the
 * Rested status effect by 900 seconds and shows a center message. Any exception is logged as a
 * warning.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace RenriVan.Episode3
{
    /// <summary>
    /// Waking from sleep while 2+ players are online extends (or grants) the
    /// 'Rested' comfort buff by 15 minutes.
    /// </summary>
    [HarmonyPatch(typeof(Game), "SleepStop")]
    public static class CoopSleepBonus
    {
        private const float BonusSeconds = 900f; // 15 min

        private static bool _wasSleeping;

        static void Prefix()
        {
            // Captured in the prefix because the postfix only sees the state after SleepStop has
            // run.
            _wasSleeping = Player.m_localPlayer != null && Player.m_localPlayer.IsSleeping();
        }

        static void Postfix()
        {
            try
            {
                if (!_wasSleeping) return;
                // Cleared so each grant is tied to the sleep seen by the preceding prefix.
                _wasSleeping = false;

                Player p = Player.m_localPlayer;
                if (p == null) return;

                // The ghost players' entries in the list are not counted.
                int players = ZNet.instance?.GetPlayerList()?.FindAll(i => !AuroraGhostPlayer.GhostPresence.IsGhostEntry(i)).Count ?? 0;
                // A missing ZNet or player list counts as zero players, so no bonus.
                if (players < 2) return;

                SEMan se = p.GetSEMan();
                if (se == null) return;

                int hash = "Rested".GetStableHashCode();
                // If Rested is absent it is added first, then 900 s go onto its TTL, e.g. a TTL of
                // 300 s becomes 1200 s.
                var rested = se.GetStatusEffect(hash) ?? se.AddStatusEffect(hash, true, 0, 0f);
                if (rested != null) rested.m_ttl += BonusSeconds;

                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.Center,
                    "<color=#9FE0A0>Co-Op Sleep bonus:</color> +15min comfort buff");
            }
            catch (System.Exception ex) { Episode3Core.Log?.LogWarning("[CoopSleep] " + ex.Message); }
        }
    }
}
