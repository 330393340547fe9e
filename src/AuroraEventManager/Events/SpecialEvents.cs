/*
 * Runs timed events: a chat contest to type a word first, eight monster events that only set
 * values for BaseMonsterEvent, and three events that drop items above one target player. Each
 * BaseEvent subclass sets its Config in the constructor. CanStart combines the base checks with
 * the event's own plugin toggle. OnEventStart sets up state and sends an announcement, and
 * OnEventUpdate advances the event until it calls Stop. OnEventStop announces the result and
 * reports to EventManagerCore.Instance. The three rain events pick a random drop count, spread the
 * drops evenly over 60 seconds, and look up the target's position again by peer UID before each
 * drop.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// ReactionEvent - Be the first player to type a specific random word in chat to win.
    /// </summary>
    public class ReactionEvent : BaseEvent
    {
        public override string EventId => "reaction";
        public override string EventName => "Reaction Challenge";
        /// <summary>
        /// Seconds after OnEventStart, measured with Time.time, at which OnEventUpdate ends a round
        /// that has no winner.
        /// </summary>
        private float _eventDuration = 30f; // 30 seconds to react

        /// <summary>
        /// Picked in OnEventStart. Chat text is trimmed and upper-cased before it is compared, so
        /// this word must be upper-case for any match to be possible.
        /// </summary>
        private string _targetWord;
        private float _eventStartTime;
        /// <summary>
        /// Set by the first matching chat line. OnPlayerChat, OnEventUpdate and the time's-up
        /// message in OnEventStop all check it, so only one player is ever rewarded per round.
        /// </summary>
        private bool _winnerFound = false;

        /// <summary>
        /// Candidate words, all upper-case to match the normalised chat text. Each round picks one
        /// by uniform random index.
        /// </summary>
        private static readonly string[] ReactionWords = new string[]
        {
            "ENCYCLOPEDIA", "REVOLUTIONARY", "EXTRAORDINARY", "CONGRATULATIONS", "COMMUNICATION", 
            "RESPONSIBILITY", "UNDERSTANDING", "INTERNATIONAL", "ENVIRONMENTAL", "REPRESENTATIVE",
            "UNFORTUNATELY", "ADMINISTRATION", "ARCHAEOLOGICAL", "AUTOBIOGRAPHY", "BIODEGRADABLE",
            "CARDIOVASCULAR", "CHOREOGRAPHER", "CIRCUMFERENCE", "CLAUSTROPHOBIC", "COMMERCIALIZE",
            "COMPREHENSIVE", "CONCENTRATION", "CONFEDERATION", "CONSCIOUSNESS", "CONSTELLATION",
            "CONTAMINATION", "CONTROVERSIAL", "CRYSTALLIZATION", "DEFORESTATION", "DEMONSTRATION",
            "DETERMINATION", "DISAPPOINTMENT", "DISCRIMINATORY", "ELECTROMAGNETIC", "ENCAPSULATION",
            "ENTERTAINMENT", "ESTABLISHMENT", "EXPERIMENTATION", "EXTRAVAGANZA", "FORTIFICATION",
            "GENERALIZATION", "HALLUCINATION", "HORTICULTURIST", "HOSPITALIZATION", "HYPERVENTILATE",
            "IDENTIFICATION", "IMMOBILIZATION", "IMPLEMENTATION", "IMPROVISATION", "INCARCERATION",
            "INDESCRIBABLE", "INDISPENSABLE", "INFRASTRUCTURE", "INITIALIZATION", "INSTRUMENTATION",
            "INTERCONTINENTAL", "INTERPRETATION", "INVESTIGATION", "JUSTIFICATION", "KALEIDOSCOPE",
            "KNOWLEDGEABLE", "MATHEMATICIAN", "MEDITERRANEAN", "METEOROLOGICAL", "MICROPROCESSOR",
            "MISCELLANEOUS", "MISUNDERSTANDING", "MULTIPLICATION", "NATIONALIZATION", "NEIGHBORHOOD",
            "OBJECTIFICATION", "ORGANIZATIONAL", "OUTSTANDINGLY", "OVERCOMPENSATE", "OVERWHELMING",
            "PARLIAMENTARIAN", "PHARMACEUTICAL", "PHOTOSYNTHESIS", "PHYSIOTHERAPIST", "POLITICIZATION",
            "PREDETERMINATION", "PROFESSIONALISM", "PROPORTIONALLY", "PSYCHOLOGICALLY", "QUADRILATERAL",
            "QUALIFICATIONS", "QUESTIONNAIRE", "RATIONALIZATION", "RECOMMENDATION", "RECONCILIATION",
            "REHABILITATION", "REIMBURSEMENT", "REINFORCEMENT", "REORGANIZATION", "REPRESENTATIVE",
            "STANDARDIZATION", "STEREOTYPICAL", "SUBCONSCIOUSLY", "SUPERINTENDENT", "SUPPLEMENTARY",
            "SYNCHRONIZATION", "TECHNOLOGICAL", "TELECOMMUNICATIONS", "TEMPERAMENTAL", "THERMODYNAMICS",
            "TRANSFORMATION", "TRANSLITERATION", "TRANSPORTATION", "TROUBLESHOOTING", "ULTRAVIOLET",
            "UNCOMFORTABLE", "UNDERESTIMATE", "UNPRECEDENTED", "UNQUESTIONABLE", "VASCULARIZATION",
            "VISUALIZATION", "VULNERABILITIES", "WEATHERIZATION", "WHISTLEBLOWER", "WORKMANSHIP"
        };

        public ReactionEvent()
        {
            // MinPlayers 3 agrees with the live peer count check in CanStart. No single target
            // player is needed, because everyone may answer.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 8,
                MinPlayers = 3,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false,
            };
        }

        public override bool CanStart()
        {
            // The base checks run first, then the plugin toggle, then the live peer count.
            if (!base.CanStart()) return false;
            if (!AuroraEventManagerPlugin.EnableReaction.Value) return false;

            // Need at least 3 players
            if ((ZNet.instance?.GetPeers()?.Count ?? 0) < 3) return false;
            
            // Reached only when at least 3 peers are connected. A missing ZNet.instance or peer
            // list counts as 0 peers, so the event cannot start then.
            return true;
        }

        protected override void OnEventStart()
        {
            // Unity's int Random.Range excludes its upper bound, so every index from 0 to Length-1
            // can be drawn and none falls out of range.
            _targetWord = ReactionWords[UnityEngine.Random.Range(0, ReactionWords.Length)];
            // This start time feeds both the timeout in OnEventUpdate and the reaction time shown
            // to the winner.
            _eventStartTime = Time.time;
            // Cleared so a win left over from an earlier run of this instance cannot block chat
            // matching.
            _winnerFound = false;

            string msg = $"<color=#FF00FF>[REACTION]</color> <color=#FFFF00>TYPE THIS WORD FIRST:</color> <color=#00FF00>{_targetWord}</color> <color=#AAAAAA>(SHOUT it!)</color>";
            SendEventShout(msg);

            Debug.Log($"[AuroraEventManager] Reaction challenge started. Word: {_targetWord}");
        }

        protected override void OnEventStop()
        {
            // A winner has already been announced in OnPlayerChat, so the time's-up line is sent
            // only on timeout.
            if (!_winnerFound)
            {
                SendEventShout($"<color=#FF00FF>[REACTION]</color> Time's up! No one typed <color=#00FF00>{_targetWord}</color> correctly!");
            }
            // Tells the manager that this event is over. The null-conditional call does nothing
            // when no manager instance exists.
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // After a win the timeout is no longer needed, because OnPlayerChat has already called
            // Stop.
            if (_winnerFound) return;

            // Example: with a start at Time.time 100 and the default 30 seconds, this first passes
            // on the update at 130 or later.
            if (Time.time - _eventStartTime >= _eventDuration)
            {
                Stop();
            }
        }

        public override void OnPlayerChat(string playerName, string message)
        {
            // Only the first correct answer counts; every later message is ignored.
            if (_winnerFound) return;

            // Clean up text just in case (trim whitespace)
            string cleanMessage = message.Trim().ToUpperInvariant();

            // Only an exact match counts. " encyclopedia " becomes "ENCYCLOPEDIA" and wins, but a
            // line with extra words or punctuation does not.
            if (cleanMessage == _targetWord)
            {
                // The flag is set before the reward and Stop, so OnEventStop sees the win and
                // skips the timeout message.
                _winnerFound = true;
                // Seconds since OnEventStart, printed to two decimals. For example, a start at
                // 100.0 and a message at 104.237 shows 4.24s.
                float reactionTime = Time.time - _eventStartTime;

                string msg = $"<color=#FF00FF>[REACTION]</color> <color=#FFD700>★ WINNER ★</color> " +
                             $"<color=#FFFF00>{playerName}</color> typed it first in <color=#00FF00>{reactionTime:F2}s</color>!";
                
                SendEventShout(msg);

                // Give reward
                GiveReactionReward(playerName);

                // Ends the round straight after the reward, without waiting for the timeout.
                Stop();
            }
        }

        /// <summary>
        /// Picks one reward tier at random with equal odds. items and amounts are parallel arrays,
        /// so they must keep the same length and order or tiers will pair up wrongly.
        /// </summary>
        private void GiveReactionReward(string playerName)
        {
            string[] items = { "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "GoldNecklace" };
            int[] amounts = { 500, 5, 3, 2, 1, 1 };
            
            // Example: index 0 gives 500 Coins and index 3 gives 2 Ruby. Each of the six tiers has
            // a one-in-six chance.
            int selectedIndex = UnityEngine.Random.Range(0, items.Length);
            string item = items[selectedIndex];
            int amount = amounts[selectedIndex];

            // RewardHandler does the delivery, using only the player's name.
            RewardHandler.GiveItemToPlayer(playerName, item, amount);
            Debug.Log($"[AuroraEventManager] Reaction reward: {amount}x {item} to {playerName}");
        }
    }

    /// <summary>
    /// TreasureGiantEvent - Golden giant with treasure drops
    /// </summary>
    public class TreasureGiantEvent : BaseMonsterEvent
    {
        /// <summary>
        /// This class only overrides BaseMonsterEvent members. Its single piece of logic is
        /// CanStart, which adds this event's plugin toggle to the base checks.
        /// </summary>
        public override string EventId => "treasure_giant";
        public override string EventName => "Treasure Giant";
        protected override string CustomPrefabName => "AEM_TreasureGiant";
        protected override MonsterEventType EventType => MonsterEventType.Giant;
        protected override string StatusEffectOnHit => "Frost";
        protected override bool MonsterFlees => false;
        
        /// <summary>
        /// Because the property is expression-bodied, each read builds a new array.
        /// </summary>
        protected override string[] ItemPool => new[] { "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace" };
        protected override int HitDropMin => 5;
        protected override int HitDropMax => 15;
        protected override int KillDropMin => 100;
        protected override int KillDropMax => 200;
        
        /// <summary>
        /// Short-circuit evaluation means the toggle is read only when the base checks pass.
        /// </summary>
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableTreasureGiant.Value;
    }

    /// <summary>
    /// TreasureSwarmEvent - Fast goblins with treasure drops
    /// </summary>
    public class TreasureSwarmEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Same override-only pattern as TreasureGiantEvent, but with the swarm type, fleeing
        /// monsters and smaller drop ranges.
        /// </summary>
        public override string EventId => "treasure_swarm";
        public override string EventName => "Treasure Swarm";
        protected override string CustomPrefabName => "AEM_TreasureGoblin";
        protected override MonsterEventType EventType => MonsterEventType.Swarm;
        protected override string StatusEffectOnHit => "";
        protected override bool MonsterFlees => true;
        
        protected override string[] ItemPool => new[] { "Coins", "Amber", "AmberPearl" };
        protected override int HitDropMin => 2;
        protected override int HitDropMax => 5;
        protected override int KillDropMin => 20;
        protected override int KillDropMax => 40;
        
        /// <summary>
        /// Enabled by its own plugin toggle, separate from the giant variant.
        /// </summary>
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableTreasureSwarm.Value;
    }

    /// <summary>
    /// FavorGiantEvent - Frost dragon drops Favor
    /// </summary>
    public class FavorGiantEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Same override-only pattern, with Favor as the only item in the pool.
        /// </summary>
        public override string EventId => "favor_giant";
        public override string EventName => "Favor Dragon";
        protected override string CustomPrefabName => "AEM_FavorDragon";
        protected override MonsterEventType EventType => MonsterEventType.Giant;
        protected override string StatusEffectOnHit => "Frost";
        protected override bool MonsterFlees => false;
        
        /// <summary>
        /// A single-item pool means every drop from this event is Favor.
        /// </summary>
        protected override string[] ItemPool => new[] { "Favor" };
        protected override int HitDropMin => 1;
        protected override int HitDropMax => 3;
        protected override int KillDropMin => 20;
        protected override int KillDropMax => 40;
        
        /// <summary>
        /// Toggle checked only after the base checks pass.
        /// </summary>
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableFavorGiant.Value;
    }

    /// <summary>
    /// FavorSwarmEvent - Drakes drop Favor
    /// </summary>
    public class FavorSwarmEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Swarm counterpart of FavorGiantEvent, with fleeing monsters and lower drop ranges.
        /// </summary>
        public override string EventId => "favor_swarm";
        public override string EventName => "Favor Swarm";
        protected override string CustomPrefabName => "AEM_FavorDrake";
        protected override MonsterEventType EventType => MonsterEventType.Swarm;
        protected override string StatusEffectOnHit => "";
        protected override bool MonsterFlees => true;
        
        protected override string[] ItemPool => new[] { "Favor" };
        protected override int HitDropMin => 1;
        protected override int HitDropMax => 2;
        protected override int KillDropMin => 5;
        protected override int KillDropMax => 10;
        
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableFavorSwarm.Value;
    }

    /// <summary>
    /// MeatGiantEvent - Burning giant drops meat
    /// </summary>
    public class MeatGiantEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Same override-only pattern, but with Burning as the on-hit effect and a meat and leather
        /// pool.
        /// </summary>
        public override string EventId => "meat_giant";
        public override string EventName => "Meat Giant";
        protected override string CustomPrefabName => "AEM_MeatGiant";
        protected override MonsterEventType EventType => MonsterEventType.Giant;
        protected override string StatusEffectOnHit => "Burning";
        protected override bool MonsterFlees => false;
        
        protected override string[] ItemPool => new[] { "RawMeat", "CookedMeat", "LeatherScraps" };
        protected override int HitDropMin => 3;
        protected override int HitDropMax => 8;
        protected override int KillDropMin => 50;
        protected override int KillDropMax => 100;
        
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableMeatGiant.Value;
    }

    /// <summary>
    /// MeatSwarmEvent - Boars drop raw meat
    /// </summary>
    public class MeatSwarmEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Swarm counterpart of MeatGiantEvent, with a pool of two items.
        /// </summary>
        public override string EventId => "meat_swarm";
        public override string EventName => "Meat Swarm";
        protected override string CustomPrefabName => "AEM_MeatBoar";
        protected override MonsterEventType EventType => MonsterEventType.Swarm;
        protected override string StatusEffectOnHit => "";
        protected override bool MonsterFlees => true;
        
        protected override string[] ItemPool => new[] { "RawMeat", "LeatherScraps" };
        protected override int HitDropMin => 1;
        protected override int HitDropMax => 3;
        protected override int KillDropMin => 10;
        protected override int KillDropMax => 20;
        
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableMeatSwarm.Value;
    }

    /// <summary>
    /// MosquitoGiantEvent - Poison giant drops void shards
    /// </summary>
    public class MosquitoGiantEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Same override-only pattern, but with Poison as the on-hit effect and a void shard pool.
        /// </summary>
        public override string EventId => "mosquito_giant";
        public override string EventName => "Giant Mosquito";
        protected override string CustomPrefabName => "AEM_GiantMosquito";
        protected override MonsterEventType EventType => MonsterEventType.Giant;
        protected override string StatusEffectOnHit => "Poison";
        protected override bool MonsterFlees => false;
        
        protected override string[] ItemPool => new[] { "VoidShardRed", "VoidShardBlue" };
        protected override int HitDropMin => 2;
        protected override int HitDropMax => 5;
        protected override int KillDropMin => 30;
        protected override int KillDropMax => 60;
        
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableMosquitoGiant.Value;
    }

    /// <summary>
    /// MosquitoSwarmEvent - Mosquitoes drop void shards
    /// </summary>
    public class MosquitoSwarmEvent : BaseMonsterEvent
    {
        /// <summary>
        /// Swarm counterpart of MosquitoGiantEvent, sharing the same pool but with lower ranges.
        /// </summary>
        public override string EventId => "mosquito_swarm";
        public override string EventName => "Mosquito Swarm";
        protected override string CustomPrefabName => "AEM_VoidMosquito";
        protected override MonsterEventType EventType => MonsterEventType.Swarm;
        protected override string StatusEffectOnHit => "";
        protected override bool MonsterFlees => true;
        
        protected override string[] ItemPool => new[] { "VoidShardRed", "VoidShardBlue" };
        protected override int HitDropMin => 1;
        protected override int HitDropMax => 2;
        protected override int KillDropMin => 8;
        protected override int KillDropMax => 15;
        
        public override bool CanStart() => base.CanStart() && AuroraEventManagerPlugin.EnableMosquitoSwarm.Value;
    }


    /// <summary>
    /// ArrowRainEvent - Rains arrow items from the sky on a player
    /// </summary>
    public class ArrowRainEvent : BaseEvent
    {
        public override string EventId => "arrow_rain";
        public override string EventName => "Ullr's Arrow Rain";
        /// <summary>
        /// Upper time limit in seconds, and also the span that the drops are spread across.
        /// </summary>
        private float _eventDuration = 60f;

        private float _eventStartTime;
        private float _lastDropTime;
        private float _dropInterval;
        private string _arrowType;
        /// <summary>
        /// Counts drop attempts, including those whose prefab was missing. Drops skipped because no
        /// position was found are not counted.
        /// </summary>
        private int _totalDropped = 0;
        /// <summary>
        /// This starting value is replaced in OnEventStart by a random count.
        /// </summary>
        private int _maxDrops = 250;

        /// <summary>
        /// Item prefab names looked up in ObjectDB at drop time. One type is picked per run and
        /// used for every drop.
        /// </summary>
        private static readonly string[] ArrowPrefabs = new[]
        {
            "ArrowWood",
            "ArrowFire",
            "ArrowFlint",
            "ArrowBronze",
            "ArrowIron",
            "ArrowSilver",
            "ArrowObsidian",
            "ArrowPoison",
            "ArrowFrost",
            "ArrowNeedle",
            "ArrowCarapace",
            "ArrowSpine",
            "ArrowFlametal",
            "ArrowFlametalNew"
        };

        /// <summary>
        /// Peer UID of the target, looked up once at start from TargetPlayerName. It is 0 when no
        /// peer has that name.
        /// </summary>
        private long _targetPlayerUID;

        public ArrowRainEvent()
        {
            // Aimed at one target player rather than everyone, so a single connected player is
            // enough.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 8,
                MinPlayers = 1,
                IsGlobalEvent = false,
                RequiresTargetPlayer = true,
            };
        }

        public override bool CanStart()
        {
            if (!base.CanStart()) return false;
            return AuroraEventManagerPlugin.EnableArrowRain.Value;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            // Because the drop clock starts at the start time, the first drop waits one full
            // interval.
            _lastDropTime = Time.time;
            _totalDropped = 0;

            // Random total arrows between 20 and 80
            _maxDrops = UnityEngine.Random.Range(20, 81);
            // Drops are spread evenly: 20 drops come every 3 seconds and 80 every 0.75 seconds, so
            // the count limit and the time limit fall at about the same moment.
            _dropInterval = _eventDuration / _maxDrops;
            if (_dropInterval < 0.05f) _dropInterval = 0.05f; // Safeguard against too fast drops

            // Pick random arrow type
            _arrowType = ArrowPrefabs[UnityEngine.Random.Range(0, ArrowPrefabs.Length)];
            // With the UID known, each drop can find the live position by ID instead of matching
            // names.
            _targetPlayerUID = GetPlayerUID(TargetPlayerName);

            // Human-readable name for the announcement, falling back to the prefab name.
            string arrowName = GetItemDisplayName(_arrowType);
            string msg = $"<color=#8B4513>[ULLR'S ARROWS]</color> <color=#FFD700>Ullr the Hunter</color> blesses <color=#FFFF00>{TargetPlayerName}</color> with his arrows: <color=#90EE90>{arrowName}</color>!";
            SendEventShout(msg);

            Debug.Log($"[AuroraEventManager] Arrow Rain started for {TargetPlayerName} - {_arrowType} x{_maxDrops}");
        }

        protected override void OnEventStop()
        {
            // The count is of drops, not arrows, since each drop is a stack of several arrows.
            string msg = $"<color=#8B4513>[ULLR'S ARROWS]</color> The arrow rain ends. <color=#FFFF00>{TargetPlayerName}</color> received <color=#90EE90>{_totalDropped}</color> drops!";
            SendEventShout(msg);
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Check end conditions
            if (Time.time - _eventStartTime >= _eventDuration || _totalDropped >= _maxDrops)
            {
                Stop();
                return;
            }

            // Time to drop a new arrow?
            if (Time.time - _lastDropTime >= _dropInterval)
            {
                // The timer restarts at the current time rather than adding the interval, so small
                // frame delays add up across drops.
                _lastDropTime = Time.time;
                DropArrowAbovePlayer();
            }
        }

        private void DropArrowAbovePlayer()
        {
            // Looks up the target's live position for this drop.
            Vector3 currentPos = GetCurrentPlayerPosition();
            // Vector3.zero means no position is available. The drop is skipped and not counted, so
            // the event may then end on time rather than on count.
            if (currentPos == Vector3.zero) return;

            float randomX = UnityEngine.Random.Range(-5f, 5f);
            float randomZ = UnityEngine.Random.Range(-5f, 5f);
            // Example: a player at (100, 30, 200) with offsets 2 and -4 and a height roll of 3
            // gives (102, 48, 196). Drops land within 5 units sideways and 15 to 20 units up.
            Vector3 dropPosition = currentPos + new Vector3(randomX, 15f + UnityEngine.Random.Range(0f, 5f), randomZ);

            // Spawn the arrow item directly using ObjectDB (no bow required)
            GameObject arrowPrefab = ObjectDB.instance?.GetItemPrefab(_arrowType);
            // A missing prefab still adds to _totalDropped, so the event can still end on the
            // count limit.
            if (arrowPrefab == null)
            {
                Debug.LogWarning($"[AuroraEventManager] Arrow prefab not found: {_arrowType}");
                _totalDropped++;
                return;
            }

            // Spawned with no rotation at the point chosen above.
            GameObject spawned = UnityEngine.Object.Instantiate(arrowPrefab, dropPosition, Quaternion.identity);
            ItemDrop drop = spawned.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_stack = UnityEngine.Random.Range(3, 12); // Random stack size of 3 to 11
            }
            _totalDropped++;
        }

        /// <summary>
        /// Finds the target's position from the character ZDO of the peer whose UID matches. It
        /// returns Vector3.zero only when there is no peer list, and TargetPosition when the peer,
        /// its character ID or its ZDO is missing.
        /// </summary>
        private Vector3 GetCurrentPlayerPosition()
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return Vector3.zero;

            foreach (var peer in peers)
            {
                if (peer == null) continue;
                if (peer.m_uid == _targetPlayerUID)
                {
                    var characterID = peer.m_characterID;
                    // An empty character ID has no ZDO to read a position from.
                    if (!characterID.IsNone())
                    {
                        ZDO zdo = ZDOMan.instance?.GetZDO(characterID);
                        if (zdo != null) return zdo.GetPosition();
                    }
                }
            }
            return TargetPosition;
        }

        /// <summary>
        /// Returns the UID of the first peer whose name matches exactly and case-sensitively.
        /// Returns 0 when there is no match or no peer list.
        /// </summary>
        private long GetPlayerUID(string playerName)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return 0;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                    return peer.m_uid;
            }
            return 0;
        }

        /// <summary>
        /// The catch covers any failure in lookup or localisation, including a missing
        /// Localization.instance, and the raw prefab name is returned instead.
        /// </summary>
        private string GetItemDisplayName(string prefabName)
        {
            try
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null) return Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name);
                }
            }
            catch { }
            return prefabName;
        }
    }

    /// <summary>
    /// ChainRainEvent - Loki throws chains from the sky down upon a player
    /// </summary>
    public class ChainRainEvent : BaseEvent
    {
        /// <summary>
        /// Same flow as ArrowRainEvent, but the item is always Chain, each drop is one item, and no
        /// display-name lookup is done.
        /// </summary>
        public override string EventId => "chain_rain";
        public override string EventName => "Loki's Chain Rain";
        private float _eventDuration = 60f;

        private float _eventStartTime;
        private float _lastDropTime;
        private float _dropInterval;
        private int _totalDropped = 0;
        /// <summary>
        /// Replaced in OnEventStart by a random count from 1 to 40.
        /// </summary>
        private int _maxDrops = 250;

        /// <summary>
        /// Looked up from TargetPlayerName at start. It is 0 when no peer has that name.
        /// </summary>
        private long _targetPlayerUID;

        public ChainRainEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 3,
                MinPlayers = 1,
                IsGlobalEvent = false,
                RequiresTargetPlayer = true,
            };
        }

        public override bool CanStart()
        {
            if (!base.CanStart()) return false;
            return AuroraEventManagerPlugin.EnableChainRain.Value;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            _lastDropTime = Time.time;
            _totalDropped = 0;

            // Random total chains between 1 and 40
            _maxDrops = UnityEngine.Random.Range(1, 41);
            // Example: 10 chains drop every 6 seconds, and 40 chains every 1.5 seconds.
            _dropInterval = _eventDuration / _maxDrops;
            if (_dropInterval < 0.05f) _dropInterval = 0.05f;

            // The UID is looked up once so each drop can find the live position by ID.
            _targetPlayerUID = GetPlayerUID(TargetPlayerName);

            string msg = $"<color=#888888>[LOKI'S CHAINS]</color> <color=#FFD700>Loki's chains</color> rain from the sky upon <color=#FFFF00>{TargetPlayerName}</color>!";
            SendEventShout(msg);

            Debug.Log($"[AuroraEventManager] Chain Rain started for {TargetPlayerName} - x{_maxDrops}");
        }

        protected override void OnEventStop()
        {
            // Each stack holds one chain, so this count matches the chains spawned, apart from
            // attempts whose prefab was missing.
            string msg = $"<color=#888888>[LOKI'S CHAINS]</color> The chains stop falling. <color=#FFFF00>{TargetPlayerName}</color> received <color=#90EE90>{_totalDropped}</color> chains!";
            SendEventShout(msg);
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // As in the arrow rain, the end check runs before the drop check.
            if (Time.time - _eventStartTime >= _eventDuration || _totalDropped >= _maxDrops)
            {
                Stop();
                return;
            }

            // At most one chain per update, with the timer restarting at the current time.
            if (Time.time - _lastDropTime >= _dropInterval)
            {
                _lastDropTime = Time.time;
                DropChainAbovePlayer();
            }
        }

        private void DropChainAbovePlayer()
        {
            Vector3 currentPos = GetCurrentPlayerPosition();
            // A zero position skips the drop without counting it.
            if (currentPos == Vector3.zero) return;

            float randomX = UnityEngine.Random.Range(-5f, 5f);
            float randomZ = UnityEngine.Random.Range(-5f, 5f);
            Vector3 dropPosition = currentPos + new Vector3(randomX, 15f + UnityEngine.Random.Range(0f, 5f), randomZ);

            // Fixed prefab name. A missing prefab still counts as a drop so the count limit can be
            // reached.
            GameObject chainPrefab = ObjectDB.instance?.GetItemPrefab("Chain");
            if (chainPrefab == null)
            {
                Debug.LogWarning($"[AuroraEventManager] Chain prefab not found!");
                _totalDropped++;
                return;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(chainPrefab, dropPosition, Quaternion.identity);
            ItemDrop drop = spawned.GetComponent<ItemDrop>();
            // Stack forced to 1 so the closing shout reports chains, not stacks.
            if (drop != null) drop.m_itemData.m_stack = 1;
            _totalDropped++;
        }

        /// <summary>
        /// Same lookup as in ArrowRainEvent, but kept per class, so a change to one copy does not
        /// reach the others.
        /// </summary>
        private Vector3 GetCurrentPlayerPosition()
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return Vector3.zero;

            foreach (var peer in peers)
            {
                if (peer == null) continue;
                if (peer.m_uid == _targetPlayerUID)
                {
                    var characterID = peer.m_characterID;
                    if (!characterID.IsNone())
                    {
                        ZDO zdo = ZDOMan.instance?.GetZDO(characterID);
                        if (zdo != null) return zdo.GetPosition();
                    }
                }
            }
            return TargetPosition;
        }

        /// <summary>
        /// Returns the UID of the first exact, case-sensitive name match, or 0 when there is none
        /// or no peer list exists.
        /// </summary>
        private long GetPlayerUID(string playerName)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return 0;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                    return peer.m_uid;
            }
            return 0;
        }
    }

    /// <summary>
    /// MetalRainEvent - Sindri pours Svartalfheim metal ingots from the sky
    /// </summary>
    public class MetalRainEvent : BaseEvent
    {
        /// <summary>
        /// Same flow as ArrowRainEvent, with one ingot type picked per run and one ingot per drop.
        /// </summary>
        public override string EventId => "metal_rain";
        public override string EventName => "Sindri's Metal Rain";
        private float _eventDuration = 60f;

        private float _eventStartTime;
        private float _lastDropTime;
        private float _dropInterval;
        private string _metalType;
        private int _totalDropped = 0;
        /// <summary>
        /// Replaced in OnEventStart by a random count from 1 to 40.
        /// </summary>
        private int _maxDrops = 20;

        /// <summary>
        /// Ingot prefab names. A name that ObjectDB does not know turns each drop into a warning
        /// that still counts toward the limit.
        /// </summary>
        private static readonly string[] MetalIngots = new[]
        {
            "Tin",
            "Copper",
            "Bronze",
            "Iron",
            "Silver",
            "BlackMetal"
        };

        private long _targetPlayerUID;

        public MetalRainEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 3,
                MinPlayers = 1,
                IsGlobalEvent = false,
                RequiresTargetPlayer = true,
            };
        }

        public override bool CanStart()
        {
            if (!base.CanStart()) return false;
            return AuroraEventManagerPlugin.EnableMetalRain.Value;
        }

        protected override void OnEventStart()
        {
            _eventStartTime = Time.time;
            _lastDropTime = Time.time;
            _totalDropped = 0;

            // Random total ingots between 1 and 40
            _maxDrops = UnityEngine.Random.Range(1, 41);
            // Example: 30 ingots drop every 2 seconds across the 60-second window.
            _dropInterval = _eventDuration / _maxDrops;
            if (_dropInterval < 0.05f) _dropInterval = 0.05f;

            // The metal type stays the same for the whole run.
            _metalType = MetalIngots[UnityEngine.Random.Range(0, MetalIngots.Length)];
            _targetPlayerUID = GetPlayerUID(TargetPlayerName);

            // Localised name for the shout, with the prefab name as a fallback.
            string materialName = GetItemDisplayName(_metalType);
            string msg = $"<color=#A9A9A9>[SINDRI'S FORGE]</color> <color=#FFD700>The dvergar smith Sindri</color> spills molten ingots from Svartalfheim onto <color=#FFFF00>{TargetPlayerName}</color>: <color=#90EE90>{materialName}</color>!";
            SendEventShout(msg);

            Debug.Log($"[AuroraEventManager] Metal Rain started for {TargetPlayerName} - {_metalType} x{_maxDrops}");
        }

        protected override void OnEventStop()
        {
            // Counts drop attempts. Each spawned ingot has a stack of 1.
            string msg = $"<color=#A9A9A9>[SINDRI'S FORGE]</color> The forge cools. <color=#FFFF00>{TargetPlayerName}</color> received <color=#90EE90>{_totalDropped}</color> ingots!";
            SendEventShout(msg);
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Either limit stops the event before any further drop.
            if (Time.time - _eventStartTime >= _eventDuration || _totalDropped >= _maxDrops)
            {
                Stop();
                return;
            }

            // At most one ingot per update.
            if (Time.time - _lastDropTime >= _dropInterval)
            {
                _lastDropTime = Time.time;
                DropIngotAbovePlayer();
            }
        }

        private void DropIngotAbovePlayer()
        {
            Vector3 currentPos = GetCurrentPlayerPosition();
            // A zero position skips the drop without counting it.
            if (currentPos == Vector3.zero) return;

            float randomX = UnityEngine.Random.Range(-5f, 5f);
            float randomZ = UnityEngine.Random.Range(-5f, 5f);
            // Random spot up to 5 units sideways and 15 to 20 units above the target.
            Vector3 dropPosition = currentPos + new Vector3(randomX, 15f + UnityEngine.Random.Range(0f, 5f), randomZ);

            GameObject metalPrefab = ObjectDB.instance?.GetItemPrefab(_metalType);
            // A missing prefab is still counted so the count limit can end the event.
            if (metalPrefab == null)
            {
                Debug.LogWarning($"[AuroraEventManager] Metal prefab not found: {_metalType}");
                _totalDropped++;
                return;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(metalPrefab, dropPosition, Quaternion.identity);
            ItemDrop drop = spawned.GetComponent<ItemDrop>();
            // Stack forced to 1 so the closing count equals ingots spawned.
            if (drop != null) drop.m_itemData.m_stack = 1;
            _totalDropped++;
        }

        /// <summary>
        /// Live position from the target's character ZDO, falling back to TargetPosition. Returns
        /// Vector3.zero only when there is no peer list.
        /// </summary>
        private Vector3 GetCurrentPlayerPosition()
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return Vector3.zero;

            foreach (var peer in peers)
            {
                if (peer == null) continue;
                if (peer.m_uid == _targetPlayerUID)
                {
                    var characterID = peer.m_characterID;
                    if (!characterID.IsNone())
                    {
                        ZDO zdo = ZDOMan.instance?.GetZDO(characterID);
                        if (zdo != null) return zdo.GetPosition();
                    }
                }
            }
            return TargetPosition;
        }

        /// <summary>
        /// Exact, case-sensitive name match. Returns 0 when no peer matches.
        /// </summary>
        private long GetPlayerUID(string playerName)
        {
            List<ZNetPeer> peers = ZNet.instance?.GetPeers();
            if (peers == null) return 0;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                    return peer.m_uid;
            }
            return 0;
        }

        /// <summary>
        /// Any exception during lookup or localisation is swallowed, and the prefab name is
        /// returned instead.
        /// </summary>
        private string GetItemDisplayName(string prefabName)
        {
            try
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null) return Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name);
                }
            }
            catch { }
            return prefabName;
        }
    }
}
