using UnityEngine;

namespace RenriVan.Episode3.Events
{
    /// <summary>
    /// Drives <see cref="CapitalSurge.Active"/>, the kill-bonus surge that <see cref="KillRewardHook"/>
    /// pays out: the surge is the season's mid-season event and runs from <c>Season.MidSeasonDays</c>
    /// after <c>Season.StartDateUtc</c> on (<see cref="SeasonClock.IsMidSeason"/>).
    /// </summary>
    public class CapitalSurgeManager : MonoBehaviour
    {
        private const float CheckSeconds = 10f;
        private float _timer = CheckSeconds;

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < CheckSeconds) return;
            _timer = 0f;
            bool on = SeasonClock.IsMidSeason;
            if (on == CapitalSurge.Active) return;
            CapitalSurge.Active = on;
            Episode3Core.Log?.LogInfo(on ? "[CapitalSurge] mid-season reached — Capital Surge on." : "[CapitalSurge] Capital Surge off.");
            if (on) Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "<color=#FFD24D>Capital Surge!</color> Every kill now pays bonus coins.");
        }
    }
}
