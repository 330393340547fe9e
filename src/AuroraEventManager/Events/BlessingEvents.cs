/*
 * Defines two timed blessing events that differ only in the values they hand to BaseBlessingEvent:
 * an id, a display name, a blessing label, a status effect name, a duration and an announcement
 * colour. Each one adds its own plugin config toggle to the base start check.
 */
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    // ==================== Damage Blessing Event ====================
    public class DamageBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_damage";
        public override string EventName => "Blessing of Fury";

        // Status Effect: CorpseRun = +50% DMG Output
        protected override string BlessingName => "Blessing of Fury (+50% Damage)";
        protected override string StatusEffectName => "CorpseRun";
        /// <summary>
        /// Duration is in seconds, so 1800 gives 30 minutes, matching the value the defense
        /// blessing uses.
        /// </summary>
        protected override float Duration => 1800f; // 30 minutes
        protected override Color AnnouncementColor => new Color(1f, 0.2f, 0.2f);

        /// <summary>
        /// The event may start only when the base conditions pass and the damage toggle is on.
        /// Turning the toggle off removes this event alone.
        /// </summary>
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingDamage.Value;
        }
    }

    // ==================== Defense Blessing Event ====================
    public class DefenseBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_defense";
        public override string EventName => "Blessing of Iron Skin";

        // Status Effect: GP_Bonemass = +50% DMG Reduction
        protected override string BlessingName => "Blessing of Iron Skin (+50% Defense)";
        protected override string StatusEffectName => "GP_Bonemass";
        protected override float Duration => 1800f; // 30 minutes
        protected override Color AnnouncementColor => new Color(0.6f, 0.6f, 0.7f);

        /// <summary>
        /// Short-circuit order means the config value is read only after the base check has passed.
        /// </summary>
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingDefense.Value;
        }
    }
}
