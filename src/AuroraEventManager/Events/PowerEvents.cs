/*
 * Defines the concrete blessing events. Each one only supplies the text, status effect name,
 * duration and colour that BaseBlessingEvent uses to announce a blessing and send it out, and each
 * CanStart adds that blessing's own plugin config toggle on top of the base check.
 */
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    // Custom blessing events
    
    public class RestedBlessingEvent : BaseBlessingEvent
    {
        /// <summary>
        /// EventId and EventName are the event's public identity, while BlessingName below is the
        /// text placed in the shout and log; here both names are the same string.
        /// </summary>
        public override string EventId => "blessing_rested";
        public override string EventName => "Blessing of Rest";
        
        protected override string BlessingName => "Blessing of Rest";
        protected override string StatusEffectName => "Rested";
        /// <summary>
        /// 1800 seconds is thirty minutes; it is handed to RewardHandler's blessing calls together
        /// with the effect name.
        /// </summary>
        protected override float Duration => 1800f;
        /// <summary>
        /// The shout converts this colour with ColorUtility.ToHtmlStringRGB, giving hex 80CCFF
        /// because 0.5 × 255 rounds to 128.
        /// </summary>
        protected override Color AnnouncementColor => new Color(0.5f, 0.8f, 1.0f); // Light Blue
        
        public override bool CanStart()
        {
            // Because && short-circuits, the config toggle is only read after base.CanStart has
            // returned true.
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingRested.Value;
        }
    }
    
    public class WeightBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_weight";
        public override string EventName => "Blessing of Strength";
        
        protected override string BlessingName => "Blessing of Strength";
        protected override string StatusEffectName => "DrataniaWeightHour";
        /// <summary>
        /// Zero is passed through unchanged to the RewardHandler blessing calls, unlike the
        /// positive durations of the other blessings.
        /// </summary>
        protected override float Duration => 0f; // Instant / uses own duration
        /// <summary>
        /// The shout turns this orange into hex FF9933.
        /// </summary>
        protected override Color AnnouncementColor => new Color(1.0f, 0.6f, 0.2f); // Orange
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingWeight.Value;
        }
    }
    
    // Boss powers
    
    public class EikthyrBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_eikthyr";
        public override string EventName => "Power of Eikthyr";
        
        protected override string BlessingName => "Power of Eikthyr";
        /// <summary>
        /// All boss-power events below follow this same pattern: a GP_ effect name, a 1200-second
        /// (twenty-minute) duration, their own colour and their own config toggle.
        /// </summary>
        protected override string StatusEffectName => "GP_Eikthyr";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(0.8f, 0.9f, 1.0f);
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingEikthyr.Value;
        }
    }
    
    public class ElderBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_elder";
        public override string EventName => "Power of The Elder";
        
        protected override string BlessingName => "Power of The Elder";
        protected override string StatusEffectName => "GP_TheElder";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(0.2f, 0.8f, 0.2f);
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingElder.Value;
        }
    }
    
    public class BonemassBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_bonemass";
        public override string EventName => "Power of Bonemass";
        
        protected override string BlessingName => "Power of Bonemass";
        protected override string StatusEffectName => "GP_Bonemass";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(0.6f, 0.8f, 0.2f);
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingBonemass.Value;
        }
    }
    
    public class ModerBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_moder";
        public override string EventName => "Power of Moder";
        
        protected override string BlessingName => "Power of Moder";
        protected override string StatusEffectName => "GP_Moder";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(0.7f, 0.9f, 1.0f);
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingModer.Value;
        }
    }
    
    public class YagluthBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_yagluth";
        public override string EventName => "Power of Yagluth";
        
        protected override string BlessingName => "Power of Yagluth";
        protected override string StatusEffectName => "GP_Yagluth";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(1.0f, 0.4f, 0.1f);
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingYagluth.Value;
        }
    }
    
    public class QueenBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_queen";
        public override string EventName => "Power of The Queen";
        
        protected override string BlessingName => "Power of The Queen";
        protected override string StatusEffectName => "GP_Queen";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(0.8f, 0.2f, 0.8f);
        
        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingQueen.Value;
        }
    }
    
    public class FaderBlessingEvent : BaseBlessingEvent
    {
        public override string EventId => "blessing_fader";
        public override string EventName => "Power of The Fader";
        
        protected override string BlessingName => "Power of The Fader";
        protected override string StatusEffectName => "GP_Fader";
        protected override float Duration => 1200f;
        protected override Color AnnouncementColor => new Color(0.9f, 0.9f, 0.5f);
        
        public override bool CanStart()
        {
            // As in every class here, the toggle's Value is read on each CanStart call, so
            // changing the setting takes effect at the next check.
            return base.CanStart() && AuroraEventManagerPlugin.EnableBlessingFader.Value;
        }
    }
}
