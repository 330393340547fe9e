using System;

namespace BriraVio.Data
{
    /// <summary>
    /// Represents a debt between feudal levels.
    /// </summary>
    [Serializable]
    public class Debt
    {
        /// <summary>
        /// Time before debt becomes overdue and triggers vassal escalation.
        /// </summary>
        public static readonly TimeSpan VassalEscalationThreshold = TimeSpan.FromDays(7);

        /// <summary>
        /// Debtor's Steam ID.
        /// </summary>
        public long DebtorPlayerId { get; set; }

        /// <summary>
        /// Debtor's name (for display).
        /// </summary>
        public string DebtorName { get; set; }

        /// <summary>
        /// Creditor's Steam ID.
        /// </summary>
        public long CreditorPlayerId { get; set; }

        /// <summary>
        /// Creditor's name (for display).
        /// </summary>
        public string CreditorName { get; set; }

        /// <summary>
        /// Territory grid X coordinate.
        /// </summary>
        public int TerritoryGridX { get; set; }

        /// <summary>
        /// Territory grid Y coordinate.
        /// </summary>
        public int TerritoryGridY { get; set; }

        /// <summary>
        /// Territory grid as a Vector2i (computed from X and Y).
        /// </summary>
        public Vector2i TerritoryGrid
        {
            // Returns a copy made from the two stored coordinates; changing a field of the result
            // does not update the debt.
            get => new Vector2i(TerritoryGridX, TerritoryGridY);
            set
            {
                TerritoryGridX = value.x;
                TerritoryGridY = value.y;
            }
        }

        /// <summary>
        /// Debt amount in Iron.
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Time debt was incurred (stored as ticks for serialization).
        /// </summary>
        public long IncurredTimeTicks { get; set; }

        /// <summary>
        /// Last notification time (stored as ticks for serialization).
        /// </summary>
        public long LastNotificationTimeTicks { get; set; }

        /// <summary>
        /// Time debt was incurred (computed from ticks).
        /// </summary>
        public DateTime IncurredTime
        {
            // FromBinary restores the kind saved by ToBinary, keeping UTC times comparable with
            // DateTime.UtcNow.
            get => DateTime.FromBinary(IncurredTimeTicks);
            set => IncurredTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Last notification time (computed from ticks).
        /// </summary>
        public DateTime LastNotificationTime
        {
            get => DateTime.FromBinary(LastNotificationTimeTicks);
            set => LastNotificationTimeTicks = value.ToBinary();
        }

        /// <summary>
        /// Percentage of vassal's loot to claim (10% normal, 30% escalated).
        /// </summary>
        public int VassalLootPercent
        {
            // The seven days are written out here instead of read from VassalEscalationThreshold,
            // so changing that constant alone will not move the switch from 10 to 30.
            get { return (DateTime.UtcNow - IncurredTime).TotalDays >= 7 ? 30 : 10; }
        }

        /// <summary>
        /// Create a new debt with default values.
        /// </summary>
        public Debt()
        {
            IncurredTime = DateTime.UtcNow;
            // Both times start at creation, so a fresh debt counts as just notified.
            LastNotificationTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Create a new debt with values.
        /// </summary>
        /// <param name="debtorId">Debtor's Steam ID.</param>
        /// <param name="debtorName">Debtor's name.</param>
        /// <param name="creditorId">Creditor's Steam ID.</param>
        /// <param name="creditorName">Creditor's name.</param>
        /// <param name="territory">Territory grid.</param>
        /// <param name="amount">Debt amount in Iron.</param>
        public Debt(long debtorId, string debtorName, long creditorId, string creditorName, Vector2i territory, int amount) : this()
        {
            DebtorPlayerId = debtorId;
            DebtorName = debtorName;
            CreditorPlayerId = creditorId;
            CreditorName = creditorName;
            TerritoryGrid = territory;
            Amount = amount;
        }

        /// <summary>
        /// Get time remaining until escalation (7 days).
        /// </summary>
        public TimeSpan TimeUntilEscalation
        {
            get
            {
                TimeSpan elapsed = DateTime.UtcNow - IncurredTime;
                // Example: a debt incurred 5 days 6 hours ago has 1 day 18 hours left.
                TimeSpan remaining = VassalEscalationThreshold - elapsed;
                // Clamped at zero, which is what IsEscalated tests for.
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Check if debt has escalated beyond 7 days.
        /// </summary>
        public bool IsEscalated
        {
            // True exactly when seven or more days have passed, matching the 30 percent share in
            // VassalLootPercent.
            get { return TimeUntilEscalation == TimeSpan.Zero; }
        }

        /// <summary>
        /// Get days remaining until escalation.
        /// </summary>
        public double DaysRemaining
        {
            get { return TimeUntilEscalation.TotalDays; }
        }

        /// <summary>
        /// Get formatted time remaining string.
        /// </summary>
        public string GetTimeRemainingString()
        {
            TimeSpan remaining = TimeUntilEscalation;
            if (remaining.TotalDays >= 1)
                return $"{(int)remaining.TotalDays}d {remaining.Hours}h";
            if (remaining.TotalHours >= 1)
                return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
            if (remaining.TotalMinutes >= 1)
                return $"{(int)remaining.TotalMinutes}m";
            // Also shown after escalation, since the remaining time is then clamped to zero.
            return "< 1m";
        }

        /// <summary>
        /// Add additional debt to this debt.
        /// </summary>
        /// <param name="additionalAmount">Additional debt to add.</param>
        public void AddDebt(int additionalAmount)
        {
            // The incurred time is left unchanged, so added debt inherits the original escalation
            // clock. No overflow check applies to the sum.
            Amount += additionalAmount;
        }
    }
}
