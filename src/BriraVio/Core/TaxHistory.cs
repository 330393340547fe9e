using BriraVio.Network;

namespace BriraVio.Core
{
    /// <summary>
    /// Client-side entry point for the tax log: builds the event and hands it to the server
    /// through LandlordRPC.ReportTaxEvent, which adds it to the global tax history.
    /// </summary>
    public static class TaxHistory
    {
        /// <summary>
        /// Log loot taken from the local player by a territory or debt loot tax.
        /// </summary>
        /// <param name="itemName">Item name (localized).</param>
        /// <param name="amount">Number of items taken.</param>
        /// <param name="recipientName">Who received them.</param>
        /// <param name="percent">Tax rate applied.</param>
        /// <param name="prefabName">Item prefab (for the log icon).</param>
        public static void RecordLootTaxed(string itemName, int amount, string recipientName, int percent, string prefabName)
        {
            string playerName = Player.m_localPlayer?.GetPlayerName() ?? "Someone";
            string message = $"<color=#ffd700>{playerName}</color> was taxed <color=#ff8844>{amount}x {itemName}</color> ({percent}%) by <color=#ffd700>{recipientName}</color>";
            var evt = new TaxEvent(TaxEventType.LootTaxed, message, prefabName, amount, recipientName);
            LandlordRPC.Instance?.ReportTaxEvent(evt);
        }
    }
}
