/*
 * Kills hostile creatures near players in one step. On start, a 10% roll decides between covering
 * every connected player and covering only the target player. For each chosen position, a routed
 * RPC named AEM_DrataniaKill is broadcast with the position and FuryRadius. The public static
 * KillOwnedHostilesNear performs the kill on one peer and touches only creatures that peer owns.
 * The event stops inside OnEventStart, and positions higher than 1000 or lower than -100 are
 * treated as unusable.
 */
using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    /// <summary>
    /// Dratania's Fury - Instantly kills all monsters around the player (50m)
    /// </summary>
    public class FreyjasFuryEvent : BaseEvent
    {
        public override string EventId => "freyjas_fury";
        public override string EventName => "Dratania's Fury";
        /// <summary>
        /// Radius sent with every kill broadcast and used as the distance limit when filtering
        /// creatures.
        /// </summary>
        public const float FuryRadius = 50f;

        /// <summary>
        /// Rolled again on every start.
        /// </summary>
        private bool _affectsAll = false;

        public FreyjasFuryEvent()
        {
            // A targeted event with weight 4 that needs a target player.
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 4,
                MinPlayers = 1,
                IsGlobalEvent = false,
                RequiresTargetPlayer = true
            };
        }

        public override bool CanStart()
        {
            // Also needs the plugin's EnableFreyjasFury setting to be on.
            return base.CanStart() && AuroraEventManagerPlugin.EnableFreyjasFury.Value;
        }

        protected override void OnEventStart()
        {
            // The integer Random.Range excludes its upper bound and returns 0..99, so 10 of the
            // 100 values select the all-players mode.
            _affectsAll = Random.Range(0, 100) < 10; // 10% chance for all players

            if (_affectsAll)
            {
                SendEventShout("<color=#FF69B4>[DRATANIA'S FURY]</color> <color=#FFD700>Dratania's divine wrath</color> descends upon the realm! All hostile creatures near vikings shall perish!");
                KillMonstersAroundAllPlayers();
            }
            else
            {
                Vector3 pos = TargetPosition;
                // A stored height outside the usable band, such as y = 1500, triggers a fresh
                // lookup of the player's current position.
                if (pos.y > 1000f || pos.y < -100f)
                {
                    pos = GetFreshPlayerPosition(TargetPlayerName);
                    // A zero vector means no usable position was found, so the event ends without
                    // a kill.
                    if (pos == Vector3.zero)
                    {
                        Debug.LogWarning($"[AuroraEventManager] Dratania's Fury: Invalid position for {TargetPlayerName}, aborting");
                        // Returning right after Stop prevents the second Stop at the end of the
                        // method.
                        Stop();
                        return;
                    }
                }

                SendEventShout($"<color=#FF69B4>[DRATANIA'S FURY]</color> <color=#FFD700>Dratania</color> protects <color=#FFFF00>{TargetPlayerName}</color>! Hostile creatures around them are vanquished!");
                KillMonstersAroundPosition(pos);
            }

            // Stop runs OnEventStop, which reports the end to EventManagerCore.
            Stop();
        }

        /// <summary>
        /// Returns the first usable position among peers with this name; if a match has no usable
        /// position, the scan continues, and it returns zero when none is found.
        /// </summary>
        private Vector3 GetFreshPlayerPosition(string playerName)
        {
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return Vector3.zero;

            foreach (var peer in peers)
            {
                if (peer != null && peer.m_playerName == playerName)
                {
                    ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                    if (zdo != null)
                    {
                        Vector3 pos = zdo.GetPosition();
                        if (pos.y < 1000f && pos.y > -100f)
                            return pos;
                    }
                }
            }
            return Vector3.zero;
        }

        protected override void OnEventStop()
        {
            // The end is reported to the core on every stop path.
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
        }

        /// <summary>
        /// One broadcast is sent per peer with a usable position, so areas around nearby players
        /// are covered by separate broadcasts.
        /// </summary>
        private void KillMonstersAroundAllPlayers()
        {
            var peers = ZNet.instance?.GetPeers();
            if (peers == null) return;

            foreach (var peer in peers)
            {
                if (peer != null)
                {
                    Vector3 pos = GetPeerPosition(peer);
                    // A zero result from GetPeerPosition means the lookup failed, so that peer is
                    // skipped along with out-of-band heights.
                    if (pos != Vector3.zero && pos.y < 1000f && pos.y > -100f)
                    {
                        KillMonstersAroundPosition(pos);
                    }
                }
            }
        }

        private Vector3 GetPeerPosition(ZNetPeer peer)
        {
            if (peer == null) return Vector3.zero;
            ZDOID characterId = peer.m_characterID;
            // A peer without a character ID is skipped before any ZDO lookup.
            if (characterId.IsNone()) return Vector3.zero;
            ZDO zdo = ZDOMan.instance?.GetZDO(characterId);
            return zdo?.GetPosition() ?? Vector3.zero;
        }

        /// <summary>
        /// Broadcast a kill request to every peer; each peer vanquishes the
        /// hostile creatures it owns near the position.
        /// </summary>
        private void KillMonstersAroundPosition(Vector3 position)
        {
            try
            {
                // With no RPC instance nothing is sent, but the log line below is still written.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "AEM_DrataniaKill", position, FuryRadius);
                Debug.Log($"[AuroraEventManager] Dratania's Fury: broadcast kill at {position} (r={FuryRadius})");
            }
            catch (System.Exception ex)
            {
                // Broadcast exceptions are logged and not rethrown, so the event still stops.
                Debug.LogWarning($"[AuroraEventManager] Dratania's Fury broadcast failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Find and kill the hostile creatures within radius that this peer owns.
        /// </summary>
        public static int KillOwnedHostilesNear(Vector3 position, float radius)
        {
            int killed = 0;
            var characters = Character.GetAllCharacters();
            if (characters == null) return 0;
            // The loop walks a copy, so changes to the game's character list during kills do not
            // affect the enumeration.
            var snapshot = new List<Character>(characters);
            foreach (var character in snapshot)
            {
                if (character == null) continue;
                // Players, tamed creatures and bosses are never targeted.
                if (character.IsPlayer() || character.IsTamed() || character.IsBoss()) continue;
                if (character.IsDead()) continue;
                if (Vector3.Distance(character.transform.position, position) > radius) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                // Only the owning peer applies damage; because every peer receives the broadcast,
                // each creature is handled by its owner.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                // Killing blow: huge blunt damage.
                try
                {
                    HitData hit = new HitData();
                    // Damage is the larger of 9999999 and 100 times max health: a 200-health
                    // creature takes 9999999, and a 200000-health one takes 20000000.
                    float dmg = Mathf.Max(9999999f, character.GetMaxHealth() * 100f);
                    hit.m_damage.m_damage = dmg;
                    hit.m_damage.m_blunt = dmg;
                    hit.m_point = character.transform.position;
                    hit.m_dir = Vector3.up;
                    hit.m_hitType = HitData.HitType.Self;
                    character.Damage(hit);
                    // Safety: if Damage left it alive, force health to 0.
                    if (character != null && !character.IsDead()) character.SetHealth(0f);
                    // Counts each creature that got through the damage step without an exception.
                    killed++;
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[AuroraEventManager] Dratania's Fury kill failed for {character?.name}: {ex.Message}");
                }
            }
            if (killed > 0)
                Debug.Log($"[AuroraEventManager] Dratania's Fury: this peer vanquished {killed} owned hostiles near {position}");
            // Returns the number of creatures handled on this peer; it is zero when the character
            // list is null.
            return killed;
        }
    }
}
