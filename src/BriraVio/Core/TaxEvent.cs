using System;

namespace BriraVio.Core
{
    /// <summary>
    /// One entry of the tax log: a toll, a debt, a loot tax or an income event.
    /// </summary>
    [Serializable]
    public class TaxEvent
    {
        /// <summary>
        /// Kind of event as an int (the form written to saves and packages).
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Kind of event (computed from Type).
        /// </summary>
        public TaxEventType EventType
        {
            get { return (TaxEventType)Type; }
        }

        /// <summary>
        /// Text shown in the log (may hold rich-text colors).
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Time of the event in Unix seconds (UTC).
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Prefab involved (coins or the taxed item), for the log icon.
        /// </summary>
        public string PrefabName { get; set; }

        /// <summary>
        /// Amount involved.
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// The other side of the event (owner, payer, or "Odin" for the global debt).
        /// </summary>
        public string OtherParty { get; set; }

        /// <summary>
        /// Age of the event, e.g. "just now", "5m ago", "3h ago", "2d ago".
        /// </summary>
        public string TimeAgo
        {
            get
            {
                long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Timestamp;
                if (seconds < 60) return "just now";
                if (seconds < 3600) return $"{seconds / 60}m ago";
                if (seconds < 86400) return $"{seconds / 3600}h ago";
                return $"{seconds / 86400}d ago";
            }
        }

        /// <summary>
        /// Create an event stamped now.
        /// </summary>
        public TaxEvent()
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Create an event stamped now with values.
        /// </summary>
        /// <param name="type">Kind of event.</param>
        /// <param name="message">Log text.</param>
        /// <param name="prefab">Prefab involved.</param>
        /// <param name="amount">Amount involved.</param>
        /// <param name="otherParty">The other side of the event.</param>
        public TaxEvent(TaxEventType type, string message, string prefab = null, int amount = 0, string otherParty = null) : this()
        {
            Type = (int)type;
            Message = message;
            PrefabName = prefab;
            Amount = amount;
            OtherParty = otherParty;
        }
    }
}
