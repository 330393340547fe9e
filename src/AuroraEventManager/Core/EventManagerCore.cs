/*
 * Runs one server-side scheduler that owns every registered event object, starts one random event
 * at a time and hands out timed rewards. Initialize creates a persistent GameObject and calls
 * Setup, which registers RPC handlers and events and schedules the first random event; Shutdown
 * stops active events and tears the object down. Each frame, Update refreshes player tracking,
 * advances active events, recomputes the in-progress flag and, when idle and due, calls
 * TriggerRandomEvent, which tries player-targeted events before global ones and picks by weight.
 * Separate timers drive blueprint, gift, carry weight and trivia rewards, and public hooks forward
 * chat, fishing and discovery notices to active events.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using AuroraEventManager.Events;

namespace AuroraEventManager.Core
{
    public class EventManagerCore : MonoBehaviour
    {
        /// <summary>
        /// Single live instance, set by Initialize and cleared by Shutdown; a non-null value makes
        /// Initialize a no-op.
        /// </summary>
        private static EventManagerCore _instance;
        /// <summary>
        /// Kept in registration order, which is the order Update, chat forwarding, the trivia
        /// lookup and the fishing and discovery hooks walk.
        /// </summary>
        private List<BaseEvent> _registeredEvents = new List<BaseEvent>();
        /// <summary>
        /// Drives the delay roll, the weighted pick, the player shuffle and the monster filter; the
        /// reward methods use UnityEngine.Random instead.
        /// </summary>
        private System.Random _random = new System.Random();
        
        /// <summary>
        /// Absolute Time.time, in seconds, at or after which Update may start a random event; set
        /// by ScheduleNextEvent.
        /// </summary>
        private float _nextEventTime;
        private float _lastTrackingUpdate;
        /// <summary>
        /// Set true as soon as an event is started, but Update overwrites it every frame with
        /// whether any registered event reports IsActive.
        /// </summary>
        private bool _eventInProgress = false;
        /// <summary>
        /// These accumulate Time.deltaTime only while their feature is enabled and on the server,
        /// and each resets to zero when it fires, so any overshoot past the interval is dropped.
        /// </summary>
        private float _hourlyBlueprintTimer = 0f;
        private float _hourlyWeightBuffTimer = 0f;
        private float _dailyGiftTimer = 0f;
        private float _triviaTimer = 0f;
        private const float TriviaIntervalSeconds = 2400f; // 40 min

        /// <summary>
        /// Weighted random pick in which every weight below 1 counts as 1, so each event keeps a
        /// chance. Example: weights 3, 1, 0 become 3, 1, 1 for a total of 5; a roll of 0 to 2
        /// returns the first, 3 the second and 4 the third. Returns null for a null or empty list.
        /// </summary>
        private BaseEvent PickWeighted(List<BaseEvent> events)
        {
            if (events == null || events.Count == 0) return null;
            int total = 0;
            foreach (var e in events) total += Mathf.Max(1, e.Config.Weight);
            int roll = _random.Next(total);
            int cum = 0;
            foreach (var e in events)
            {
                cum += Mathf.Max(1, e.Config.Weight);
                if (roll < cum) return e;
            }
            // Reached only if the loop returns nothing; it then falls back to the last event.
            return events[events.Count - 1];
        }
        
        public static EventManagerCore Instance => _instance;
        /// <summary>
        /// True if either the flag is set or any event currently reports IsActive, so it covers the
        /// frames between Start and the next Update.
        /// </summary>
        public bool IsEventInProgress => _eventInProgress || _registeredEvents.Any(e => e.IsActive);
        
        /// <summary>
        /// Creates the manager once; later calls return early while an instance exists.
        /// </summary>
        public static void Initialize()
        {
            if (_instance != null)
                return;
            
            GameObject go = new GameObject("AuroraEventManager");
            // Keeps the manager and its timers alive across scene loads.
            DontDestroyOnLoad(go);
            // Setup runs synchronously here, so events are registered and the first event time is
            // set before the component's first Update.
            _instance = go.AddComponent<EventManagerCore>();
            _instance.Setup();
        }
        
        /// <summary>
        /// Stops every active event, clears player tracking and destroys the manager object;
        /// clearing _instance lets a later Initialize build a fresh one.
        /// </summary>
        public static void Shutdown()
        {
            if (_instance != null)
            {
                // Stop all active events
                foreach (var evt in _instance._registeredEvents)
                {
                    if (evt.IsActive)
                    {
                        evt.Stop();
                    }
                }
                
                // Clear tracking
                PlayerBehaviorTracker.Instance.Clear();
                
                // Destroy the event manager GameObject
                UnityEngine.Object.Destroy(_instance.gameObject);
                // Cleared right away even though Unity's Destroy takes effect at the end of the
                // frame, so Instance returns null immediately.
                _instance = null;
            }
        }
        
        /// <summary>
        /// RPC handlers are registered before any event, and the first random event is scheduled
        /// only after every event is in the list.
        /// </summary>
        private void Setup()
        {
            Debug.Log("[AuroraEventManager] Setting up Event Manager...");
            
            // Register RPC handlers
            RewardHandler.RegisterRPCs();
            
            // Register all events
            RegisterEvent(new TriviaEvent());
            // The trivia event registered just above is also the one the separate 40-minute timer
            // in Update finds through OfType.
            RegisterEvent(new TreasureGiantEvent());
            RegisterEvent(new TreasureSwarmEvent());
            RegisterEvent(new FavorGiantEvent());
            RegisterEvent(new FavorSwarmEvent());
            RegisterEvent(new MeatGiantEvent());
            RegisterEvent(new MeatSwarmEvent());
            RegisterEvent(new MosquitoGiantEvent());
            RegisterEvent(new MosquitoSwarmEvent());
            RegisterEvent(new RestedBlessingEvent());
            RegisterEvent(new WeightBlessingEvent());
            RegisterEvent(new EikthyrBlessingEvent());
            RegisterEvent(new ElderBlessingEvent());
            RegisterEvent(new BonemassBlessingEvent());
            RegisterEvent(new ModerBlessingEvent());
            RegisterEvent(new YagluthBlessingEvent());
            RegisterEvent(new QueenBlessingEvent());
            RegisterEvent(new FaderBlessingEvent());
            RegisterEvent(new DamageBlessingEvent());
            RegisterEvent(new DefenseBlessingEvent());
            RegisterEvent(new SwiftHuntEvent());
            RegisterEvent(new GuessNumberEvent());
            RegisterEvent(new ReactionEvent());
            RegisterEvent(new HiddenHaldorEvent());
            RegisterEvent(new DancingRitualEvent());
            RegisterEvent(new PraiseOdinEvent());
            RegisterEvent(new FreyjasFuryEvent());
            RegisterEvent(new TyrsWoodenRainEvent());
            RegisterEvent(new ArrowRainEvent());
            RegisterEvent(new ChainRainEvent());
            RegisterEvent(new MetalRainEvent());
            RegisterEvent(new AmbushEvent());
            RegisterEvent(new FishingTournamentEvent());
            RegisterEvent(new RejuvenationEvent());
            RegisterEvent(new DanceOfDrataniaEvent());
            RegisterEvent(new VibeWithDvergrEvent());
            RegisterEvent(new TeleportHaldorEvent());
            RegisterEvent(new TeleportHildirEvent());
            RegisterEvent(new TeleportChokepointAEvent());
            RegisterEvent(new TeleportChokepointBEvent());
            RegisterEvent(new TeleportChokepointCEvent());
            RegisterEvent(new FreeTeleportAcademyEvent());
            RegisterEvent(new FreeTeleportColosseumEvent());
            
            // Schedule first event
            ScheduleNextEvent();
            
            // Logs the final count of registered events.
            Debug.Log($"[AuroraEventManager] Registered {_registeredEvents.Count} events");
        }
        
        /// <summary>
        /// Appends without checking for an existing entry, so registering the same instance twice
        /// would make Update visit it twice.
        /// </summary>
        public void RegisterEvent(BaseEvent evt)
        {
            _registeredEvents.Add(evt);
            Debug.Log($"[AuroraEventManager] Registered event: {evt.EventName}");
        }
        
        /// <summary>
        /// Picks a delay in minutes uniformly between the clamped bounds and converts it to an
        /// absolute time. The maximum is forced into 40 to 60 and the minimum into 15 to max minus
        /// 1. Example: configured 10 and 90 become 15 and 60, so the delay falls between 15 and 60
        /// minutes; configured 70 and 50 become 49 and 50.
        /// </summary>
        private void ScheduleNextEvent()
        {
            int minDelay = AuroraEventManagerPlugin.MinEventDelay.Value;
            int maxDelay = AuroraEventManagerPlugin.MaxEventDelay.Value;
            
            // Ensure proper bounds
            maxDelay = Mathf.Clamp(maxDelay, 40, 60);
            minDelay = Mathf.Clamp(minDelay, 15, maxDelay - 1);
            
            // Add slight additional randomness
            float randomFactor = (float)(_random.NextDouble() * (maxDelay - minDelay) + minDelay);
            // Minutes times 60 gives seconds, matching Time.time.
            _nextEventTime = Time.time + (randomFactor * 60f);
            
            Debug.Log($"[AuroraEventManager] Next event scheduled in {randomFactor:F1} minutes");
        }
        
        /// <summary>
        /// Does nothing on clients or before networking exists, so every timer and event advances
        /// only on the server.
        /// </summary>
        private void Update()
        {
            // Only run on server
            if (!ZNet.instance || !ZNet.instance.IsServer())
                return;
            
            // Update player tracking every 5 seconds
            if (Time.time - _lastTrackingUpdate > 5f)
            {
                // Tracking refreshes when more than 5 seconds have passed since the last refresh;
                // the first refresh happens once Time.time exceeds 5, as the last-refresh time
                // starts at 0.
                PlayerBehaviorTracker.Instance.UpdateTracking();
                _lastTrackingUpdate = Time.time;
            }
            
            // Update all active events
            foreach (var evt in _registeredEvents)
            {
                // Only active events receive per-frame updates.
                if (evt.IsActive)
                {
                    evt.Update();
                }
            }
            
            // Check if event should end
            _eventInProgress = _registeredEvents.Any(e => e.IsActive);
            
            // Check if should trigger new event
            if (!_eventInProgress && Time.time >= _nextEventTime)
            {
                // A new delay is scheduled even when no event could start, so a failed attempt
                // waits a full new delay rather than retrying next frame.
                TriggerRandomEvent();
                ScheduleNextEvent();
            }

            // Hourly blueprint reward to all online vikings
            if (AuroraEventManagerPlugin.EnableHourlyBlueprintReward != null && AuroraEventManagerPlugin.EnableHourlyBlueprintReward.Value)
            {
                _hourlyBlueprintTimer += Time.deltaTime;
                // A missing config entry falls back to 60 minutes, which is 3600 seconds.
                float hourlyInterval = (AuroraEventManagerPlugin.HourlyBlueprintIntervalMinutes?.Value ?? 60) * 60f;
                if (_hourlyBlueprintTimer >= hourlyInterval)
                {
                    _hourlyBlueprintTimer = 0f;
                    AwardHourlyBlueprints();
                }
            }

            // Daily gift — surprise item to one random player
            if (AuroraEventManagerPlugin.EnableDailyGift != null && AuroraEventManagerPlugin.EnableDailyGift.Value)
            {
                _dailyGiftTimer += Time.deltaTime;
                // A missing config entry falls back to 24 hours, which is 86400 seconds.
                float giftInterval = (AuroraEventManagerPlugin.DailyGiftIntervalHours?.Value ?? 24) * 3600f;
                if (_dailyGiftTimer >= giftInterval)
                {
                    _dailyGiftTimer = 0f;
                    AwardDailyGift();
                }
            }

            // Hourly weight buff — random player gets carry weight bonus
            if (AuroraEventManagerPlugin.EnableHourlyWeightBuff != null && AuroraEventManagerPlugin.EnableHourlyWeightBuff.Value)
            {
                _hourlyWeightBuffTimer += Time.deltaTime;
                // A missing config entry falls back to 60 minutes.
                float weightInterval = (AuroraEventManagerPlugin.HourlyWeightBuffIntervalMinutes?.Value ?? 60) * 60f;
                if (_hourlyWeightBuffTimer >= weightInterval)
                {
                    _hourlyWeightBuffTimer = 0f;
                    AwardHourlyWeightBuff();
                }
            }

            // Independent 40-min Trivia timer
            _triviaTimer += Time.deltaTime;
            // This timer runs and resets whether or not trivia can start, so a skipped trivia
            // waits another full 2400 seconds.
            if (_triviaTimer >= TriviaIntervalSeconds)
            {
                _triviaTimer = 0f;
                if (!_eventInProgress)
                {
                    var trivia = _registeredEvents.OfType<AuroraEventManager.Events.TriviaEvent>().FirstOrDefault();
                    // Both checks must pass: CanStart for availability and CanTrigger for the
                    // current conditions.
                    if (trivia != null && trivia.CanStart() && trivia.CanTrigger())
                    {
                        Debug.Log("[AuroraEventManager] Independent timer starting Trivia event");
                        // Set before Start so the rest of this frame sees an event in progress.
                        _eventInProgress = true;
                        trivia.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Gives one random online player one of five gifts and announces it to everyone; any
        /// exception is caught and only its message is logged.
        /// </summary>
        private void AwardDailyGift()
        {
            try
            {
                // Collect online players
                var candidates = new System.Collections.Generic.List<string>();
                // Candidates are the local player's name plus every peer with a name; a name
                // present in both sources is listed twice and so has double the chance of being
                // picked.
                if (Player.m_localPlayer != null)
                {
                    var n = Player.m_localPlayer.GetPlayerName();
                    if (!string.IsNullOrEmpty(n)) candidates.Add(n);
                }
                var peers = ZNet.instance?.GetPeers();
                if (peers != null)
                    foreach (var peer in peers)
                        if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) candidates.Add(peer.m_playerName);

                if (candidates.Count == 0)
                {
                    Debug.Log("[AuroraEventManager] DailyGift: no players online, skipping");
                    return;
                }

                string target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                // The crate is addressed by the lower-cased, trimmed name, while the announcement
                // shows the name as collected.
                string crateKey = target.ToLower().Trim();

                // 5 gift types weighted roughly equal
                int giftType = UnityEngine.Random.Range(0, 5);
                string giftDescription = "a mystery gift";

                switch (giftType)
                {
                    case 0: // 2-4 mystery potions
                        string mPotion = DeadItemSanitizer.Replacement();
                        // Excluded upper bound again: 2, 3 or 4 potions.
                        int potionCount = UnityEngine.Random.Range(2, 5);
                        ActivityCrateManager.Instance?.AddItemToCrate(crateKey, mPotion, potionCount);
                        giftDescription = $"<color=#ff88ff>{potionCount} mystery potions</color>";
                        break;

                    case 1: // 1 random blueprint
                        // If the item database is missing or holds no ABP_ items, nothing is
                        // added, but the announcement still goes out with the default wording.
                        if (ObjectDB.instance != null)
                        {
                            var blueprints = new System.Collections.Generic.List<UnityEngine.GameObject>();
                            foreach (var item in ObjectDB.instance.m_items)
                                if (item != null && item.name.StartsWith("ABP_"))
                                    blueprints.Add(item);
                            if (blueprints.Count > 0)
                            {
                                var bp = blueprints[UnityEngine.Random.Range(0, blueprints.Count)];
                                ActivityCrateManager.Instance?.AddItemToCrate(crateKey, bp.name, 1);
                                giftDescription = "a <color=#00ffff>sacred blueprint</color>";
                            }
                        }
                        break;

                    case 2: // 1000 coins
                        ActivityCrateManager.Instance?.AddItemToCrate(crateKey, "Coins", 1000);
                        giftDescription = "<color=#ffd700>1000 coins</color>";
                        break;

                    case 3: // Rested blessing (instant)
                        // FindPeerUid returns 0 when the target is not among the peers, such as
                        // when only the local player's name matched.
                        RewardHandler.SendBlessingToPlayer(FindPeerUid(target), "Rested", 3600f);
                        giftDescription = "<color=#ffb6c1>1 hour of Rested</color>";
                        break;

                    case 4: // Random medium mead (useful, not total waste)
                        string[] mediumMeads = {
                            "MeadHealthMedium", "MeadStaminaMedium",
                            "MeadFrostResist", "MeadPoisonResist"
                        };
                        // One of the four listed meads, each equally likely.
                        string mead = mediumMeads[UnityEngine.Random.Range(0, mediumMeads.Length)];
                        ActivityCrateManager.Instance?.AddItemToCrate(crateKey, mead, 1);
                        giftDescription = $"a <color=#90ee90>{mead}</color>";
                        break;
                }

                // Global announcement
                string announce = $"<color=#ffd700>[DRATANIA'S BOUNTY]</color> " +
                    $"<color=#ff88ff>Dratania the Golden</color> smiles upon <color=#ffd700>{target}</color> today — " +
                    $"{giftDescription} has been placed in their Activity Crate. May your halls grow richer!";
                // Sent for every gift type, including the case where no item was added.
                RewardHandler.SendGlobalMessage(announce);
                UnityEngine.Debug.Log($"[AuroraEventManager] DailyGift: {target} received gift type {giftType}");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[AuroraEventManager] AwardDailyGift error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the uid of the first peer whose name matches exactly and case-sensitively, or 0
        /// when no peer matches or no network instance exists.
        /// </summary>
        private long FindPeerUid(string playerName)
        {
            var peers = ZNet.instance?.GetPeers();
            if (peers != null)
                foreach (var peer in peers)
                    if (peer != null && peer.m_playerName == playerName) return peer.m_uid;
            return 0;
        }

        /// <summary>
        /// Picks one random online player, applies a carry weight bonus through RewardHandler and
        /// announces it; candidates are collected as in AwardDailyGift, so duplicate names weigh
        /// double.
        /// </summary>
        private void AwardHourlyWeightBuff()
        {
            try
            {
                var candidates = new System.Collections.Generic.List<string>();
                if (Player.m_localPlayer != null)
                {
                    var n = Player.m_localPlayer.GetPlayerName();
                    if (!string.IsNullOrEmpty(n)) candidates.Add(n);
                }
                var peers = ZNet.instance?.GetPeers();
                if (peers != null)
                    foreach (var peer in peers)
                        if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) candidates.Add(peer.m_playerName);

                if (candidates.Count == 0)
                {
                    UnityEngine.Debug.Log("[AuroraEventManager] HourlyWeightBuff: no players online, skipping");
                    return;
                }

                string target = candidates[UnityEngine.Random.Range(0, candidates.Count)];

                // Defaults are 1000 weight for 6 hours, which becomes 21600 seconds.
                float amount = AuroraEventManagerPlugin.WeightBuffAmount?.Value ?? 1000f;
                float duration = (AuroraEventManagerPlugin.WeightBuffDurationHours?.Value ?? 6f) * 3600f;

                RewardHandler.ApplyWeightBuffToPlayer(target, amount, duration);

                string msg = $"<color=#ffd700>[HEIMDALL'S GIFT]</color> " +
                    $"<color=#90ee90>Heimdall the Watcher</color>, ever-vigilant on Bifrost, gazes down from Asgard and chooses " +
                    $"<color=#ffd700>{target}</color> to bear the strength of giants! " +
                    $"<color=#aaaaaa>(+{amount:F0} carry weight for {duration/3600f:F0} hours, until death or logout)</color>";

                RewardHandler.SendGlobalMessage(msg);
                UnityEngine.Debug.Log($"[AuroraEventManager] HourlyWeightBuff: chose {target}");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[AuroraEventManager] AwardHourlyWeightBuff error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gives every named online player an independently drawn ABP_ blueprint, so two players
        /// may receive the same one; any exception is caught and only its message is logged.
        /// </summary>
        private void AwardHourlyBlueprints()
        {
            try
            {
                // Without the item database there is nothing to draw from, so no reward and no
                // announcement.
                if (ObjectDB.instance == null) return;

                // Collect all ABP_ blueprints from ObjectDB
                var blueprints = new List<GameObject>();
                foreach (var item in ObjectDB.instance.m_items)
                {
                    if (item != null && item.name.StartsWith("ABP_"))
                        blueprints.Add(item);
                }

                if (blueprints.Count == 0)
                {
                    Debug.Log("[AuroraEventManager] HourlyBlueprint: no ABP_ blueprints found in ObjectDB");
                    return;
                }

                // Track who received a blueprint this hour
                int awarded = 0;

                // --- Host ---
                if (Player.m_localPlayer != null)
                {
                    string hostName = Player.m_localPlayer.GetPlayerName();
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        var bp = blueprints[UnityEngine.Random.Range(0, blueprints.Count)];
                        // Unlike the daily gift, the crate key here is the raw player name.
                        ActivityCrateManager.Instance?.AddItemToCrate(hostName, bp.name, 1);
                        Debug.Log($"[AuroraEventManager] HourlyBlueprint: awarded {bp.name} to host {hostName}");
                        awarded++;
                    }
                }

                // --- All connected peers ---
                var peers = ZNet.instance?.GetPeers();
                if (peers != null)
                {
                    foreach (var peer in peers)
                    {
                        if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                        var bp = blueprints[UnityEngine.Random.Range(0, blueprints.Count)];
                        ActivityCrateManager.Instance?.AddItemToCrate(peer.m_playerName, bp.name, 1);
                        Debug.Log($"[AuroraEventManager] HourlyBlueprint: awarded {bp.name} to {peer.m_playerName}");
                        awarded++;
                    }
                }

                // The announcement is sent only when at least one player received a blueprint.
                if (awarded > 0)
                {
                    string odinMsg = "<color=#00FFFF>[ODIN'S RUNES]</color> The All-Father Odin shares his wisdom — " +
                        "every wandering viking receives a sacred blueprint in their <color=#FFD700>Activity Crate</color>! " +
                        "Build well, and let the sagas remember your works!";
                    RewardHandler.SendGlobalMessage(odinMsg);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[AuroraEventManager] AwardHourlyBlueprints failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Tries player-targeted events first and falls back to global events only when no
        /// player-event pair qualifies or there are no player events; at most one event starts per
        /// call.
        /// </summary>
        private void TriggerRandomEvent()
        {
            // CanStart filters first; CanTrigger is checked later, per player or for global
            // events.
            var availableEvents = _registeredEvents.Where(e => e.CanStart()).ToList();
            if (availableEvents.Count == 0)
            {
                Debug.Log("[AuroraEventManager] No available events to trigger");
                return;
            }
            
            var globalEvents = availableEvents.Where(e => e.Config.IsGlobalEvent).ToList();
            var playerEvents = availableEvents.Where(e => !e.Config.IsGlobalEvent).ToList();
            
            if (playerEvents.Count > 0)
            {
                var eligiblePlayers = PlayerBehaviorTracker.Instance.GetEligiblePlayers();
                
                if (eligiblePlayers.Count > 0)
                {
                    // Randomizes which eligible player is tried first; OrderBy evaluates each
                    // random key once.
                    var shuffledPlayers = eligiblePlayers.OrderBy(x => _random.Next()).ToList();
                    
                    foreach (var player in shuffledPlayers)
                    {
                        // Every candidate event for this player is aimed at the position returned
                        // for a radius of 5 around them.
                        Vector3 playerPos = PlayerBehaviorTracker.Instance.GetValidSpawnPosition(player.Position, 5f);
                        var eligibleEvents = new List<BaseEvent>();
                        foreach (var evt in playerEvents)
                        {
                            // Monster events survive this filter only on a roll of 0 out of 10, a
                            // 1 in 10 chance re-rolled for each player.
                            if (evt is AuroraEventManager.Events.BaseMonsterEvent && _random.Next(10) != 0) continue;
                            // The target is written onto the shared event object before
                            // CanTrigger, since CanTrigger may depend on it; events that are not
                            // chosen keep this target until the next write.
                            evt.TargetPosition = playerPos;
                            evt.TargetPlayerName = player.Name;
                            if (evt.CanTrigger())
                                eligibleEvents.Add(evt);
                        }
                        
                        if (eligibleEvents.Count > 0)
                        {
                            // The list is non-empty here, so PickWeighted cannot return null.
                            var selectedEvent = PickWeighted(eligibleEvents);
                            
                            Debug.Log($"[AuroraEventManager] Triggering {selectedEvent.EventName} for player {selectedEvent.TargetPlayerName}");
                            _eventInProgress = true;
                            selectedEvent.Start();
                            // The first player with any eligible event wins; the rest of the
                            // shuffled list and the global events are skipped.
                            return;
                        }
                        else
                        {
                            Debug.Log($"[AuroraEventManager] No valid events for player {player.Name} at position {playerPos}");
                        }
                    }
                    
                    Debug.Log($"[AuroraEventManager] No valid player-event combinations found");
                }
                else
                {
                    Debug.Log("[AuroraEventManager] No eligible players for player-specific events");
                }
            }
            
            if (globalEvents.Count > 0)
            {
                // Global events use no player target; only CanTrigger decides here.
                var validGlobalEvents = globalEvents.Where(e => e.CanTrigger()).ToList();
                if (validGlobalEvents.Count > 0)
                {
                    var selectedEvent = PickWeighted(validGlobalEvents);
                    
                    Debug.Log($"[AuroraEventManager] Triggering global event: {selectedEvent.EventName}");
                    _eventInProgress = true;
                    selectedEvent.Start();
                }
            }
        }
        
        /// <summary>
        /// Passes each chat line to every active event, which decides for itself whether it cares.
        /// </summary>
        public void OnPlayerChat(string playerName, string message)
        {
            foreach (var evt in _registeredEvents)
            {
                if (evt.IsActive)
                {
                    evt.OnPlayerChat(playerName, message);
                }
            }
        }
        
        /// <summary>
        /// Clears the flag at once; Update would otherwise clear it on the next frame once no event
        /// reports IsActive.
        /// </summary>
        public void OnEventEnded(BaseEvent evt)
        {
            Debug.Log($"[AuroraEventManager] Event ended: {evt.EventName}");
            _eventInProgress = false;
        }
        
        /// <summary>
        /// Notifies only the first active fishing tournament found, then stops.
        /// </summary>
        public void OnPlayerCaughtFish(string playerName)
        {
            foreach (var evt in _registeredEvents)
            {
                if (evt.IsActive && evt is AuroraEventManager.Events.FishingTournamentEvent fishingEvent)
                {
                    fishingEvent.OnPlayerCaughtFish(playerName);
                    break;
                }
            }
        }
        
        /// <summary>
        /// Notifies only the first active hidden-trader event found, then stops.
        /// </summary>
        public void OnHaldorFound(string playerName)
        {
            foreach (var evt in _registeredEvents)
            {
                if (evt.IsActive && evt is AuroraEventManager.Events.HiddenHaldorEvent haldorEvent)
                {
                    haldorEvent.OnHaldorFound(playerName);
                    break;
                }
            }
        }
    }
}
