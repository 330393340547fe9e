// Stand-in for the game (Valheim): terrain heightmap; biomes come from the stand-in world generator.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}
