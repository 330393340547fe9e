using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenriVan.Episode3.Companions
{
    /// <summary>Lumber, Metal, Boss and Thief: summon (or dismiss) the union's tamed dragon beside
    /// the player, tagged with its owner in its zdo so it can be found and dismissed again, with a
    /// per-character cooldown after each dismissal — the way the fleet ship and the War Lox work.
    /// The dragon prefabs come from another mod; without it the charter says so.</summary>
    public static class DragonCompanion
    {
        private const string OwnerKey = "aurora_dragon_owner";
        private const string CdKey = "aurora_dragon_cd";
        private const int CooldownMin = 10;

        /// <summary>The dragon of each dragon union (the same prefabs as the /companion test command).</summary>
        private static readonly Dictionary<Unions.UnionType, string> Dragons = new Dictionary<Unions.UnionType, string>
        {
            { Unions.UnionType.Lumber, "Dragon_Horntail_Ygg3" },
            { Unions.UnionType.Metal,  "DModer_Ygg3" },
            { Unions.UnionType.Boss,   "dragon_ygg3_fire" },
            { Unions.UnionType.Thief,  "dragon_ygg3_blue" },
        };

        public static bool IsDragonUnion(Unions.UnionType u) => Dragons.ContainsKey(u);

        private static void Msg(string s)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, s, 0, null);
        }

        private static Character FindMine(Player p)
        {
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                if (c == null) continue;
                var z = c.GetComponent<ZNetView>()?.GetZDO();
                if (z != null && z.GetString(OwnerKey, "") == p.GetPlayerName()) return c;
            }
            return null;
        }

        public static void Toggle(Player p)
        {
            if (p == null) return;
            if (FindMine(p) != null) Dismiss(p); else Summon(p);
        }

        private static void Summon(Player p)
        {
            var u = Unions.UnionMembership.GetUnion(p);
            if (!Dragons.TryGetValue(u, out var prefabName)) { Msg("Your union has no dragon to call."); return; }
            if (p.m_customData != null && p.m_customData.TryGetValue(CdKey, out var cs) &&
                long.TryParse(cs, out var cl))
            {
                var left = new DateTime(cl, DateTimeKind.Utc) - DateTime.UtcNow;
                if (left.TotalSeconds > 0) { Msg($"Your dragon is resting — {left.TotalMinutes:F1} min."); return; }
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Msg($"Dragon '{prefabName}' isn't available in this world (mod not loaded?)."); return; }
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            var spot = p.transform.position + fwd * 6f + Vector3.up * 1.5f;
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(fwd));
            go.GetComponent<Character>()?.SetTamed(true);
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(OwnerKey, p.GetPlayerName());
            Msg("<color=#E0A050>Your dragon answers the call.</color> Use the charter again to dismiss it.");
        }

        private static void Dismiss(Player p)
        {
            var m = FindMine(p);
            if (m == null) { Msg("No dragon of yours nearby."); return; }
            var nv = m.GetComponent<ZNetView>();
            if (nv != null) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(m.gameObject); }
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            p.m_customData[CdKey] = DateTime.UtcNow.AddMinutes(CooldownMin).Ticks.ToString();
            Msg($"<color=#E0A050>Dragon dismissed.</color> {CooldownMin}-min cooldown.");
        }
    }
}
