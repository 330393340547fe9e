namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// The biome currently in focus; Runners earn the hunt bonus on haul and
    /// crystals from kills inside it.
    /// </summary>
    public static class RotatingBiomeFocus
    {
        /// <summary>
        /// Starts as BlackForest until something sets another focus.
        /// </summary>
        public static void Set(Heightmap.Biome b) => Current = b;

        public static Heightmap.Biome Current { get; private set; } = Heightmap.Biome.BlackForest;
    }
}
