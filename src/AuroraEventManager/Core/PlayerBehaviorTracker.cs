/*
 * Decides which connected players may be targeted by events and picks spawn points near them.
 * UpdateTracking must run periodically to record each peer's position and last movement time, and
 * that data feeds the idle test. GetEligiblePlayers resolves each peer's position and passes it to
 * IsPlayerEligible, which applies the exclusion checks in order and stops at the first that
 * matches. GetValidSpawnPosition is separate and samples ground points around a target. All state
 * lives in one shared instance and is emptied only by Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Отслеживает поведение игроков и определяет, кто может быть целью событий.
    /// </summary>
    public class PlayerBehaviorTracker
    {
        private static PlayerBehaviorTracker _instance;
        /// <summary>
        /// The instance is created on first access and then reused, so tracking data is kept across
        /// calls.
        /// </summary>
        public static PlayerBehaviorTracker Instance => _instance ?? (_instance = new PlayerBehaviorTracker());

        /// <summary>
        /// Both dictionaries are keyed by peer uid and keep entries for disconnected peers until
        /// Clear is called.
        /// </summary>
        private Dictionary<long, Vector3> _lastKnownPositions = new Dictionary<long, Vector3>();
        private Dictionary<long, float> _lastMovementTime = new Dictionary<long, float>();
        private const float AFK_THRESHOLD_SECONDS = 120f; // 2 минуты
        private const float WORLD_EDGE_DISTANCE = 10000f;

        /// <summary>
        /// Movement of more than 0.5 units since the last sample resets the idle timer, so small
        /// position jitter does not count as activity.
        /// </summary>
        public void UpdateTracking()
        {
            if (ZNet.instance == null) return;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            if (peers == null) return;

            foreach (ZNetPeer peer in peers)
            {
                if (peer == null) continue;

                long peerId = peer.m_uid;
                Vector3 currentPosition = GetPeerPosition(peer);

                if (_lastKnownPositions.TryGetValue(peerId, out Vector3 lastPos))
                {
                    if (Vector3.Distance(currentPosition, lastPos) > 0.5f)
                    {
                        _lastMovementTime[peerId] = Time.time;
                    }
                }
                else
                {
                    // A peer seen for the first time counts as having just moved, so it cannot be
                    // idle until the threshold has passed after this update.
                    _lastMovementTime[peerId] = Time.time;
                }

                // The stored position is replaced on every pass, so movement is measured between
                // consecutive updates and not from the last recorded move.
                _lastKnownPositions[peerId] = currentPosition;
            }
        }

        /// <summary>
        /// Resolves the position from the peer's character ZDO. It returns Vector3.zero when there
        /// is no character or no ZDO, and callers treat zero as "unknown".
        /// </summary>
        private Vector3 GetPeerPosition(ZNetPeer peer)
        {
            if (peer == null) return Vector3.zero;

            var charId = peer.m_characterID;
            if (!charId.IsNone())
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(charId);
                if (zdo != null)
                {
                    return zdo.GetPosition();
                }
            }
            return Vector3.zero;
        }

        public List<EligiblePlayer> GetEligiblePlayers()
        {
            List<EligiblePlayer> eligible = new List<EligiblePlayer>();

            if (ZNet.instance == null) return eligible;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            if (peers == null || peers.Count == 0)
            {
                UnityEngine.Debug.Log("[AuroraEventManager] No peers connected");
                return eligible;
            }

            foreach (var peer in peers)
            {
                if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;

                Vector3 position = GetPeerPosition(peer);
                // A player standing exactly at the world origin is also skipped, because that
                // position cannot be told apart from a failed lookup.
                if (position == Vector3.zero)
                {
                    UnityEngine.Debug.Log($"[AuroraEventManager] Can't get position for {peer.m_playerName}, skipping");
                    continue;
                }

                if (IsPlayerEligible(peer, position))
                {
                    eligible.Add(new EligiblePlayer
                    {
                        Name = peer.m_playerName,
                        PeerId = peer.m_uid,
                        Position = position,
                        Peer = peer
                    });
                }
            }

            UnityEngine.Debug.Log($"[AuroraEventManager] Found {eligible.Count} eligible players out of {peers.Count} connected");
            return eligible;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that matches logs the reason and
        /// rejects the player. Changing the order only changes which reason is logged.
        /// </summary>
        public bool IsPlayerEligible(ZNetPeer peer, Vector3 position)
        {
            if (peer == null) return false;

            string playerName = peer.m_playerName;

            if (IsPlayerAFK(peer.m_uid))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is AFK, skipping");
                return false;
            }

            if (IsPositionInWater(position))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is in water, skipping");
                return false;
            }

            if (IsPositionInRaid(position))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is in raid, skipping");
                return false;
            }

            if (IsPositionInDungeon(position))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is in dungeon, skipping");
                return false;
            }

            if (IsPositionInCustomZone(position))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is in custom zone, skipping");
                return false;
            }

            if (IsPositionInBase(position))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is near workstation (base), skipping");
                return false;
            }

            // Упрощенная проверка корабля по кровати
            if (IsPlayerOnShip(peer))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Player {playerName} is on ship, skipping");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A peer that has never been tracked is not idle. For example, with the last move at 100
        /// s, the peer is idle at 221 s because 121 exceeds 120, but not at 220 s.
        /// </summary>
        public bool IsPlayerAFK(long peerId)
        {
            if (!_lastMovementTime.TryGetValue(peerId, out float lastMove))
            {
                return false;
            }
            return (Time.time - lastMove) > AFK_THRESHOLD_SECONDS;
        }

        /// <summary>
        /// A player counts as on a ship if the character ZDO has either the "inBed" or the
        /// "attached" flag set. A missing character or ZDO gives false.
        /// </summary>
        public bool IsPlayerOnShip(ZNetPeer peer)
        {
            if (peer == null) return false;
            var charId = peer.m_characterID;
            if (charId.IsNone()) return false;

            ZDO zdo = ZDOMan.instance?.GetZDO(charId);
            if (zdo == null) return false;

            return zdo.GetBool("inBed", false) || zdo.GetBool("attached", false);
        }

        /// <summary>
        /// Without a ZoneSystem the water level falls back to 30. At that level, y 30.4 counts as
        /// in water and y 30.6 does not.
        /// </summary>
        public bool IsPositionInWater(Vector3 position)
        {
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return position.y < (waterLevel + 0.5f);
        }

        /// <summary>
        /// The position argument is not used. Whenever RandEventSystem reports a current event,
        /// every player fails this check.
        /// </summary>
        public bool IsPositionInRaid(Vector3 position)
        {
            var randEventSystem = RandEventSystem.instance;
            if (randEventSystem == null) return false;
            return randEventSystem.GetCurrentRandomEvent() != null;
        }

        public bool IsPositionInDungeon(Vector3 position)
        {
            if (ZoneSystem.instance == null) return false;

            // Dungeon interiors are placed far above the terrain.
            if (position.y > 3000f)
            {
                return true;
            }

            float groundHeight;
            if (ZoneSystem.instance.GetGroundHeight(position, out groundHeight))
            {
                // Below the terrain, only positions more than 10 units under it count. For example,
                // with ground at 40, y 29 is underground and y 31 is not. If the ground height is
                // unknown, only the interior height check above applies.
                if (position.y < (groundHeight - 10f))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the horizontal distance from the origin is measured. For example, (8000, y, 7000)
        /// is about 10630 from the centre, which exceeds 10000, so it counts as a custom zone.
        /// </summary>
        public bool IsPositionInCustomZone(Vector3 position)
        {
            float distFromCenter = new Vector2(position.x, position.z).magnitude;
            return distFromCenter > WORLD_EDGE_DISTANCE;
        }

        /// <summary>
        /// Casts a ray 20 units straight up from half a unit above the position. Any collider that
        /// belongs to a Piece counts as a roof.
        /// </summary>
        public bool IsPositionSheltered(Vector3 position)
        {
            RaycastHit hit;
            Vector3 origin = position + Vector3.up * 0.5f;
            if (Physics.Raycast(origin, Vector3.up, out hit, 20f))
            {
                var piece = hit.collider?.GetComponentInParent<Piece>();
                if (piece != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each collider found is counted separately, so a piece with several colliders adds
        /// several to the total. The loop returns as soon as the count reaches 10.
        /// </summary>
        public bool IsPositionInPlayerBase(Vector3 position, float radius = 15f)
        {
            int playerPiecesCount = 0;
            Collider[] colliders = Physics.OverlapSphere(position, radius);

            foreach (Collider col in colliders)
            {
                Piece piece = col.GetComponentInParent<Piece>();
                if (piece != null && piece.IsPlacedByPlayer())
                {
                    playerPiecesCount++;
                    if (playerPiecesCount >= 10)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The checks short-circuit in this order: build stations in range, then ward access, then
        /// beds within 20, then a roof overhead, then at least 10 player-placed pieces within 15.
        /// </summary>
        public bool IsPositionInBase(Vector3 position)
        {
            if (CraftingStation.HaveBuildStationInRange("$piece_workbench", position) ||
                CraftingStation.HaveBuildStationInRange("$piece_forge", position) ||
                CraftingStation.HaveBuildStationInRange("$piece_stonecutter", position) ||
                CraftingStation.HaveBuildStationInRange("$piece_artisanstation", position))
            {
                return true;
            }

            // This returns true when PrivateArea.CheckAccess reports no access at the position.
            if (!PrivateArea.CheckAccess(position, 0f, false, false))
            {
                return true;
            }

            if (IsNearBed(position, 20f))
            {
                return true;
            }

            if (IsPositionSheltered(position))
            {
                return true;
            }

            if (IsPositionInPlayerBase(position, 15f))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each call scans every loaded Bed object in the scene, so beds in unloaded areas are not
        /// found.
        /// </summary>
        public bool IsNearBed(Vector3 position, float radius = 20f)
        {
            Bed[] beds = UnityEngine.Object.FindObjectsOfType<Bed>();
            foreach (var bed in beds)
            {
                if (bed != null && Vector3.Distance(position, bed.transform.position) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes up to 10 attempts at a random point on a ring between 2 and maxRange around the
        /// target. For example, an angle of 90° and a distance of 3 give an offset of (0, 0, 3).
        /// </summary>
        public Vector3 GetValidSpawnPosition(Vector3 targetPosition, float maxRange = 5f)
        {
            for (int i = 0; i < 10; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(2f, maxRange);
                Vector3 offset = new Vector3(Mathf.Cos(angle) * dist, 0, Mathf.Sin(angle) * dist);
                Vector3 pos = targetPosition + offset;

                // Fix the Y axis to ground height
                if (ZoneSystem.instance != null)
                {
                    float groundHeight;
                    if (ZoneSystem.instance.GetGroundHeight(pos, out groundHeight))
                    {
                        // If the ground height is unknown, the candidate keeps the target's y.
                        pos.y = groundHeight;
                    }
                }

                float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                // A candidate is accepted only when it lies more than half a unit above the water
                // level. The same 30 fallback as the water check applies.
                if (pos.y > waterLevel + 0.5f)
                {
                    return pos;
                }
            }

            // If all attempts fail, the original target position is returned unchanged, so the
            // result can still be underwater.
            return targetPosition;
        }

        /// <summary>
        /// After Clear, every peer is treated as newly seen on the next update and cannot be idle
        /// until the threshold passes again.
        /// </summary>
        public void Clear()
        {
            _lastKnownPositions.Clear();
            _lastMovementTime.Clear();
        }
    }
}
