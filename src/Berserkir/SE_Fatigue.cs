using RenriVan;
using HarmonyLib;
using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// SE_Fatigue — StatusEffect applied to the player after Berserk rage ends.
    /// Triples the stagger multiplier of hits the player takes while active.
    /// 
    /// Duration: 600s (10 minutes of real playtime).
    /// </summary>
    public class SE_Fatigue : StatusEffect
    {
        /// <summary>
        /// This string is both the ScriptableObject name and the source of EffectHash, so renaming
        /// it breaks lookups and the duplicate check in Register.
        /// </summary>
        public const string EffectName = "Fatigue";
        private const float TTL = 600f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Setup overwrites the TTL and name on every application, so an instance built
            // elsewhere still runs the full 600 seconds.
            m_ttl = TTL;
            m_name = EffectName;
            m_tooltip = "Exhausted from berserker rage.\nGreatly increased stagger vulnerability.";
            TrySetIcon();
        }

        private void TrySetIcon()
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return;
            // Reuse the TrophySkeletonPoison icon as a debuff indicator in the HUD status bar.
            GameObject iconItem = odb.GetItemPrefab("TrophySkeletonPoison");
            if (iconItem != null)
            {
                ItemDrop itemDrop = iconItem.GetComponent<ItemDrop>();
                // Each link may be missing in a modded item set; only the first icon is used, and
                // an empty array falls through to the Wet fallback.
                if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_icons != null
                    && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                    return;
                }
            }
            // Fallback: use a vanilla Wet status icon via the ObjectDB.
            foreach (StatusEffect se in odb.m_StatusEffects)
            {
                if (se != null && se.name == "Wet" && se.m_icon != null)
                {
                    m_icon = se.m_icon;
                    break;
                }
            }
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
        }

        public override void Stop()
        {
            base.Stop();
        }

        /// <summary>
        /// Called when the player takes damage while Fatigue is active.
        /// Multiplies stagger vulnerability via the hit data.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // 3x stagger multiplier on hits taken
            hit.m_staggerMultiplier *= 3f;
            // The multiplier is applied before the base call, so the base handler sees the tripled
            // value; three hits do not compound, since each HitData is changed once.
            base.OnDamaged(hit, attacker);
        }

        public override string GetTooltipString()
        {
            return "Exhausted from berserker rage.\nGreatly increased stagger vulnerability.";
        }

        public override string GetIconText()
        {
            // Show remaining time in minutes:seconds
            float remaining = m_ttl - m_time;
            // Remaining time can go negative for a frame past expiry; for example 125.4 seconds
            // gives "2:05".
            int mins = Mathf.FloorToInt(remaining / 60f);
            int secs = Mathf.FloorToInt(remaining % 60f);
            return string.Format("{0}:{1:D2}", mins, secs);
        }

        /// <summary>
        /// Registers the SE_Fatigue effect in the ObjectDB.
        /// </summary>
        public static void Register(ObjectDB odb)
        {
            if (odb == null) return;
            // Don't double-register
            if (odb.m_StatusEffects.Exists(se =>
                se != null && se.name == EffectName)) return;

            var fatigueEffect = ScriptableObject.CreateInstance<SE_Fatigue>();
            fatigueEffect.name = EffectName;
            fatigueEffect.m_name = EffectName;
            fatigueEffect.m_ttl = TTL;
            fatigueEffect.m_startMessage = "You feel exhausted...";
            fatigueEffect.m_stopMessage = "Your strength returns.";
            fatigueEffect.m_tooltip = "Exhausted from berserker rage.\nGreatly increased stagger vulnerability.";

            // Reuse the TrophySkeletonPoison icon as a debuff indicator in the HUD status bar.
            GameObject iconItem = odb.GetItemPrefab("TrophySkeletonPoison");
            if (iconItem != null)
            {
                var itemDrop = iconItem.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_icons != null
                    && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    fatigueEffect.m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                }
            }

            // Fallback icon: use Wet status icon if the trophy icon was not found
            if (fatigueEffect.m_icon == null)
            {
                foreach (StatusEffect se in odb.m_StatusEffects)
                {
                    if (se != null && se.name == "Wet" && se.m_icon != null)
                    {
                        fatigueEffect.m_icon = se.m_icon;
                        break;
                    }
                }
            }

            // The effect must be in ObjectDB before AddStatusEffect can resolve it by EffectHash.
            odb.m_StatusEffects.Add(fatigueEffect);
        }

        /// <summary>
        /// Computed on each access from EffectName, so it always matches the name used at
        /// registration.
        /// </summary>
        public static int EffectHash => EffectName.GetStableHashCode();

        /// <summary>Check if a character has SE_Fatigue active.</summary>
        public static bool HasFatigue(Character c)
        {
            if (c == null) return false;
            var seMan = c.GetSEMan();
            if (seMan == null) return false;
            return seMan.HaveStatusEffect(EffectHash);
        }

        /// <summary>
        /// Apply Fatigue to a character, refreshing duration if already active.
        /// </summary>
        public static void ApplyFatigue(Character c)
        {
            if (c == null) return;
            var seMan = c.GetSEMan();
            if (seMan == null) return;

            // Remove if somehow lingering, then re-add for fresh TTL
            if (seMan.HaveStatusEffect(EffectHash))
            {
                seMan.RemoveStatusEffect(EffectHash, true);
            }
            // Adds by hash, so this does nothing useful unless Register has already put the effect
            // into ObjectDB.
            seMan.AddStatusEffect(EffectHash, true, 0, 0f);
        }
    }
}
