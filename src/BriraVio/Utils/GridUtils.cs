using System;
using System.Collections.Generic;
using BriraVio.Core;
using UnityEngine;

namespace BriraVio.Utils
{
    /// <summary>
    /// Cell helpers for tolls, claims, names and spawn protection. Every cell here is a region
    /// id of VoronoiGrid, so WorldToVisualGrid answers exactly what VoronoiGrid.GetRegion does
    /// (the map overlay and the claim tracker use GetRegion directly).
    /// </summary>
    public static class GridUtils
    {
        /// <summary>
        /// Toll in coins of a pure Meadows cell; other biomes scale it by
        /// BiomeUtils.GetBiomeTollMultiplier.
        /// </summary>
        private const int BaseToll = 10;

        /// <summary>
        /// Claim cost is this many tolls of the cell, and never below MinClaimCost.
        /// </summary>
        private const int ClaimCostTolls = 50;
        private const int MinClaimCost = 100;

        // Region centers and biome compositions, valid until the grid is regenerated.
        private static readonly Dictionary<Vector2i, Vector3> _visualCenterCache = new Dictionary<Vector2i, Vector3>();
        private static readonly Dictionary<Vector2i, Dictionary<int, float>> _compositionCache = new Dictionary<Vector2i, Dictionary<int, float>>();
        // The grid the caches were filled from; VoronoiGrid.Reset (world shutdown) makes a new one.
        private static VoronoiGrid _cachedGrid;

        private static void CheckCacheGrid()
        {
            if (ReferenceEquals(_cachedGrid, VoronoiGrid.Instance)) return;
            ClearVisualCenterCache();
            _cachedGrid = VoronoiGrid.Instance;
        }

        // ===== Cells =====

        /// <summary>
        /// Region id of the cell holding a world position (same as VoronoiGrid.GetRegion).
        /// </summary>
        public static Vector2i WorldToVisualGrid(Vector3 worldPos)
        {
            return VoronoiGrid.Instance.GetRegion(worldPos);
        }

        /// <summary>
        /// World position of a cell's center (its Voronoi seed, y = 0).
        /// </summary>
        public static Vector3 GridToWorldCenter(Vector2i cell)
        {
            CheckCacheGrid();
            if (_visualCenterCache.TryGetValue(cell, out Vector3 cached))
                return cached;
            Vector3 center = VoronoiGrid.Instance.GetRegionCenter(cell);
            _visualCenterCache[cell] = center;
            return center;
        }

        /// <summary>
        /// Forget cached centers and compositions; called after the grid is regenerated.
        /// </summary>
        public static void ClearVisualCenterCache()
        {
            _visualCenterCache.Clear();
            _compositionCache.Clear();
        }

        // ===== Spawn protection and bounds =====

        /// <summary>
        /// True for the spawn zone cell (seed 0).
        /// </summary>
        public static bool IsInSpawnProtection(Vector2i cell)
        {
            VoronoiGrid.Instance.EnsureInitialized();
            return VoronoiGrid.Instance.IsSpawnZone(cell);
        }

        /// <summary>
        /// True when a world position lies inside the spawn protection circle.
        /// </summary>
        public static bool IsInSpawnProtection(Vector3 worldPos)
        {
            Vector2 spawn = VoronoiGrid.Instance.SpawnCenter;
            float radius = LandlordConfig.SpawnProtectionRadius?.Value ?? 1000f;
            float dx = worldPos.x - spawn.x;
            float dz = worldPos.z - spawn.y;
            return dx * dx + dz * dz < radius * radius;
        }

        /// <summary>
        /// True for the spawn zone cell and for any cell whose area reaches into the spawn
        /// protection circle (center distance minus approximate region radius).
        /// </summary>
        public static bool GridCellOverlapsSpawnProtection(Vector2i cell)
        {
            if (IsInSpawnProtection(cell)) return true;
            if (VoronoiGrid.Instance.RegionIdToIndex(cell) < 0) return false;

            Vector3 center = GridToWorldCenter(cell);
            Vector2 spawn = VoronoiGrid.Instance.SpawnCenter;
            float radius = LandlordConfig.SpawnProtectionRadius?.Value ?? 1000f;
            float dx = center.x - spawn.x;
            float dz = center.z - spawn.y;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            return distance - VoronoiGrid.Instance.GetApproximateRegionRadius(cell) < radius;
        }

        /// <summary>
        /// True when the cell is a region of the grid and its center lies within the world radius.
        /// </summary>
        public static bool IsWithinMapBounds(Vector2i cell)
        {
            VoronoiGrid.Instance.EnsureInitialized();
            if (VoronoiGrid.Instance.RegionIdToIndex(cell) < 0) return false;

            Vector3 center = GridToWorldCenter(cell);
            float worldRadius = LandlordConfig.WorldRadius?.Value ?? 10500f;
            return center.x * center.x + center.z * center.z <= worldRadius * worldRadius;
        }

        // ===== Biomes, merchants and names =====

        /// <summary>
        /// Biome (as int) → percentage (0-100) of the cell, as BiomeUtils samples it for a claim.
        /// Cached once the world generator is up.
        /// </summary>
        private static Dictionary<int, float> GetComposition(Vector2i cell)
        {
            CheckCacheGrid();
            if (_compositionCache.TryGetValue(cell, out var cached))
                return cached;
            var composition = BiomeUtils.SampleBiomeComposition(cell, 100);
            // Without a world generator every sample reads Meadows, so that answer is not kept.
            if (WorldGenerator.instance != null)
                _compositionCache[cell] = composition;
            return composition;
        }

        /// <summary>
        /// Biome → fraction (0-1) of the cell. Composite biome flags are folded into their
        /// primary biome.
        /// </summary>
        public static Dictionary<Heightmap.Biome, float> GetCellBiomeComposition(Vector2i cell)
        {
            var result = new Dictionary<Heightmap.Biome, float>();
            foreach (var kvp in GetComposition(cell))
            {
                Heightmap.Biome biome = BiomeUtils.ResolveBiome((Heightmap.Biome)kvp.Key);
                result.TryGetValue(biome, out float fraction);
                result[biome] = fraction + kvp.Value / 100f;
            }
            return result;
        }

        /// <summary>
        /// True if the cell holds a merchant (Haldor or Hildir).
        /// </summary>
        public static bool CellHasMerchant(Vector2i cell)
        {
            return BiomeUtils.CellHasMerchant(cell);
        }

        /// <summary>
        /// Name of an unclaimed cell: the same name a claim of this cell would give it.
        /// </summary>
        public static string GetTerritoryName(Vector2i cell)
        {
            return TerritoryNaming.GenerateTerritoryName(cell, GetComposition(cell), CellHasMerchant(cell), BiomeUtils.HasPointOfInterest(cell));
        }

        // ===== Tolls and claim cost =====

        /// <summary>
        /// Biome toll for a composition: BaseToll times the biome multipliers weighted by
        /// percentage (at least 1 coin), doubled for a merchant. Prestige is not applied here.
        /// </summary>
        public static int CalculateToll(Dictionary<int, float> composition, bool hasMerchant)
        {
            float multiplier = 0f;
            float covered = 0f;
            if (composition != null)
            {
                foreach (var kvp in composition)
                {
                    multiplier += kvp.Value / 100f * BiomeUtils.GetBiomeTollMultiplier((Heightmap.Biome)kvp.Key);
                    covered += kvp.Value;
                }
            }
            // A cell with no composition is charged as Meadows.
            if (covered <= 0f) multiplier = 1f;

            int toll = Math.Max(1, (int)Math.Round(BaseToll * multiplier));
            return hasMerchant ? toll * 2 : toll;
        }

        /// <summary>
        /// Toll for crossing a cell (unclaimed cells: the toll goes to the global debt if unpaid).
        /// </summary>
        public static int CalculateTollForCell(Vector2i cell)
        {
            return CalculateToll(GetComposition(cell), CellHasMerchant(cell));
        }

        /// <summary>
        /// Coins needed to claim a cell: 50 tolls of its biomes (at least 100), doubled for a
        /// merchant cell.
        /// </summary>
        public static int GetClaimCost(Vector2i cell)
        {
            int cost = Math.Max(MinClaimCost, CalculateToll(GetComposition(cell), false) * ClaimCostTolls);
            return CellHasMerchant(cell) ? cost * 2 : cost;
        }
    }
}
