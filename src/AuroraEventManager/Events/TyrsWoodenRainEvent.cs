/*
 * Drops single items of one randomly chosen wood type above a target player for up to 60 seconds.
 * OnEventStart picks a drop count, spaces the drops evenly over the duration, and resolves the
 * target's name to a peer uid once. Each update drops at most one item at the player's current
 * position, falling back to TargetPosition. The event stops when the time runs out or the count is
 * reached, and OnEventStop announces how many pieces were dropped.
 */
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Tyr's Wooden Rain - Drops wood items from the sky
    /// </summary>
    public class TyrsWoodenRainEvent : BaseEvent
    {
        public override string EventId => "tyrs_wooden_rain";
        public override string EventName => "Tyr's Wooden Rain";

        private float _eventStartTime;
        private float _eventDuration = 60f;
        private float _lastDropTime;
        private float _dropInterval;
        private int _totalDropped = 0;
        /// <summary>
        /// This starting value is replaced by the random count on every start.
        /// </summary>
        private int _maxDrops = 250;

        private string _woodType;
        /// <summary>
        /// Resolved once at start; it is 0 when no connected peer has the target's name.
        /// </summary>
        private long _targetPlayerUID;
        
        // Server-approved materials
        private static readonly string[] WoodTypes = new string[] 
        { 
            "Wood", 
            "RoundLog",           // Core Wood
            "FineWood", 
            "ElderBark",          // Ancient Bark
            "YggdrasilWood",      // Yggdrasil Wood
            "Blackwood"           // Black Wood
        };

        public TyrsWoodenRainEvent()
        {
            // A targeted event with weight 8 that needs a target player.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 8,
                MinPlayers = 1,
                IsGlobalEvent = false,
                RequiresTargetPlayer = true
            };
        }

        public override bool CanStart()
        {
            // Also needs the plugin's EnableTyrsWoodenRain setting to be on.
            return base.CanStart() && AuroraEventManagerPlugin.EnableTyrsWoodenRain.Value;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            _lastDropTime = Time.time;
            _totalDropped = 0;

            // Random number of drops between 20 and 666
            _maxDrops = Random.Range(20, 667);
            // 600 drops over 60 seconds gives an interval of 0.1 s, and 20 drops gives 3 s; Max
            // keeps the divisor at least 1.
            _dropInterval = _eventDuration / Mathf.Max(1, _maxDrops);
            // The integer Range excludes its upper bound, so any index of WoodTypes can be chosen.
            _woodType = WoodTypes[Random.Range(0, WoodTypes.Length)];
            _targetPlayerUID = GetPlayerUID(TargetPlayerName);

            string woodName = GetWoodDisplayName(_woodType);
            SendEventShout($"<color=#8B4513>[TYR'S WOODEN RAIN]</color> <color=#FFD700>Tyr</color> blesses <color=#FFFF00>{TargetPlayerName}</color> with a rain of <color=#90EE90>{_maxDrops}</color> pieces of <color=#90EE90>{woodName}</color>!");

            Debug.Log($"[AuroraEventManager] Tyr's Wooden Rain started for {TargetPlayerName} - {_woodType}");
        }

        protected override void OnEventStop()
        {
            SendEventShout($"<color=#8B4513>[TYR'S WOODEN RAIN]</color> The wooden rain subsides. <color=#FFFF00>{TargetPlayerName}</color> received <color=#90EE90>{_totalDropped}</color> pieces of wood!");
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Whichever limit is reached first ends the rain; at most one drop happens per update,
            // so slow updates can end it below _maxDrops.
            if (Time.time - _eventStartTime >= _eventDuration || _totalDropped >= _maxDrops)
            {
                Stop();
                return;
            }

            if (Time.time - _lastDropTime >= _dropInterval)
            {
                // The timer restarts from the current time, so lateness is not carried over to the
                // next interval.
                _lastDropTime = Time.time;
                DropWoodAbovePlayer();
            }
        }

        private void DropWoodAbovePlayer()
        {
            Vector3 playerPos = GetCurrentPlayerPosition();
            // A zero position skips this drop without counting it.
            if (playerPos == Vector3.zero) return;

            // Drop 15-20m above player with a small horizontal spread.
            float xOffset = Random.Range(-5f, 5f);
            float zOffset = Random.Range(-5f, 5f);
            // Spread is up to 5 units on x and z, and the height is 15 to 20 units above the
            // player.
            Vector3 dropPos = playerPos + new Vector3(xOffset, 15f + Random.Range(0f, 5f), zOffset);

            var prefab = ObjectDB.instance?.GetItemPrefab(_woodType);
            if (prefab == null)
            {
                Debug.LogWarning($"[AuroraEventManager] Wood prefab not found: {_woodType}");
                // A missing prefab logs a warning and skips the drop without counting it.
                return;
            }

            GameObject wood = Object.Instantiate(prefab, dropPos, Quaternion.identity);
            var itemDrop = wood.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                // Each spawned item is set to a stack of one.
                itemDrop.m_itemData.m_stack = 1;
            }

            _totalDropped++;
        }

        /// <summary>
        /// The peer is matched by the uid stored at start; if it is not found or has no character
        /// data, TargetPosition is used.
        /// </summary>
        private Vector3 GetCurrentPlayerPosition()
        {
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return Vector3.zero;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_uid == _targetPlayerUID)
                {
                    ZDOID characterId = peer.m_characterID;
                    if (!characterId.IsNone())
                    {
                        ZDO zdo = ZDOMan.instance?.GetZDO(characterId);
                        if (zdo != null)
                        {
                            return zdo.GetPosition();
                        }
                    }
                }
            }
            return TargetPosition;
        }

        /// <summary>
        /// Returns the uid of the first peer whose name matches, or 0 when there is none.
        /// </summary>
        private long GetPlayerUID(string playerName)
        {
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return 0;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                {
                    return peer.m_uid;
                }
            }
            return 0;
        }

        /// <summary>
        /// Uses the localized item name when the prefab and localization work; otherwise it falls
        /// back to the table below, and an unlisted prefab name is returned as is.
        /// </summary>
        private string GetWoodDisplayName(string prefabName)
        {
            // Try to get the localized name from the prefab
            try
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        return Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name);
                    }
                }
            }
            catch { }

            // Fallback to hardcoded names
            switch (prefabName)
            {
                case "Wood": return "Wood";
                case "RoundLog": return "Core Wood";
                case "FineWood": return "Fine Wood";
                case "ElderBark": return "Ancient Bark";
                case "YggdrasilWood": return "Yggdrasil Wood";
                case "Blackwood": return "Black Wood";
                default: return prefabName;
            }
        }
    }
}
