using System;
using System.Collections.Generic;
using BriraVio.Core;
using UnityEngine;

namespace BriraVio.Utils
{
    /// <summary>
    /// Gestionează grila Voronoi a teritoriilor.
    /// Generează seed-urile pe o hartă circulară cu distribuție naturală:
    /// - Distanța minimă dintre seed-uri crește spre margine, cu inele suplimentare spre coastă
    /// - Respectă zona de spawn protejată (nu se suprapune)
    /// 
    /// Seed-urile sunt generate DETERMINIST pe baza worldSeed (numele lumii).
    /// Toate máșinile generează aceleași seed-uri.
    /// </summary>
    public class VoronoiGrid
    {
        // Static lock object for thread-safe singleton
        private static readonly object _lock = new object();
        private static VoronoiGrid _instance;

        public static VoronoiGrid Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The check is repeated inside the lock so two threads racing past the first
                    // check create only one instance.
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new VoronoiGrid();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>Reset singleton state for new world.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                // The next Instance access builds a new, uninitialized grid, which then picks up
                // the current world and config.
                _instance = null;
            }
        }
        
        /// <summary>
        /// Spawn center position (for server and clients)
        /// </summary>
        public Vector2 SpawnCenter
        {
            get
            {
                // Any read initializes lazily from the current world, so calling this before the
                // world is known uses "default_world".
                EnsureInitialized();
                return _spawnCenter;
            }
        }

        /// <summary>
        /// Backward compatibility alias
        /// </summary>
        public Vector2 MidgardCenter => SpawnCenter;

        /// <summary>
        /// Check if position is in any active spawn protection zone.
        /// </summary>
        private bool InAnyProtection(float x, float z)
        {
            float radSq = _spawnProtectionRadius * _spawnProtectionRadius;
            float dx = x - _spawnCenter.x;
            float dz = z - _spawnCenter.y;
            // The comparison is strict, so a point exactly on the protection radius counts as
            // outside.
            return (dx * dx + dz * dz) < radSq;
        }
        
        /// <summary>
        /// Is the Voronoi grid initialized?
        /// </summary>
        public bool IsInitialized { get; private set; }
        
        // Configuration — radius-based (not hardcoded coordinates)
        private float MapRadius = 10500f;     // Loaded from config
        
        // Spawn center position — the portal, Fafnir, and implicit capital
        // Both server and all clients use this for relative distance calculations
        // and for generating identical seed positions.
        private Vector2 _spawnCenter = Vector2.zero;
        
        // Generated seed positions
        private List<Vector2> _seeds;
        
        // Reverse lookup: quantized seed position → seed index
        // Used by regionId-based lookups.
        private Dictionary<long, int> _quantizedToIndex;
        
        // Spatial grid for nearest-seed lookup instead of brute force over all seeds.
        // Maps spatial cell ID → list of seed indices in that cell.
        private Dictionary<long, List<int>> _spatialGrid;
        private const float SpatialCellSize = 2000f; // Each cell is 2km x 2km
        
        // Region cache for snapped lookups
        private Dictionary<long, Vector2i> _regionCache;
        private const float CacheQuantize = 8f; // 8m cache resolution — border precision needs fine cache
        
        // Configuration
        private float _spawnProtectionRadius;
        
        private VoronoiGrid()
        {
            _seeds = new List<Vector2>();
            _quantizedToIndex = new Dictionary<long, int>();
            _spatialGrid = new Dictionary<long, List<int>>();
            _regionCache = new Dictionary<long, Vector2i>();
            IsInitialized = false;
        }
        
        /// <summary>
        /// Inițializează grila. DETERMINIST — aceeași lume = aceleași seed-uri.
        /// </summary>
        public void Initialize(string worldName)
        {
            // Initialization happens once per instance. A different world needs Reset() followed
            // by a fresh Instance.
            if (IsInitialized) return;

            _spawnProtectionRadius = LandlordConfig.SpawnProtectionRadius.Value;
            MapRadius = LandlordConfig.WorldRadius?.Value ?? 10500f;

            // Spawn center from config
            _spawnCenter = new Vector2(
                LandlordConfig.SpawnCenterX?.Value ?? 2128f,
                LandlordConfig.SpawnCenterZ?.Value ?? -8596f
            );

            int targetCount = LandlordConfig.TerritoryCount?.Value ?? 180;
            // A null world name yields seed 0. The resulting layout still depends on the same
            // random sequence.
            int seed = worldName?.GetHashCode() ?? 0;

            Plugin.Log.LogWarning($"VoronoiGrid: MapRadius={MapRadius}, TerritoryCount={targetCount}, SpawnProtection={_spawnProtectionRadius}, WorldSeed={seed}");

            // The order matters here. Lloyd relaxation inside GenerateSeeds moves seeds, so the
            // spatial grid and the quantized index must be built afterwards from the final
            // positions. IsInitialized is set last, so a failure before it leaves the grid
            // uninitialized.
            GenerateSeeds(seed, targetCount);
            BuildSpatialGrid();
            BuildQuantizedIndex();
            IsInitialized = true;
            
            Plugin.Log.LogWarning($"VoronoiGrid initialized with {_seeds.Count} regions for world '{worldName}' (radius={MapRadius})");
        }
        
        /// <summary>
        /// Asigură inițializarea cu lumea curentă.
        /// </summary>
        public void EnsureInitialized()
        {
            if (IsInitialized) return;
            
            string worldName = null;
            if (ZNet.instance != null)
            {
                worldName = ZNet.instance.GetWorldName();
            }
            
            // Without a world name, all calls fall back to one fixed name and share its layout.
            if (string.IsNullOrEmpty(worldName))
            {
                worldName = "default_world";
            }
            
            Initialize(worldName);
        }
        
        /// <summary>
        /// Index-ul seed-ului (0) care reprezintă zona de spawn.
        /// </summary>
        public int SpawnZoneSeedIndex => 0;

        /// <summary>Backward compatibility — identical to SpawnZoneSeedIndex</summary>
        public int MidgardSeedIndex => 0;
        
        /// <summary>
        /// Generează seed-urile teritoriilor + seed-uri suplimentare pe inele exterioare.
        /// </summary>
        private void GenerateSeeds(int worldSeed, int targetCount)
        {
            _seeds.Clear();
            // The generator is seeded from the world hash, so the sequence of draws decides every
            // seed position. Adding, removing or reordering any NextDouble call moves all
            // territories for existing worlds.
            System.Random rng = new System.Random(worldSeed);
            
            // === STEP 1: Seed 0 = exact spawn center ===
            _seeds.Add(_spawnCenter);
            
            // === STEP 2: Main territory seeds ===
            float avgSpacing = MapRadius * 2f / Mathf.Sqrt(targetCount) * 0.6f;
            // This caps the rejection loop at 80 tries per wanted seed. With a tight spacing
            // profile the loop can end with fewer seeds than targetCount, and callers should use
            // RegionCount rather than the configured count.
            int maxAttempts = targetCount * 80;
            int attempts = 0;
            
            while (_seeds.Count < targetCount && attempts < maxAttempts)
            {
                attempts++;
                
                // Random position within inner map radius
                float angle = (float)(rng.NextDouble() * 2.0 * Math.PI);
                // Taking the square root of a uniform draw spreads candidates evenly by area.
                // Without it they would bunch toward the centre. The 200 m margin keeps candidates
                // inside the rim.
                float r = (float)Math.Sqrt(rng.NextDouble()) * (MapRadius - 200f);
                float x = r * Mathf.Cos(angle);
                float z = r * Mathf.Sin(angle);
                
                // Skip if inside any spawn protection zone
                if (InAnyProtection(x, z))
                    continue;
                
                // Spacing profile: required spacing grows with distance from center
                float distFromCenter = Mathf.Sqrt(x * x + z * z);
                float normalizedDist = distFromCenter / MapRadius;
                
                // This runs from 0.3 at the centre to 1.8 at the rim. With jitter between 0.7 and
                // 1.3, required spacing near the centre is about 0.21 to 0.39 times avgSpacing,
                // and near the rim about 1.26 to 2.34 times.
                float densityFactor = 0.3f + normalizedDist * 1.5f;
                // This draw happens only for candidates outside the protection zone. Skipped
                // candidates therefore consume two draws, and accepted or rejected ones consume
                // three.
                float jitter = 0.7f + (float)rng.NextDouble() * 0.6f;
                float spacingFactor = densityFactor * jitter;
                float requiredSpacing = avgSpacing * spacingFactor;
                
                // Check distance to all existing seeds
                bool tooClose = false;
                for (int i = 0; i < _seeds.Count; i++)
                {
                    float dx = _seeds[i].x - x;
                    float dz = _seeds[i].y - z;
                    if (dx * dx + dz * dz < requiredSpacing * requiredSpacing)
                    {
                        tooClose = true;
                        break;
                    }
                }
                
                if (!tooClose)
                {
                    _seeds.Add(new Vector2(x, z));
                }
            }
            
            // === STEP 3: Additional seeds on three outer rings ===
            // Up to 45 seeds per ring, skipped where closer than innerSpacing to an existing seed
            float innerSpacing = avgSpacing * 0.4f;
            float[] densityRadii = new float[]
            {
                MapRadius * 0.7f,      // Inner ring (~7350m)
                MapRadius * 0.82f,     // Middle ring (~8610m)
                MapRadius * 0.93f      // Outer ring (~9765m)
            };
            int pointsPerRing = 45;
            for (int ring = 0; ring < densityRadii.Length; ring++)
            {
                float ringRadius = densityRadii[ring];
                // Successive rings are rotated by half an angular step. The step is 360/45 = 8
                // degrees, so ring 1 starts at 4 degrees and ring 2 at 8 degrees, which keeps ring
                // points from lining up radially.
                float offset = ring * 0.5f;
                for (int i = 0; i < pointsPerRing; i++)
                {
                    float a = ((i + offset) / pointsPerRing) * Mathf.PI * 2f;
                    float x = ringRadius * Mathf.Cos(a);
                    float z = ringRadius * Mathf.Sin(a);
                    
                    bool tooClose = false;
                    for (int j = 0; j < _seeds.Count; j++)
                    {
                        float dx = _seeds[j].x - x;
                        float dz = _seeds[j].y - z;
                        if (dx * dx + dz * dz < innerSpacing * innerSpacing)
                        {
                            tooClose = true;
                            break;
                        }
                    }
                    if (!tooClose) _seeds.Add(new Vector2(x, z));
                }
            }
            
            // === STEP 4: Lloyd's relaxation ===
            for (int i = 0; i < 3; i++)
            {
                LloydRelaxation();
            }
            
            Plugin.Log.LogInfo($"Generated {_seeds.Count} Voronoi seeds (target: {targetCount}, attempts: {attempts})");
        }
        
        /// <summary>
        /// Lloyd's Relaxation cu grid 80×80.
        /// Protejează seed 0 (spawn) — nu se mută pe grid.
        /// </summary>
        private void LloydRelaxation()
        {
            int gridSize = 80;
            // At the default radius each sample cell is 21000 / 80 = 262.5 m. Samples whose
            // centres fall outside the map circle are ignored.
            float cellSize = MapRadius * 2f / gridSize;
            
            float[] sumX = new float[_seeds.Count];
            float[] sumZ = new float[_seeds.Count];
            int[] count = new int[_seeds.Count];
            
            for (int i = 0; i < gridSize; i++)
            {
                for (int j = 0; j < gridSize; j++)
                {
                    float px = -MapRadius + (i + 0.5f) * cellSize;
                    float pz = -MapRadius + (j + 0.5f) * cellSize;
                    
                    if (px * px + pz * pz > MapRadius * MapRadius)
                        continue;
                    
                    // Samples are assigned by the noise-perturbed distance, the same measure
                    // GetRegion uses. Centroids therefore follow the organic borders rather than
                    // straight bisectors.
                    int nearest = FindNearestSeedBruteForce(px, pz);
                    
                    if (nearest >= 0)
                    {
                        sumX[nearest] += px;
                        sumZ[nearest] += pz;
                        count[nearest]++;
                    }
                }
            }
            
            for (int i = 0; i < _seeds.Count; i++)
            {
                // Protect seed 0 (spawn zone) — never move it off grid
                if (i == SpawnZoneSeedIndex) continue;
                
                // A seed that received no samples keeps its position.
                if (count[i] > 0)
                {
                    float newX = sumX[i] / count[i];
                    float newZ = sumZ[i] / count[i];
                    // A centroid is accepted only if it lies outside the protection circle and
                    // strictly inside the map circle. Otherwise the seed stays where it was for
                    // this pass.
                    if (!InAnyProtection(newX, newZ))
                    {
                        float newRadiusSq = newX * newX + newZ * newZ;
                        if (newRadiusSq < MapRadius * MapRadius)
                            _seeds[i] = new Vector2(newX, newZ);
                    }
                }
            }
        }
        
        /// <summary>
        /// Deterministic per-position hash to [0,1] for spatial noise.
        /// </summary>
        private float SmoothNoise(float x, float z, int seed)
        {
            int ix = Mathf.FloorToInt(x);
            int iz = Mathf.FloorToInt(z);
            float fx = x - ix;
            float fz = z - iz;

            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);

            float n00 = HashFloat(ix, iz, seed);
            float n10 = HashFloat(ix + 1, iz, seed);
            float n01 = HashFloat(ix, iz + 1, seed);
            float n11 = HashFloat(ix + 1, iz + 1, seed);

            float nx0 = n00 + (n10 - n00) * fx;
            float nx1 = n01 + (n11 - n01) * fx;
            return nx0 + (nx1 - nx0) * fz;
        }

        private float HashFloat(int x, int z, int seed)
        {
            int h = (x * 374761393) + (z * 668265263) + (seed * 1274126177);
            h = (h ^ (h >> 13)) * 1103515245;
            h ^= h >> 16;
            return (h & 0x7FFFFFFF) / 2147483647.0f;
        }

        /// <summary>
        /// Distance with Perlin noise displacement for organic Voronoi borders.
        /// Adds ~80m of spatial noise to border decisions using 4 octaves of
        /// fractal Perlin noise. Smooth, natural, avoids pointless micro-border squiggles.
        /// </summary>
        private float PerturbedDistanceSq(float x, float z, int seedIndex)
        {
            float dx = _seeds[seedIndex].x - x;
            float dz = _seeds[seedIndex].y - z;
            float rawDist = Mathf.Sqrt(dx * dx + dz * dz);

            float offsetX = seedIndex * 73.7f;
            float offsetZ = seedIndex * 91.3f;
            float noise = 0;
            // The octave amplitudes are 1, 0.5, 0.25 and 0.125 around zero, giving about plus or
            // minus 1.875. Times 80, that shifts the distance by up to about 150 m. The per-seed
            // offsets give each seed its own noise field, so neighbouring seeds disagree and
            // borders wobble.
            noise += (Mathf.PerlinNoise((x + offsetX) * 0.006f, (z + offsetZ) * 0.006f) - 0.5f) * 2f;
            noise += (Mathf.PerlinNoise((x + offsetX) * 0.015f, (z + offsetZ) * 0.015f) - 0.5f) * 1.0f;
            noise += (Mathf.PerlinNoise((x + offsetX) * 0.030f, (z + offsetZ) * 0.030f) - 0.5f) * 0.5f;
            noise += (Mathf.PerlinNoise((x + offsetX) * 0.060f, (z + offsetZ) * 0.060f) - 0.5f) * 0.25f;

            float perturbed = Mathf.Max(0f, rawDist + (noise * 80f));
            return perturbed * perturbed;
        }
        
        /// <summary>
        /// Brute-force scan over all seeds — used for initialization and as fallback.
        /// </summary>
        private int FindNearestSeedBruteForce(float x, float z)
        {
            int bestIdx = -1;
            float bestDistSq = float.MaxValue;
            
            for (int i = 0; i < _seeds.Count; i++)
            {
                float distSq = PerturbedDistanceSq(x, z, i);
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestIdx = i;
                }
            }
            return bestIdx;
        }
        
        /// <summary>
        /// Builds a grid that maps spatial cells to the seeds in that cell.
        /// Used for nearest-seed lookups instead of brute force over all seeds.
        /// </summary>
        private void BuildSpatialGrid()
        {
            _spatialGrid.Clear();
            
            for (int i = 0; i < _seeds.Count; i++)
            {
                long key = SpatialKey(_seeds[i].x, _seeds[i].y);
                List<int> indices;
                if (!_spatialGrid.TryGetValue(key, out indices))
                {
                    indices = new List<int>();
                    _spatialGrid[key] = indices;
                }
                indices.Add(i);
            }
        }
        
        /// <summary>
        /// Maps world (x, z) to a spatial grid cell key.
        /// Each cell is SpatialCellSize x SpatialCellSize.
        /// </summary>
        private long SpatialKey(float x, float z)
        {
            int sx = Mathf.FloorToInt(x / SpatialCellSize);
            int sz = Mathf.FloorToInt(z / SpatialCellSize);
            // The cast to uint keeps a negative z cell from sign-extending into the x half. For
            // example, sx = -1 and sz = -5 pack as 0xFFFFFFFF_FFFFFFFB, not -5. Every other key in
            // this class must pack the same way to match.
            return ((long)sx << 32) | (uint)sz;
        }
        
        /// <summary>
        /// Build reverse lookup: quantized seed position → seed index.
        /// Enables regionId-based lookups.
        /// </summary>
        private void BuildQuantizedIndex()
        {
            _quantizedToIndex.Clear();
            for (int i = 0; i < _seeds.Count; i++)
            {
                Vector2i qid = QuantizeSeed(i);
                // This packing must match RegionIdToIndex exactly, or ids will not resolve back to
                // indices.
                long qkey = ((long)qid.x << 32) | (uint)qid.y;
                // If two seeds round to the same 10 m cell, only the later index is reachable by
                // region id.
                _quantizedToIndex[qkey] = i; // Last wins if collision (rare)
            }
        }
        
        /// <summary>
        /// Quantize a seed position to a stable Vector2i identifier (10m grid).
        /// Same seed always maps to the same quantized ID, regardless of where
        /// within the territory a player is standing.
        /// </summary>
        private Vector2i QuantizeSeed(int index)
        {
            Vector2 seed = _seeds[index];
            // A region id is the seed position divided by 10 and rounded. For example, a seed at
            // (1234.6, -87.2) becomes (123, -9).
            int qx = Mathf.RoundToInt(seed.x / 10f);
            int qz = Mathf.RoundToInt(seed.y / 10f);
            return new Vector2i(qx, qz);
        }
        
        /// <summary>
        /// Găsește regiunea pentru o poziție mondială.
        /// Returnează un ID consistent per seed (quantized la 10m).
        /// Same seed = same region ID, indiferent de poziția exactă a playerului.
        /// </summary>
        public Vector2i GetRegion(Vector3 worldPos)
        {
            EnsureInitialized();
            
            // Check cache first (fast path)
            long cacheKey = CacheKey(worldPos.x, worldPos.z);
            Vector2i cached;
            if (_regionCache.TryGetValue(cacheKey, out cached))
                return cached;
            
            int nearestIdx = FindNearestSeed(worldPos.x, worldPos.z);
            
            // Return quantized seed position (10m resolution)
            // This gives the same regionId for every position whose nearest seed is this one
            Vector2i regionId = QuantizeSeed(nearestIdx);
            
            // Cache result
            if (_regionCache.Count > 500000) _regionCache.Clear();
            _regionCache[cacheKey] = regionId;
            
            return regionId;
        }
        
        /// <summary>
        /// Centrul seed-ului în coordonate mondiale.
        /// </summary>
        public Vector3 GetRegionCenter(Vector2i regionId)
        {
            EnsureInitialized();
            
            int idx = RegionIdToIndex(regionId);
            if (idx >= 0 && idx < _seeds.Count)
            {
                Vector2 pos = _seeds[idx];
                return new Vector3(pos.x, 0, pos.y);
            }
            
            // For an id that matches no seed, this returns the id scaled back by 10 m. The result
            // is a position near where such a seed would be, not a real territory centre.
            return new Vector3(regionId.x * 10f, 0, regionId.y * 10f);
        }
        
        /// <summary>
        /// Verifică dacă regiunea = seed 0 (spawn zone).
        /// </summary>
        public bool IsSpawnZone(Vector2i regionId)
        {
            int idx = RegionIdToIndex(regionId);
            return idx == SpawnZoneSeedIndex;
        }

        /// <summary>Backward compatibility.</summary>
        public bool IsMidgard(Vector2i regionId)
        {
            return RegionIdToIndex(regionId) == MidgardSeedIndex;
        }

        /// <summary>
        /// Check if region belongs to neutral protection zone (seed 0).
        /// Only seed 0 is neutral — no border around spawn area.
        /// </summary>
        public bool IsNeutralZone(Vector2i regionId)
        {
            int idx = RegionIdToIndex(regionId);
            return idx == SpawnZoneSeedIndex;
        }
        
        /// <summary>
        /// Cheia string pentru persistență.
        /// </summary>
        public string GetRegionKey(Vector2i regionId)
        {
            // For example, id (-12, 340) gives "-12_340". The key changes whenever seed positions
            // change.
            return $"{regionId.x}_{regionId.y}";
        }
        
        /// <summary>
        /// Verifică dacă o poziție este aproape de o graniță.
        /// Uses the spatial grid (3x3 cells) instead of brute force over all seeds.
        /// </summary>
        public bool IsOnBorder(Vector3 worldPos, float threshold = 80f)
        {
            EnsureInitialized();
            
            float px = worldPos.x;
            float pz = worldPos.z;
            
            // Find closest and second closest seeds using spatial grid
            int closest = -1;
            int secondClosest = -1;
            float closestDistSq = float.MaxValue;
            float secondDistSq = float.MaxValue;
            
            // The 3x3 window spans 6 km. A position with fewer than two seeds in that window is
            // reported as not on a border.
            int sx = Mathf.FloorToInt(px / SpatialCellSize);
            int sz = Mathf.FloorToInt(pz / SpatialCellSize);
            
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    long key = ((long)(sx + dx) << 32) | (uint)(sz + dz);
                    List<int> indices;
                    if (!_spatialGrid.TryGetValue(key, out indices))
                        continue;
                    
                    for (int i = 0; i < indices.Count; i++)
                    {
                        int idx = indices[i];
                        float ddx = _seeds[idx].x - px;
                        float ddz = _seeds[idx].y - pz;
                        float distSq = ddx * ddx + ddz * ddz;
                        
                        // When a new nearest seed is found, the previous nearest drops to second
                        // place, so the two closest are tracked in one pass.
                        if (distSq < closestDistSq)
                        {
                            secondDistSq = closestDistSq;
                            secondClosest = closest;
                            closestDistSq = distSq;
                            closest = idx;
                        }
                        else if (distSq < secondDistSq)
                        {
                            secondDistSq = distSq;
                            secondClosest = idx;
                        }
                    }
                }
            }
            
            if (closest < 0 || secondClosest < 0) return false;
            
            // Approximate border detection from raw (unperturbed) distances
            // to the two nearest seeds
            float closestDist = Mathf.Sqrt(closestDistSq);
            float secondDist = Mathf.Sqrt(secondDistSq);
            // For example, nearest 400 m and second 450 m gives a gap of 50, which is under the
            // default 80, so the position counts as a border.
            return secondDist - closestDist < threshold;
        }
        
        /// <summary>
        /// Returnează raza aproximativă a unui teritoriu (jumătate din distanța până la cel mai apropiat seed vecin).
        /// </summary>
        public float GetApproximateRegionRadius(Vector2i regionId)
        {
            EnsureInitialized();
            
            int idx = RegionIdToIndex(regionId);
            // An unknown id gets a fixed 500 m radius.
            if (idx < 0) return 500f;
            
            Vector2 center = _seeds[idx];
            float maxDist = float.MaxValue;
            
            for (int i = 0; i < _seeds.Count; i++)
            {
                if (i == idx) continue;
                
                float dx = _seeds[i].x - center.x;
                float dz = _seeds[i].y - center.y;
                float dist = dx * dx + dz * dz;
                
                if (dist < maxDist)
                    maxDist = dist;
            }
            
            // Half the distance to the nearest other seed: neighbours 1200 m away give 600 m. With
            // only one seed, maxDist stays at float.MaxValue and the result is huge.
            return Mathf.Sqrt(maxDist) * 0.5f;
        }
        
        /// <summary>
        /// Returnează toate seed-urile (pentru debug).
        /// </summary>
        public IReadOnlyList<Vector2> GetAllSeeds()
        {
            EnsureInitialized();
            // This is the live list. Callers must not cast it back and modify it, because the
            // spatial grid and index would then no longer match.
            return _seeds;
        }
        
        /// <summary>
        /// Numărul total de regiuni.
        /// </summary>
        public int RegionCount
        {
            get
            {
                EnsureInitialized();
                return _seeds.Count;
            }
        }
        
        /// <summary>
        /// Convertește Vector2i → index.
        /// </summary>
        public int RegionIdToIndex(Vector2i regionId)
        {
            // This uses the same packing as BuildQuantizedIndex.
            long qkey = ((long)regionId.x << 32) | (uint)regionId.y;
            int idx;
            if (_quantizedToIndex.TryGetValue(qkey, out idx))
                return idx;
            return -1;
        }
        
        /// <summary>
        /// Convertește index → Vector2i.
        /// </summary>
        public Vector2i IndexToRegionId(int index)
        {
            // Out-of-range indices map to (0, 0), which is not checked against real ids.
            if (index < 0 || index >= _seeds.Count)
                return new Vector2i(0, 0);
            return QuantizeSeed(index);
        }
        
        /// <summary>
        /// Seed-ul cel mai apropiat pe poziție. Folosește spatial grid (5x5 celule)
        /// cu fallback brute-force pentru poziții in afara grid-ului.
        /// </summary>
        private int FindNearestSeed(float x, float z)
        {
            int bestIdx = -1;
            float bestDistSq = float.MaxValue;
            
            int cellX = Mathf.FloorToInt(x / SpatialCellSize);
            int cellZ = Mathf.FloorToInt(z / SpatialCellSize);
            
            // Scan the cell and its 24 neighbors (25 total cells)
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dz = -2; dz <= 2; dz++)
                {
                    long key = ((long)(cellX + dx) << 32) | (uint)(cellZ + dz);
                    List<int> indices;
                    if (!_spatialGrid.TryGetValue(key, out indices))
                        continue;
                    
                    for (int i = 0; i < indices.Count; i++)
                    {
                        int idx = indices[i];
                        float distSq = PerturbedDistanceSq(x, z, idx);
                        if (distSq < bestDistSq)
                        {
                            bestDistSq = distSq;
                            bestIdx = idx;
                        }
                    }
                }
            }
            
            // Fallback: if no seed found in spatial grid,
            // do a brute-force scan of all seeds
            if (bestIdx < 0)
            {
                bestIdx = FindNearestSeedBruteForce(x, z);
            }
            
            return bestIdx;
        }
        
        /// <summary>
        /// Cache key for nearest-seed results (snapped to CacheQuantize meters).
        /// </summary>
        private long CacheKey(float x, float z)
        {
            int cx = Mathf.FloorToInt(x / CacheQuantize);
            // This uses the same sign-safe packing as SpatialKey, at 8 m resolution.
            int cz = Mathf.FloorToInt(z / CacheQuantize);
            return ((long)cx << 32) | (uint)cz;
        }
    }
}
