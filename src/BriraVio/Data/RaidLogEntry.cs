using System;

namespace BriraVio.Data
{
    /// <summary>
    /// One attempt to raid a territory vault with a key.
    /// </summary>
    [Serializable]
    public class RaidLogEntry
    {
        /// <summary>
        /// Name of the player who raided.
        /// </summary>
        public string RaiderName { get; set; }

        /// <summary>
        /// Name of the vault's owner.
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// Name of the raided territory.
        /// </summary>
        public string TerritoryName { get; set; }

        /// <summary>
        /// Whether the raid succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Key used (Bronze, Silver or Gold).
        /// </summary>
        public string KeyType { get; set; }

        /// <summary>
        /// Summary of the items taken.
        /// </summary>
        public string ItemsSummary { get; set; }

        /// <summary>
        /// Time of the raid in Unix seconds (UTC).
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Create an empty entry.
        /// </summary>
        public RaidLogEntry()
        {
        }

        /// <summary>
        /// Create an entry stamped with the current time.
        /// </summary>
        /// <param name="raiderName">Raider's name.</param>
        /// <param name="ownerName">Vault owner's name.</param>
        /// <param name="territoryName">Territory name.</param>
        /// <param name="success">Whether the raid succeeded.</param>
        /// <param name="keyType">Key used.</param>
        /// <param name="itemsSummary">Summary of the items taken.</param>
        public RaidLogEntry(string raiderName, string ownerName, string territoryName, bool success, string keyType, string itemsSummary)
        {
            RaiderName = raiderName;
            OwnerName = ownerName;
            TerritoryName = territoryName;
            Success = success;
            KeyType = keyType;
            ItemsSummary = itemsSummary;
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
