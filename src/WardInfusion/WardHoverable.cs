/*
 * Attaches to a piece's colliders and builds the text shown when the player looks at them. The
 * object's display name comes from the parent Piece, else a parent Smelter, else this object. A
 * parent WardedPiece that reports itself warded hands the text to WardInfusionManager. Otherwise
 * an infuse prompt is added when the local player carries Ward Essence. AddToPiece puts this
 * component on each hoverable collider of a piece.
 */
using UnityEngine;

namespace WardInfusion
{
    public class WardHoverable : MonoBehaviour, Hoverable
    {
        private Piece m_piece;
        private Smelter m_smelter;

        /// <summary>
        /// Both lookups start at this object and walk up, so a copy on a child collider still finds
        /// the Piece or Smelter on the root.
        /// </summary>
        private void Awake()
        {
            m_piece = GetComponentInParent<Piece>();
            m_smelter = GetComponentInParent<Smelter>();
        }

        public string GetHoverText()
        {
            // Name priority: the localized Piece name, then the Smelter's object name, then this
            // object's name, with "(Clone)" removed in the last two.
            string objectName = "";
            if (m_piece != null)
            {
                objectName = Localization.instance.Localize(m_piece.m_name);
            }
            else if (m_smelter != null)
            {
                objectName = m_smelter.name.Replace("(Clone)", "").Trim();
            }
            else
            {
                objectName = gameObject.name.Replace("(Clone)", "").Trim();
            }

            // Looked up on every call rather than cached in Awake, so a ward added after this
            // component woke is still seen.
            WardedPiece warded = GetComponentInParent<WardedPiece>();
            if (warded != null && warded.IsWarded())
            {
                return WardInfusionManager.GetWardedHoverText(warded, objectName);
            }
            else
            {
                // Unwarded - check if player has Ward Essence
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    Inventory inv = player.GetInventory();
                    if (inv != null)
                    {
                        bool hasEssence = false;
                        foreach (ItemDrop.ItemData item in inv.GetAllItems())
                        {
                            // An item counts as essence by its shared display name or by its drop
                            // prefab's name; either match is enough.
                            if (item.m_shared.m_name == "Ward Essence" || 
                                (item.m_dropPrefab != null && item.m_dropPrefab.name == "WardEssence"))
                            {
                                hasEssence = true;
                                break;
                            }
                        }
                        
                        if (hasEssence)
                        {
                            // The prompt only shows for unwarded objects and only while essence is
                            // in the inventory; with no player or no essence the bare name is
                            // returned.
                            return $"{objectName}\n[<color=yellow><b>Alt + E</b></color>] Infuse Ward";
                        }
                    }
                }
                
                return objectName;
            }
        }

        /// <summary>
        /// Unlike GetHoverText, this skips the Smelter and falls back straight to this object's
        /// name.
        /// </summary>
        public string GetHoverName()
        {
            if (m_piece != null)
            {
                return Localization.instance.Localize(m_piece.m_name);
            }
            return gameObject.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Returns at once on null. The root gets a copy when it has any collider. Each non-trigger
        /// collider below it gets one too, including inactive ones.
        /// </summary>
        public static void AddToPiece(GameObject pieceObj)
        {
            if (pieceObj == null) return;
            
            int added = 0;

            // Check if root has collider
            Collider rootCollider = pieceObj.GetComponent<Collider>();
            if (rootCollider != null && pieceObj.GetComponent<WardHoverable>() == null)
            {
                pieceObj.AddComponent<WardHoverable>();
                added++;
            }

            // Check all children with colliders
            Collider[] colliders = pieceObj.GetComponentsInChildren<Collider>(true);
            foreach (Collider col in colliders)
            {
                // Skip if already has component
                if (col.GetComponent<WardHoverable>() != null)
                {
                    continue;
                }

                // Skip trigger colliders - they can't be hovered
                if (col.isTrigger)
                {
                    continue;
                }
                
                col.gameObject.AddComponent<WardHoverable>();
                added++;
            }
            
            WardInfusionPlugin.Instance.Logger.LogInfo($"WardHoverable: Added {added} components to {pieceObj.name}");
        }
    }
}
