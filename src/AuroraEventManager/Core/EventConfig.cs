namespace AuroraEventManager.Core
{
    /// <summary>
    /// Scheduling settings of one event, set in its constructor and read by EventManagerCore.
    /// </summary>
    public class EventConfig
    {
        public bool Enabled { get; set; } = true;
        // Relative share in the weighted pick; EventManagerCore floors it to 1.
        public int Weight { get; set; } = 1;
        public int MinPlayers { get; set; } = 1;
        // Global events run without a target; the others are tried per eligible player.
        public bool IsGlobalEvent { get; set; } = true;
        public bool RequiresTargetPlayer { get; set; } = false;
    }
}
