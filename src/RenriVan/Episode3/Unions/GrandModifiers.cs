/*
 * Grants union-wide stacking stat buffs. A player earns one claim for every TierStep skill-tree
 * levels, and PendingFor returns the earned claims not yet spent. Roll3 offers up to three
 * distinct choices. Claim adds an entry tagged with the player's union to the manager's shared
 * GrandMods list, counts the claim on the player's record and saves. TotalsFor counts those
 * entries per modifier id. Summary formats the counts for display, and ApplyLocal turns them into
 * one status effect on the given player, built from the cached _se template.
 */
using System.Collections.Generic;
using UnityEngine;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.SkillTree;

// ======================================================================
// Level-gated Grand Modifiers (Union side).
//
// Every 5 Captain Levels a union member may pick ONE Grand Modifier (a small
// permanent buff applied LOCALLY to members of that union). Each modifier can
// be chosen multiple times for a stacking bonus.
// ======================================================================
namespace RenriVan.Episode3.Unions
{
    public static class GrandModifiers
    {
        public const int TierStep = 5; // levels needed per modifier claimed

        public sealed class Mod
        {
            public string Id, Label;
            public float Weight, Speed, HpRegen, StamRegen, EitrRegen;
        }

        public static readonly Mod[] All = new[]
        {
            new Mod { Id = "weight",  Label = "+10 Carry Weight",  Weight   = 10f },
            new Mod { Id = "speed",   Label = "+1% Move Speed",    Speed    = 0.01f },
            new Mod { Id = "hpregen", Label = "+4% Health Regen",  HpRegen  = 0.04f },
            new Mod { Id = "staregen",Label = "+4% Stamina Regen", StamRegen= 0.04f },
            new Mod { Id = "eitr",    Label = "+4% Eitr Regen",    EitrRegen= 0.04f },
        };

        public static Mod Get(string id) => System.Array.Find(All, m => m.Id == id);

        public static int PendingFor(PlayerRecord rec, CapitalProfile prof)
        {
            if (rec == null) return 0;
            // Integer division floors the result, so level 14 gives 14 / 5 = 2 earned claims; if
            // the record already shows 3 claimed, Max clamps the pending count to 0.
            int earned = SkillTreeApi.Level(prof) / TierStep;
            return Mathf.Max(0, earned - rec.GrandModsClaimed);
        }

        public static List<Mod> Roll3()
        {
            // Picks are drawn from a copy of All and each picked entry is removed, so no modifier
            // repeats; with five entries the loop always returns three.
            var pool = new List<Mod>(All);
            var r = new List<Mod>();
            for (int i = 0; i < 3 && pool.Count > 0; i++)
            {
                // The int overload of Random.Range excludes its upper bound, so idx stays within
                // the current pool.
                int idx = Random.Range(0, pool.Count);
                r.Add(pool[idx]); pool.RemoveAt(idx);
            }
            return r;
        }

        /// <summary>Records the chosen modifier against the player's UNION and
        /// counts it as claimed for the player. Cost: +1 claimed.</summary>
        public static void Claim(Player p, string modId)
        {
            var mgr = Episode3Manager.Instance;
            // An unknown modId returns here, before any entry is stored or any claim is counted.
            if (p == null || mgr == null || Get(modId) == null) return;
            var rec = mgr.GetOrCreateRecord(p.GetPlayerName());
            var u = UnionMembership.GetUnion(p);
            // A player with no union returns here, so the claim counter is not incremented.
            if (rec == null || u == UnionType.None) return;
            if (mgr.Data.GrandMods == null) mgr.Data.GrandMods = new List<GrandModEntry>();
            // Entries are keyed by union rather than by player, so one claim raises the totals of
            // every member of that union.
            mgr.Data.GrandMods.Add(new GrandModEntry { Union = u, Mod = modId });
            rec.GrandModsClaimed++;
            mgr.MarkDirty(); mgr.Save();
            var def = UnionRegistry.Get(u);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                "<color=#FFD86A>Grand Modifier applied to the " + (def != null ? def.Name : u.ToString()) + "!</color>");
        }

        /* ---------------- per-union aggregation ---------------- */

        public static Dictionary<string, int> TotalsFor(UnionType u)
        {
            var result = new Dictionary<string, int>();
            var mgr = Episode3Manager.Instance;
            if (mgr?.Data?.GrandMods == null) return result;
            foreach (var e in mgr.Data.GrandMods)
            {
                if (e == null || e.Union != u || string.IsNullOrEmpty(e.Mod)) continue;
                // Each entry adds one to its id's count, so three "speed" entries for the union
                // produce speed → 3.
                result[e.Mod] = (result.TryGetValue(e.Mod, out var c) ? c : 0) + 1;
            }
            return result;
        }

        public static string Summary(UnionType u)
        {
            var t = TotalsFor(u);
            if (t.Count == 0) return "<i>none yet</i>";
            var parts = new List<string>();
            // Walking All instead of the dictionary fixes the display order and skips ids missing
            // from All; if only unknown ids were counted, the result is an empty string rather
            // than the "none yet" text.
            foreach (var m in All) if (t.TryGetValue(m.Id, out int c) && c > 0) parts.Add(m.Label + " ×" + c);
            return string.Join("   ", parts);
        }

        /* ---------------- local (client) buff application ---------------- */

        static SE_Stats _se;

        /// <summary>Applies/refreshes the local player's own stat buff from the totals of the
        /// player's own union.</summary>
        public static void ApplyLocal(Player p)
        {
            // Any exception ends the call silently, possibly after some buff fields were already
            // written.
            try
            {
                if (p == null) return;
                // LOCAL buff from this player's OWN union's totals.
                var u = UnionMembership.GetUnion(p);
                var totals = TotalsFor(u);
                float weight = 0f, speed = 0f, hp = 0f, stam = 0f, eitr = 0f;
                foreach (var kv in totals)
                {
                    var m = Get(kv.Key); if (m == null) continue;
                    weight += m.Weight * kv.Value; speed += m.Speed * kv.Value;
                    hp += m.HpRegen * kv.Value; stam += m.StamRegen * kv.Value; eitr += m.EitrRegen * kv.Value;
                }

                var man = p.GetSEMan(); if (man == null) return;
                // The template is static, so it is created on the first call and reused on every
                // later call.
                if (_se == null)
                {
                    _se = ScriptableObject.CreateInstance<SE_Stats>();
                    _se.name = "AuroraGrandMods";
                    _se.m_name = "Union Grand Modifiers";
                    _se.m_ttl = 0f;
                }
                // The hash comes from the template's name, so later calls find the same effect on
                // the player and update it instead of adding another.
                int hash = _se.NameHash();
                // With no counted entries, for example for a player with no union, the effect is
                // removed rather than left with stale values.
                if (totals.Count == 0)
                {
                    if (man.HaveStatusEffect(hash)) man.RemoveStatusEffect(hash);
                    return;
                }
                var inst = man.GetStatusEffect(hash) as SE_Stats;
                if (inst == null) inst = man.AddStatusEffect(_se, true) as SE_Stats;
                if (inst == null) return;
                // These values are written to the instance held by the player's status effect
                // manager, not to the _se template.
                inst.m_addMaxCarryWeight = weight;
                inst.m_speedModifier = speed;
                inst.m_healthRegenMultiplier = 1f + hp;
                inst.m_staminaRegenMultiplier = 1f + stam;
                inst.m_eitrRegenMultiplier = 1f + eitr;
            }
            catch { }
        }
    }
}
