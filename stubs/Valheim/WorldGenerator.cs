// Stand-in for the game (Valheim): world generation — biomes the host or a test set per area, Meadows elsewhere.
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    internal readonly List<KeyValuePair<Vector4, Heightmap.Biome>> m_areas = new List<KeyValuePair<Vector4, Heightmap.Biome>>();

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        for (int i = m_areas.Count - 1; i >= 0; i--)
        {
            Vector4 a = m_areas[i].Key;
            float dx = point.x - a.x, dz = point.z - a.z;
            if (dx * dx + dz * dz <= a.w * a.w) return m_areas[i].Value;
        }
        return Heightmap.Biome.Meadows;
    }
}
