/*
 * Holds one process-wide flag, false until some code sets it.
 */
namespace RenriVan.Episode3.Events
{
    internal static class CapitalSurge
    {
        public static bool Active;
    }
}
