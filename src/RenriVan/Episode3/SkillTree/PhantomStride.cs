/*
 * Gives Runner-union players who have unlocked the Phantom Stride node a short escape: when a hit
 * on the local player leaves health at or below 30%, monsters within 40 m that target the player
 * lose their target and alert state. The RPC_Damage postfix calls OnLocalPlayerDamaged. That
 * method checks cooldown, union, unlock and health, then arms a 5 s window and a one-hour
 * cooldown. Tick clears aggro again on each call until the window ends. All timing state is static
 * and is compared against Time.time.
 */
using System.Linq;
using System.Reflection;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Unions;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// Phantom Stride (Runner capstone): when the local player takes a hit and
    /// falls below 30% health, drop hostile aggro within 40 m for 5 s. 1 hour
    /// cooldown. Hooks Character.RPC_Damage postfix — fires on the receiving
    /// client only.
    /// </summary>
    public static class PhantomStride
    {
        private const float Duration = 5f;
        private const float Cooldown = 3600f;
        private const float Range = 40f;
        private const float HpTrigger = 0.3f;

        /// <summary>
        /// -999 makes both windows count as already expired at startup, so the first qualifying hit
        /// can trigger.
        /// </summary>
        private static float _activeUntil = -999f;
        private static float _cdUntil = -999f;
        private static string _nodeId;
        /// <summary>
        /// The registry lookup runs once; if the node is missing, null is cached and Unlocked keeps
        /// returning false without searching again.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// These are private BaseAI fields written by reflection; if either lookup yields null, the
        /// ?. in DropAggro skips that write.
        /// </summary>
        private static readonly FieldInfo _fTarget = AccessTools.Field(typeof(BaseAI), "m_targetCreature");
        private static readonly FieldInfo _fAlerted = AccessTools.Field(typeof(BaseAI), "m_alerted");

        private static string NodeId()
        {
            if (_resolved) return _nodeId;
            _resolved = true;
            var n = SkillTreeRegistry.ForUnion(UnionType.Runner).FirstOrDefault(x => x.Name == "Phantom Stride");
            _nodeId = n?.Id;
            return _nodeId;
        }

        private static bool Unlocked()
        {
            string id = NodeId();
            if (string.IsNullOrEmpty(id)) return false;
            var prof = CapitalApi.LocalProfile;
            return prof != null && SkillTreeApi.IsUnlocked(prof, id);
        }

        public static void OnLocalPlayerDamaged()
        {
            Player p = Player.m_localPlayer;
            // The cooldown check comes first, so the union and unlock lookups are skipped while
            // the ability recharges.
            if (p == null || Time.time < _cdUntil) return;
            if (UnionMembership.GetUnion(p) != UnionType.Runner || !Unlocked()) return;

            // Only if we're under 30% after THIS hit.
            if (p.GetHealthPercentage() > HpTrigger) return;

            _activeUntil = Time.time + Duration;
            // Example: triggered at Time.time 100, the window lasts until 105 and the next trigger
            // is possible at 3700.
            _cdUntil = Time.time + Cooldown;
            DropAggro(p);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                "<color=#9FE6FF>Phantom Stride</color> — near death, you slip from their sight! (5s)");
        }

        /// <summary>Per-frame refresher during the 5s window so regrouping
        /// creatures don't re-acquire the player.</summary>
        public static void Tick(Player p)
        {
            if (p == null || Time.time >= _activeUntil) return;
            DropAggro(p);
        }

        private static void DropAggro(Player p)
        {
            try
            {
                var all = Character.GetAllCharacters();
                if (all == null) return;
                // Comparing squared distances avoids a square root per character: 40 m becomes
                // 1600.
                float r2 = Range * Range;
                foreach (var c in all)
                {
                    if (c == null || c == p) continue;
                    if ((c.transform.position - p.transform.position).sqrMagnitude > r2) continue;
                    var ai = c.GetComponent<MonsterAI>();
                    // Only monsters currently targeting this player are reset; monsters chasing
                    // someone else are left alone.
                    if (ai != null && ai.GetTargetCreature() == p)
                    {
                        _fTarget?.SetValue(ai, null);
                        _fAlerted?.SetValue(ai, false);
                    }
                }
            }
            catch { }
        }
    }

    // Receiving-client damage hook: postfix, so the health check sees the hit applied.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PhantomStride_DamageHook
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || hit == null) return;
                PhantomStride.OnLocalPlayerDamaged();
            }
            catch { }
        }
    }
}
