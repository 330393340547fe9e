namespace RenriVan.Episode3.Market
{
    /// <summary>The item whose cost is currently being worked out on this thread.</summary>
    internal static class CostContext
    {
        /// <summary>
        /// ThreadStatic keeps the value per thread, and threads that never set it read null.
        /// </summary>
        [System.ThreadStatic]
        public static string CurrentItem;
    }
}
