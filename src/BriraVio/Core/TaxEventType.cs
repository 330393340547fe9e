/*
 * Six toll, debt and loot-tax event kinds, valued zero through five.
 */
namespace BriraVio.Core
{
    public enum TaxEventType
    {
        TollPaid,
        TollDebt,
        TollGlobalDebt,
        LootTaxed,
        DebtPaid,
        TollReceived
    }
}
