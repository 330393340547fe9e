/*
 * Detects players joining the server for the first time, announces them, and a few seconds later
 * gives every connected player a gift. Initialize creates one persistent component, and only on
 * the server; Awake then loads the saved names from a text file in the config folder. Update polls
 * the peer list every five seconds, records unseen names, saves the file at once and queues a gift
 * time, and later Updates fire the gift when that time passes. Messages and the Rested effect go
 * through RewardHandler, and crate items go through ActivityCrateManager. Shutdown saves the names
 * and destroys the object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Tracks new players (first time joining server) for welcome gift
    /// </summary>
    public class NewPlayerTracker : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize and cleared by Shutdown, so at most one tracker exists at a time.
        /// </summary>
        private static NewPlayerTracker _instance;
        public static NewPlayerTracker Instance => _instance;

        // Trivia reward items
        private static readonly string[] TriviaRewards = { "Coins", "Ruby", "Amber", "AmberPearl", "SilverNecklace", "SurtlingCore" };
        private static readonly string[] FeastFoods =
            { "SerpentStew", "LoxPie", "BloodPudding", "FishWraps", "Sausages", "TurnipStew",
              "BlackSoup", "Eyescream", "OnionSoup", "MashedMeat",
              "CookedLoxMeat", "CookedWolfMeat", "Bread", "SerpentMeatCooked",
              "MeatPlatter", "FishAndBread", "HoneyGlazedChicken",
              "MagicallyStuffedShroom", "SeekerAspic", "YggdrasilPorridge", "MushroomOmelette", "Salad" };
        private static readonly string[] Meads =
            { "MeadHealthMinor", "MeadHealthMedium", "MeadStaminaMinor", "MeadStaminaMedium",
              "MeadPoisonResist", "MeadFrostResist", "MeadTasty" };
        private static readonly string[] MetalOres =
            { "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap" };

        private string _dataFilePath;
        /// <summary>
        /// Holds lower-cased, trimmed names, the same form written to and read from
        /// known_players.txt, so lookups ignore case and outer spaces.
        /// </summary>
        private HashSet<string> _knownPlayers = new HashSet<string>();
        /// <summary>
        /// Keyed by the display name as sent by the peer, not the normalized key; the value is a
        /// Time.time deadline.
        /// </summary>
        private Dictionary<string, float> _pendingWelcome = new Dictionary<string, float>(); // playerName -> time to give gift
        private float _lastCheckTime;
        /// <summary>
        /// Nothing in this class clears this set, so each name is checked only once per tracker
        /// lifetime and reconnects are not rechecked.
        /// </summary>
        private HashSet<string> _sessionPlayers = new HashSet<string>();

        public static void Initialize()
        {
            // The null-conditional gives null when ZNet is absent, so comparing with true rejects
            // both a missing network and a client.
            if (ZNet.instance?.IsServer() != true) return;
            if (_instance != null) return;

            GameObject obj = new GameObject("AEM_NewPlayerTracker");
            // Keeps the tracker alive across scene loads; only Shutdown removes it.
            UnityEngine.Object.DontDestroyOnLoad(obj);
            _instance = obj.AddComponent<NewPlayerTracker>();
        }

        public static void Shutdown()
        {
            if (_instance != null)
            {
                // Saved before destroying so names added since the last save are kept.
                _instance.SaveData();
                UnityEngine.Object.Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        private void Awake()
        {
            string configDir = Path.Combine(Paths.ConfigPath, "AuroraEventManager");
            Directory.CreateDirectory(configDir);
            _dataFilePath = Path.Combine(configDir, "known_players.txt");
            LoadData();
            Debug.Log($"[AuroraEventManager] NewPlayerTracker initialized. {_knownPlayers.Count} known players.");
        }

        private void Update()
        {
            if (ZNet.instance?.IsServer() != true) return;

            // Check for new players every 5 seconds
            if (Time.time - _lastCheckTime > 5f)
            {
                _lastCheckTime = Time.time;
                CheckForNewPlayers();
            }

            // Process pending welcome gifts
            List<string> toProcess = new List<string>();
            // A dictionary cannot be changed while it is enumerated, so due names are collected
            // first and removed in the second loop.
            foreach (var kvp in _pendingWelcome)
            {
                // Example: a new player found at Time.time 100 is queued for 105, and the first
                // Update at or after 105 sends the gift.
                if (Time.time >= kvp.Value)
                {
                    GiveWelcomeGiftToAll(kvp.Key);
                    toProcess.Add(kvp.Key);
                }
            }
            foreach (var name in toProcess)
            {
                _pendingWelcome.Remove(name);
            }
        }

        private void CheckForNewPlayers()
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return;

            foreach (var peer in peers)
            {
                if (peer == null) continue;

                string playerName = peer.m_playerName;
                if (string.IsNullOrEmpty(playerName) || playerName == "Unknown")
                {
                    // Skip invalid player names
                    continue;
                }

                // Example: " Ragnar " becomes "ragnar", matching what LoadData produces from the
                // file.
                string key = playerName.ToLower().Trim();

                // Skip if already welcomed this session
                if (_sessionPlayers.Contains(key))
                {
                    continue;
                }

                // Marked before the known check, so returning players are also skipped on later
                // polls.
                _sessionPlayers.Add(key);

                bool isKnown = _knownPlayers.Contains(key);
                Debug.Log($"[AuroraEventManager] Checking player '{key}' - Known: {isKnown}, KnownCount: {_knownPlayers.Count}");

                // Check if this is a new player
                if (!isKnown)
                {
                    _knownPlayers.Add(key);
                    // Rewrites the whole file for each new player so a crash does not re-welcome
                    // them.
                    SaveData();

                    string welcomeMsg = $"<color=#00FF00>[WELCOME]</color> <color=#FFFF00>{playerName}</color> has joined <color=#FFD700>Aurora</color> for the first time, say Hello!";
                    RewardHandler.SendGlobalMessage(welcomeMsg);

                    // Each new player found in a pass gets their own entry, and each entry
                    // triggers a full gift to everyone.
                    _pendingWelcome[playerName] = Time.time + 5f; // gift delayed by 5 seconds

                    Debug.Log($"[AuroraEventManager] NEW PLAYER: {playerName} (key: {key})");
                }
                else
                {
                    Debug.Log($"[AuroraEventManager] Returning player: {playerName}");
                }
            }
        }

        private void GiveWelcomeGiftToAll(string newPlayerName)
        {
            string announceMsg = $"<color=#00FF00>[WELCOME]</color> To celebrate, all players received a gift to their <color=#FFD700>Activity Crate</color> + <color=#FFB6C1>1 hour Comfort buff</color>!";
            // The announcement goes out before the gift is chosen, whichever branch follows.
            RewardHandler.SendGlobalMessage(announceMsg);

            // everyone gets 1 hour Comfort
            GiveComfortBuffToAll(3600f);

            // random extra: 40% chance Dratania's Blessing (random potion), otherwise a random crate gift
            if (UnityEngine.Random.value < 0.4f)
            {
                // The returned name is used directly as the item prefab placed in every crate.
                string potion = DeadItemSanitizer.Replacement();
                GiveToAllPlayerCrates(potion, 1);
                RewardHandler.SendGlobalMessage("<color=#FFD700>[DRATANIA'S BLESSING]</color> The Golden One smiles on the new viking — " +
                    "a <color=#FF69B4>random potion</color> has been placed in every warrior's <color=#FFD700>Activity Crate</color>!");
                Debug.Log($"[AuroraEventManager] Welcome gift (potion blessing): {potion}");
            }
            else
            {
                // random crate gift
                int roll = UnityEngine.Random.Range(0, 10);
                string gift;
                int giftAmount;

                // Random.Range with ints excludes the upper bound, so roll is 0 to 9 and each
                // value has its own case; likewise (30, 301) yields 30 to 300.
                switch (roll)
                {
                    case 0: // Favor, 30-300
                        gift = "Favor"; giftAmount = UnityEngine.Random.Range(30, 301); break;
                    case 1: // veridium 1-2
                        gift = "Veridium"; giftAmount = UnityEngine.Random.Range(1, 3); break;
                    case 2: // gold ingot 1-2
                        gift = "GoldIngot"; giftAmount = UnityEngine.Random.Range(1, 3); break;
                    case 3: // coins 200-2000
                        gift = "Coins"; giftAmount = UnityEngine.Random.Range(200, 2001); break;
                    case 4: // trivia reward item, 5-50
                        gift = TriviaRewards[UnityEngine.Random.Range(0, TriviaRewards.Length)];
                        giftAmount = UnityEngine.Random.Range(5, 51); break;
                    case 5: // a random feast food, 1-5
                        gift = FeastFoods[UnityEngine.Random.Range(0, FeastFoods.Length)];
                        giftAmount = UnityEngine.Random.Range(1, 6); break;
                    case 6: // a random metal ore, 20-200
                        gift = MetalOres[UnityEngine.Random.Range(0, MetalOres.Length)];
                        giftAmount = UnityEngine.Random.Range(20, 201); break;
                    case 7: // Return Scroll, 1-3
                        gift = "ReturnScroll"; giftAmount = UnityEngine.Random.Range(1, 4); break;
                    case 8: // salad and mushroom omelette, 5-50 each
                        // This case gives two items: Salad is added here, and the omelette goes
                        // through the shared call below.
                        GiveToAllPlayerCrates("Salad", UnityEngine.Random.Range(5, 51));
                        gift = "MushroomOmelette"; giftAmount = UnityEngine.Random.Range(5, 51); break;
                    case 9: // random mead
                        gift = Meads[UnityEngine.Random.Range(0, Meads.Length)];
                        giftAmount = UnityEngine.Random.Range(5, 51); break;
                    default:
                        gift = "Coins"; giftAmount = UnityEngine.Random.Range(100, 501); break;
                }

                GiveToAllPlayerCrates(gift, giftAmount);
                Debug.Log($"[AuroraEventManager] Welcome gift: {giftAmount}x {gift} + Comfort buff to all players");
            }
        }

        private void GiveComfortBuffToAll(float duration)
        {
            // Passes the Rested effect name and a duration in seconds; 3600 is one hour.
            RewardHandler.SendBlessingToAllPlayers("Rested", duration);
        }

        /// <summary>
        /// Only peers connected at the moment the gift fires receive it; a player who left during
        /// the five-second delay gets nothing.
        /// </summary>
        private void GiveToAllPlayerCrates(string itemPrefab, int amount)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return;

            foreach (var peer in peers)
            {
                if (peer == null) continue;

                // Crates are addressed by the same lower-case, trimmed form used for known
                // players; peers without a name are skipped.
                string normalizedName = peer.m_playerName?.ToLower()?.Trim();
                if (string.IsNullOrEmpty(normalizedName))
                    continue;

                // If no ActivityCrateManager exists, the item is silently not given.
                ActivityCrateManager.Instance?.AddItemToCrate(normalizedName, itemPrefab, amount);
            }
        }

        private void SaveData()
        {
            try
            {
                // Overwrites the file with the whole set; line order follows the HashSet and is
                // not defined.
                File.WriteAllLines(_dataFilePath, _knownPlayers);
                Debug.Log($"[AuroraEventManager] Saved {_knownPlayers.Count} known players");
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the name stays known in memory this run but may be
                // treated as new after a restart.
                Debug.LogError($"[AuroraEventManager] Failed to save known players: {ex.Message}");
            }
        }

        private void LoadData()
        {
            try
            {
                if (File.Exists(_dataFilePath))
                {
                    string[] lines = File.ReadAllLines(_dataFilePath);
                    Debug.Log($"[AuroraEventManager] Reading known_players.txt with {lines.Length} lines");

                    foreach (var line in lines)
                    {
                        // Blank lines are ignored, and trimming plus lower-casing lets hand-edited
                        // entries match the keys built in CheckForNewPlayers.
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            string name = line.Trim().ToLower();
                            _knownPlayers.Add(name);
                            Debug.Log($"[AuroraEventManager] Loaded known player: '{name}'");
                        }
                    }
                    Debug.Log($"[AuroraEventManager] Loaded {_knownPlayers.Count} known players from: {_dataFilePath}");
                }
                else
                {
                    Debug.Log($"[AuroraEventManager] No known_players.txt found at: {_dataFilePath}");
                }
            }
            catch (Exception ex)
            {
                // A failed load leaves the set empty or partly filled, so players missing from it
                // would be welcomed again.
                Debug.LogError($"[AuroraEventManager] Failed to load known players: {ex.Message}");
            }
        }
    }
}
