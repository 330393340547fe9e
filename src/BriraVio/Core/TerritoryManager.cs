using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using BriraVio.Data;
using BriraVio.Network;
using BriraVio.Utils;

namespace BriraVio.Core
{
    /// <summary>
    /// Manages territory data, claiming, abandoning, and persistence
    /// </summary>
    public class TerritoryManager : MonoBehaviour
    {
        /// <summary>
        /// Single live instance, set in Awake and cleared in OnDestroy only by the instance that
        /// owns it.
        /// </summary>
        public static TerritoryManager Instance { get; private set; }

        // Server authority state
        private bool _isServer = false;
        /// <summary>
        /// Stays false until ZNet.instance exists, so server detection keeps retrying from Update.
        /// A failed load sets it false again once per save interval, so the load is retried.
        /// </summary>
        private bool _serverChecked = false;
        /// <summary>
        /// Set while the last load attempt failed, so the file on disk is not overwritten.
        /// </summary>
        private bool _loadFailed = false;
        /// <summary>
        /// Guards against loading twice if server initialisation runs again.
        /// </summary>
        private bool _dataLoaded = false;

        // Cached data (server-side)
        public LandlordData Data { get; private set; }

        // Timing
        private float _saveTimer = 0f;
        /// <summary>
        /// A save waits for 60 seconds of accumulated dirty time, so many changes close together
        /// are written once.
        /// </summary>
        private const float SaveInterval = 60f; // Save every 60 seconds
        private bool _dataDirty = false;

        // Periodic client sync timer (server only)
        private float _syncTimer = 0f;
        /// <summary>
        /// Advanced only while data is dirty, so clients are resynced at most every 10 seconds
        /// during a dirty spell. The timer stops once a save clears the flag.
        /// </summary>
        private const float SyncInterval = 10f; // Broadcast to clients every 10 seconds

        // Passive income tracking
        private float _passiveIncomeTimer = 0f;
        private const float PassiveIncomeCheckInterval = 60f; // Check every minute

        // Emperor status tracking
        private float _emperorCheckTimer = 0f;
        private const float EmperorCheckInterval = 30f; // Check every 30 seconds

        // Upkeep tracking (7-day cycle enforcement)
        private float _upkeepCheckTimer = 0f;
        private const float UpkeepCheckInterval = 60f; // Check every minute

        // Auction finalization tracking
        private float _auctionCheckTimer = 0f;
        private const float AuctionCheckInterval = 30f; // Check every 30 seconds

        // Events
        public event Action<Territory> OnTerritoryChanged;
        public event Action<Territory> OnTerritoryClaimed;
        public event Action<Vector2i> OnTerritoryAbandoned;
        public event Action OnDataLoaded;

        #region Unity Lifecycle

        /// <summary>
        /// A second TerritoryManager destroys its own GameObject, so only the first one ever holds
        /// Instance and Data.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Empty data is created here so that Data is never null, even on clients or when no
            // save file exists.
            Data = new LandlordData();
        }

        private void Start()
        {
            // Check for server status immediately
            TryInitializeServer();
        }

        /// <summary>
        /// Runs once after ZNet is up, and again after a failed load. Until then, each Update frame
        /// calls it again and does nothing else.
        /// </summary>
        private void TryInitializeServer()
        {
            if (_serverChecked) return;
            if (ZNet.instance == null) return;

            // Fixed once checked; only SaveData can later switch it to true.
            _isServer = ZNet.instance.IsServer();
            _serverChecked = true;

            Plugin.Log.LogInfo($"TerritoryManager: IsServer = {_isServer}");

            // Server: load data immediately
            if (_isServer && !_dataLoaded)
            {
                try
                {
                    LoadData();
                    _dataLoaded = true;
                    _loadFailed = false;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Failed to load landlord data: {ex.Message}");
                    _loadFailed = true;
                }
            }
        }

        /// <summary>
        /// Everything past the server check runs only on the server. Clients get data only through
        /// ApplyServerData and ApplyTerritoryUpdate.
        /// </summary>
        private void Update()
        {
            // Keep trying to initialize if not done yet
            if (!_serverChecked)
            {
                TryInitializeServer();
                return;
            }

            // Only process on server
            if (!_isServer) return;

            // A failed load is retried once per save interval; nothing else runs until it loads.
            if (_loadFailed)
            {
                _saveTimer += Time.deltaTime;
                if (_saveTimer >= SaveInterval)
                {
                    _saveTimer = 0f;
                    _serverChecked = false;
                }
                return;
            }

            // Save timer
            if (_dataDirty)
            {
                // Only dirty data advances the save timer. After SaveData clears the flag, the
                // timer holds its value until the next MarkDirty.
                _saveTimer += Time.deltaTime;
                if (_saveTimer >= SaveInterval)
                {
                    SaveData();
                    _saveTimer = 0f;
                }

                // Periodic client sync
                _syncTimer += Time.deltaTime;
                if (_syncTimer >= SyncInterval)
                {
                    // Sync runs inside the dirty block, so the periodic broadcast stops while
                    // nothing has changed.
                    LandlordRPC.Instance?.SyncAllDataToClients();
                    _syncTimer = 0f;
                }
            }

            // Check upkeep cycles (7-day rent cycles)
            ProcessUpkeepChecks();

            // Process passive income every minute
            ProcessPassiveIncome();

            // Check for Emperor status changes
            ProcessEmperorStatus();

            // Process expired auctions
            ProcessAuctions();
        }

        #endregion

        #region Data Persistence

        /// <summary>
        /// Only the server reads the file. When the file is missing or empty, Data stays the empty
        /// instance from Awake; when it cannot be read, this throws and Data is left as it is.
        /// </summary>
        public void LoadData()
        {
            if (!_isServer) return;

            string savePath = GetSavePath();
            Plugin.Log.LogInfo($"Loading landlord data from: {savePath}");

            // Try loading from world-specific file first
            byte[] data = GetWorldCustomData();

            if (data != null && data.Length > 0)
            {
                // Replaces the whole Data object, so references to the old instance no longer see
                // updates.
                LandlordData loaded = LandlordData.Deserialize(data);
                if (loaded.ReadFailed)
                    throw new InvalidDataException("Landlord data file could not be read");
                Data = loaded;
                Plugin.Log.LogInfo($"Loaded landlord data: {Data.Territories.Count} territories, {Data.Debts.Count} debts");
            }
            else
            {
                // No existing data, start fresh
                Plugin.Log.LogInfo("No existing landlord data found, starting fresh");
                // Data is already initialized in Awake()
            }

            // Load haul log
            TerritoryHaulLog.Load();

            // Subscribers run before the client broadcast, so server-side listeners see the loaded
            // data first.
            OnDataLoaded?.Invoke();

            // Always broadcast data after loading to ensure clients have it
            LandlordRPC.Instance?.SyncAllDataToClients();
        }

        /// <summary>
        /// Clients never write the file. The server flag is checked once more because _isServer may
        /// have been decided before ZNet reported server status.
        /// </summary>
        public void SaveData()
        {
            if (!_isServer)
            {
                // Re-check server status before giving up - might be stale
                if (ZNet.instance?.IsServer() ?? false)
                {
                    _isServer = true;
                    _serverChecked = true;
                }
                else
                {
                    return;
                }
            }

            if (_loadFailed) return;

            // Writes the full data set each time, not just the changes, and clears the dirty flag
            // only after the write returns.
            byte[] data = Data.Serialize();
            SetWorldCustomData(data);
            _dataDirty = false;

            Plugin.Log.LogInfo($"Saved landlord data: {data.Length} bytes, {Data.Territories.Count} territories to {GetSavePath()}");
        }

        /// <summary>
        /// Get data from world-specific file
        /// </summary>
        private byte[] GetWorldCustomData()
        {
            // Returns null when there is no file, which LoadData treats the same as an empty file.
            string savePath = GetSavePath();
            if (File.Exists(savePath))
            {
                return File.ReadAllBytes(savePath);
            }
            return null;
        }

        /// <summary>
        /// Save data to world-specific file
        /// </summary>
        private void SetWorldCustomData(byte[] data)
        {
            // Creates the BriraVio folder under the BepInEx config path on first save.
            string savePath = GetSavePath();
            string dir = Path.GetDirectoryName(savePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllBytes(savePath, data);
        }

        /// <summary>
        /// Get per-world save path using world UID or sanitized world name
        /// </summary>
        private string GetSavePath()
        {
            // Try to get actual world UID first (if world is loaded)
            long worldUID = ZNet.instance?.GetWorldUID() ?? 0;
            // Picks the world UID when it is non-zero. Otherwise it uses the world name hashed to
            // 8 hex digits, or "local" when there is no ZNet. Example: UID 12345 gives
            // landlord_data_12345.dat.
            string identifier;

            if (worldUID != 0)
            {
                // Use actual world UID when available
                identifier = worldUID.ToString();
            }
            else
            {
                // Fallback: use hash of world name (which equals seed before world loads)
                string worldName = ZNet.instance?.GetWorldName() ?? "local";
                // Create a deterministic hash from world name for consistent file naming
                identifier = worldName.GetHashCode().ToString("X8");
            }

            // One file per world under BepInEx's config folder, so each world keeps separate
            // landlord data.
            return Path.Combine(Paths.ConfigPath, "BriraVio", $"landlord_data_{identifier}.dat");
        }

        /// <summary>
        /// Only sets the flag. The actual write happens after 60 dirty seconds, or on shutdown.
        /// </summary>
        public void MarkDirty()
        {
            _dataDirty = true;
        }

        #endregion

        #region Territory Management

        public Territory GetTerritory(Vector2i gridPos)
        {
            return Data.GetTerritory(gridPos);
        }

        /// <summary>
        /// Attempt to claim a territory permit at the specified grid position
        /// </summary>
        public ClaimResult TryClaimTerritory(long playerId, string playerName, Vector2i gridPos)
        {
            // Check spawn protection before anything else
            if (GridUtils.GridCellOverlapsSpawnProtection(gridPos))
            {
                // Spawn protection is checked first, so a protected cell is refused even if it is
                // free.
                return new ClaimResult(false, "This area is protected (near spawn)");
            }

            // Check if territory is already claimed
            if (Data.GetTerritory(gridPos) != null)
            {
                return new ClaimResult(false, "This territory is already claimed");
            }

            // Check if in auction
            if (Data.GetAuction(gridPos) != null)
            {
                return new ClaimResult(false, "This territory is currently in auction");
            }

            // Check max territories
            int currentCount = Data.PlayerPermitCounts.TryGetValue(playerId, out int count) ? count : 0;
            int maxTerritories = Data.GetMaxTerritories(playerId);

            // Reaching the limit blocks the claim. The limit comes from Data.GetMaxTerritories,
            // which RecordBossKill reports as rising with boss kills.
            if (currentCount >= maxTerritories)
            {
                return new ClaimResult(false, $"You already own {currentCount} territories (max {maxTerritories})");
            }

            // All checks passed - create the territory permit
            var territory = new Territory(gridPos, playerId, playerName);
            territory.BiomeComposition = BiomeUtils.SampleBiomeComposition(gridPos, 100);
            territory.HasPOI = BiomeUtils.HasPointOfInterest(gridPos);
            territory.HasMerchant = BiomeUtils.CellHasMerchant(gridPos);
            // New claims start unlocked, and their upkeep clock starts now, so the first rent
            // cycle ends 7 days from this moment.
            territory.IsUnlocked = true;
            territory.LastUpkeepTime = DateTime.UtcNow;
            territory.CustomName = TerritoryNaming.GenerateTerritoryName(gridPos, territory.BiomeComposition, territory.HasMerchant, territory.HasPOI);

            // Generate 3 objectives for this territory
            territory.Objectives = GenerateObjectivesForTerritory(territory, forUnlock: false);
            // CurrentObjective is always the first entry of Objectives, or null when the list is
            // empty.
            territory.CurrentObjective = territory.Objectives.Count > 0 ? territory.Objectives[0] : null;

            // Save to territories
            Data.SetTerritory(gridPos, territory);

            // Increment permit count
            Data.PlayerPermitCounts[playerId] = currentCount + 1;

            // Update stats
            if (!Data.PlayerStats.ContainsKey(playerId))
            {
                Data.PlayerStats[playerId] = new LandlordStats(playerId, playerName);
            }
            Data.PlayerStats[playerId].TerritoriesOwned++;

            MarkDirty();
            // Save immediately - world file save is cheap and ensures claims persist
            if (_isServer)
            {
                // Written straight away instead of waiting for the 60-second dirty timer.
                SaveData();
                Plugin.Log.LogInfo($"Territory claimed and saved: {territory.DisplayName} by {playerName}");
            }

            OnTerritoryClaimed?.Invoke(territory);

            // Broadcast update to all clients
            if (_isServer)
            {
                LandlordRPC.Instance?.BroadcastTerritoryUpdate(territory);
            }

            return new ClaimResult(true, $"Claimed {territory.DisplayName}! Complete objectives to unlock it.", territory);
        }

        /// <summary>
        /// Abandon a territory and start a 4-day auction
        /// </summary>
        public bool AbandonTerritory(long playerId, Vector2i gridPos)
        {
            // Only the current owner can abandon. Missing or foreign cells return false without
            // changes.
            var territory = Data.GetTerritory(gridPos);
            if (territory == null) return false;
            if (territory.OwnerPlayerId != playerId) return false;

            // Emperor territories can't be abandoned (use tithe mechanic)
            if (territory.IsEmperorTerritory) return false;

            // Calculate minimum bid (based on toll value and POI)
            int minBid = CalculateMinimumBid(territory);

            // Create auction
            var auction = new Auction(gridPos, minBid);

            // Mark territory as abandoned
            territory.IsAbandoned = true;
            // The territory stays in Data.Territories while auctioned, so TryClaimTerritory keeps
            // rejecting the cell until FinalizeAuction runs.
            territory.IsInAuction = true;
            territory.AuctionEndTime = auction.EndTime;

            Data.SetAuction(gridPos, auction);

            // Permit count stays but territory becomes empty
            // When auction ends and someone wins, count increments again
            // For now, just decrement our count since they abandoned
            if (Data.PlayerPermitCounts.ContainsKey(playerId))
            {
                // Clamped at zero so the count never goes negative.
                Data.PlayerPermitCounts[playerId] = Math.Max(0, Data.PlayerPermitCounts[playerId] - 1);
            }

            MarkDirty();
            OnTerritoryAbandoned?.Invoke(gridPos);

            // Broadcast update to all clients
            if (_isServer)
            {
                LandlordRPC.Instance?.BroadcastTerritoryUpdate(territory);
            }

            return true;
        }

        /// <summary>
        /// Add a creature as a guardian defender
        /// </summary>
        public bool AddGuardian(long ownerId, Vector2i gridPos, long guardianId, string guardianName)
        {
            var territory = Data.GetTerritory(gridPos);
            if (territory == null) return false;
            if (territory.OwnerPlayerId != ownerId) return false;
            // The cap comes from config. A duplicate guardian id is rejected, not added twice.
            if (territory.Guardians.Count >= LandlordConfig.MaxGuardiansPerTerritory.Value) return false;
            if (territory.Guardians.Contains(guardianId)) return false;

            territory.Guardians.Add(guardianId);

            MarkDirty();
            OnTerritoryChanged?.Invoke(territory);
            return true;
        }

        public bool RemoveGuardian(long ownerId, Vector2i gridPos, long guardianId)
        {
            var territory = Data.GetTerritory(gridPos);
            if (territory == null) return false;
            if (territory.OwnerPlayerId != ownerId) return false;

            // Events and the dirty flag fire only when an entry was actually removed.
            bool removed = territory.Guardians.Remove(guardianId);
            if (removed)
            {
                MarkDirty();
                OnTerritoryChanged?.Invoke(territory);
            }

            return removed;
        }

        /// <summary>
        /// Withdraw accumulated income from a territory
        /// </summary>
        public int WithdrawIncome(long playerId, Vector2i gridPos)
        {
            var territory = Data.GetTerritory(gridPos);
            if (territory == null) return 0;
            if (territory.OwnerPlayerId != playerId) return 0;

            // Returns 0 for a missing cell, a non-owner, or an empty balance. The balance is
            // zeroed even when it was already 0.
            int income = territory.AccumulatedIncome;
            territory.AccumulatedIncome = 0;

            MarkDirty();

            return income;
        }

        /// <summary>
        /// Withdraw income from all owned territories
        /// </summary>
        public int WithdrawAllIncome(long playerId)
        {
            int totalIncome = 0;
            var territories = Data.GetPlayerTerritories(playerId);

            // Sums and zeroes every owned territory. The dirty flag is set only when something was
            // collected.
            foreach (var territory in territories)
            {
                totalIncome += territory.AccumulatedIncome;
                territory.AccumulatedIncome = 0;
            }

            if (totalIncome > 0) MarkDirty();
            return totalIncome;
        }

        #endregion

        #region Objectives

        private TerritoryObjective GenerateObjectiveForTerritory(Territory territory, bool forUnlock)
        {
            // Unseeded, so results differ on every call. Unlike GenerateObjectivesForTerritory,
            // this does not apply the merchant multiplier.
            var random = new System.Random();

            // Select a biome for the objective (weighted by composition)
            var biome = SelectBiomeByWeight(territory.BiomeComposition, random);

            // Select an objective type
            var objType = (ObjectiveType)random.Next(3);

            // Generate the objective using the definitions system
            var objective = ObjectiveDefinitions.GenerateObjective(biome, objType, forUnlock);

            // Apply POI multiplier if applicable
            if (territory.HasPOI)
            {
                // The multiplier is applied and then truncated to int. Example: 15 with a 1.5
                // multiplier gives 22.
                objective.RequiredAmount = (int)(objective.RequiredAmount * LandlordConfig.POIMultiplier.Value);
            }

            return objective;
        }

        /// <summary>
        /// Generate 3 objectives for a territory based on its biome composition.
        /// Uses unique weekly seed so nearby territories have different objectives.
        /// </summary>
        private List<TerritoryObjective> GenerateObjectivesForTerritory(Territory territory, bool forUnlock)
        {
            var objectives = new List<TerritoryObjective>();
            var usedPrefabs = new HashSet<string>(); // Track to avoid duplicates

            // Create unique seed from territory grid position + current week
            // This ensures nearby territories have different objectives each week
            int weekSeed = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay / 7);
            // The week index is days since year 1 divided by 7, so it changes once a week.
            // Example: cell (3,5) in week W seeds 30005+W, so the same cell and week always
            // produce the same objectives.
            int territorySeed = territory.GridX * 10000 + territory.GridY + weekSeed;
            var random = new System.Random(territorySeed);

            // Sort biomes by percentage descending
            var sortedBiomes = new List<KeyValuePair<int, float>>(territory.BiomeComposition);
            // Sorted so the first pass uses the dominant biomes first.
            sortedBiomes.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Track which biomes we've used
            var usedBiomes = new HashSet<int>();

            // Generate up to 3 objectives, one per unique biome (in order of dominance)
            int attempts = 30;

            // First pass: try to get one objective per biome in order of percentage
            while (objectives.Count < 3 && attempts > 0)
            {
                attempts--;

                // Pick biome based on unique per-territory seed
                Heightmap.Biome biome;
                if (objectives.Count < sortedBiomes.Count)
                {
                    // Prefer a different biome than already used
                    bool foundNew = false;
                    foreach (var kvp in sortedBiomes)
                    {
                        // Biomes covering less than 1 percent are skipped. A biome is marked used
                        // even when its objective is dropped as a duplicate, so it is not retried
                        // in this pass.
                        if (!usedBiomes.Contains(kvp.Key) && kvp.Value >= 1f) // At least 1% of territory
                        {
                            biome = (Heightmap.Biome)kvp.Key;
                            usedBiomes.Add(kvp.Key);
                            foundNew = true;

                            // Generate objective for this biome
                            var objType = (ObjectiveType)random.Next(3);
                            var objective = ObjectiveDefinitions.GenerateObjective(biome, objType, forUnlock);

                            if (!usedPrefabs.Contains(objective.TargetPrefab))
                            {
                                usedPrefabs.Add(objective.TargetPrefab);

                                // Either a point of interest or a merchant raises the amount. The
                                // result is truncated to int.
                                if (territory.HasPOI || territory.HasMerchant)
                                {
                                    objective.RequiredAmount = (int)(objective.RequiredAmount * LandlordConfig.POIMultiplier.Value);
                                }

                                objectives.Add(objective);
                            }
                            break;
                        }
                    }

                    // A biome was consumed this round, so the second pass is skipped. Once no
                    // fresh biome is left, the loop falls through to weighted random picks.
                    if (foundNew) continue; // Continue to next iteration
                }

                // Second pass: random biome by weight
                biome = SelectBiomeByWeight(territory.BiomeComposition, random);

                var objType2 = (ObjectiveType)random.Next(3);
                var objective2 = ObjectiveDefinitions.GenerateObjective(biome, objType2, forUnlock);

                // Skip if we already have an objective for this target
                if (!usedPrefabs.Contains(objective2.TargetPrefab))
                {
                    usedPrefabs.Add(objective2.TargetPrefab);

                    if (territory.HasPOI || territory.HasMerchant)
                    {
                        objective2.RequiredAmount = (int)(objective2.RequiredAmount * LandlordConfig.POIMultiplier.Value);
                    }

                    objectives.Add(objective2);
                }
            }

            // If we still don't have 3 objectives, fill with basic ones
            while (objectives.Count < 3)
            {
                // Use greyling as safe fallback - always exists, predictable drops
                var fallbackObj = new TerritoryObjective(
                    ObjectiveType.KillMonsters,
                    "Greyling",
                    "Greylings",
                    10,
                    forUnlock,
                    Heightmap.Biome.Meadows
                );
                objectives.Add(fallbackObj);
            }

            return objectives;
        }

        private Heightmap.Biome SelectBiomeByWeight(Dictionary<int, float> composition, System.Random random)
        {
            // Percentages are expected to total about 100. Example: {Meadows 70, Forest 30} with a
            // roll of 80 picks Forest.
            float roll = (float)random.NextDouble() * 100f;
            float cumulative = 0f;

            foreach (var kvp in composition)
            {
                cumulative += kvp.Value;
                if (roll <= cumulative)
                    return (Heightmap.Biome)kvp.Key;
            }

            // Reached when the percentages total less than the roll, for example from rounding.
            return BiomeUtils.GetDominantBiome(composition);
        }

        /// <summary>
        /// Report progress on an objective (called when player destroys something)
        /// </summary>
        public void ReportObjectiveProgress(long playerId, Vector2i gridPos, string prefab, int amount)
        {
            // Only the owner's own kills count. Territories with no objectives ignore progress.
            var territory = Data.GetTerritory(gridPos);
            if (territory == null) return;
            if (territory.OwnerPlayerId != playerId) return;
            if (territory.Objectives == null || territory.Objectives.Count == 0) return;

            bool anyUpdated = false;

            // Check ALL objectives - only credit the display name that matches what the player killed
            foreach (var objective in territory.Objectives)
            {
                // Finished objectives are skipped, but the amount added to an open one is not
                // capped at the required amount.
                if (objective.IsComplete) continue;

                // Only credit if the game's display name matches this objective's target
                if (objective.TargetPrefab.Equals(prefab, StringComparison.OrdinalIgnoreCase))
                {
                    objective.CurrentAmount += amount;
                    anyUpdated = true;
                }
            }

            if (anyUpdated)
            {
                // Check if ALL objectives are complete
                if (territory.AreAllObjectivesComplete())
                {
                    // Payment is checked on every progress report, but CompleteAllObjectives is
                    // idempotent, so repeat calls change nothing further.
                    CompleteAllObjectives(territory);
                }
                MarkDirty();
                OnTerritoryChanged?.Invoke(territory);
            }
        }

        /// <summary>
        /// Complete all objectives for a territory (pays rent for this cycle)
        /// </summary>
        private void CompleteAllObjectives(Territory territory)
        {
            // LastUpkeepTime is left alone, so paying early does not shift the 7-day cycle.
            territory.CurrentObjective = null;
            territory.RentPaidForCycle = true;
            // Don't reset LastUpkeepTime - wait for 7-day cycle to expire
            // Rent will be due when cycle timer expires

            Plugin.Log.LogInfo($"Territory {territory.GridPosition} rent paid by {territory.OwnerName}. New rent when cycle expires.");
        }

        #endregion

        #region Passive Income

        /// <summary>
        /// Process passive income for all territories
        /// </summary>
        private void ProcessPassiveIncome()
        {
            // The 60-second timer only limits how often tolls are checked. The earning rate comes
            // from PassiveIncomeIntervalHours.
            _passiveIncomeTimer += Time.deltaTime;
            if (_passiveIncomeTimer < PassiveIncomeCheckInterval) return;
            _passiveIncomeTimer = 0f;

            float intervalHours = LandlordConfig.PassiveIncomeIntervalHours.Value;

            bool anyIncome = false;
            foreach (var territory in Data.Territories.Values)
            {
                if (!territory.IsUnlocked) continue; // Locked territories don't earn
                if (territory.IsAbandoned) continue; // Abandoned don't earn

                double hoursSinceLastCheck = (DateTime.UtcNow - territory.LastPassiveIncomeTime).TotalHours;

                if (hoursSinceLastCheck >= intervalHours)
                {
                    // Whole intervals are paid, and the clock resets to now, so any remainder is
                    // dropped. Example: a 2-hour interval with 5 hours elapsed pays 2 tolls and
                    // drops 1 hour.
                    int intervals = (int)(hoursSinceLastCheck / intervalHours);
                    int baseToll = territory.CalculateToll();
                    int income = baseToll * intervals;

                    territory.AccumulatedIncome += income;
                    territory.LastPassiveIncomeTime = DateTime.UtcNow;
                    anyIncome = true;

                    // Update player stats
                    if (!Data.PlayerStats.ContainsKey(territory.OwnerPlayerId))
                    {
                        Data.PlayerStats[territory.OwnerPlayerId] = new LandlordStats(territory.OwnerPlayerId, territory.OwnerName);
                    }
                    Data.PlayerStats[territory.OwnerPlayerId].TotalIncomeEarned += income;

                    Plugin.Log.LogInfo($"Passive income: {territory.DisplayName} earned {income} coins ({intervals} intervals)");
                }
            }

            if (anyIncome) MarkDirty();
        }

        #endregion

        #region Emperor Status

        /// <summary>
        /// Check and update Emperor status for all players
        /// </summary>
        private void ProcessEmperorStatus()
        {
            _emperorCheckTimer += Time.deltaTime;
            if (_emperorCheckTimer < EmperorCheckInterval) return;
            _emperorCheckTimer = 0f;

            bool changed = false;
            var processedPlayers = new HashSet<long>();

            foreach (var territory in Data.Territories.Values)
            {
                // Each owner is checked once, even when they own many territories.
                if (processedPlayers.Contains(territory.OwnerPlayerId)) continue;
                processedPlayers.Add(territory.OwnerPlayerId);

                bool isEmperor = Data.IsEmperor(territory.OwnerPlayerId);
                var territories = Data.GetPlayerTerritories(territory.OwnerPlayerId);

                foreach (var t in territories)
                {
                    if (isEmperor && !t.IsEmperorTerritory)
                    {
                        // Player became Emperor
                        t.IsEmperorTerritory = true;
                        // 50 percent marks the Emperor tax level. It is reset on losing status
                        // only if it still equals 50.
                        t.LootTaxPercent = 50; // Emperor level
                        changed = true;
                        Plugin.Log.LogInfo($"Emperor mode activated for {t.OwnerName}'s territory {t.DisplayName}");
                    }
                    else if (!isEmperor && t.IsEmperorTerritory)
                    {
                        // Player lost Emperor status
                        t.IsEmperorTerritory = false;
                        if (t.LootTaxPercent == 50) t.LootTaxPercent = 0; // Reset Emperor-level tax
                        changed = true;
                    }
                }
            }

            if (changed) MarkDirty();
        }

        #endregion

        #region Boss Kill Tracking

        /// <summary>
        /// Record a boss kill for a player (server-authoritative)
        /// </summary>
        public void RecordBossKill(long playerId, string bossPrefab)
        {
            Data.RecordBossKill(playerId, bossPrefab);
            MarkDirty();

            // Broadcast new max territories to player
            int newMax = Data.GetMaxTerritories(playerId);
            LandlordRPC.Instance?.SendNotificationToPlayer(playerId,
                $"<color=#00ff00>Boss defeated! You can now claim up to {newMax} territories!</color>");

            // If they just killed their 5th boss, notify about Emperor
            if (Data.HasKilledAllBosses(playerId))
            {
                LandlordRPC.Instance?.SendNotificationToPlayer(playerId,
                    "<color=#ffd700>All bosses defeated! Claim 10 territories to become EMPEROR!</color>");
            }
        }

        #endregion

        #region Upkeep Cycles

        /// <summary>
        /// Process upkeep cycles - generate new objectives when due (7-day cycle)
        /// </summary>
        private void ProcessUpkeepChecks()
        {
            // The rent and tribute checks run once per minute of server time, not every frame.
            _upkeepCheckTimer += Time.deltaTime;
            if (_upkeepCheckTimer < UpkeepCheckInterval) return;
            _upkeepCheckTimer = 0f;

            foreach (var territory in Data.Territories.Values)
            {
                // Rent applies only to unlocked, non-abandoned, non-Emperor territories.
                if (!territory.IsUnlocked) continue; // Locked territories are on unlock deadline instead
                if (territory.IsAbandoned) continue; // Already abandoned
                if (territory.IsEmperorTerritory) continue; // Emperors don't pay rent - they pay tithes!

                double daysSinceUpkeep = (DateTime.UtcNow - territory.LastUpkeepTime).TotalDays;

                // Check if 7-day cycle has ended
                if (daysSinceUpkeep >= 7)
                {
                    // The timeline runs from LastUpkeepTime: rent is due after day 7, and
                    // abandonment happens at day 14 if unpaid.
                    if (territory.RentPaidForCycle)
                    {
                        // Rent was paid, check if it's time for another 7-day cycle
                        if (daysSinceUpkeep >= 14)
                        {
                            // New 7-day cycle, generate new objectives
                            territory.LastUpkeepTime = territory.LastUpkeepTime.AddDays(7 * Math.Floor((daysSinceUpkeep - 7) / 7));
                            territory.RentPaidForCycle = false;
                            territory.Objectives = GenerateObjectivesForTerritory(territory, forUnlock: false);
                            territory.CurrentObjective = territory.Objectives.Count > 0 ? territory.Objectives[0] : null;
                            Plugin.Log.LogInfo($"New rent cycle for territory {territory.GridPosition}");
                            MarkDirty();
                            OnTerritoryChanged?.Invoke(territory);
                        }
                    }
                    else if (territory.CurrentObjective == null && (territory.Objectives == null || territory.Objectives.Count == 0))
                    {
                        // No current objective (old territory migration), generate one
                        territory.Objectives = GenerateObjectivesForTerritory(territory, forUnlock: false);
                        territory.CurrentObjective = territory.Objectives.Count > 0 ? territory.Objectives[0] : null;
                        Plugin.Log.LogInfo($"Upkeep due for territory {territory.GridPosition}");
                        MarkDirty();
                        OnTerritoryChanged?.Invoke(territory);
                    }
                    else if (territory.CurrentObjective == null && territory.Objectives != null && territory.Objectives.Count > 0)
                    {
                        // Objective list exists but current was cleared - migration or edge case, restore it
                        territory.CurrentObjective = territory.Objectives[0];
                        MarkDirty();
                    }
                    else if (territory.CurrentObjective != null && !territory.CurrentObjective.IsForUnlock)
                    {
                        // Has objective but hasn't paid rent - check for abandonment
                        // Give 7 more days grace (14 days since upkeep was due)
                        if (daysSinceUpkeep >= 14)
                        {
                            // Reached only when the objectives are not unlock objectives and 14
                            // days have passed without payment.
                            ForceAbandonTerritory(territory);
                        }
                    }
                }
            }

            // Process Global Tribute Cycle (Odin's Wrath)
            if (Data != null)
            {
                // Ensure tribute exists
                if (Data.CurrentTribute == null)
                {
                    // Saved right after generation so the new tribute is on disk before clients
                    // hear about it.
                    Data.GenerateNewTribute();
                    MarkDirty();

                    // Force save to ensure data persistence BEFORE notifying clients
                    SaveData();

                    Plugin.Log.LogInfo($"Generated new Global Tribute: {Data.CurrentTribute.Type} {Data.CurrentTribute.BaseRequiredAmount}x {Data.CurrentTribute.TargetDisplayName}");
                }

                // Check expiry
                if (Data.CurrentTribute != null && Data.CurrentTribute.IsExpired())
                {
                    // Calculate required amount based on map heat
                    int territoryCount = Data.Territories.Count;
                    // Completion is judged against the current number of territories, so more
                    // claims raise the bar.
                    bool success = Data.CurrentTribute.IsComplete(territoryCount);

                    if (success)
                    {
                        // Success! Award Prestige to all tribute contributors
                        foreach (var playerId in Data.TributeContributions.Keys)
                        {
                            // Find all territories owned by this player and increment prestige
                            var playerTerritories = Data.GetPlayerTerritories(playerId);
                            foreach (var territory in playerTerritories)
                            {
                                territory.Prestige++;
                            }
                        }

                        // Clear contributions for next cycle
                        Data.TributeContributions.Clear();
                        // Contributions are cleared only on success.
                        Data.TributeContributorNames.Clear();
                        
                        // No debt added on success
                        Plugin.Log.LogInfo($"Global Tribute completed! Prestige awarded to contributors.");

                        // Notify success
                        string successMsg = $"<color=#00ff00>Tribute to the Gods completed! All contributors gain +1 Prestige!</color>";
                        LandlordRPC.Instance?.BroadcastGlobalMessage(successMsg);
                    }
                    else
                    {
                        // Failure! Odin's Wrath punishes the entire realm's feudal obligations.
                        // Add a significant global penalty cost
                        int debtpenalty = UnityEngine.Random.Range(5000, 10001);
                        Data.GlobalDebt += debtpenalty;
                        
                        Plugin.Log.LogInfo($"Global Tribute FAILED! Adding {debtpenalty} to global debt. Total: {Data.GlobalDebt}");

                        // Punishment: Odin seizes a random territory instead of adding debts to all
                        string punishmentMsg = "";
                        var eligibleTerritories = new List<Territory>();
                        foreach (var territory in Data.Territories.Values)
                        {
                            // Abandoned, auctioned and Emperor territories cannot be seized.
                            if (!territory.IsAbandoned && !territory.IsInAuction && !territory.IsEmperorTerritory)
                            {
                                eligibleTerritories.Add(territory);
                            }
                        }

                        if (eligibleTerritories.Count > 0)
                        {
                            // Pick a random territory to be abandoned
                            var seizedTerritory = eligibleTerritories[UnityEngine.Random.Range(0, eligibleTerritories.Count)];
                            string ownerName = seizedTerritory.OwnerName;
                            string displayName = seizedTerritory.DisplayName;

                            Plugin.Log.LogInfo($"Odin seizes territory '{displayName}' from {ownerName}");

                            // Forcefully remove it from its owner
                            if (Data.PlayerPermitCounts.ContainsKey(seizedTerritory.OwnerPlayerId))
                            {
                                Data.PlayerPermitCounts[seizedTerritory.OwnerPlayerId] = Math.Max(0, Data.PlayerPermitCounts[seizedTerritory.OwnerPlayerId] - 1);
                            }
                            // Removed directly from the dictionary without an auction, so the cell
                            // can be claimed again at once.
                            Data.Territories.Remove($"{seizedTerritory.GridPosition.x}_{seizedTerritory.GridPosition.y}");
                            OnTerritoryAbandoned?.Invoke(seizedTerritory.GridPosition);

                            punishmentMsg = $"\n<color=#ff6600>Odin has reclaimed {ownerName}'s territory \"{displayName}\"!</color>";
                        }

                        string failureMsg = $"<color=#ff0000>Tribute to the Gods failed! Odin's wrath intensifies! (+{debtpenalty} global debt){punishmentMsg}</color>";
                        LandlordRPC.Instance?.BroadcastGlobalMessage(failureMsg);
                    }

                    // Generate next tribute
                    Data.GenerateNewTribute();
                    MarkDirty();
                    SaveData();
                }
            }
        }

        /// <summary>
        /// Force abandon a territory that failed upkeep
        /// </summary>
        private void ForceAbandonTerritory(Territory territory)
        {
            Plugin.Log.LogInfo($"Territory {territory.GridPosition} abandoned due to upkeep failure");

            // Calculate minimum bid (50% penalty for failure)
            int minBid = CalculateMinimumBid(territory) / 2;

            // Create auction
            var auction = new Auction(territory.GridPosition, minBid);

            // Mark territory as abandoned
            territory.IsAbandoned = true;
            territory.IsInAuction = true;
            territory.AuctionEndTime = auction.EndTime;
            territory.CurrentObjective = null;

            Data.SetAuction(territory.GridPosition, auction);

            // Decrement permit count
            if (Data.PlayerPermitCounts.ContainsKey(territory.OwnerPlayerId))
            {
                Data.PlayerPermitCounts[territory.OwnerPlayerId] = Math.Max(0, Data.PlayerPermitCounts[territory.OwnerPlayerId] - 1);
            }

            MarkDirty();
            OnTerritoryAbandoned?.Invoke(territory.GridPosition);
        }

        /// <summary>
        /// Calculate minimum bid for a territory based on its toll value and features
        /// </summary>
        private int CalculateMinimumBid(Territory territory)
        {
            // Base minimum bid = toll value * 50
            int minBid = territory.CalculateToll() * 50;

            // POI territories have higher minimum bids
            if (territory.HasPOI)
            {
                minBid = (int)(minBid * LandlordConfig.POIMultiplier.Value);
            }

            // Ensure minimum of 100 coins
            return Math.Max(100, minBid);
        }

        #endregion

        #region Auctions

        /// <summary>
        /// Process and finalize expired auctions
        /// </summary>
        private void ProcessAuctions()
        {
            _auctionCheckTimer += Time.deltaTime;
            if (_auctionCheckTimer < AuctionCheckInterval) return;
            _auctionCheckTimer = 0f;

            // Find and finalize completed auctions
            var auctionsToRemove = new List<Vector2i>();

            // Ended auctions are collected first and removed after the loop, because the
            // dictionary cannot change during enumeration.
            foreach (var auction in Data.Auctions.Values)
            {
                if (auction.HasEnded && !auction.IsFinalized)
                {
                    FinalizeAuction(auction);
                    auctionsToRemove.Add(auction.TerritoryGrid);
                }
            }

            // Remove finalized auctions
            foreach (var gridPos in auctionsToRemove)
            {
                Data.RemoveAuction(gridPos);
            }

            if (auctionsToRemove.Count > 0)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// Finalize an auction - transfer territory to winner or make available
        /// </summary>
        private void FinalizeAuction(Auction auction)
        {
            // Set before the territory lookup, so the auction is removed even when its territory
            // no longer exists.
            auction.IsFinalized = true;

            var territory = Data.GetTerritory(auction.TerritoryGrid);
            if (territory == null) return;

            // The winning bid is only logged here and not charged.
            if (auction.CurrentLeader != null)
            {
                // Winner gets the territory
                var leader = auction.CurrentLeader;

                // Increment their permit count
                int currentCount = Data.PlayerPermitCounts.TryGetValue(leader.PlayerId, out int count) ? count : 0;
                Data.PlayerPermitCounts[leader.PlayerId] = currentCount + 1;

                // Transfer ownership
                territory.OwnerPlayerId = leader.PlayerId;
                territory.OwnerName = leader.PlayerName;
                territory.IsAbandoned = false;
                territory.IsInAuction = false;
                // Guardians and unwithdrawn income belong to the old owner and do not pass to the
                // winner.
                territory.Guardians.Clear(); // Clear guardians (agents left with previous owner)
                territory.AccumulatedIncome = 0;
                territory.IsUnlocked = true; // Auction purchases are unlocked
                // The new owner's rent cycle starts at the moment of transfer.
                territory.LastUpkeepTime = DateTime.UtcNow;
                territory.LastPassiveIncomeTime = DateTime.UtcNow;

                // Generate new 3 objectives for the new owner (their chance to prove priority status)
                territory.Objectives = GenerateObjectivesForTerritory(territory, forUnlock: false);
                territory.CurrentObjective = territory.Objectives.Count > 0 ? territory.Objectives[0] : null;

                Plugin.Log.LogInfo($"Auction won: {leader.PlayerName} acquired territory {auction.TerritoryGrid} for {leader.Amount} coins");

                // Update stats
                if (!Data.PlayerStats.ContainsKey(leader.PlayerId))
                {
                    Data.PlayerStats[leader.PlayerId] = new LandlordStats(leader.PlayerId, leader.PlayerName);
                }
                Data.PlayerStats[leader.PlayerId].TerritoriesOwned++;

                // Territory is now owned by the winner
                OnTerritoryClaimed?.Invoke(territory);
            }
            else
            {
                // No bids - territory remains abandoned (available for anyone to claim)
                // Remove the territory entirely so it can be claimed fresh
                Data.RemoveTerritory(auction.TerritoryGrid);

                Plugin.Log.LogInfo($"Auction ended with no bids: Territory {auction.TerritoryGrid} is now unclaimed");
            }
        }

        #endregion

        #region Client Data Updates

        /// <summary>
        /// Apply server data on client
        /// </summary>
        public void ApplyServerData(LandlordData data)
        {
            // On clients this replaces the whole object, and listeners are notified the same way
            // as after a load.
            Data = data;
            OnDataLoaded?.Invoke();
        }

        /// <summary>
        /// Apply single territory update on client
        /// </summary>
        public void ApplyTerritoryUpdate(Territory territory)
        {
            // Adds or overwrites the single cell. Removals are not handled here.
            Data.SetTerritory(territory.GridPosition, territory);
            OnTerritoryChanged?.Invoke(territory);
        }

        #endregion

        #region Cleanup

        private void OnDestroy()
        {
            // Save on destroy (server only)
            if (_isServer)
            {
                Plugin.Log.LogInfo("TerritoryManager shutting down, saving data...");
                // Saves on destroy and again on quit, so data is written even if only one of the
                // two runs.
                SaveData();
            }

            if (Instance == this)
                Instance = null;
        }

        private void OnApplicationQuit()
        {
            if (_isServer)
            {
                Plugin.Log.LogInfo("Application quitting, saving landlord data...");
                SaveData();
            }
        }

        #endregion
    }

    /// <summary>
    /// Returns the outcome and message of a claim. Territory is set only when the claim succeeds.
    /// </summary>
    public class ClaimResult
    {
        public bool Success { get; }
        public string Message { get; }
        public Territory Territory { get; }

        public ClaimResult(bool success, string message, Territory territory = null)
        {
            Success = success;
            Message = message;
            Territory = territory;
        }
    }
}
