using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Ullr's Swift Hunt - Gives +100% speed to all vikings globally
    /// </summary>
    public class SwiftHuntEvent : BaseEvent
    {
        public override string EventId => "swift_hunt";
        public override string EventName => "Ullr's Swift Hunt";
        
        public SwiftHuntEvent()
        {
            // A global event with no target player; the weight sets its chance against the other
            // events.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 6,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }
        
        /// <summary>
        /// The speed comes from the "AuroraSprint" effect for 60 s; the announced "+100%" depends on that
        /// effect's own values.
        /// </summary>
        protected override void OnEventStart()
        {
            // Send announcement
            SendEventShout("[EVENT] Ullr blesses every viking with the swiftness of the hunt — +100% speed for 60 seconds!", "#7FE3FF");
            
            // Apply Sprint status effect to all players
            RewardHandler.ApplyStatusEffectToAll("AuroraSprint", 60f);
            
            // Event is instant - end immediately
            Stop();
        }
        
        /// <summary>
        /// OnEventEnded lets the manager free the event slot; Stop() in OnEventStart reaches it at
        /// once.
        /// </summary>
        protected override void OnEventStop()
        {
            EventManagerCore.Instance?.OnEventEnded(this);
        }
        
        protected override void OnEventUpdate()
        {
            // Event is instant, no update needed
        }
    }
}
