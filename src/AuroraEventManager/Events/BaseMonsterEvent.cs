/*
 * Runs a timed hunt in which either one giant or a ring of swarm monsters is spawned beside a
 * target player. CanTrigger rejects target positions near a workbench, inside a ward, under
 * shelter or within a player base. OnEventStart resets the per-run state, announces the hunt and
 * calls SpawnMonsters, which records the ZDOID of each monster it manages to spawn.
 * SpawnEventMonster writes the loot pool, drop ranges and on-hit status effect into each monster's
 * ZDO, and the damage and death patches read them back from there. OnEventUpdate ends the run on
 * timeout or once none of the recorded ZDOs can be found, and OnEventStop despawns whatever is
 * left before telling EventManagerCore the event ended.
 */
using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Base class for monster events
    /// </summary>
    public abstract class BaseMonsterEvent : BaseEvent
    {
        /// <summary>
        /// Holds only ids from successful spawns; OnEventUpdate counts the ones ZDOMan can still
        /// find, and DespawnAllMonsters empties the list after its destroy attempts.
        /// </summary>
        protected List<ZDOID> _spawnedZDOIDs = new List<ZDOID>();
        protected float _eventStartTime;
        protected float _eventDuration;
        /// <summary>
        /// Built from EventId plus the current UTC ticks and stored on every monster's ZDO under
        /// AEM_EventId.
        /// </summary>
        protected string _eventInstanceId; // Unique ID for this event instance
        /// <summary>
        /// Counts successful spawns for this run and is not reset on despawn; the all-defeated
        /// check only ends the event while it is above zero.
        /// </summary>
        protected int _spawnCount;
        
        protected abstract string CustomPrefabName { get; }
        protected abstract MonsterEventType EventType { get; }
        protected abstract string[] ItemPool { get; }
        protected abstract string StatusEffectOnHit { get; }
        protected abstract bool MonsterFlees { get; }
        
        // Loot configuration - override for per-event loot
        protected virtual int HitDropMin => EventType == MonsterEventType.Giant ? 2 : 1;
        /// <summary>
        /// A giant hit drops 2 to 5 items and any other type 1 to 2, with both bounds included
        /// because the hit patch rolls Next(min, max + 1).
        /// </summary>
        protected virtual int HitDropMax => EventType == MonsterEventType.Giant ? 5 : 2;
        /// <summary>
        /// Kill drops use the same inclusive roll, so a giant death yields 30 to 50 of one pooled
        /// item and any other type 8 to 12.
        /// </summary>
        protected virtual int KillDropMin => EventType == MonsterEventType.Giant ? 30 : 8;
        protected virtual int KillDropMax => EventType == MonsterEventType.Giant ? 50 : 12;
        /// <summary>
        /// Used both as the monster count for non-giant events and as the divisor for the ring
        /// spacing in GetSpawnPosition.
        /// </summary>
        protected virtual int SwarmCount => 5; // Default swarm size
        
        public BaseMonsterEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 3,
                MinPlayers = 1,
                IsGlobalEvent = false,
                RequiresTargetPlayer = true
            };
        }
        
        public override bool CanTrigger()
        {
            // The base checks run first, and the location checks below are skipped entirely when
            // TargetPosition is Vector3.zero, so the event can trigger in that case.
            if (!base.CanTrigger()) return false;
            
            if (TargetPosition != Vector3.zero)
            {
                // Use BaseEvent's central validation for workbench check
                if (!IsValidMonsterEventLocation(TargetPosition))
                {
                    Debug.Log($"[AuroraEventManager] {EventName} cannot trigger - player too close to workbench");
                    return false;
                }
                
                // Check ward
                if (!PrivateArea.CheckAccess(TargetPosition, 0f, false, false))
                {
                    Debug.Log($"[AuroraEventManager] {EventName} cannot trigger - position is inside ward area");
                    return false;
                }
                
                // Check shelter
                var tracker = PlayerBehaviorTracker.Instance;
                if (tracker.IsPositionSheltered(TargetPosition))
                {
                    Debug.Log($"[AuroraEventManager] {EventName} cannot trigger - position is sheltered");
                    return false;
                }
                
                // Check base proximity
                if (tracker.IsPositionInPlayerBase(TargetPosition, 15f))
                {
                    Debug.Log($"[AuroraEventManager] {EventName} cannot trigger - position is in player base");
                    return false;
                }
            }
            
            return true;
        }
        
        protected override void OnEventStart()
        {
            // Read from config at each start, so a changed value applies from the next run.
            _eventDuration = AuroraEventManagerPlugin.MonsterEventDuration.Value;
            _eventStartTime = Time.time;
            _eventInstanceId = $"{EventId}_{System.DateTime.UtcNow.Ticks}";
            _spawnCount = 0;
            // Clearing here stops ids left over from an earlier run from counting as alive in this
            // one.
            _spawnedZDOIDs.Clear();
            
            string eventType = EventType == MonsterEventType.Giant ? "GIANT" : "SWARM";
            string msg = $"<color=#00FFFF>[{eventType}]</color> A <color=#FFA500>{EventName}</color> has appeared near <color=#FFFF00>{TargetPlayerName}</color>! Hunt it down for loot!";
            
            SendEventShout(msg);
            // The log line below reports _spawnCount, so it shows how many spawns actually
            // succeeded rather than how many were attempted.
            SpawnMonsters();
            
            Debug.Log($"[AuroraEventManager] {EventName} started with {_spawnCount} monsters");
        }
        
        protected override void OnEventStop()
        {
            DespawnAllMonsters();
            EventManagerCore.Instance?.OnEventEnded(this);
            Debug.Log($"[AuroraEventManager] {EventName} ended");
        }
        
        protected override void OnEventUpdate()
        {
            // Grace period - don't check deaths for first 3 seconds
            if (Time.time - _eventStartTime < 3f) return;
            
            // Check timeout
            if (Time.time - _eventStartTime >= _eventDuration)
            {
                // Timeout is checked before the alive count, so running out of time ends the event
                // with this message even while monsters remain; OnEventStop then despawns them.
                SendEventShout($"<color=#FFA500>[EVENT]</color> The {EventName} has escaped! Time ran out.");
                Stop();
                return;
            }
            
            // Check if any monsters alive
            int aliveCount = 0;
            // A monster counts as alive as long as ZDOMan still finds its ZDO, so a kill and any
            // other removal both count as gone.
            foreach (var zdoid in _spawnedZDOIDs)
            {
                if (zdoid != ZDOID.None)
                {
                    var zdo = ZDOMan.instance?.GetZDO(zdoid);
                    if (zdo != null)
                    {
                        aliveCount++;
                    }
                }
            }
            
            // If no monsters alive and we spawned some, event ends (loot comes from hits)
            if (aliveCount == 0 && _spawnCount > 0)
            {
                // If every spawn failed, _spawnCount stays 0 and only the timeout can end the
                // event.
                SendEventShout($"<color=#00FF00>[EVENT]</color> All {EventName} creatures have been defeated!");
                Stop();
            }
        }
        
        protected virtual void SpawnMonsters()
        {
            // Failed spawns are skipped and not retried, so _spawnCount can end up lower than this
            // count.
            int count = EventType == MonsterEventType.Giant ? 1 : SwarmCount;
            
            for (int i = 0; i < count; i++)
            {
                Vector3 spawnPos = GetSpawnPosition(i);
                var zdoid = SpawnEventMonster(spawnPos);
                if (zdoid != ZDOID.None)
                {
                    _spawnedZDOIDs.Add(zdoid);
                    _spawnCount++;
                }
            }
            
            Debug.Log($"[AuroraEventManager] Spawned {_spawnCount}x {CustomPrefabName}");
        }
        
        protected Vector3 GetSpawnPosition(int index)
        {
            // Index 0 sits exactly on the target, and the other indices are placed on a circle of
            // radius 3 around it.
            if (index == 0) return TargetPosition;
            
            // With SwarmCount 5, index 1 gives 72 degrees and an offset of about (0.93, 0, 2.85),
            // and indices 2 to 4 give 144, 216 and 288 degrees; the 0-degree slot stays empty
            // because index 0 is at the centre.
            float angle = (360f / SwarmCount) * index * Mathf.Deg2Rad;
            float distance = 3f;
            Vector3 offset = new Vector3(
                Mathf.Cos(angle) * distance,
                0,
                Mathf.Sin(angle) * distance
            );
            
            return TargetPosition + offset;
        }
        
        protected virtual ZDOID SpawnEventMonster(Vector3 position)
        {
            // Get the custom prefab
            GameObject prefab = ZNetScene.instance?.GetPrefab(CustomPrefabName);
            // Returning ZDOID.None makes SpawnMonsters skip this slot without counting it.
            if (prefab == null)
            {
                Debug.LogError($"[AuroraEventManager] Custom prefab not found: {CustomPrefabName}");
                return ZDOID.None;
            }
            
            // Random rotation
            Quaternion rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0);
            
            // Instantiate
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (instance == null)
            {
                Debug.LogError($"[AuroraEventManager] Failed to instantiate: {CustomPrefabName}");
                return ZDOID.None;
            }
            
            ZNetView view = instance.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                Debug.LogError($"[AuroraEventManager] No ZNetView/ZDO on spawned monster");
                // An instance with no network view or ZDO is destroyed immediately, so no
                // untracked monster is left behind.
                UnityEngine.Object.Destroy(instance);
                return ZDOID.None;
            }
            
            // Mark as event monster and store loot in ZDO (synchronized to all clients)
            ZDOID uid = view.GetZDO().m_uid;
            ZDO zdo = view.GetZDO();
            // This flag lets the damage patch recognise the monster even when its object name
            // lacks AEM_, while the death-loot and vanilla-loot patches match on the name alone.
            zdo.Set("AEM_IsEventMonster", true);
            zdo.Set("AEM_EventId", _eventInstanceId);
            // The pool is stored comma-joined and split on commas by the loot patches, so an item
            // name that contains a comma would be read back as two entries.
            zdo.Set("AEM_ItemPool", string.Join(",", ItemPool));
            zdo.Set("AEM_HitDropMin", HitDropMin);
            zdo.Set("AEM_HitDropMax", HitDropMax);
            zdo.Set("AEM_KillDropMin", KillDropMin);
            zdo.Set("AEM_KillDropMax", KillDropMax);
            // A null effect is stored as an empty string, which the damage patch treats as no
            // effect configured.
            zdo.Set("AEM_StatusEffect", StatusEffectOnHit ?? "");
            
            // Make fleeing monsters run away and move a bit faster
            if (MonsterFlees)
            {
                MonsterAI ai = instance.GetComponent<MonsterAI>();
                Character character = instance.GetComponent<Character>();
                if (ai != null)
                {
                    ai.m_fleeIfLowHealth = 1.0f;
                    ai.m_fleeIfNotAlerted = true;
                    ai.m_avoidFire = true;
                }
                if (character != null)
                {
                    // Walk and run speeds both rise by ten percent, so a run speed of 7 becomes
                    // 7.7.
                    character.m_speed *= 1.1f;
                    character.m_runSpeed *= 1.1f;
                }
            }
            
            Debug.Log($"[AuroraEventManager] Spawned {CustomPrefabName} at {position}, ZDOID: {uid}");
            // This m_uid is the key that OnEventUpdate and DespawnAllMonsters later look up
            // through ZDOMan.
            return uid;
        }
        
        protected void DespawnAllMonsters()
        {
            int despawned = 0;
            foreach (var zdoid in _spawnedZDOIDs)
            {
                if (zdoid == ZDOID.None) continue;
                
                ZDO zdo = ZDOMan.instance?.GetZDO(zdoid);
                if (zdo == null) 
                {
                    // A missing ZDO means the monster is already gone, so it is neither destroyed
                    // again nor counted.
                    Debug.Log($"[AuroraEventManager] ZDO {zdoid} already gone");
                    continue;
                }
                
                // Find the ZNetView instance by ZDO - this is the proper way in Valheim
                ZNetView instance = ZNetScene.instance?.FindInstance(zdo);
                
                if (instance != null && instance.gameObject != null)
                {
                    // Local instance exists - destroy it properly
                    try
                    {
                        // Ownership is claimed before ZNetScene.Destroy. The continue below skips
                        // the ZDO path, which therefore runs only when no instance is loaded here
                        // or this attempt threw.
                        instance.ClaimOwnership();
                        ZNetScene.instance.Destroy(instance.gameObject);
                        despawned++;
                        Debug.Log($"[AuroraEventManager] Destroyed via local instance: {zdoid}");
                        continue;
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning($"[AuroraEventManager] Local destroy failed: {e.Message}");
                    }
                }
                
                // No local instance or local destroy failed - destroy via ZDO directly
                try
                {
                    // The ZDO is assigned to this session before DestroyZDO, in the same way the
                    // local path claims ownership first.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    despawned++;
                    Debug.Log($"[AuroraEventManager] Destroyed via ZDO: {zdoid}");
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[AuroraEventManager] ZDO destroy failed: {e.Message}");
                }
            }
            // The list is cleared even for ids whose destroy attempt threw, so those monsters stop
            // being tracked.
            _spawnedZDOIDs.Clear();
            Debug.Log($"[AuroraEventManager] Despawned {despawned} monsters total");
        }
    }
}
