/*
 * Keeps the whole persistent state of the landlord system in one object: dictionaries keyed by
 * player id or by an "x_y" grid key, plus the global debt, the current tribute and rolling logs.
 * Game code changes that state through small helper methods. Serialize writes every section into
 * one ZPackage in a fixed order, with each collection preceded by its count, and Deserialize reads
 * the same order back. Deserialize skips any section that the stored version predates or that lies
 * past the end of the buffer. The private Write/Read helper pairs must stay field-for-field
 * symmetric, because the format has no field tags and one misordered read shifts every later read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Utils;

namespace BriraVio.Data
{
    [Serializable]
    public class LandlordData
    {
        /// <summary>
        /// Layout version that Serialize writes as the first int. Deserialize compares the stored
        /// value against thresholds (2 to 15) to decide which sections and territory fields exist.
        /// New sections must be appended after the last one and gated on a new, higher value, or
        /// older saves will be misread.
        /// </summary>
        public const int DataVersion = 15;

        /// <summary>
        /// Starts at DataVersion, but Deserialize overwrites it with the version found in the data,
        /// so a loaded object can report an older layout. Serialize ignores this property and
        /// always writes DataVersion.
        /// </summary>
        public int Version { get; set; } = DataVersion;
        /// <summary>
        /// Set only on the empty data Deserialize returns when its input could not be read.
        /// </summary>
        public bool ReadFailed { get; private set; }
        /// <summary>
        /// Keyed by GridToKey(grid), so lookups must go through the grid helpers below or build the
        /// key in exactly the "x_y" form.
        /// </summary>
        public Dictionary<string, Territory> Territories { get; set; } = new Dictionary<string, Territory>();
        /// <summary>
        /// One entry per player id; SetX-style assignment replaces any earlier debt for the same
        /// key. GetDebtsForLandlord scans these values by creditor rather than by key.
        /// </summary>
        public Dictionary<long, Debt> Debts { get; set; } = new Dictionary<long, Debt>();
        /// <summary>
        /// Keyed by the same "x_y" grid string as Territories, so a territory and its auction share
        /// a key.
        /// </summary>
        public Dictionary<string, Auction> Auctions { get; set; } = new Dictionary<string, Auction>();
        /// <summary>
        /// Keyed by player id; each value is written and read through WriteBanRecord and
        /// ReadBanRecord.
        /// </summary>
        public Dictionary<long, BanRecord> BannedPlayers { get; set; } = new Dictionary<long, BanRecord>();
        /// <summary>
        /// Plain player id to count map, serialized as long/int pairs with no version gate.
        /// </summary>
        public Dictionary<long, int> PlayerPermitCounts { get; set; } = new Dictionary<long, int>();
        /// <summary>
        /// Keyed by player id; the stats record also stores its own PlayerId, and nothing here
        /// keeps the two in step.
        /// </summary>
        public Dictionary<long, LandlordStats> PlayerStats { get; set; } = new Dictionary<long, LandlordStats>();

        // Global debt that raises landlord stars
        public int GlobalDebt { get; set; } = 0;
        /// <summary>
        /// Not part of the serialized layout, so it returns to 0 whenever data is loaded.
        /// </summary>
        public int LastStarLevelBonus { get; set; } = 0;
        /// <summary>
        /// Distinct boss prefab names per player; RecordBossKill keeps each name at most once, so
        /// the list length is the boss-kill count used for territory caps and emperor status.
        /// </summary>
        public Dictionary<long, List<string>> PlayerBossKills { get; set; } = new Dictionary<long, List<string>>();
        /// <summary>
        /// Running total each player has added to GlobalDebt. PayGlobalDebt lowers it and removes
        /// the entry, together with its name, once it reaches zero.
        /// </summary>
        public Dictionary<long, int> GlobalDebtContributions { get; set; } = new Dictionary<long, int>();
        /// <summary>
        /// Display names for the contributors above. An entry is only written when a non-empty name
        /// is supplied, so a contributor may have no name here; Serialize then writes "".
        /// </summary>
        public Dictionary<long, string> GlobalDebtContributorNames { get; set; } = new Dictionary<long, string>();

        /// <summary>
        /// Its length (7) is the boss-kill count a player needs for HasKilledAllBosses and
        /// IsEmperor. Only the length is used here; recorded kills are not matched against these
        /// names.
        /// </summary>
        public static readonly string[] AllBossPrefabs = new string[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        // Player keys: three key counts per player
        public Dictionary<long, int[]> PlayerKeys { get; set; } = new Dictionary<long, int[]>();

        // Raid log
        public List<RaidLogEntry> RaidLog { get; set; } = new List<RaidLogEntry>();

        // Global community tribute
        public GlobalTribute CurrentTribute { get; set; } = null;

        // Per-player raid vaults (key by long)
        public Dictionary<long, List<VaultItem>> PlayerVaults { get; set; } = new Dictionary<long, List<VaultItem>>();

        // Per-player tax event log (rolling 100 per player)
        public Dictionary<long, List<Core.TaxEvent>> PlayerTaxHistory { get; set; } = new Dictionary<long, List<Core.TaxEvent>>();

        // Community tribute contributions: playerId → total items contributed this tribute
        public Dictionary<long, int> TributeContributions { get; set; } = new Dictionary<long, int>();
        /// <summary>
        /// Names for TributeContributions. Deserialize stores every name read, including empty
        /// ones, unlike the debt contributor names.
        /// </summary>
        public Dictionary<long, string> TributeContributorNames { get; set; } = new Dictionary<long, string>();

        // Global tax event log (rolling 200 most recent across all players)
        public List<Core.TaxEvent> GlobalTaxHistory { get; set; } = new List<Core.TaxEvent>();

        // Tracks last vault withdrawal per player (ticks) for cooldown
        public Dictionary<long, long> PlayerLastVaultWithdraw { get; set; } = new Dictionary<long, long>();

        /// <summary>
        /// Gives a newly built object empty collections, zero debt and no tribute, so the helpers
        /// can index the dictionaries without null checks. ReadFailed stays false unless
        /// Deserialize sets it.
        /// </summary>
        public LandlordData()
        {
            Territories = new Dictionary<string, Territory>();
            Debts = new Dictionary<long, Debt>();
            Auctions = new Dictionary<string, Auction>();
            BannedPlayers = new Dictionary<long, BanRecord>();
            PlayerPermitCounts = new Dictionary<long, int>();
            PlayerStats = new Dictionary<long, LandlordStats>();
            GlobalDebt = 0;
            LastStarLevelBonus = 0;
            PlayerBossKills = new Dictionary<long, List<string>>();
            GlobalDebtContributions = new Dictionary<long, int>();
            GlobalDebtContributorNames = new Dictionary<long, string>();
            PlayerKeys = new Dictionary<long, int[]>();
            RaidLog = new List<RaidLogEntry>();
            CurrentTribute = null;
            PlayerVaults = new Dictionary<long, List<VaultItem>>();
            PlayerTaxHistory = new Dictionary<long, List<Core.TaxEvent>>();
            GlobalTaxHistory = new List<Core.TaxEvent>();
            PlayerLastVaultWithdraw = new Dictionary<long, long>();
        }

        /// <summary>
        /// Replaces CurrentTribute with a new random objective whose counter starts at 0.
        /// TributeContributions and TributeContributorNames are not touched here, so callers that
        /// want a fresh tally must clear them separately.
        /// </summary>
        public void GenerateNewTribute()
        {
            // Fully qualified because both System and UnityEngine are imported and each declares a
            // Random type.
            System.Random rng = new System.Random();
            
            // 1. Pick a random type (KillMonsters or GatherResources)
            ObjectiveType[] types = new[] { ObjectiveType.KillMonsters, ObjectiveType.GatherResources };
            // Random.Next(n) returns 0..n-1, so each of the two objective types is equally likely.
            ObjectiveType type = types[rng.Next(types.Length)];

            // 2. Pick a random major biome
            Heightmap.Biome[] biomes = new[] { 
                Heightmap.Biome.Meadows, 
                Heightmap.Biome.BlackForest, 
                Heightmap.Biome.Swamp, 
                Heightmap.Biome.Mountain, 
                Heightmap.Biome.Plains 
            };
            // Each of the five listed biomes has the same chance.
            Heightmap.Biome biome = biomes[rng.Next(biomes.Length)];

            // 3. Pick a random target using the centralized definition system
            TerritoryObjective objective = ObjectiveDefinitions.GenerateObjective(biome, type, isForUnlockBonus: true);

            // 4. Set a base amount multiplier (between 50 and 80 per player)
            int playerMultiplier = rng.Next(50, 81);
            // Example: a base RequiredAmount of 3 with a multiplier of 60 gives 180.
            int requiredAmount = objective.RequiredAmount * playerMultiplier;

            // Smart scaling: Balance rare or slow tributes so the community can actually finish them
            if (objective.Type == ObjectiveType.KillMonsters)
            {
                // Exact, case-sensitive prefab names; a target matching neither list keeps the
                // full multiplied amount.
                string[] midBosses = new[] { "Troll", "StoneGolem", "Gjall", "GoblinBrute", "Lox", "Morgen" };
                string[] postBosses = new[] { "Greydwarf_Elite", "Draugr_Elite", "GoblinShaman", "Wraith", "Fenring", "SeekerBrute", "Charred_Mage", "Asksvin" };
                
                // The two flags are exclusive, because the post-boss list is only searched when no
                // mid-boss matched.
                bool isMidBoss = false;
                bool isPostBoss = false;
                
                foreach (var b in midBosses)
                {
                    if (objective.TargetPrefab == b) { isMidBoss = true; break; }
                }
                if (!isMidBoss)
                {
                    foreach (var b in postBosses)
                    {
                        if (objective.TargetPrefab == b) { isPostBoss = true; break; }
                    }
                }

                // Integer division then a floor. With 180 required, a mid-boss target gives max(5,
                // 22) = 22 and a post-boss target gives max(10, 36) = 36. With 50 required they
                // give max(5, 6) = 6 and max(10, 10) = 10.
                if (isMidBoss) 
                    requiredAmount = Math.Max(5, requiredAmount / 8); // Scale down (e.g. Trolls)
                else if (isPostBoss)
                    requiredAmount = Math.Max(10, requiredAmount / 5); // Scale down (e.g. Wraith)
            }

            // StartTimestamp is Unix seconds, unlike most other times in this class, which are
            // stored as ticks.
            CurrentTribute = new GlobalTribute
            {
                Type = objective.Type,
                TargetPrefab = objective.TargetPrefab,
                TargetDisplayName = objective.TargetDisplayName,
                BaseRequiredAmount = requiredAmount,
                CurrentAmount = 0,
                StartTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
        }

        /// <summary>
        /// Key types 0, 1 and 2 index a three-slot array created on first use; any other type is
        /// ignored without error.
        /// </summary>
        public void AddKey(long playerId, int keyType)
        {
            if (keyType < 0 || keyType > 2) return;
            // Creates a zeroed int[3] the first time a player receives a key, so the increment
            // below always has a slot.
            if (!PlayerKeys.ContainsKey(playerId)) PlayerKeys[playerId] = new int[3];
            PlayerKeys[playerId][keyType]++;
        }

        /// <summary>
        /// Returns the stored array itself, so changes the caller makes to it change the player's
        /// counts. A player with no entry gets a new zeroed array that is not stored.
        /// </summary>
        public int[] GetKeys(long playerId)
        {
            if (PlayerKeys.TryGetValue(playerId, out var k)) return k;
            return new int[3];
        }

        /// <summary>
        /// Returns false, changing nothing, when the type is out of range, the player has no entry,
        /// or that count is already 0. Counts therefore never go below zero through this method.
        /// </summary>
        public bool RemoveKey(long playerId, int keyType)
        {
            if (keyType < 0 || keyType > 2) return false;
            if (!PlayerKeys.TryGetValue(playerId, out var k)) return false;
            if (k[keyType] <= 0) return false;
            k[keyType]--;
            return true;
        }

        // ===== Player Vault Helpers =====

        public void AddToPlayerVault(long playerId, string prefabName, string displayName, int amount)
        {
            if (!PlayerVaults.ContainsKey(playerId))
                PlayerVaults[playerId] = new System.Collections.Generic.List<VaultItem>();

            var vault = PlayerVaults[playerId];
            // Finds the first item with the same prefab. This works because this method never
            // creates two stacks for one prefab.
            var existing = vault.Find(v => v.PrefabName == prefabName);
            if (existing != null)
                existing.Amount += amount;
            else
                vault.Add(new VaultItem(prefabName, displayName, amount));
        }

        /// <summary>
        /// Empties the list but keeps the dictionary entry, so the player still appears in
        /// PlayerVaults with zero items.
        /// </summary>
        public void ClearPlayerVault(long playerId)
        {
            if (PlayerVaults.TryGetValue(playerId, out var vault))
                vault.Clear();
        }

        /// <summary>
        /// Returns the live list, so callers can edit the vault through it. An unknown player gets
        /// a detached empty list, and adding to that list stores nothing.
        /// </summary>
        public List<VaultItem> GetPlayerVault(long playerId)
        {
            if (PlayerVaults.TryGetValue(playerId, out var vault)) return vault;
            return new List<VaultItem>();
        }

        // ===== Trade Tax History Helpers =====

        public void AddTaxEvent(long playerId, Core.TaxEvent evt)
        {
            if (!PlayerTaxHistory.ContainsKey(playerId))
                PlayerTaxHistory[playerId] = new System.Collections.Generic.List<Core.TaxEvent>();

            var hist = PlayerTaxHistory[playerId];
            hist.Add(evt);
            while (hist.Count > 100)
                hist.RemoveAt(0);
        }

        /// <summary>
        /// Same live-list versus detached-empty-list behaviour as GetPlayerVault.
        /// </summary>
        public System.Collections.Generic.List<Core.TaxEvent> GetTaxHistory(long playerId)
        {
            if (PlayerTaxHistory.TryGetValue(playerId, out var hist)) return hist;
            return new System.Collections.Generic.List<Core.TaxEvent>();
        }

        /// <summary>
        /// Player id 0 means an anonymous increase: only the total grows and no contribution is
        /// recorded. A blank name leaves any earlier stored name in place.
        /// </summary>
        public void AddGlobalDebt(int amount, long playerId = 0, string playerName = "")
        {
            GlobalDebt += amount;
            if (playerId != 0)
            {
                if (!GlobalDebtContributions.ContainsKey(playerId)) GlobalDebtContributions[playerId] = 0;
                GlobalDebtContributions[playerId] += amount;
                if (!string.IsNullOrEmpty(playerName)) GlobalDebtContributorNames[playerId] = playerName;
            }
            Plugin.Log.LogInfo($"Global debt increased by {amount}. Total: {GlobalDebt}");
        }

        /// <summary>
        /// The amount is first clamped to the current debt. Example: debt 3000 and a payment of
        /// 5000 reduce the debt to 0, and 3000 is also subtracted from the payer's contribution.
        /// The method returns true on every path.
        /// </summary>
        public bool PayGlobalDebt(int amount, long payerId = 0)
        {
            if (amount > GlobalDebt) amount = GlobalDebt;
            GlobalDebt -= amount;
            if (payerId != 0 && GlobalDebtContributions.ContainsKey(payerId))
            {
                // Math.Max keeps a contribution from going negative. For example, a payer who
                // contributed 2000 and pays 3000 ends at 0, and the entry is then removed.
                GlobalDebtContributions[payerId] = Math.Max(0, GlobalDebtContributions[payerId] - amount);
                if (GlobalDebtContributions[payerId] <= 0)
                {
                    GlobalDebtContributions.Remove(payerId);
                    GlobalDebtContributorNames.Remove(payerId);
                }
            }
            Plugin.Log.LogInfo($"Global debt reduced by {amount}. Remaining: {GlobalDebt}");
            return true;
        }

        /// <summary>
        /// Graduated star bonus: raid difficulty scales up with global debt.
        /// Returns 0–MaxDebtStarBonus (default 10). Each 5000 debt = 1 extra star.
        /// 0 debt = +0 stars, 10k = +2, 25k = +5, 50k+ = +10 (capped).
        /// This makes raiding progressively harder when the community owes big.
        /// </summary>
        public int GetStarLevelBonus()
        {
            // Integer division truncates, so 4999 debt gives 0 stars and 12499 gives 2.
            int bonus = GlobalDebt / 5000; // 1 star per 5000 debt (graduated, not binary)
            // Falls back to a cap of 10 when the config entry itself is null.
            int maxBonus = Core.LandlordConfig.MaxDebtStarBonus?.Value ?? 10;
            return Math.Min(bonus, maxBonus);
        }

        /// <summary>
        /// Duplicate kills of the same prefab are ignored, so a boss counts once per player however
        /// often it dies. Any string is accepted, not only names in AllBossPrefabs.
        /// </summary>
        public void RecordBossKill(long playerId, string bossPrefab)
        {
            if (!PlayerBossKills.ContainsKey(playerId))
                PlayerBossKills[playerId] = new List<string>();
            
            if (!PlayerBossKills[playerId].Contains(bossPrefab))
            {
                PlayerBossKills[playerId].Add(bossPrefab);
                Plugin.Log.LogInfo($"Player {playerId} killed boss: {bossPrefab} (total: {PlayerBossKills[playerId].Count})");
            }
        }

        /// <summary>
        /// Number of distinct prefabs recorded for the player, or 0 if none.
        /// </summary>
        public int GetBossKillCount(long playerId)
        {
            return PlayerBossKills.TryGetValue(playerId, out var kills) ? kills.Count : 0;
        }

        /// <summary>
        /// Each distinct boss kill adds one territory slot to the configured base, up to a cap of
        /// 10. Example: base 3 with 4 kills gives 7, and base 5 with 7 kills gives 12, capped to
        /// 10.
        /// </summary>
        public int GetMaxTerritories(long playerId)
        {
            int baseMax = Core.LandlordConfig.MaxTerritoriesPerPlayer.Value;
            int bossBonus = GetBossKillCount(playerId);
            return Math.Min(baseMax + bossBonus, 10); // Hard cap at 10
        }

        /// <summary>
        /// Requires both at least as many distinct kills as AllBossPrefabs has entries (7) and
        /// ownership of at least 10 territories. The territory count comes from a full scan of
        /// Territories.
        /// </summary>
        public bool IsEmperor(long playerId)
        {
            int bossKills = GetBossKillCount(playerId);
            // The check stops here when kills are short, which avoids the territory scan below.
            if (bossKills < AllBossPrefabs.Length) return false;
            
            var territories = GetPlayerTerritories(playerId);
            return territories.Count >= 10;
        }

        /// <summary>
        /// True with 7 or more distinct recorded kills. The names are not compared, so any 7
        /// recorded prefabs qualify.
        /// </summary>
        public bool HasKilledAllBosses(long playerId)
        {
            return GetBossKillCount(playerId) >= AllBossPrefabs.Length;
        }

        // ===== Grid Key Helpers =====

        public static string GridToKey(Vector2i grid) => $"{grid.x}_{grid.y}";

        /// <summary>
        /// Inverse of GridToKey: "-3_12" splits into "-3" and "12" and gives (-3, 12). A key
        /// without an underscore makes parts[1] throw IndexOutOfRangeException, and non-numeric
        /// parts make int.Parse throw FormatException.
        /// </summary>
        public static Vector2i KeyToGrid(string key)
        {
            string[] parts = key.Split('_');
            return new Vector2i(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        // ===== Territory Helpers =====

        public Territory GetTerritory(Vector2i grid)
        {
            // Returns null rather than throwing when no territory is stored at that grid cell.
            string key = GridToKey(grid);
            return Territories.TryGetValue(key, out var t) ? t : null;
        }

        public void SetTerritory(Vector2i grid, Territory territory)
        {
            // Overwrites any territory already at the cell. The key comes from the grid argument,
            // not from the territory's own GridX/GridY.
            Territories[GridToKey(grid)] = territory;
        }

        public void RemoveTerritory(Vector2i grid)
        {
            // Removing a cell that has no territory does nothing.
            Territories.Remove(GridToKey(grid));
        }

        /// <summary>
        /// Linear scan over every territory, so the cost grows with the total territory count.
        /// Returns a new list each call, empty if the player owns nothing.
        /// </summary>
        public List<Territory> GetPlayerTerritories(long playerId)
        {
            var result = new List<Territory>();
            foreach (var t in Territories.Values)
            {
                if (t.OwnerPlayerId == playerId) result.Add(t);
            }
            return result;
        }

        // ===== Debt Helpers =====

        public Debt GetDebt(long playerId)
        {
            // Looked up by the dictionary key, which is the player id the debt was stored under.
            return Debts.TryGetValue(playerId, out var d) ? d : null;
        }

        /// <summary>
        /// Matches on each debt's CreditorPlayerId, so it finds the debts owed to this landlord,
        /// whatever key they were stored under.
        /// </summary>
        public List<Debt> GetDebtsForLandlord(long landlordId)
        {
            var result = new List<Debt>();
            foreach (var d in Debts.Values)
            {
                if (d.CreditorPlayerId == landlordId) result.Add(d);
            }
            return result;
        }

        // ===== Auction Helpers =====

        public Auction GetAuction(Vector2i grid)
        {
            // Returns null when no auction is stored for that cell.
            string key = GridToKey(grid);
            return Auctions.TryGetValue(key, out var a) ? a : null;
        }

        public void SetAuction(Vector2i grid, Auction auction)
        {
            // Overwrites any auction already stored for the cell.
            Auctions[GridToKey(grid)] = auction;
        }

        public void RemoveAuction(Vector2i grid)
        {
            Auctions.Remove(GridToKey(grid));
        }

        /// <summary>
        /// An auction counts as active only if it has neither ended nor been finalized; both
        /// conditions are checked.
        /// </summary>
        public List<Auction> GetActiveAuctions()
        {
            var result = new List<Auction>();
            foreach (var a in Auctions.Values)
            {
                if (!a.HasEnded && !a.IsFinalized) result.Add(a);
            }
            return result;
        }

        // ===== Serialization =====

        public byte[] Serialize()
        {
            // Any exception in the middle of writing discards the partial package and produces an
            // empty array.
            try
            {
                // Every later write must happen in the exact order Deserialize reads, since the
                // package holds values back to back with no names.
                ZPackage pkg = new ZPackage();

                // Version
                pkg.Write(DataVersion);

                // Territories
                pkg.Write(Territories.Count);
                // Each entry is its grid-key string followed by the full territory record.
                foreach (var kvp in Territories)
                {
                    pkg.Write(kvp.Key);
                    WriteTerritory(pkg, kvp.Value);
                }

                // Debts
                pkg.Write(Debts.Count);
                // Each entry is the dictionary key followed by the debt record.
                foreach (var kvp in Debts)
                {
                    pkg.Write(kvp.Key);
                    WriteDebt(pkg, kvp.Value);
                }

                // Auctions
                pkg.Write(Auctions.Count);
                // Same pattern as Territories: the grid key, then the auction record.
                foreach (var kvp in Auctions)
                {
                    pkg.Write(kvp.Key);
                    WriteAuction(pkg, kvp.Value);
                }

                // Banned Players
                pkg.Write(BannedPlayers.Count);
                // Each entry is the player id key, then the ban record.
                foreach (var kvp in BannedPlayers)
                {
                    pkg.Write(kvp.Key);
                    WriteBanRecord(pkg, kvp.Value);
                }

                // Permit Counts
                pkg.Write(PlayerPermitCounts.Count);
                // Each entry is a plain long id followed by an int count.
                foreach (var kvp in PlayerPermitCounts)
                {
                    pkg.Write(kvp.Key);
                    pkg.Write(kvp.Value);
                }

                // Stats
                pkg.Write(PlayerStats.Count);
                // Each entry is the player id key, then the stats record.
                foreach (var kvp in PlayerStats)
                {
                    pkg.Write(kvp.Key);
                    WriteStats(pkg, kvp.Value);
                }

                // Global Debt
                pkg.Write(GlobalDebt);

                // V4: Boss Kills
                pkg.Write(PlayerBossKills.Count);
                // Per player: id, number of names, then each name.
                foreach (var kvp in PlayerBossKills)
                {
                    pkg.Write(kvp.Key);
                    pkg.Write(kvp.Value.Count);
                    foreach (var boss in kvp.Value)
                    {
                        pkg.Write(boss);
                    }
                }

                // V5: Debt Contributions
                pkg.Write(GlobalDebtContributions.Count);
                // The name is written even when absent, as "", so every contribution record has
                // the same three fields.
                foreach (var kvp in GlobalDebtContributions)
                {
                    pkg.Write(kvp.Key); // playerId
                    pkg.Write(kvp.Value); // amount
                    
                    string name = "";
                    // TryGetValue sets name to null when the id has no stored name, so the ""
                    // fallback below is needed to write a string.
                    GlobalDebtContributorNames.TryGetValue(kvp.Key, out name);
                    pkg.Write(name ?? "");
                }

                // V6: Player Keys (3 int fields)
                pkg.Write(PlayerKeys.Count);
                // Written as exactly three ints per player whatever the array holds.
                foreach (var kvp in PlayerKeys)
                {
                    pkg.Write(kvp.Key);
                    // Write array as 3 ints
                    int[] arr = kvp.Value ?? new int[3];
                    // Shorter or null arrays are padded with zeros, and slots beyond the third are
                    // dropped.
                    pkg.Write(arr.Length >= 1 ? arr[0] : 0);
                    pkg.Write(arr.Length >= 2 ? arr[1] : 0);
                    pkg.Write(arr.Length >= 3 ? arr[2] : 0);
                }

                // V7: Raid log
                pkg.Write(RaidLog?.Count ?? 0);
                // The count above already wrote 0 for a null log, so skipping the loop keeps the
                // layout consistent.
                if (RaidLog != null)
                {
                    foreach (var e in RaidLog)
                    {
                        pkg.Write(e.RaiderName ?? "");
                        pkg.Write(e.OwnerName ?? "");
                        pkg.Write(e.TerritoryName ?? "");
                        // Seven fields per entry in this order, and RaidLogEntry reads must follow
                        // the same order.
                        pkg.Write(e.Success);
                        pkg.Write(e.KeyType ?? "");
                        pkg.Write(e.ItemsSummary ?? "");
                        pkg.Write(e.Timestamp);
                    }
                }

                // V8: Community Tribute
                bool hasTribute = CurrentTribute != null;
                // A single flag replaces a count, and the tribute fields follow only when it is
                // true.
                pkg.Write(hasTribute);
                if (hasTribute)
                {
                    // The enum is stored as its int value, so reordering ObjectiveType members
                    // would change what saved tributes mean.
                    pkg.Write((int)CurrentTribute.Type);
                    pkg.Write(CurrentTribute.TargetPrefab ?? "");
                    pkg.Write(CurrentTribute.TargetDisplayName ?? "");
                    pkg.Write(CurrentTribute.BaseRequiredAmount);
                    pkg.Write(CurrentTribute.CurrentAmount);
                    pkg.Write(CurrentTribute.StartTimestamp);
                }

                // V9: Player Vaults
                pkg.Write(PlayerVaults?.Count ?? 0);
                // Per player: id, item count, then prefab, display name and amount for each item,
                // in the same order VaultItem is rebuilt on load.
                if (PlayerVaults != null)
                {
                    foreach (var kvp in PlayerVaults)
                    {
                        pkg.Write(kvp.Key);
                        var items = kvp.Value ?? new System.Collections.Generic.List<VaultItem>();
                        pkg.Write(items.Count);
                        foreach (var item in items)
                        {
                            pkg.Write(item.PrefabName ?? "");
                            pkg.Write(item.DisplayName ?? "");
                            pkg.Write(item.Amount);
                        }
                    }
                }

                // V10: Trade Tax Histories
                pkg.Write(PlayerTaxHistory?.Count ?? 0);
                if (PlayerTaxHistory != null)
                {
                    // Only Type, Message and Timestamp are written for per-player events.
                    // PrefabName, Amount and OtherParty are written only for the global history
                    // below.
                    foreach (var kvp in PlayerTaxHistory)
                    {
                        pkg.Write(kvp.Key);
                        var hist = kvp.Value ?? new System.Collections.Generic.List<Core.TaxEvent>();
                        pkg.Write(hist.Count);
                        foreach (var e in hist)
                        {
                            pkg.Write(e.Type);
                            pkg.Write(e.Message ?? "");
                            pkg.Write(e.Timestamp);
                        }
                    }
                }

                // V12: Tribute Contributions & Names
                pkg.Write(TributeContributions?.Count ?? 0);
                // Same three-field shape as the debt contributions section; a missing name map or
                // a missing name is written as "".
                if (TributeContributions != null)
                {
                    foreach (var kvp in TributeContributions)
                    {
                        pkg.Write(kvp.Key);
                        pkg.Write(kvp.Value);
                        string name = "";
                        if (TributeContributorNames != null)
                            TributeContributorNames.TryGetValue(kvp.Key, out name);
                        pkg.Write(name ?? "");
                    }
                }

                // V13+: Global tax history + extended per-player tax fields
                pkg.Write(GlobalTaxHistory?.Count ?? 0);
                // Six fields per global event: the three base fields plus PrefabName, Amount and
                // OtherParty.
                if (GlobalTaxHistory != null)
                {
                    foreach (var e in GlobalTaxHistory)
                    {
                        pkg.Write(e.Type);
                        pkg.Write(e.Message ?? "");
                        pkg.Write(e.Timestamp);
                        // V14 extended fields
                        pkg.Write(e.PrefabName ?? "");
                        pkg.Write(e.Amount);
                        pkg.Write(e.OtherParty ?? "");
                    }
                }

                // V15: Player vault withdrawal cooldowns
                pkg.Write(PlayerLastVaultWithdraw?.Count ?? 0);
                // Stored as raw long values per player, with no unit conversion.
                if (PlayerLastVaultWithdraw != null)
                {
                    foreach (var kvp in PlayerLastVaultWithdraw)
                    {
                        pkg.Write(kvp.Key);
                        pkg.Write(kvp.Value);
                    }
                }

                // GetArray returns the bytes written so far. Deserialize treats an empty array as
                // fresh data.
                return pkg.GetArray();
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller receives an empty array and no exception.
                Debug.LogError($"[BriraVio] Failed to serialize data: {ex.Message}");
                return new byte[0];
            }
        }

        /// <summary>
        /// Null or empty input returns fresh default data with ReadFailed left false. That covers
        /// the empty array Serialize returns on failure.
        /// </summary>
        public static LandlordData Deserialize(byte[] data)
        {
            // Null or empty input is treated as a new world, not as a failed read.
            if (data == null || data.Length == 0) return new LandlordData();

            try
            {
                ZPackage pkg = new ZPackage(data);
                // A freshly constructed object, so every section the loop below skips stays empty
                // or zero.
                LandlordData result = new LandlordData();

                // Stored for the caller and used as loadedVersion for every gate below, including
                // the per-territory field gates.
                result.Version = pkg.ReadInt();
                int loadedVersion = result.Version;

                // Territories
                int territoryCount = pkg.ReadInt();
                // Territories through Stats are read with no version or length check, because
                // every version written them.
                for (int i = 0; i < territoryCount; i++)
                {
                    string key = pkg.ReadString();
                    // The version is passed on so ReadTerritory knows which fields this save
                    // contains.
                    Territory t = ReadTerritory(pkg, loadedVersion);
                    result.Territories[key] = t;
                }

                // Debts
                int debtCount = pkg.ReadInt();
                for (int i = 0; i < debtCount; i++)
                {
                    long playerId = pkg.ReadLong();
                    Debt d = ReadDebt(pkg);
                    // A repeated key overwrites the earlier entry; the same applies to every
                    // dictionary section.
                    result.Debts[playerId] = d;
                }

                // Auctions
                int auctionCount = pkg.ReadInt();
                for (int i = 0; i < auctionCount; i++)
                {
                    string key = pkg.ReadString();
                    Auction a = ReadAuction(pkg);
                    result.Auctions[key] = a;
                }

                // Banned Players
                int banCount = pkg.ReadInt();
                for (int i = 0; i < banCount; i++)
                {
                    long playerId = pkg.ReadLong();
                    BanRecord b = ReadBanRecord(pkg);
                    result.BannedPlayers[playerId] = b;
                }

                // Permit Counts
                int permitCount = pkg.ReadInt();
                for (int i = 0; i < permitCount; i++)
                {
                    long playerId = pkg.ReadLong();
                    int count = pkg.ReadInt();
                    result.PlayerPermitCounts[playerId] = count;
                }

                // Stats
                int statCount = pkg.ReadInt();
                for (int i = 0; i < statCount; i++)
                {
                    long playerId = pkg.ReadLong();
                    LandlordStats s = ReadStats(pkg);
                    result.PlayerStats[playerId] = s;
                }

                // Each later section needs both a high enough version and unread bytes left. Data
                // that is old or cut short at a section boundary therefore stops loading cleanly,
                // and all later sections keep their defaults.
                if (loadedVersion >= 2 && pkg.GetPos() < pkg.Size())
                {
                    result.GlobalDebt = pkg.ReadInt();
                }

                // V4: Boss Kills
                if (loadedVersion >= 4 && pkg.GetPos() < pkg.Size())
                {
                    // Per player: id, count, then that many boss names.
                    int bossPlayerCount = pkg.ReadInt();
                    for (int i = 0; i < bossPlayerCount; i++)
                    {
                        long playerId = pkg.ReadLong();
                        int bossCount = pkg.ReadInt();
                        var bosses = new List<string>();
                        for (int j = 0; j < bossCount; j++)
                        {
                            bosses.Add(pkg.ReadString());
                        }
                        result.PlayerBossKills[playerId] = bosses;
                    }
                }

                // V5: Debt Contributions
                if (loadedVersion >= 5 && pkg.GetPos() < pkg.Size())
                {
                    // Matches the three-field record Serialize writes. Blank names are not stored,
                    // leaving the contributor without an entry in the name map.
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        long playerId = pkg.ReadLong();
                        int amount = pkg.ReadInt();
                        string name = pkg.ReadString();
                        
                        result.GlobalDebtContributions[playerId] = amount;
                        if (!string.IsNullOrEmpty(name)) result.GlobalDebtContributorNames[playerId] = name;
                    }
                }

                // V6: Player Keys
                if (loadedVersion >= 6 && pkg.GetPos() < pkg.Size())
                {
                    int pkCount = pkg.ReadInt();
                    for (int i = 0; i < pkCount; i++)
                    {
                        long pid = pkg.ReadLong();
                        // Read as three separate ints and rebuilt into a new int[3] per player.
                        int k0 = pkg.ReadInt();
                        int k1 = pkg.ReadInt();
                        int k2 = pkg.ReadInt();
                        result.PlayerKeys[pid] = new int[] { k0, k1, k2 };
                    }
                }

                // V7: Raid log
                if (loadedVersion >= 7 && pkg.GetPos() < pkg.Size())
                {
                    int logCount = pkg.ReadInt();
                    for (int i = 0; i < logCount; i++)
                    {
                        // Fields read in the same order Serialize writes them; a mismatch here
                        // would shift every later section.
                        var entry = new RaidLogEntry();
                        entry.RaiderName = pkg.ReadString();
                        entry.OwnerName = pkg.ReadString();
                        entry.TerritoryName = pkg.ReadString();
                        entry.Success = pkg.ReadBool();
                        entry.KeyType = pkg.ReadString();
                        entry.ItemsSummary = pkg.ReadString();
                        entry.Timestamp = pkg.ReadLong();
                        result.RaidLog.Add(entry);
                    }
                }

                // V8: Community Tribute
                Debug.Log($"[BriraVio] Deserialize: loadedVersion={loadedVersion}, pos={pkg.GetPos()}, size={pkg.Size()}, checking v8 tribute...");
                // The else branch logs when the tribute is skipped because of an old version or no
                // remaining bytes.
                if (loadedVersion >= 8 && pkg.GetPos() < pkg.Size())
                {
                    // The flag gates whether the six tribute fields follow.
                    bool hasTribute = pkg.ReadBool();
                    Debug.Log($"[BriraVio] Deserialize: hasTribute={hasTribute}");
                    if (hasTribute)
                    {
                        result.CurrentTribute = new GlobalTribute();
                        // Casts the stored int back to ObjectiveType without range checks, so an
                        // unknown number becomes an unnamed enum value.
                        result.CurrentTribute.Type = (ObjectiveType)pkg.ReadInt();
                        result.CurrentTribute.TargetPrefab = pkg.ReadString();
                        result.CurrentTribute.TargetDisplayName = pkg.ReadString();
                        result.CurrentTribute.BaseRequiredAmount = pkg.ReadInt();
                        result.CurrentTribute.CurrentAmount = pkg.ReadInt();
                        result.CurrentTribute.StartTimestamp = pkg.ReadLong();
                        Debug.Log($"[BriraVio] Deserialize: Loaded tribute {result.CurrentTribute.Type} {result.CurrentTribute.BaseRequiredAmount}x {result.CurrentTribute.TargetDisplayName}");
                    }
                }
                else
                {
                    Debug.Log($"[BriraVio] Deserialize: Skipped v8 tribute (version={loadedVersion}, pos={pkg.GetPos()}, size={pkg.Size()})");
                }

                // V9: Player Vaults
                if (loadedVersion >= 9 && pkg.GetPos() < pkg.Size())
                {
                    int vaultCount = pkg.ReadInt();
                    for (int i = 0; i < vaultCount; i++)
                    {
                        long pid = pkg.ReadLong();
                        int itemCount = pkg.ReadInt();
                        var items = new System.Collections.Generic.List<VaultItem>();
                        for (int j = 0; j < itemCount; j++)
                        {
                            // C# evaluates arguments left to right, so prefab, display name and
                            // amount are read in the order Serialize wrote them.
                            items.Add(new VaultItem(pkg.ReadString(), pkg.ReadString(), pkg.ReadInt()));
                        }
                        result.PlayerVaults[pid] = items;
                    }
                }

                // V10: Trade Tax Histories
                if (loadedVersion >= 10 && pkg.GetPos() < pkg.Size())
                {
                    int histCount = pkg.ReadInt();
                    for (int i = 0; i < histCount; i++)
                    {
                        long pid = pkg.ReadLong();
                        int evCount = pkg.ReadInt();
                        var events = new System.Collections.Generic.List<Core.TaxEvent>();
                        for (int j = 0; j < evCount; j++)
                        {
                            // Object initializer members are also evaluated in textual order, so
                            // Type, Message and Timestamp must stay in the written order.
                            events.Add(new Core.TaxEvent
                            {
                                Type      = pkg.ReadInt(),
                                Message   = pkg.ReadString(),
                                Timestamp = pkg.ReadLong()
                            });
                        }
                        result.PlayerTaxHistory[pid] = events;
                    }
                }

                // V12: Tribute Contributions & Names
                if (loadedVersion >= 12 && pkg.GetPos() < pkg.Size())
                {
                    // Names are stored even when empty, unlike the debt contributor section.
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        long pid = pkg.ReadLong();
                        int amount = pkg.ReadInt();
                        string name = pkg.ReadString();
                        result.TributeContributions[pid] = amount;
                        result.TributeContributorNames[pid] = name;
                    }
                }

                // V13: Global tax history (extended in V14 with PrefabName, Amount, OtherParty)
                if (loadedVersion >= 13 && pkg.GetPos() < pkg.Size())
                {
                    // Each event has three base fields, and the three extended fields only when
                    // the version is at least 14.
                    int globalCount = pkg.ReadInt();
                    for (int i = 0; i < globalCount; i++)
                    {
                        var evt = new Core.TaxEvent
                        {
                            Type      = pkg.ReadInt(),
                            Message   = pkg.ReadString(),
                            Timestamp = pkg.ReadLong()
                        };
                        // V14 extended fields
                        if (loadedVersion >= 14 && pkg.GetPos() < pkg.Size())
                        {
                            evt.PrefabName  = pkg.ReadString();
                            evt.Amount      = pkg.ReadInt();
                            evt.OtherParty  = pkg.ReadString();
                        }
                        result.GlobalTaxHistory.Add(evt);
                    }
                    // Cap at 200
                    while (result.GlobalTaxHistory.Count > 200)
                        result.GlobalTaxHistory.RemoveAt(0);
                }

                // V15: Player vault withdrawal cooldowns
                if (loadedVersion >= 15 && pkg.GetPos() < pkg.Size())
                {
                    // Restores the raw long values written by Serialize.
                    int cooldownCount = pkg.ReadInt();
                    for (int i = 0; i < cooldownCount; i++)
                    {
                        long playerId = pkg.ReadLong();
                        long lastTicks = pkg.ReadLong();
                        result.PlayerLastVaultWithdraw[playerId] = lastTicks;
                    }
                }

                // Backward compat: migrate old territory vaults to player vaults
                if (loadedVersion < 9)
                {
                    foreach (var kvp in result.Territories)
                    {
                        var territory = kvp.Value;
                        if (territory.Vault != null && territory.Vault.Count > 0)
                        {
                            // Each item goes through AddToPlayerVault, so items with the same
                            // prefab from several territories merge into one stack for the owner.
                            foreach (var item in territory.Vault)
                                result.AddToPlayerVault(territory.OwnerPlayerId, item.PrefabName, item.DisplayName, item.Amount);
                            // Clearing the territory vault stops the same items from being
                            // migrated again on a later load.
                            territory.Vault.Clear();
                        }
                    }
                }

                Debug.Log($"[BriraVio] Deserialize: RaidLog count={result.RaidLog?.Count ?? 0}, CurrentTribute={result.CurrentTribute != null}");
                return result;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[BriraVio] Failed to deserialize data: {ex.Message}\n{ex.StackTrace}");
                // Any read failure discards everything read so far and returns empty default data,
                // marked ReadFailed. Only the message and stack trace are logged.
                return new LandlordData { ReadFailed = true };
            }
        }

        // ===== Write Helpers =====

        private static void WriteTerritory(ZPackage pkg, Territory t)
        {
            // Always writes the current full layout. ReadTerritory handles older layouts only
            // through the version of the save it is reading.
            pkg.Write(t.GridX);
            pkg.Write(t.GridY);
            pkg.Write(t.OwnerPlayerId);
            pkg.Write(t.OwnerName ?? "");
            pkg.Write(t.CustomName ?? "");
            pkg.Write(t.ClaimTimeTicks);
            pkg.Write(t.LastUpkeepTimeTicks);
            // The fields above and the income fields below must match the read order in
            // ReadTerritory exactly.
            pkg.Write(t.IsUnlocked);
            // Income System
            pkg.Write(t.AccumulatedIncome);
            pkg.Write(t.HasPOI);
            pkg.Write(t.HasMerchant);
            // V4: New territory fields
            pkg.Write(t.IsPvPEnabled);
            pkg.Write(t.LootTaxPercent);
            pkg.Write(t.LastPassiveIncomeTicks);
            pkg.Write(t.IsEmperorTerritory);
            pkg.Write(t.Prestige);
            pkg.Write(t.LastLootTaxChangeTicks);
            pkg.Write(t.LastRenameTicks);
            
            // Write UniquePiecesPlaced (V4 feature, always write it, 0 count if empty)
            pkg.Write(t.UniquePiecesPlaced?.Count ?? 0);
            if (t.UniquePiecesPlaced != null)
            {
                foreach (var p in t.UniquePiecesPlaced)
                    pkg.Write(p);
            }

            pkg.Write(t.IsAbandoned);
            pkg.Write(t.IsInAuction);
            pkg.Write(t.AuctionEndTimeTicks);
            pkg.Write(t.HighestBidderId);
            pkg.Write(t.HighestBidderName ?? "");
            pkg.Write(t.HighestBid);
            // Read back only when the version is at least 11.
            pkg.Write(t.RentPaidForCycle);

            // BiomeComposition: Dictionary<int, float>
            pkg.Write(t.BiomeComposition?.Count ?? 0);
            if (t.BiomeComposition != null)
            {
                foreach (var kvp in t.BiomeComposition)
                {
                    pkg.Write(kvp.Key);
                    pkg.Write(kvp.Value);
                }
            }

            // Count-prefixed guardian ids, 0 for a null list.
            pkg.Write(t.Guardians?.Count ?? 0);
            if (t.Guardians != null)
            {
                foreach (var g in t.Guardians) pkg.Write(g);
            }

            // Presence flag, followed by the seven objective fields only when an objective exists.
            pkg.Write(t.CurrentObjective != null);
            if (t.CurrentObjective != null)
                WriteObjective(pkg, t.CurrentObjective);

            // V3: Multi-Objective System
            pkg.Write(t.Objectives?.Count ?? 0);
            if (t.Objectives != null)
            {
                foreach (var o in t.Objectives)
                    WriteObjective(pkg, o);
            }

            // V5: Territory Vault
            pkg.Write(t.Vault?.Count ?? 0);
            if (t.Vault != null)
            {
                foreach (var vi in t.Vault)
                {
                    pkg.Write(vi.PrefabName ?? "");
                    pkg.Write(vi.DisplayName ?? "");
                    pkg.Write(vi.Amount);
                }
            }
        }

        /// <summary>
        /// Reads the fields of one territory in WriteTerritory's order and leaves out those the
        /// given version predates, filling defaults for some of them. The biome, guardian,
        /// objective and vault collections are always set to new lists or dictionaries, empty when
        /// absent.
        /// </summary>
        private static Territory ReadTerritory(ZPackage pkg, int version)
        {
            Territory t = new Territory();
            t.GridX = pkg.ReadInt();
            t.GridY = pkg.ReadInt();
            t.OwnerPlayerId = pkg.ReadLong();
            t.OwnerName = pkg.ReadString();
            
            // V3: Added CustomName
            if (version >= 3)
            {
                t.CustomName = pkg.ReadString();
            }
            else
            {
                // Version 1–2 saves have no custom name, so it defaults to "".
                t.CustomName = "";
            }
            
            t.ClaimTimeTicks = pkg.ReadLong();
            t.LastUpkeepTimeTicks = pkg.ReadLong();
            t.IsUnlocked = pkg.ReadBool();
            // Income System
            t.AccumulatedIncome = pkg.ReadInt();
            t.HasPOI = pkg.ReadBool();
            
            // V3: Added HasMerchant
            if (version >= 3)
            {
                t.HasMerchant = pkg.ReadBool();
            }
            else
            {
                // No merchant flag before version 3, so it defaults to false.
                t.HasMerchant = false;
            }
            
            // V4: New territory fields
            if (version >= 4)
            {
                t.IsPvPEnabled = pkg.ReadBool();
                t.LootTaxPercent = pkg.ReadInt();
                t.LastPassiveIncomeTicks = pkg.ReadLong();
                t.IsEmperorTerritory = pkg.ReadBool();
                t.Prestige = pkg.ReadInt();
                t.LastLootTaxChangeTicks = pkg.ReadLong();
                // Version 4 and 5 saves lack this field, so it keeps the default value of
                // Territory.
                if (version >= 6) t.LastRenameTicks = pkg.ReadLong();
                
                int piecesCount = pkg.ReadInt();
                // Only created for version 4 and above. Older saves leave whatever Territory sets
                // by default.
                t.UniquePiecesPlaced = new List<string>();
                for (int i = 0; i < piecesCount; i++)
                    t.UniquePiecesPlaced.Add(pkg.ReadString());
            }
            
            // These auction and bid fields are read for every version.
            t.IsAbandoned = pkg.ReadBool();
            t.IsInAuction = pkg.ReadBool();
            t.AuctionEndTimeTicks = pkg.ReadLong();
            t.HighestBidderId = pkg.ReadLong();
            t.HighestBidderName = pkg.ReadString();
            t.HighestBid = pkg.ReadInt();
            // Before version 11 the flag keeps the default value of Territory.
            if (version >= 11) t.RentPaidForCycle = pkg.ReadBool();

            // BiomeComposition
            int biomeCount = pkg.ReadInt();
            t.BiomeComposition = new Dictionary<int, float>();
            for (int i = 0; i < biomeCount; i++)
            {
                int key = pkg.ReadInt();
                float val = pkg.ReadSingle();
                t.BiomeComposition[key] = val;
            }

            int guardianCount = pkg.ReadInt();
            t.Guardians = new List<long>();
            for (int i = 0; i < guardianCount; i++) t.Guardians.Add(pkg.ReadLong());

            // The seven objective fields follow only when this flag is true.
            bool hasObjective = pkg.ReadBool();
            if (hasObjective)
                t.CurrentObjective = ReadObjective(pkg);

            // V3: Multi-Objective System
            t.Objectives = new List<TerritoryObjective>();
            if (version >= 3)
            {
                int objCount = pkg.ReadInt();
                for (int i = 0; i < objCount; i++)
                    t.Objectives.Add(ReadObjective(pkg));
            }

            // V5: Territory Vault
            t.Vault = new List<VaultItem>();
            if (version >= 5)
            {
                int vaultCount = pkg.ReadInt();
                for (int i = 0; i < vaultCount; i++)
                {
                    // Arguments are read left to right, matching the prefab, display name and
                    // amount order used when writing.
                    t.Vault.Add(new VaultItem(pkg.ReadString(), pkg.ReadString(), pkg.ReadInt()));
                }
            }

            return t;
        }

        /// <summary>
        /// Seven fields per objective, with both enums stored as ints. ReadObjective must read them
        /// in this same order.
        /// </summary>
        private static void WriteObjective(ZPackage pkg, TerritoryObjective obj)
        {
            pkg.Write((int)obj.Type);
            pkg.Write(obj.TargetPrefab ?? "");
            pkg.Write(obj.TargetDisplayName ?? "");
            pkg.Write(obj.RequiredAmount);
            pkg.Write(obj.CurrentAmount);
            pkg.Write(obj.IsForUnlock);
            pkg.Write((int)obj.SourceBiome);
        }

        /// <summary>
        /// Initializer members run in textual order, so this list mirrors WriteObjective field for
        /// field. The enums are cast back from int with no range check.
        /// </summary>
        private static TerritoryObjective ReadObjective(ZPackage pkg)
        {
            return new TerritoryObjective
            {
                Type = (ObjectiveType)pkg.ReadInt(),
                TargetPrefab = pkg.ReadString(),
                TargetDisplayName = pkg.ReadString(),
                RequiredAmount = pkg.ReadInt(),
                CurrentAmount = pkg.ReadInt(),
                IsForUnlock = pkg.ReadBool(),
                SourceBiome = (Heightmap.Biome)pkg.ReadInt()
            };
        }

        /// <summary>
        /// Nine fields per debt; ReadDebt must list them in this same order.
        /// </summary>
        private static void WriteDebt(ZPackage pkg, Debt d)
        {
            pkg.Write(d.DebtorPlayerId);
            pkg.Write(d.DebtorName ?? "");
            pkg.Write(d.CreditorPlayerId);
            pkg.Write(d.CreditorName ?? "");
            pkg.Write(d.TerritoryGridX);
            pkg.Write(d.TerritoryGridY);
            pkg.Write(d.Amount);
            pkg.Write(d.IncurredTimeTicks);
            pkg.Write(d.LastNotificationTimeTicks);
        }

        /// <summary>
        /// Rebuilds a debt in WriteDebt's field order; the creditor id read here is what
        /// GetDebtsForLandlord filters on.
        /// </summary>
        private static Debt ReadDebt(ZPackage pkg)
        {
            return new Debt
            {
                DebtorPlayerId = pkg.ReadLong(),
                DebtorName = pkg.ReadString(),
                CreditorPlayerId = pkg.ReadLong(),
                CreditorName = pkg.ReadString(),
                TerritoryGridX = pkg.ReadInt(),
                TerritoryGridY = pkg.ReadInt(),
                Amount = pkg.ReadInt(),
                IncurredTimeTicks = pkg.ReadLong(),
                LastNotificationTimeTicks = pkg.ReadLong()
            };
        }

        /// <summary>
        /// Fixed auction fields followed by a count-prefixed bid list, with 0 written for null
        /// bids.
        /// </summary>
        private static void WriteAuction(ZPackage pkg, Auction a)
        {
            pkg.Write(a.TerritoryGridX);
            pkg.Write(a.TerritoryGridY);
            pkg.Write(a.StartTimeTicks);
            pkg.Write(a.EndTimeTicks);
            pkg.Write(a.MinimumBid);
            pkg.Write(a.IsFinalized);

            // Bids are written in list order and read back in the same order.
            pkg.Write(a.Bids?.Count ?? 0);
            if (a.Bids != null)
            {
                foreach (var bid in a.Bids)
                {
                    pkg.Write(bid.PlayerId);
                    pkg.Write(bid.PlayerName ?? "");
                    pkg.Write(bid.Amount);
                    pkg.Write(bid.BidTimeTicks);
                }
            }
        }

        /// <summary>
        /// Always gives a non-null Bids list, empty when the count is 0.
        /// </summary>
        private static Auction ReadAuction(ZPackage pkg)
        {
            Auction a = new Auction();
            a.TerritoryGridX = pkg.ReadInt();
            a.TerritoryGridY = pkg.ReadInt();
            a.StartTimeTicks = pkg.ReadLong();
            a.EndTimeTicks = pkg.ReadLong();
            a.MinimumBid = pkg.ReadInt();
            a.IsFinalized = pkg.ReadBool();

            int bidCount = pkg.ReadInt();
            a.Bids = new List<AuctionBid>();
            for (int i = 0; i < bidCount; i++)
            {
                // Initializer order PlayerId, PlayerName, Amount, BidTimeTicks matches the write
                // order.
                a.Bids.Add(new AuctionBid
                {
                    PlayerId = pkg.ReadLong(),
                    PlayerName = pkg.ReadString(),
                    Amount = pkg.ReadInt(),
                    BidTimeTicks = pkg.ReadLong()
                });
            }

            return a;
        }

        /// <summary>
        /// Five fields per ban record; a null reason or name is written as "".
        /// </summary>
        private static void WriteBanRecord(ZPackage pkg, BanRecord b)
        {
            pkg.Write(b.PlayerId);
            pkg.Write(b.PlayerName ?? "");
            pkg.Write(b.BanStartTimeTicks);
            pkg.Write(b.BanEndTimeTicks);
            pkg.Write(b.Reason ?? "");
        }

        /// <summary>
        /// Fields read in WriteBanRecord's order.
        /// </summary>
        private static BanRecord ReadBanRecord(ZPackage pkg)
        {
            return new BanRecord
            {
                PlayerId = pkg.ReadLong(),
                PlayerName = pkg.ReadString(),
                BanStartTimeTicks = pkg.ReadLong(),
                BanEndTimeTicks = pkg.ReadLong(),
                Reason = pkg.ReadString()
            };
        }

        /// <summary>
        /// Five fields per stats record, with a null name written as "".
        /// </summary>
        private static void WriteStats(ZPackage pkg, LandlordStats s)
        {
            pkg.Write(s.PlayerId);
            pkg.Write(s.PlayerName ?? "");
            pkg.Write(s.TotalIncomeEarned);
            pkg.Write(s.TotalDebtsCollected);
            pkg.Write(s.TerritoriesOwned);
        }

        /// <summary>
        /// Fields read in WriteStats' order; the three totals are ints.
        /// </summary>
        private static LandlordStats ReadStats(ZPackage pkg)
        {
            return new LandlordStats
            {
                PlayerId = pkg.ReadLong(),
                PlayerName = pkg.ReadString(),
                TotalIncomeEarned = pkg.ReadInt(),
                TotalDebtsCollected = pkg.ReadInt(),
                TerritoriesOwned = pkg.ReadInt()
            };
        }
    }
}
