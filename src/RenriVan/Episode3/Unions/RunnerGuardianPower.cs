/*
 * While the local player is in the Runner union, counts a timer down each frame and, when it
 * reaches zero, adds one status effect picked at random from the listed IDs that ObjectDB
 * resolves, then announces it. The first grant comes 120 seconds after the component starts, then
 * every 900 seconds.
 */
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.Unions
{
    public class RunnerGuardianPower : MonoBehaviour
    {
        private const float Interval = 15f * 60f;
        private float _timer = 2f * 60f;
        private bool _wasRunner;

        private static readonly string[] Powers = new[]
        {
            "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder",
            "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth"
        };

        private void Update()
        {
            var lp = Player.m_localPlayer;
            if (lp == null) return;
            // The timer is reset to the full interval only on the frame the player stops being a
            // Runner, so rejoining waits 900 seconds, not the initial 120.
            if (UnionMembership.GetUnion(lp) != UnionType.Runner) { if (_wasRunner) _timer = Interval; _wasRunner = false; return; }
            _wasRunner = true;

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = Interval;
            Fire(lp);
        }

        private static void Fire(Player lp)
        {
            try
            {
                var db = ObjectDB.instance; var se = lp.GetSEMan();
                if (db == null || se == null) return;
                var list = new System.Collections.Generic.List<StatusEffect>();
                foreach (var id in Powers)
                {
                    var effect = db.GetStatusEffect(id.GetStableHashCode());
                    if (effect != null) list.Add(effect);
                }
                // The timer was already reset, so retry waits a full interval.
                if (list.Count == 0) return;
                var chosen = list[UnityEngine.Random.Range(0, list.Count)];
                se.AddStatusEffect(chosen, true, 0, 0f);
                var nm = Localization.instance != null ? Localization.instance.Localize(chosen.m_name) : chosen.m_name;
                lp.Message(MessageHud.MessageType.Center,
                    $"<color=#E08A2B>Runner's Fortune</color> — {nm} engulfs you!");
            }
            catch { }
        }
    }
}
