using UnityEngine;

namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// Rotates the Runners' Hunt Biome (<see cref="RotatingBiomeFocus"/>): one biome per day of the
    /// season, counted from <c>Season.StartDateUtc</c>, so server and clients agree without a message.
    /// </summary>
    public class RotatingBiomeManager : MonoBehaviour
    {
        // The biomes the Runner bounty has gear pools for, in world order.
        private static readonly Heightmap.Biome[] Rotation =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands
        };

        private const float CheckSeconds = 30f;
        private float _timer = CheckSeconds;

        /// <summary>The Hunt Biome for the current day of the season.</summary>
        public static Heightmap.Biome ForToday()
        {
            int day = Mathf.FloorToInt((float)SeasonClock.DaysElapsed);
            int i = ((day % Rotation.Length) + Rotation.Length) % Rotation.Length;
            return Rotation[i];
        }

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < CheckSeconds) return;
            _timer = 0f;
            var b = ForToday();
            if (b == RotatingBiomeFocus.Current) return;
            RotatingBiomeFocus.Set(b);
            Episode3Core.Log?.LogInfo($"[HuntBiome] today's Hunt Biome: {b}.");
        }
    }
}
