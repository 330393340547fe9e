/*
 * Keeps a piece's ward state in its networked ZDO: owner player id, an active flag, and a
 * comma-separated list of permitted player ids. A local copy is refreshed from the ZDO once per
 * second, and every query reads that copy. Changes are sent as RPCs registered in Awake. Each
 * handler acts only on the instance that owns the view and only for the ward owner's peer, then
 * writes the ZDO and updates the copy. InitializeWard instead writes the ZDO directly. A scaled
 * copy of the guard stone's enabled effect is shown while the ward is both set and active.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WardInfusion
{
    public class WardedPiece : MonoBehaviour
    {
        private ZNetView m_nview;
        private Piece m_piece;
        private GameObject m_wardEffect;
        /// <summary>
        /// Static, so the effect prefab is found once and shared by every WardedPiece.
        /// </summary>
        private static GameObject s_wardEffectPrefab;

        // Cached state - updated from ZDO periodically
        private long m_cachedOwner;
        private List<long> m_cachedPermitted = new List<long>();
        private bool m_cachedActive;
        /// <summary>
        /// Seconds since the last refresh; compared against UpdateInterval in Update.
        /// </summary>
        private float m_updateTimer;
        private const float UpdateInterval = 1f; // Only check ZDO every second

        /// <summary>
        /// Without a ZNetView no RPCs are registered. Every setter then returns early, so the piece
        /// can only be warded through the cache fallback in InitializeWard.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_piece = GetComponent<Piece>();

            if (m_nview == null)
                return;

            // Register RPCs
            m_nview.Register<long>("WardInfusion_SetOwner", RPC_SetOwner);
            m_nview.Register<bool>("WardInfusion_SetActive", RPC_SetActive);
            m_nview.Register<string>("WardInfusion_SetPermitted", RPC_SetPermitted);
            m_nview.Register<long>("WardInfusion_AddPermitted", RPC_AddPermitted);
            m_nview.Register<long>("WardInfusion_RemovePermitted", RPC_RemovePermitted);
        }

        /// <summary>
        /// The effect must exist before UpdateVisuals, which does nothing while m_wardEffect is
        /// null.
        /// </summary>
        private void Start()
        {
            // Initial cache update
            UpdateCache();
            CreateWardEffect();
            UpdateVisuals();
        }

        private void Update()
        {
            // Don't check ZDO every frame - too expensive!
            if (m_nview == null || !m_nview.IsValid())
                return;

            // Only update periodically
            m_updateTimer += Time.deltaTime;
            // The timer resets to 0 rather than subtracting the interval. A frame landing at 1.02
            // s drops the extra 0.02 s, so refreshes come slightly more than a second apart.
            if (m_updateTimer >= UpdateInterval)
            {
                m_updateTimer = 0f;
                UpdateCache();
                UpdateVisuals();
            }
        }

        /// <summary>
        /// Missing keys give owner 0 (unwarded), active true and an empty list. Entries that do not
        /// parse are dropped, so "12,abc,34" becomes [12, 34].
        /// </summary>
        private void UpdateCache()
        {
            if (m_nview == null || !m_nview.IsValid())
                return;

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return;

            // Cache the values
            m_cachedOwner = zdo.GetLong(WardInfusionPlugin.WardOwnerHash, 0);
            m_cachedActive = zdo.GetBool(WardInfusionPlugin.WardActiveHash, true);

            // Cache permitted list
            string permittedStr = zdo.GetString(WardInfusionPlugin.WardPermittedHash, "");
            m_cachedPermitted.Clear();
            // Skipping the empty string keeps a cleared list from going through Split.
            if (!string.IsNullOrEmpty(permittedStr))
            {
                string[] ids = permittedStr.Split(',');
                foreach (string id in ids)
                {
                    if (long.TryParse(id, out long playerID))
                        m_cachedPermitted.Add(playerID);
                }
            }
        }

        /// <summary>
        /// Only Start calls this, so if the scene or the guard stone prefab is not available at
        /// that moment, this instance never gets an effect.
        /// </summary>
        private void CreateWardEffect()
        {
            if (s_wardEffectPrefab == null && ZNetScene.instance != null)
            {
                // Use the guard stone's enabled effect as our ward effect
                GameObject guardStone = ZNetScene.instance.GetPrefab("guard_stone");
                if (guardStone != null)
                {
                    var ps = guardStone.GetComponent<PrivateArea>();
                    if (ps != null && ps.m_enabledEffect != null)
                    {
                        s_wardEffectPrefab = ps.m_enabledEffect;
                    }
                }
            }

            if (s_wardEffectPrefab != null)
            {
                // Parented to this piece, so it moves with it; OnDestroy removes it.
                m_wardEffect = Instantiate(s_wardEffectPrefab, transform);
                m_wardEffect.transform.localPosition = Vector3.up * 0.5f; // Slightly above base
                m_wardEffect.transform.localScale = Vector3.one * 0.3f; // Smaller than guard stone
            }
        }

        private void UpdateVisuals()
        {
            if (m_wardEffect != null)
            {
                // Show effect if warded AND active
                bool showEffect = IsWarded() && m_cachedActive;
                m_wardEffect.SetActive(showEffect);
            }
        }

        public bool IsWarded()
        {
            return m_cachedOwner != 0;
        }
        
        public bool IsWardActive()
        {
            return m_cachedActive;
        }

        public long GetOwner()
        {
            return m_cachedOwner;
        }

        public bool IsOwner(long playerID)
        {
            return m_cachedOwner == playerID;
        }

        /// <summary>
        /// Checks run in order: unwarded pieces and wards switched off admit everyone, then the
        /// owner, then the list. For example, with owner 5, active, list [7]: player 7 passes and
        /// player 9 fails; with the ward off, 9 passes too.
        /// </summary>
        public bool IsPermitted(long playerID)
        {
            if (!IsWarded())
                return true; // Unwarded pieces allow all

            // If ward is OFF, everyone is permitted
            if (!m_cachedActive)
                return true;

            // Owner always has access
            if (IsOwner(playerID))
                return true;

            // Check permitted list
            return m_cachedPermitted.Contains(playerID);
        }

        public bool IsLocalPlayerPermitted()
        {
            Player player = Player.m_localPlayer;
            // With no local player (for example, before one is spawned), access is denied rather
            // than allowed.
            if (player == null)
                return false;

            return IsPermitted(player.GetPlayerID());
        }

        public List<long> GetPermittedPlayers()
        {
            // Returns a copy so callers cannot change the cached list.
            return new List<long>(m_cachedPermitted);
        }
        
        public void SetOwner(long playerID)
        {
            if (m_nview == null || !m_nview.IsValid())
                return;

            // Use RPC to ensure ownership change syncs across network
            m_nview.InvokeRPC("WardInfusion_SetOwner", playerID);
        }

        /// <summary>
        /// Writes owner and active straight into the ZDO with no sender check, and leaves the
        /// permitted list as it was. The cache is set at once, so IsWarded is true immediately, not
        /// after the next one-second refresh. With no valid view only the cache is set. UpdateCache
        /// also returns early without a valid view, so those values stay.
        /// </summary>
        public void InitializeWard(long ownerID, bool active = true)
        {
            if (m_nview == null) m_nview = GetComponent<ZNetView>();
            if (m_nview == null || !m_nview.IsValid())
            {
                WardInfusionPlugin.Instance.Logger.LogWarning("InitializeWard: No valid ZNetView");
                m_cachedOwner = ownerID;
                m_cachedActive = active;
                return;
            }

            // We are claiming ownership locally to set values
            // Since the item is being consumed, we should own it or the interaction was local
            ZDO zdo = m_nview.GetZDO();
            if (zdo != null)
            {
                // Set directly on ZDO - don't use RPC as we're the owner claiming it
                zdo.Set(WardInfusionPlugin.WardOwnerHash, ownerID);
                zdo.Set(WardInfusionPlugin.WardActiveHash, active);
                
                WardInfusionPlugin.Instance.Logger.LogInfo($"InitializeWard: Set owner to {ownerID}, active: {active}");
            }
            
            // Update cache
            m_cachedOwner = ownerID;
            m_cachedActive = active;
            
            UpdateVisuals();
        }

        public void SetActive(bool active)
        {
            if (m_nview == null || !m_nview.IsValid())
                return;
            
            m_nview.InvokeRPC("WardInfusion_SetActive", active);
        }

        public void AddPermitted(long playerID)
        {
            if (m_nview == null || !m_nview.IsValid())
                return;
                
            m_nview.InvokeRPC("WardInfusion_AddPermitted", playerID);
        }

        public void RemovePermitted(long playerID)
        {
            if (m_nview == null || !m_nview.IsValid())
                return;
                
            m_nview.InvokeRPC("WardInfusion_RemovePermitted", playerID);
        }

        /// <summary>
        /// Sends three RPCs: owner 0, active true, empty list. If the handlers run in send order,
        /// the last two find a stored owner of 0. IsSenderWardOwner accepts that from any sender.
        /// </summary>
        public void RemoveWard()
        {
            // Set owner to 0 to indicate unwarded
            SetOwner(0);
            SetActive(true);
            
            // Also clear permitted list
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.InvokeRPC("WardInfusion_SetPermitted", "");
            }
            
            // Return Ward Essence to player inventory
            var player = Player.m_localPlayer;
            if (player != null)
            {
                var essencePrefab = WardInfusionPlugin.WardEssencePrefab;
                if (essencePrefab != null)
                {
                    var itemDrop = essencePrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        // One essence goes to the local player right after the RPCs are sent; the
                        // inventory is taken from the prefab, not from a dropped item.
                        player.GetInventory().AddItem(essencePrefab, 1);
                        player.Message(MessageHud.MessageType.TopLeft, "Ward Essence returned to inventory");
                        WardInfusionPlugin.Instance.Logger.LogInfo("Returned Ward Essence to player inventory");
                    }
                }
            }
        }

        // RPC Methods
        private void RPC_SetOwner(long sender, long ownerID)
        {
            // Only owner modifies ZDO
            if (m_nview == null || !m_nview.IsOwner())
                return;

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return;

            // While the stored owner is 0, any sender passes, so an unwarded piece can be claimed
            // through this RPC.
            if (!IsSenderWardOwner(zdo, sender))
                return;
                
            zdo.Set(WardInfusionPlugin.WardOwnerHash, ownerID);
            m_cachedOwner = ownerID;
            UpdateVisuals();
        }

        private void RPC_SetActive(long sender, bool active)
        {
            if (m_nview == null || !m_nview.IsOwner())
                return;

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return;

            if (!IsSenderWardOwner(zdo, sender))
                return;
                
            zdo.Set(WardInfusionPlugin.WardActiveHash, active);
            m_cachedActive = active;
            UpdateVisuals();
        }

        /// <summary>
        /// Replaces the whole list and parses it the same way as UpdateCache, so entries that do
        /// not parse are dropped from the cache but kept in the ZDO string.
        /// </summary>
        private void RPC_SetPermitted(long sender, string permittedStr)
        {
            if (m_nview == null || !m_nview.IsOwner())
                return;

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return;

            if (!IsSenderWardOwner(zdo, sender))
                return;
                
            zdo.Set(WardInfusionPlugin.WardPermittedHash, permittedStr);
            
            // Update cache
            m_cachedPermitted.Clear();
            if (!string.IsNullOrEmpty(permittedStr))
            {
                string[] ids = permittedStr.Split(',');
                foreach (string id in ids)
                {
                    if (long.TryParse(id, out long playerID))
                        m_cachedPermitted.Add(playerID);
                }
            }
        }

        private void RPC_AddPermitted(long sender, long playerID)
        {
            if (m_nview == null || !m_nview.IsOwner())
                return;

            // The owner adds anyone; others add only themselves, while the ward is off.
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return;
            // A sender that is not the ward owner passes only while the ward is off and only when
            // adding its own id. For example, with owner 5 and the ward off, player 9 adding 9 is
            // accepted but adding 7 is refused; with the ward on both are refused.
            if (!IsSenderWardOwner(zdo, sender) && (zdo.GetBool(WardInfusionPlugin.WardActiveHash, true) || GetSenderPlayerID(sender) != playerID))
                return;

            // Ids already present are ignored, so the list holds no duplicates and no write
            // happens.
            if (!m_cachedPermitted.Contains(playerID))
            {
                m_cachedPermitted.Add(playerID);
                SavePermitted();
            }
        }

        private void RPC_RemovePermitted(long sender, long playerID)
        {
            if (m_nview == null || !m_nview.IsOwner())
                return;

            // The owner removes anyone; others remove only themselves.
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null || (!IsSenderWardOwner(zdo, sender) && GetSenderPlayerID(sender) != playerID))
                return;

            // Remove returns false for an id that is absent, so nothing is saved.
            if (m_cachedPermitted.Remove(playerID))
            {
                SavePermitted();
            }
        }

        /// <summary>
        /// The stored owner is read from the ZDO, not the cache, so a change made since the last
        /// refresh is already counted.
        /// </summary>
        private bool IsSenderWardOwner(ZDO zdo, long sender)
        {
            long wardOwner = zdo.GetLong(WardInfusionPlugin.WardOwnerHash, 0);
            if (wardOwner == 0)
                return true;

            return GetSenderPlayerID(sender) == wardOwner;
        }

        // The player id of the character the sending peer owns, 0 if none is loaded here.
        private static long GetSenderPlayerID(long sender)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                ZNetView nview = player.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetOwner() == sender)
                    return player.GetPlayerID();
            }
            return 0;
        }

        /// <summary>
        /// Writes ids as comma-joined decimals, so [12, 34] becomes "12,34", the format UpdateCache
        /// and RPC_SetPermitted parse.
        /// </summary>
        private void SavePermitted()
        {
            if (m_nview == null || !m_nview.IsOwner())
                return;

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return;
                
            string permittedStr = string.Join(",", m_cachedPermitted.Select(id => id.ToString()));
            zdo.Set(WardInfusionPlugin.WardPermittedHash, permittedStr);
        }

        /// <summary>
        /// Tries, in order: the local player, the network player list (matching either part of the
        /// character id), every loaded Player, and the piece's creator. A creator match returns
        /// "You" rather than a name. If none match, it returns "Unknown".
        /// </summary>
        public string GetOwnerName()
        {
            if (!IsWarded() || m_cachedOwner == 0)
                return "None";

            // Check if this is the local player (works in offline mode too)
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                long localPlayerID = localPlayer.GetPlayerID();
                if (localPlayerID == m_cachedOwner)
                {
                    return localPlayer.GetPlayerName();
                }
            }

            // Check all connected players
            if (ZNet.instance != null)
            {
                var peers = ZNet.instance.GetPlayerList();
                if (peers != null)
                {
                    foreach (var peer in peers)
                    {
                        // Check by comparing character ID or user ID
                        ZNet.PlayerInfo currentPeer = peer;
                        if (currentPeer.m_characterID.UserID == m_cachedOwner)
                            return currentPeer.m_name;
                            
                        // Also try matching by player ID directly
                        if (currentPeer.m_characterID.ID == m_cachedOwner)
                            return currentPeer.m_name;
                    }
                }
            }

            // Check all players (including local player in single player)
            foreach (var player in Player.GetAllPlayers())
            {
                if (player.GetPlayerID() == m_cachedOwner)
                {
                    return player.GetPlayerName();
                }
            }

            // If we have the piece, check if the creator ID matches
            if (m_piece != null)
            {
                long creator = m_piece.GetCreator();
                if (creator == m_cachedOwner)
                {
                    return "You";
                }
            }

            return "Unknown";
        }

        private void OnDestroy()
        {
            // The effect was instantiated as a separate object in CreateWardEffect, so it is
            // destroyed here together with the piece.
            if (m_wardEffect != null)
            {
                Destroy(m_wardEffect);
            }
        }
    }
}
