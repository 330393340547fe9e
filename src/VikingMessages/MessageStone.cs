/*
 * Keeps one VikingMessage on a placed stone and turns it into a pulsing light, hover text and two
 * interact actions. Initialize must be called with a message first. Until then Update does
 * nothing, the hover text is empty and Interact returns false. The reputation read at Initialize
 * sets the light's colour and base intensity once, and Update then scales that base by a sine
 * pulse every frame. On interact the stone asks MessageManagerAlt for the latest copy of the
 * message, falling back to its own. Holding Shift opens the rating window; otherwise it spawns a
 * ghost and shows the preview on the local player's screen.
 */
using Jotunn.Managers;
using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// Message stone runestone.
    /// Players can view message content and rate it.
    /// </summary>
    public class MessageStone : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Only Initialize assigns this. Every public property reads through it with a null
        /// fallback, so an uninitialized stone reports a null id, zeros and "Unknown" as author.
        /// </summary>
        private VikingMessage _message;
        /// <summary>
        /// Used as the base until UpdateVisuals picks a reputation-based value. Update multiplies
        /// it by the pulse factor.
        /// </summary>
        private float _baseIntensity = 1.5f;
        private bool _isInitialized;

        // Visual references
        private Light _glowLight;
        /// <summary>
        /// Grows without ever being reset. The sine in Update keeps the resulting intensity bounded
        /// however large the timer gets.
        /// </summary>
        private float _pulseTimer;

        public string MessageId => _message?.Id;
        public string Template => _message?.Template;
        public string Words => _message?.Words;
        public int EmoteIndex => _message?.EmoteIndex ?? 0;
        public int Reputation => _message?.Reputation ?? 0;
        public long AuthorId => _message?.AuthorId ?? 0;
        public string AuthorName => _message?.AuthorName ?? "Unknown";

        /// <summary>
        /// Caches the first Light on this object or its children. If there is none, both the pulse
        /// and the colour changes are skipped.
        /// </summary>
        private void Awake()
        {
            // Cache references
            _glowLight = GetComponentInChildren<Light>();
        }

        private void Update()
        {
            if (!_isInitialized) return;

            // Pulse light
            if (_glowLight != null)
            {
                // The timer advances 2 radians per second, so one full pulse lasts about 3.14
                // seconds.
                _pulseTimer += Time.deltaTime * 2f;
                // The factor swings between 0.75 and 1.25. For example, a base of 2.3 gives
                // intensities from 1.725 to 2.875.
                float pulse = 1f + Mathf.Sin(_pulseTimer) * 0.25f;
                _glowLight.intensity = _baseIntensity * pulse;
            }
        }

        /// <summary>
        /// The log line below dereferences message, so callers must pass a non-null message.
        /// </summary>
        public void Initialize(VikingMessage message)
        {
            _message = message;
            _isInitialized = true;

            // Update visual based on reputation
            UpdateVisuals();

            VikingMessagesPlugin.Log?.LogInfo($"MessageStone initialized: {message.Id} by {message.AuthorName}");
        }

        private void UpdateVisuals()
        {
            // With no light or no message, the colour and base intensity keep their previous
            // values.
            if (_glowLight == null || _message == null) return;

            // Change color based on reputation
            int reputation = _message.Reputation;
            // Order matters: > 5 is tested before > 0, and < -3 before < 0. So 6 gives gold at
            // 2.3, 3 gives blue at 1.73, -4 gives red at 0.58, -3 gives pink at 0.92, and 0 gives
            // the normal colour at 1.38.
            if (reputation > 5)
            {
                _glowLight.color = new Color(1f, 0.9f, 0.5f); // Gold - legendary
                _baseIntensity = 2.3f;
            }
            else if (reputation > 0)
            {
                _glowLight.color = new Color(0.8f, 0.9f, 1f); // Blue - reputable
                _baseIntensity = 1.73f;
            }
            else if (reputation < -3)
            {
                _glowLight.color = new Color(0.6f, 0.3f, 0.3f); // Red - controversial
                _baseIntensity = 0.58f;
            }
            else if (reputation < 0)
            {
                _glowLight.color = new Color(0.8f, 0.6f, 0.6f); // Pink - negative
                _baseIntensity = 0.92f;
            }
            else
            {
                _glowLight.color = new Color(0.7f, 0.85f, 1f); // Normal blue
                _baseIntensity = 1.38f;
            }

            // The range is the same at every reputation level.
            _glowLight.range = 4.4f; // 4f * 1.1
        }

        // Hoverable implementation
        public string GetHoverText()
        {
            // An uninitialized stone shows no hover text.
            if (_message == null) return "";

            string preview = MessageTemplates.FormatMessage(_message.Template, _message.Words);
            // Previews longer than 50 characters are cut to their first 47 plus "...", so they
            // come out at exactly 50. For example, a 60-character preview keeps characters 0 to
            // 46.
            string truncated = preview.Length > 50 ? preview.Substring(0, 47) + "..." : preview;

            // The reputation shown here comes from the stored message, which can be older than the
            // copy Interact fetches from the manager.
            return $"[<color=yellow><b>E</b></color>] View Player\n" +
                   $"[<color=yellow><b>Shift+E</b></color>] Rate Message\n" +
                   $"\"{truncated}\"\n" +
                   $"<color=#AAA>Reputation: {Reputation}</color>";
        }

        public string GetHoverName()
        {
            return "Message Stone";
        }

        // Interactable implementation
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, so keeping the key down does not repeat the action.
            if (hold) return false;
            if (_message == null) return false;

            // Always fetch latest reputation from manager — local _message can be stale after rating
            var fresh = MessageManagerAlt.GetMessage(MessageId);
            // Falls back to the stored message when the manager has no entry for this id.
            var msg = fresh ?? _message;

            string preview = MessageTemplates.FormatMessage(msg.Template, msg.Words);
            // Shift is read directly from the keyboard when the interaction happens; the alt
            // parameter is not consulted.
            bool isRateAction = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            if (isRateAction)
            {
                // Shift+E: open rating window
                MessageUIManager.ShowReadUI(MessageId, preview, msg.Reputation);
            }
            else
            {
                // E: ghost phantom + local notification only
                SpawnGhostPhantom(msg);
                // Shows the preview only on the local player's screen.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, preview);
            }

            // Both branches report the interaction as handled.
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using an item on the stone is always refused.
            return false;
        }
        private void SpawnGhostPhantom(VikingMessage message)
        {
            if (message == null) return;

            try
            {
                // Position: in front of stone, facing player
                Vector3 ghostPos = transform.position + transform.forward * 0.5f;
                // The message's look direction is used only when its squared length is above 0.01,
                // meaning a length above 0.1. Otherwise the ghost faces along the stone's forward
                // axis. The ghost sits 0.5 units in front of the stone.
                Quaternion ghostRot = Quaternion.LookRotation(
                    message.LookDirection.sqrMagnitude > 0.01f ? message.LookDirection : transform.forward,
                    Vector3.up
                );

                VikingMessagesPlugin.Log?.LogInfo($"Spawning ghost: emote={message.EmoteIndex}, lookDir={message.LookDirection}");

                // Use new GhostPhantomManager with emote support
                GhostPhantomManager.ShowGhost(ghostPos, ghostRot, message, 5f);
            }
            catch (System.Exception ex)
            {
                // Any exception from building the rotation or spawning the ghost is logged, so it
                // never escapes Interact.
                VikingMessagesPlugin.Log?.LogWarning($"Failed to spawn ghost: {ex.Message}");
            }
        }
    }
}
