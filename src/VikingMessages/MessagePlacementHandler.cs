/*
 * Provides the two-second kneeling delay between using a Message Glyph and opening the message
 * creation UI. A lazily created singleton on its own persistent GameObject counts _placementTimer
 * down in Update. StartPlacement records a spot in front of the player, snapped to the ground when
 * a downward ray hits. FinishPlacement passes that spot and the player's yaw to MessageUIManager,
 * while CancelPlacement clears the flag so the UI is not opened.
 */
using UnityEngine;

namespace VikingMessages
{
    public class MessagePlacementHandler : MonoBehaviour
    {
        private static MessagePlacementHandler? _instance;
        
        public static MessagePlacementHandler Instance
        {
            get
            {
                // Unity's null check also treats a destroyed component as null, so first access,
                // or access after the object is gone, creates a new one and marks it
                // DontDestroyOnLoad so it survives scene loads.
                if (_instance == null)
                {
                    GameObject obj = new GameObject("MessagePlacementHandler");
                    _instance = obj.AddComponent<MessagePlacementHandler>();
                    DontDestroyOnLoad(obj);
                }
                return _instance;
            }
        }
        
        private bool _isPlacing = false;
        private float _placementTimer = 0f;
        private const float PlacementDuration = 2.0f;
        private Vector3 _placementPosition;
        private Quaternion _placementRotation;
        
        private void Update()
        {
            if (_isPlacing)
            {
                _placementTimer -= Time.deltaTime;
                
                if (_placementTimer <= 0f)
                {
                    FinishPlacement();
                }
            }
        }
        
        public void StartPlacement(Player player)
        {
            // A second call during a running placement is ignored, keeping the first spot and
            // timer.
            if (_isPlacing) return;
            
            _isPlacing = true;
            _placementTimer = PlacementDuration;
            
            // The spot is 1.5 units ahead, so a player at (0,0,0) facing +z gives (0,0,1.5) before
            // the ground snap.
            _placementPosition = player.transform.position + player.transform.forward * 1.5f;
            // Only the yaw is kept, so the placement rotation is level.
            _placementRotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            
            // The ray starts 5 units above the spot and reaches 10 units down, so it finds ground
            // up to 5 units above or below; on a miss the unsnapped point is kept.
            if (Physics.Raycast(_placementPosition + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 10f, LayerMask.GetMask("Default", "static_solid", "terrain")))
            {
                _placementPosition = hit.point;
            }
            
            player.StartEmote("kneel", true);
            player.Message(MessageHud.MessageType.Center, "Placing message...", 0, null);
            
            VikingMessagesPlugin.Log.LogInfo("Started message placement");
        }
        
        private void FinishPlacement()
        {
            _isPlacing = false;
            
            MessageUIManager.UI.ShowCreateUI(_placementPosition, _placementRotation);
            
            VikingMessagesPlugin.Log.LogInfo("Finished placement, opening UI");
        }
        
        public void CancelPlacement()
        {
            // With no placement running, this returns without showing a message.
            if (!_isPlacing) return;
            
            _isPlacing = false;
            
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Placement cancelled", 0, null);
            }
        }
        
        public bool IsPlacing => _isPlacing;
    }
}
