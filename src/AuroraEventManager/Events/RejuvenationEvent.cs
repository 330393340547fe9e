/*
 * Heals and repairs all players as an instant event: on start it shouts, calls
 * RewardHandler.HealAndRepairAllPlayers and stops at once, and OnEventStop reports the end to
 * EventManagerCore.
 */
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Rejuvenation - Full health and repair for all players
    /// </summary>
    public class RejuvenationEvent : BaseEvent
    {
        public override string EventId => "rejuvenation";
        public override string EventName => "Rejuvenation";

        public RejuvenationEvent()
        {
            // A global event with weight 9 that needs no target player.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 9,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        protected override void OnEventStart()
        {
            SendEventShout("<color=#00FF00>[REJUVENATION]</color> <color=#FFD700>The gods have blessed all vikings!</color> Full health restored and all equipment repaired!");
            RewardHandler.HealAndRepairAllPlayers();
            Debug.Log("[AuroraEventManager] Rejuvenation event triggered");
            // Stopping inside start means OnEventUpdate never has work to do.
            Stop(); // Instant event
        }

        protected override void OnEventStop()
        {
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // No ongoing update needed
        }

        /// <summary>
        /// Triggering needs the base conditions plus HasMinPlayers(1).
        /// </summary>
        public override bool CanTrigger() => base.CanTrigger() && HasMinPlayers(1);
    }
}
