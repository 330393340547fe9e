/*
 * Three claim objective kinds; Kill is the zero default value.
 */
namespace BriraVio.Core
{
    public enum ClaimObjectiveKind
    {
        Kill,
        Collect,
        Survive
    }
}
