using System;
using System.Collections.Generic;
using RenriVan.Episode3.Unions;
using UnityEngine;

namespace RenriVan.Episode3.Payout
{
    /// <summary>
    /// The weekly Sunday payout (server). From <c>Payout.HourUtc</c> each Sunday, every union
    /// member active that week gets three rewards rolled from <c>Payout.RewardPool</c> in the
    /// Activity Crate, scaled by rank in the union by Capital (top member ×2, the lower half ×0.6).
    /// The same hour pays the Rail Rush: the three players with the most rail pieces get Iron
    /// (+300, +200, +100). <see cref="PlayerRecord.LastPayoutTicks"/> and
    /// <see cref="Episode3Data.LastRailPayoutTicks"/> keep each payout to once a week; a player
    /// seen for the first time starts counting from then.
    /// </summary>
    public class SundayPayoutManager : MonoBehaviour
    {
        private static readonly int[] RailPrizes = { 300, 200, 100 };

        private float _timer = 55f;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _timer += Time.deltaTime;
            if (_timer < 60f) return;
            _timer = 0f;
            if (Episode3Config.SundayPayoutEnabled != null && !Episode3Config.SundayPayoutEnabled.Value) return;
            try { Run(); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[SundayPayout] " + e.Message); }
        }

        /// <summary>The latest Sunday payout moment at or before now (UTC).</summary>
        private static DateTime LastPayoutMoment(DateTime now)
        {
            int hour = Episode3Config.SundayPayoutHourUtc != null ? Mathf.Clamp(Episode3Config.SundayPayoutHourUtc.Value, 0, 23) : 18;
            var sunday = now.Date.AddDays(-(int)now.DayOfWeek).AddHours(hour);
            return sunday <= now ? sunday : sunday.AddDays(-7);
        }

        private void Run()
        {
            var mgr = Episode3Manager.Instance;
            var crate = AuroraEventManager.Core.ActivityCrateManager.Instance;
            if (mgr?.Data?.Players == null || crate == null) return;
            var now = DateTime.UtcNow;
            long moment = LastPayoutMoment(now).Ticks;
            long weekBefore = moment - TimeSpan.FromDays(7).Ticks;
            var pool = ParsePool();
            bool changed = false;
            int paid = 0;

            foreach (var rec in mgr.Data.Players)
            {
                if (rec == null || string.IsNullOrEmpty(rec.PlayerName) || rec.Union == UnionType.None) continue;
                if (rec.LastPayoutTicks <= 0) { rec.LastPayoutTicks = now.Ticks; changed = true; continue; }
                if (rec.LastPayoutTicks >= moment) continue;
                rec.LastPayoutTicks = now.Ticks;
                changed = true;
                // Only members who played in the week before the payout are paid.
                if (rec.Public == null || rec.Public.UpdatedTicks < weekBefore || pool.Count == 0) continue;
                float scale = RankScale(mgr, rec);
                for (int i = 0; i < 3; i++)
                {
                    var (item, qty) = pool[UnityEngine.Random.Range(0, pool.Count)];
                    crate.AddItemToCrate(rec.PlayerName, item, Mathf.Max(1, Mathf.RoundToInt(qty * scale)));
                }
                paid++;
            }

            if (mgr.Data.LastRailPayoutTicks <= 0) { mgr.Data.LastRailPayoutTicks = now.Ticks; changed = true; }
            else if (mgr.Data.LastRailPayoutTicks < moment)
            {
                mgr.Data.LastRailPayoutTicks = now.Ticks;
                changed = true;
                var builders = mgr.Data.Players.FindAll(r => r?.Public != null && r.Public.RailBuilt > 0 && !Episode3Manager.IsHidden(r.PlayerName));
                builders.Sort((a, b) => b.Public.RailBuilt.CompareTo(a.Public.RailBuilt));
                for (int i = 0; i < builders.Count && i < RailPrizes.Length; i++)
                    crate.AddItemToCrate(builders[i].PlayerName, "Iron", RailPrizes[i]);
            }

            if (changed) mgr.MarkDirty();
            if (paid > 0)
            {
                Episode3Core.Log?.LogInfo($"[SundayPayout] paid {paid} union member(s).");
                try { ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Aurora_Delve_Info", "<color=#FFD86A>Sunday payout!</color> Your union's rewards wait in your Activity Crate."); }
                catch { }
            }
        }

        /// <summary>×2 for the union's top earner, ×0.6 for the lower half of its members, else ×1.</summary>
        private static float RankScale(Episode3Manager mgr, PlayerRecord rec)
        {
            var members = mgr.Data.Players.FindAll(r => r != null && r.Union == rec.Union);
            members.Sort((a, b) => Capital(b).CompareTo(Capital(a)));
            int rank = members.IndexOf(rec);
            if (rank == 0) return 2f;
            if (members.Count > 1 && rank >= (members.Count + 1) / 2) return 0.6f;
            return 1f;
        }

        private static long Capital(PlayerRecord r) => r.Public != null ? r.Public.Capital : r.Capital?.TotalCapital ?? 0;

        private static List<(string, int)> ParsePool()
        {
            var list = new List<(string, int)>();
            string raw = Episode3Config.SundayPayoutPool != null ? Episode3Config.SundayPayoutPool.Value : "";
            foreach (var part in (raw ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || string.IsNullOrWhiteSpace(kv[0])) continue;
                if (int.TryParse(kv[1].Trim(), out int qty) && qty > 0) list.Add((kv[0].Trim(), qty));
            }
            return list;
        }
    }
}
