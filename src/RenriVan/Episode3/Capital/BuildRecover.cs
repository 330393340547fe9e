/*
 * Holds one per-thread flag; each thread sees its own copy, false by default.
 */
namespace RenriVan.Episode3.Capital
{
    internal static class BuildRecover
    {
        [System.ThreadStatic]
        internal static bool Active;
    }
}
