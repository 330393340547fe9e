using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Ambush Event - Viking tradition: test warriors with multiple rounds of monsters!
    /// Players shout "I AM READY" within 60s to accept the challenge. After signup closes,
    /// each participant fights 6-106 random monsters (up to 10 at a time, one wave every 10 seconds).
    /// After all monsters are spawned, participants must survive 5 minutes of combat.
    /// </summary>
    public class AmbushEvent : BaseEvent
    {
        /// <summary>
        /// Identifier for this event type; OnEventEnded in the core receives this instance when the
        /// event stops.
        /// </summary>
        public override string EventId => "ambush";
        public override string EventName => "Ambush";

        // Event state
        private float _eventStartTime;
        private const float SignupDuration = 60f;
        private const float CombatDuration = 300f; // 5 minutes combat after all spawned
        private const float WaveInterval = 10f;
        private const int WaveSize = 10;
        /// <summary>
        /// Set once per run in OnEventStart; every participant gets the same total.
        /// </summary>
        private int _attackerCount; // Total monsters per player
        private bool _signupClosed;
        private bool _spawningDone;
        /// <summary>
        /// Absolute Time.time at which signup closes, so the update loop compares against it
        /// directly.
        /// </summary>
        private float _signupCloseTime;
        /// <summary>
        /// Time of the last wave; the signup-close branch backdates it by WaveInterval so the first
        /// wave fires on the next update.
        /// </summary>
        private float _lastWaveTime;

        // Per-participant remaining monster counts
        private Dictionary<string, int> _participantRemaining = new Dictionary<string, int>();
        // Track which players signed up
        private HashSet<string> _participants = new HashSet<string>();

        // Valheim creature prefab names for ambush event
        private static readonly string[] AmbushMonsters = new string[]
        {
            "Greyling", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman",
            "Skeleton", "Skeleton_Poison",
            "Boar", "Neck", "Wolf", "Fenring",
            "Draugr", "Draugr_Elite", "Draugr_Ranged", "Wraith",
            "Surtling", "Blob", "BlobElite", "Leech", "Deathsquito",
            "Goblin", "GoblinBrute", "GoblinShaman", "Seeker", "SeekerBrute", "Tick", "Hatchling",
            "Ulv", "BonemawSerpent", "Asksvin",
            "Charred_Melee", "Charred_Archer", "Volture", "FallenValkyrie", "Bonerotsphere"
        };

        public AmbushEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 4,
                MinPlayers = 1, // Needs at least 1 player to target
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        public override bool CanStart()
        {
            // Both the shared base checks and the plugin's config toggle must allow the event.
            return base.CanStart() && AuroraEventManagerPlugin.EnableAmbush.Value;
        }

        protected override void OnEventStart()
        {
            // This start time is reused: it is reset to the moment spawning ends and then times
            // the combat phase.
            _eventStartTime = Time.time;
            _signupClosed = false;
            _spawningDone = false;
            _participants.Clear();
            _participantRemaining.Clear();

            // Viking trial doubled: 6-106 monsters per player
            _attackerCount = Random.Range(6, 107); // 6-106 inclusive
            _signupCloseTime = Time.time + SignupDuration;
            // Dramatic atmospheric announcement
            string msg = $"<color=#ff4444>[TYR'S TRIAL]</color> <color=#ffd700>Tyr the Brave</color> looks down from Asgard and seeks worthy warriors! <color=#ff8800>{_attackerCount}</color> draugr hordes await — shout <color=#ffd700>I AM READY</color> within 60 seconds to prove your courage!";
            SendEventShout(msg);
            Debug.Log($"[AuroraEventManager] Ambush started - {_attackerCount} attackers, signup open");
        }

        protected override void OnEventStop()
        {
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        /// <summary>
        /// Called when any player sends chat. Checks for "I AM READY" during signup.
        /// </summary>
        public override void OnPlayerChat(string playerName, string message)
        {
            // Sign-ups count only while signup is open; later shouts are ignored.
            if (_signupClosed) return;
            if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(message)) return;

            // Surrounding whitespace and letter case are ignored, so " i am ready " also counts.
            if (message.Trim().Equals("I AM READY", System.StringComparison.OrdinalIgnoreCase))
            {
                // The HashSet rejects a second sign-up from the same name, so repeated shouts
                // neither add a player again nor announce again.
                if (_participants.Add(playerName))
                {
                    string msg = $"<color=#ffd700>{playerName}</color> answers Tyr's call! ({_participants.Count} brave souls march to glory)";
                    SendEventShout(msg);
                    Debug.Log($"[AuroraEventManager] Ambush: {playerName} signed up");
                }
            }
        }

        protected override void OnEventUpdate()
        {
            if (!_signupClosed)
            {
                if (Time.time >= _signupCloseTime)
                {
                    // Set before the empty check so this branch runs only once, even if Stop does
                    // not end updates at once.
                    _signupClosed = true;

                    // With no sign-ups the event ends without spawning any monsters.
                    if (_participants.Count == 0)
                    {
                        SendEventShout("<color=#888888>[TYR'S TRIAL]</color> No warriors stepped forward. Tyr turns his gaze elsewhere — the mist swallows the trial.");
                        Stop();
                    }
                    else
                    {
                        // Initialize remaining counts for all participants
                        foreach (string p in _participants)
                            _participantRemaining[p] = _attackerCount;

                        // Set first wave timing - spawn first wave immediately
                        _lastWaveTime = Time.time - WaveInterval;
                        string msg = $"<color=#ff4444>[BLOOD AND THUNDER!]</color> {_participants.Count} warrior(s) face <color=#ffd700>{_attackerCount}</color> attackers each. May Odin guide your blade!";
                        SendEventShout(msg);
                    }
                }
                // Nothing else happens on a signup-phase frame; spawning starts on a later update.
                return;
            }

            // Spawning phase: limited attackers per participant (6-106 total, waves of up to 10)
            if (!_spawningDone)
            {
                // Waves are WaveInterval (10s) apart. With 106 monsters a player needs 11 waves:
                // ten of 10 and one of 6.
                if (Time.time - _lastWaveTime >= WaveInterval)
                {
                    _lastWaveTime = Time.time;
                    SpawnWaveForAllParticipants();

                    // Check if all participants exhausted their monsters
                    bool anyRemaining = false;
                    foreach (var kvp in _participantRemaining)
                    {
                        // Spawning ends only when every participant's count reaches zero.
                        if (kvp.Value > 0) { anyRemaining = true; break; }
                    }
                    if (!anyRemaining)
                    {
                        _spawningDone = true;
                        // This restarts the timer, so the 300s of combat are counted from the last
                        // wave, not from the event start.
                        _eventStartTime = Time.time;
                        string msg = $"<color=#ff4444>[VALHALLA WATCHES]</color> All attackers have been unleashed! Survive {CombatDuration / 60f:F0} minutes — the Einherjar await the worthy!";
                        SendEventShout(msg);
                    }
                }
                return;
            }

            // Combat phase
            if (Time.time - _eventStartTime >= CombatDuration)
            {
                // The event ends on time alone; survival and kills are not checked.
                string msg = $"<color=#00FF00>[GLORY!]</color> The trial of Tyr ends. The brave who survived have earned the gods' favor — your saga grows longer this day!";
                SendEventShout(msg);
                Stop();
                return;
            }
        }

        /// <summary>
        /// Spawn a wave of up to WaveSize monsters for each participant.
        /// Tracks remaining count per participant so total never exceeds _attackerCount.
        /// </summary>
        private void SpawnWaveForAllParticipants()
        {
            foreach (string playerName in _participants)
            {
                // Only players who were present when signup closed have an entry; anyone else is
                // skipped.
                if (!_participantRemaining.TryGetValue(playerName, out int remaining)) continue;
                if (remaining <= 0) continue;

                // Find player position
                Vector3 playerPos = GetPlayerPosition(playerName);
                // Vector3.zero means the player was not found. One who is still connected keeps
                // their count, so their wave is retried next interval; one who went offline has it
                // cleared so spawning does not wait for them.
                if (playerPos == Vector3.zero)
                {
                    Debug.LogWarning($"[AuroraEventManager] Ambush: cannot find position for {playerName}, skipping wave");
                    if (ZNet.instance?.GetPeers()?.Exists(p => p != null && p.m_playerName == playerName) != true)
                        _participantRemaining[playerName] = 0;
                    continue;
                }

                // Spawn min(WaveSize, remaining) this wave
                int spawnCount = Mathf.Min(WaveSize, remaining);
                int spawned = 0;

                for (int i = 0; i < spawnCount; i++)
                {
                    string monsterName = AmbushMonsters[Random.Range(0, AmbushMonsters.Length)];
                    Vector3 spawnPos = GetRandomSpawnPosition(playerPos);

                    // An unknown prefab name is skipped, but it still counts against the remaining
                    // total.
                    GameObject prefab = ZNetScene.instance?.GetPrefab(monsterName);
                    if (prefab == null)
                    {
                        continue;
                    }

                    GameObject spawnedMonster = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                    if (spawnedMonster != null)
                    {
                        spawned++;
                    }
                }

                // The planned count is subtracted, not the number actually spawned, so failed
                // spawns are never retried and the count is never below zero.
                _participantRemaining[playerName] = remaining - spawnCount;
                Debug.Log($"[AuroraEventManager] Ambush: spawned {spawned}/{spawnCount} for {playerName} ({_participantRemaining[playerName]} remaining)");
            }
        }

        /// <summary>
        /// Get random spawn position around a center (10-30m away).
        /// </summary>
        private Vector3 GetRandomSpawnPosition(Vector3 center)
        {
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            // WaveInterval is 10, so monsters land 10 to 30m from the player.
            float distance = Random.Range(WaveInterval, 30f);

            Vector3 offset = new Vector3(
                Mathf.Cos(angle) * distance,
                0f,
                Mathf.Sin(angle) * distance
            );

            Vector3 spawnPos = center + offset;

            // Ground the position
            if (ZoneSystem.instance != null)
            {
                // If no ground height is found, the player's own height is kept.
                if (ZoneSystem.instance.GetGroundHeight(spawnPos, out float groundHeight))
                    spawnPos.y = groundHeight;
            }

            return spawnPos;
        }

        /// <summary>
        /// Get player position from server network peer.
        /// </summary>
        private Vector3 GetPlayerPosition(string playerName)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return Vector3.zero;

            foreach (var peer in peers)
            {
                // Players are matched by exact, case-sensitive name against the sign-up name.
                if (peer != null && peer.m_playerName == playerName)
                {
                    ZDOID charID = peer.m_characterID;
                    if (!charID.IsNone())
                    {
                        ZDO playerZdo = ZDOMan.instance?.GetZDO(charID);
                        if (playerZdo != null)
                            return playerZdo.GetPosition();
                    }
                }
            }
            // A missing peer, character or ZDO all return zero; the caller treats zero as "not
            // found".
            return Vector3.zero;
        }
    }
}
