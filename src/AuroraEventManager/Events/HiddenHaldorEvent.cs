using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Hidden Haldor Event - Haldor spawns hidden within 50-250m of target player.
    /// The target player has 3 minutes to find him, otherwise he vanishes.
    /// Reward: a random metal, ore or scrap
    /// - Found <= 60s: 50-100
    /// - Found > 60s: 1-50
    /// </summary>
    public class HiddenHaldorEvent : BaseEvent
    {
        public override string EventId => "hidden_haldor";
        public override string EventName => "Hidden Haldor";

        // Event state
        private float _eventStartTime;
        /// <summary>
        /// Three minutes; the start message says the same thing.
        /// </summary>
        private float _eventDuration = 180f; // 3 minutes
        /// <summary>
        /// None means no Haldor is tracked, so DespawnHaldor does nothing.
        /// </summary>
        private ZDOID _haldorZDOID = ZDOID.None;
        private Vector3 _haldorPosition;
        private bool _found = false;
        private string _finderName = null;

        public HiddenHaldorEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 9,
                MinPlayers = 1,
                IsGlobalEvent = false, // Event targets a specific player
                RequiresTargetPlayer = true // Requires a player to target
            };
        }

        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableHiddenHaldor.Value;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            _found = false;
            _finderName = null;

            // Spawn hidden Haldor
            _haldorPosition = GetHaldorSpawnPosition();
            SpawnHiddenHaldor();

            // Announce event start (Haldor is trader, not hostile)
            string msg = $"<color=#FFD700>[HIDDEN HALDOR]</color> <color=#00FF00>Hidden Haldor</color> appeared near <color=#FFFF00>{TargetPlayerName}</color>! They have <color=#FF6600>3 minutes</color> to find him!";
            SendEventShout(msg);

            // The logged distance includes the height difference after grounding, so it can differ
            // slightly from the flat 50 to 250m radius.
            Debug.Log($"[AuroraEventManager] Hidden Haldor spawned at {_haldorPosition}, {Vector3.Distance(TargetPosition, _haldorPosition)}m from player");
        }

        protected override void OnEventStop()
        {
            DespawnHaldor();
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // After a find, updates stop; OnHaldorFound has already called Stop.
            if (_found) return;

            // Check timeout - Haldor vanishes if not found
            if (Time.time - _eventStartTime >= _eventDuration)
            {
                string timeoutMsg = "<color=#FFD700>[HIDDEN HALDOR]</color> Time's up! Haldor vanished into the mist...";
                SendEventShout(timeoutMsg);
                Stop();
            }
        }

        /// <summary>
        /// Get a random spawn position 50-250m from target player.
        /// Retries other directions if the spot is underwater.
        /// </summary>
        private Vector3 GetHaldorSpawnPosition()
        {
            // Random distance between 50-250m
            float distance = Random.Range(50f, 250f);

            // Random direction (360 degrees)
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;

            // Calculate offset from player position
            Vector3 offset = new Vector3(
                Mathf.Cos(angle) * distance,
                0f,
                Mathf.Sin(angle) * distance
            );

            // Get ground height at target position
            Vector3 spawnPos = TargetPosition + offset;
            // Without a zone system or a ground hit, the spot keeps the target player's height.
            if (ZoneSystem.instance != null)
            {
                // GetGroundHeight is an instance method that takes (Vector3 p, out float height)
                if (ZoneSystem.instance.GetGroundHeight(spawnPos, out float groundHeight))
                {
                    spawnPos.y = groundHeight;
                }
            }

            // Prevent underwater spawning - Haldor is a shore trader!
            float waterLevel = ZoneSystem.instance?.m_waterLevel ?? 30f;
            if (spawnPos.y < waterLevel + 1f)
            {
                // Too close to water, try a different direction (up to 10 tries)
                for (int i = 0; i < 10; i++)
                {
                    // Retries keep the same distance and change only the direction.
                    angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    offset = new Vector3(
                        Mathf.Cos(angle) * distance,
                        0f,
                        Mathf.Sin(angle) * distance
                    );
                    spawnPos = TargetPosition + offset;
                    if (ZoneSystem.instance != null)
                    {
                        if (ZoneSystem.instance.GetGroundHeight(spawnPos, out float gh))
                        {
                            spawnPos.y = gh;
                            // A spot is accepted only if it is more than 1m above the water. If
                            // all 10 tries fail, the last one is used anyway, even if it is
                            // underwater.
                            if (spawnPos.y > waterLevel + 1f)
                                break; // Found a good shore position
                        }
                    }
                }
            }

            return spawnPos;
        }

        /// <summary>
        /// Spawn Haldor at the hidden position
        /// </summary>
        private void SpawnHiddenHaldor()
        {
            GameObject haldorPrefab = ZNetScene.instance?.GetPrefab("Haldor");
            if (haldorPrefab == null)
            {
                Debug.LogError("[AuroraEventManager] Haldor prefab not found!");
                return;
            }

            // Instantiate Haldor
            GameObject spawnedHaldor = Object.Instantiate(haldorPrefab, _haldorPosition, Quaternion.identity);

            // Mark as hidden NPC
            ZNetView znetView = spawnedHaldor.GetComponent<ZNetView>();
            // The ZDO id is needed to despawn Haldor later. Without a ZNetView, the spawned Haldor
            // cannot be removed by this event.
            if (znetView != null && znetView.GetZDO() != null)
            {
                _haldorZDOID = znetView.GetZDO().m_uid;
                znetView.GetZDO().Set("AEM_HiddenHaldor", true);
                znetView.GetZDO().Set("AEM_EventStartTime", _eventStartTime);
            }

            Debug.Log($"[AuroraEventManager] Spawned Hidden Haldor at {_haldorPosition}");
        }

        /// <summary>
        /// Despawn Haldor if not found
        /// </summary>
        private void DespawnHaldor()
        {
            // Stop always calls this; it does nothing when no Haldor was spawned or it was already
            // removed.
            if (_haldorZDOID == ZDOID.None) return;

            ZDO haldorZdo = ZDOMan.instance?.GetZDO(_haldorZDOID);
            if (haldorZdo != null)
            {
                // Haldor is removed on both a find and a timeout, since both paths go through
                // Stop.
                ZDOMan.instance.DestroyZDO(haldorZdo);
                Debug.Log("[AuroraEventManager] Despawned Hidden Haldor");
            }

            _haldorZDOID = ZDOID.None;
        }

        /// <summary>
        /// Called when a player finds/interacts with Haldor
        /// </summary>
        public void OnHaldorFound(string playerName)
        {
            // Only the first finder is rewarded; later calls return immediately.
            if (_found) return;
            _found = true;
            _finderName = playerName;

            float foundTime = Time.time - _eventStartTime;

            string[] copperTinOres = {
                "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal",
                "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre"
            };

            string rewardItem = copperTinOres[Random.Range(0, copperTinOres.Length)];
            int amount;

            if (foundTime <= 60f)
            {
                // Quick find: 50-100
                amount = Random.Range(50, 101);
            }
            else
            {
                // Slow find: 1-50
                amount = Random.Range(1, 51);
            }

            // Give reward straight to Activity Crate
            string playerKey = playerName.ToLower().Trim();
            Debug.Log($"[AuroraEventManager] Hidden Haldor reward for '{playerKey}' ({foundTime:F0}s): {amount}x {rewardItem}");
            if (ActivityCrateManager.Instance != null)
                ActivityCrateManager.Instance.AddItemToCrate(playerKey, rewardItem, amount);
            else
                RewardHandler.GiveItemToPlayer(playerName, rewardItem, amount); // fallback

            // Announce find
            string timeCategory = foundTime <= 60 ? "under a minute" : $"{foundTime:F0} seconds";
            string rewardText = $" — <color=#00FF00>{amount}x {rewardItem}</color>";
            string foundMsg = $"<color=#FFD700>[HIDDEN HALDOR]</color> <color=#FFFF00>{playerName}</color> found Hidden Haldor in {timeCategory}!{rewardText} Rewards in your <color=#00FFFF>Activity Crate</color>!";
            SendEventShout(foundMsg);

            // End event
            Stop();
        }
    }
}
