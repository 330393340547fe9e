namespace DortaVia
{
    /// <summary>
    /// Egg rarity. The values index EggItems.PrefabNames/DisplayNames and the HUD's per-tier
    /// arrays.
    /// </summary>
    public enum EggTier
    {
        Painted = 0,
        Silver = 1,
        Golden = 2
    }
}
