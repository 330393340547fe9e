/*
 * Spawns a short-lived translucent figure at a world position that copies the local player's look,
 * plays an emote, fades in and out, then removes itself. GhostPhantomManager creates a GameObject,
 * adds GhostPhantom and calls Initialize, which resolves the emote name before Start runs. One
 * frame after Start the component builds either a clone of the player's "Visual" hierarchy or a
 * figure made of primitives, adds a point light and calls Show. Update then drives the alpha and
 * the light pulse until the countdown reaches zero and Hide tears the object down. The manager's
 * static field keeps at most one ghost alive, hiding the previous one before spawning another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// Ghostly player phantom that appears after message is read.
    /// Clones the local player's visual model and replaces its materials with translucent ghost materials.
    /// </summary>
    public class GhostPhantom : MonoBehaviour
    {
        /// <summary>
        /// Total lifetime in seconds; Initialize overwrites it. Update uses it to turn the
        /// remaining time back into elapsed time.
        /// </summary>
        private float _displayDuration = 5f;
        private float _fadeInTime = 0.5f;
        /// <summary>
        /// Seconds left before Hide is called; Show sets it to _displayDuration and Update counts
        /// it down.
        /// </summary>
        private float _currentTimer;
        /// <summary>
        /// Update does nothing while this is false, so no fading or countdown happens before Show
        /// or after Hide.
        /// </summary>
        private bool _isVisible;
        
        /// <summary>
        /// Set only on the clone path; it stays null for the primitive fallback, which makes
        /// EnsureRenderersEnabled skip its work.
        /// </summary>
        private GameObject _visualClone;
        private Animator _animator;
        /// <summary>
        /// Every renderer whose materials were replaced. UpdateAlpha recolours these, and Hide and
        /// OnDestroy destroy their materials.
        /// </summary>
        private List<Renderer> _renderers = new List<Renderer>();
        private Light _glowLight;
        /// <summary>
        /// Emote resolved in Initialize and played by Show after the model exists.
        /// </summary>
        private string _pendingEmote;
        private VikingMessage _message;
        
        // Ghost color - semi-transparent
        private static readonly Color GhostColor = new Color(0.85f, 0.9f, 1f, 0.7f);
        
        /// <summary>
        /// Must be called right after AddComponent, before Start runs on a later frame, so that the
        /// duration and emote are in place when Show reads them.
        /// </summary>
        public void Initialize(VikingMessage message, float duration = 5f)
        {
            _message = message;
            _displayDuration = duration;
            _pendingEmote = GetEmoteName(message.EmoteIndex);
            
            VikingMessagesPlugin.Log?.LogInfo($"GhostPhantom.Initialize: emote={_pendingEmote}, emoteIndex={message.EmoteIndex}");
        }
        
        /// <summary>
        /// The setup runs as a coroutine so it can wait one frame before touching the player.
        /// </summary>
        private void Start()
        {
            StartCoroutine(SetupGhostCoroutine());
        }
        
        private IEnumerator SetupGhostCoroutine()
        {
            // Gives Initialize time to run before the model is built.
            yield return null; // Wait one frame
            
            // With no local player there is nothing to copy, so the primitive figure is used. The
            // light and Show still follow on both paths.
            if (Player.m_localPlayer == null)
            {
                VikingMessagesPlugin.Log?.LogWarning("No local player for ghost clone");
                CreateFallbackGhost();
            }
            else
            {
                CreatePlayerClone();
            }
            
            CreateGlowLight();
            Show();
        }
        
        /// <summary>
        /// Copies the player's "Visual" child under this object and turns it into an inert,
        /// translucent copy. Any exception falls back to the primitive figure, so the ghost still
        /// appears.
        /// </summary>
        private void CreatePlayerClone()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Only the child named "Visual" is copied, not the whole player object, so no
                // player logic or physics from the root comes along.
                Transform originalVisual = player.transform.Find("Visual");
                
                if (originalVisual == null)
                {
                    VikingMessagesPlugin.Log?.LogWarning("Could not find Visual transform on player");
                    CreateFallbackGhost();
                    return;
                }
                
                // Clone just the visual part (this has the mesh AND its materials)
                _visualClone = UnityEngine.Object.Instantiate(originalVisual.gameObject, transform);
                // The local transform is reset so the copy sits exactly at the root that the
                // manager placed and turned.
                _visualClone.name = "GhostVisual";
                _visualClone.transform.localPosition = Vector3.zero;
                _visualClone.transform.localRotation = Quaternion.identity;
                _visualClone.transform.localScale = Vector3.one;
                
                // Find animator
                _animator = _visualClone.GetComponent<Animator>();
                // The animator may be on the cloned root or on a descendant. PlayEmoteDelayed
                // checks for null when neither has one.
                if (_animator == null)
                {
                    _animator = _visualClone.GetComponentInChildren<Animator>();
                }
                
                // Disable all scripts but keep components
                DisableComponents(_visualClone);
                
                // Force ALL renderers to be enabled (including attachment points that might be hidden)
                foreach (var renderer in _visualClone.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers are included even on inactive objects because of the true
                    // argument. Enabling them, and setting updateWhenOffscreen on skinned meshes,
                    // keeps the copy drawn while the animation moves it.
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                        // Set rendering mode to ensure visibility
                        if (renderer is SkinnedMeshRenderer smr)
                        {
                            smr.updateWhenOffscreen = true;
                        }
                    }
                }
                
                // Also enable all child GameObjects (attachment points, etc.)
                foreach (var child in _visualClone.GetComponentsInChildren<Transform>(true))
                {
                    // Activates every descendant, including ones hidden on the player, so the copy
                    // shows all the meshes its hierarchy holds.
                    if (child != null && child.gameObject != null)
                    {
                        child.gameObject.SetActive(true);
                    }
                }
                
                // Apply ghost effect to ALL materials (keep existing mesh structure)
                ApplyGhostMaterials(_visualClone);
                
                VikingMessagesPlugin.Log?.LogInfo($"Ghost clone created successfully with {_renderers.Count} renderers");
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to create player clone: {ex}");
                CreateFallbackGhost();
            }
        }
        
        /// <summary>
        /// Turns the copied hierarchy into a pure visual. Scripts are disabled and the network,
        /// sync and equipment components are destroyed, so the copy neither acts as the player nor
        /// syncs or rebuilds gear. Colliders, particles and audio are switched off. The Animator is
        /// not a MonoBehaviour, so it survives this step.
        /// </summary>
        private void DisableComponents(GameObject obj)
        {
            // Disable all scripts - but we'll keep renderers
            foreach (var mb in obj.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Disabling comes first because Destroy only takes effect at the end of the frame.
                // Until then the copied scripts would still run.
                if (mb != null && mb != this)
                {
                    mb.enabled = false;
                }
            }
            
            // Remove network components
            foreach (var zn in obj.GetComponentsInChildren<ZNetView>(true))
                if (zn != null) UnityEngine.Object.Destroy(zn);
                
            // ZNetView, ZSyncTransform and ZSyncAnimation are destroyed rather than disabled, so
            // the copy cannot take part in network syncing.
            foreach (var zs in obj.GetComponentsInChildren<ZSyncTransform>(true))
                if (zs != null) UnityEngine.Object.Destroy(zs);
                
            foreach (var zsa in obj.GetComponentsInChildren<ZSyncAnimation>(true))
                if (zsa != null) UnityEngine.Object.Destroy(zsa);
                
            // Remove VisEquipment so the cloned equipment meshes stay as they are
            foreach (var visEquip in obj.GetComponentsInChildren<VisEquipment>(true))
            {
                if (visEquip != null)
                {
                    UnityEngine.Object.Destroy(visEquip);
                }
            }
            
            // Disable colliders
            foreach (var col in obj.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = false;
                
            // Stop particles
            foreach (var ps in obj.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) ps.Stop();
                
            // Disable audio
            foreach (var aud in obj.GetComponentsInChildren<AudioSource>(true))
                if (aud != null) aud.enabled = false;
        }
        
        /// <summary>
        /// Gives each renderer a new array of ghost materials, one per original slot, so the
        /// submesh count stays the same.
        /// </summary>
        private void ApplyGhostMaterials(GameObject obj)
        {
            // Clearing first means a second call leaves no duplicate entries.
            _renderers.Clear();
            
            foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                _renderers.Add(renderer);
                
                // Create new ghost materials, keeping only the base texture of the originals
                var materials = new Material[renderer.sharedMaterials.Length];
                // Reads sharedMaterials so that no per-renderer copies of the player's own
                // materials are made. Only the main texture of each is kept.
                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                {
                    var ghostMat = CreateGhostMaterial(renderer.sharedMaterials[i]);
                    materials[i] = ghostMat;
                }
                // Assigning materials makes these ghost materials belong to this renderer alone,
                // which is why UpdateAlpha and Hide can change and destroy them per renderer.
                renderer.materials = materials;
            }
        }
        
        /// <summary>
        /// Builds a new alpha-blended, emissive material. It takes only the source's main texture;
        /// with a null source, as in the fallback, the result has no texture.
        /// </summary>
        private Material CreateGhostMaterial(Material sourceMat)
        {
            // Create a fresh material with simple shader
            Shader ghostShader = Shader.Find("Standard");
            // "Sprites/Default" is used only if the Standard shader cannot be found. The
            // Standard-specific properties set below then have no effect on that shader.
            if (ghostShader == null)
            {
                ghostShader = Shader.Find("Sprites/Default");
            }
            
            var ghostMat = new Material(ghostShader);
            
            // Copy base texture if it exists
            if (sourceMat != null && sourceMat.HasProperty("_MainTex"))
            {
                // Only _MainTex is copied, so normal maps, tint and other properties of the
                // original are dropped.
                ghostMat.mainTexture = sourceMat.mainTexture;
            }
            
            // Set up transparency
            ghostMat.color = GhostColor;
            // The Standard shader reads these blend, depth-write and keyword settings rather than
            // _Mode alone, so all of them are set together.
            ghostMat.SetFloat("_Mode", 3); // Transparent mode
            ghostMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            ghostMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With depth writes off, the translucent ghost does not hide objects behind it.
            ghostMat.SetInt("_ZWrite", 0);
            ghostMat.DisableKeyword("_ALPHATEST_ON");
            ghostMat.EnableKeyword("_ALPHABLEND_ON");
            ghostMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent queue, so the ghost is drawn after opaque geometry and
            // blends over it.
            ghostMat.renderQueue = 3000;
            
            // Make it glow/emissive
            ghostMat.EnableKeyword("_EMISSION");
            // The emission is fixed and does not follow the alpha, so the glow keeps the same
            // strength during fades.
            ghostMat.SetColor("_EmissionColor", new Color(0.3f, 0.4f, 0.5f));
            
            return ghostMat;
        }
        
        /// <summary>
        /// Builds a rough figure from a capsule body, a sphere head and two tilted capsule arms.
        /// Each primitive is parented to this object, its collider is removed, and it is added to
        /// _renderers so that the fading and cleanup cover it.
        /// </summary>
        private void CreateFallbackGhost()
        {
            VikingMessagesPlugin.Log?.LogInfo("Creating fallback ghost (primitive shapes)");
            
            // The source is null, so the material has the ghost colour and no texture.
            Material ghostMaterial = CreateGhostMaterial(null);
            
            // Body
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "GhostBody";
            body.transform.SetParent(transform);
            // The heights are local to the ghost root. The body centre sits at 1.0, and the head
            // at 1.85 sits above it.
            body.transform.localPosition = new Vector3(0, 1.0f, 0);
            body.transform.localScale = new Vector3(0.5f, 0.7f, 0.35f);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            Renderer bodyRenderer = body.GetComponent<Renderer>();
            bodyRenderer.material = ghostMaterial;
            _renderers.Add(bodyRenderer);
            
            // Head
            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "GhostHead";
            head.transform.SetParent(transform);
            head.transform.localPosition = new Vector3(0, 1.85f, 0);
            head.transform.localScale = new Vector3(0.35f, 0.35f, 0.35f);
            UnityEngine.Object.Destroy(head.GetComponent<Collider>());
            Renderer headRenderer = head.GetComponent<Renderer>();
            // The head and arms get their own Instantiate copies, so each renderer owns a separate
            // material that Hide can destroy on its own.
            headRenderer.material = UnityEngine.Object.Instantiate(ghostMaterial);
            _renderers.Add(headRenderer);
            
            // Left arm
            GameObject leftArm = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            leftArm.transform.SetParent(transform);
            leftArm.transform.localPosition = new Vector3(-0.4f, 1.2f, 0);
            // The arms are rolled 30 degrees around Z in opposite directions, so they spread away
            // from the body.
            leftArm.transform.localRotation = Quaternion.Euler(0, 0, 30);
            leftArm.transform.localScale = new Vector3(0.12f, 0.35f, 0.12f);
            UnityEngine.Object.Destroy(leftArm.GetComponent<Collider>());
            leftArm.GetComponent<Renderer>().material = UnityEngine.Object.Instantiate(ghostMaterial);
            _renderers.Add(leftArm.GetComponent<Renderer>());
            
            // Right arm
            GameObject rightArm = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            rightArm.transform.SetParent(transform);
            rightArm.transform.localPosition = new Vector3(0.4f, 1.2f, 0);
            rightArm.transform.localRotation = Quaternion.Euler(0, 0, -30);
            rightArm.transform.localScale = new Vector3(0.12f, 0.35f, 0.12f);
            UnityEngine.Object.Destroy(rightArm.GetComponent<Collider>());
            rightArm.GetComponent<Renderer>().material = UnityEngine.Object.Instantiate(ghostMaterial);
            _renderers.Add(rightArm.GetComponent<Renderer>());
        }
        
        /// <summary>
        /// Adds a shadowless point light at chest height. Update changes its intensity each frame.
        /// </summary>
        private void CreateGlowLight()
        {
            GameObject lightObj = new GameObject("GhostLight");
            lightObj.transform.SetParent(transform);
            lightObj.transform.localPosition = new Vector3(0, 1.2f, 0);
            
            _glowLight = lightObj.AddComponent<Light>();
            _glowLight.type = LightType.Point;
            _glowLight.color = new Color(0.7f, 0.8f, 1f);
            _glowLight.intensity = 0.8f;
            _glowLight.range = 3f;
            _glowLight.shadows = LightShadows.None;
        }
        
        /// <summary>
        /// Starts the display. It arms the countdown and the emote, and sets the alpha to 0 so the
        /// first frame is invisible before the fade-in.
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);
            _isVisible = true;
            // Resetting the timer means a second call starts the full fade cycle again.
            _currentTimer = _displayDuration;
            
            // Play pending emote after spawn
            if (!string.IsNullOrEmpty(_pendingEmote))
            {
                StartCoroutine(PlayEmoteDelayed(_pendingEmote));
            }
            
            UpdateAlpha(0);
        }
        
        /// <summary>
        /// Plays the emote by setting an animator trigger named "emote_" plus the lower-case emote
        /// name. For example, "Clap" becomes "emote_clap" and the default "wave" becomes
        /// "emote_wave".
        /// </summary>
        private IEnumerator PlayEmoteDelayed(string emoteName)
        {
            // Waits briefly after Show so the animator has started on the cloned model.
            yield return new WaitForSeconds(0.1f);
            
            // Try to play emote via animator
            if (_animator != null)
            {
                try
                {
                    // Ensure animator is enabled
                    _animator.enabled = true;
                    // The animator was not disabled by DisableComponents, but it is enabled here
                    // anyway. Its speed is set below 1, so the emote plays slower than normal.
                    _animator.speed = 0.7f;
                    
                    // Convert to lowercase for animator state names
                    // AvailableEmotes contains names like "Clap", "Victory", etc.
                    // Animator expects "emote_clap", "emote_victory", etc.
                    string triggerName = "emote_" + emoteName.ToLower();
                    
                    VikingMessagesPlugin.Log?.LogInfo($"Attempting to play emote trigger: {triggerName}");
                    _animator.SetTrigger(triggerName);
                }
                catch (Exception ex)
                {
                    VikingMessagesPlugin.Log?.LogWarning($"Failed to play emote {emoteName}: {ex.Message}");
                }
            }
            else
            {
                VikingMessagesPlugin.Log?.LogWarning("No animator available for ghost emote");
            }
        }
        
        /// <summary>
        /// Ends the ghost. Deactivating the object stops Update and its coroutines, the materials
        /// it created are destroyed, and the object is destroyed 0.1 seconds later.
        /// </summary>
        public void Hide()
        {
            _isVisible = false;
            gameObject.SetActive(false);
            
            // Cleanup materials
            foreach (var renderer in _renderers)
            {
                if (renderer != null)
                {
                    // These are the ghost materials assigned earlier, so destroying them frees
                    // only the copies this component made.
                    foreach (var mat in renderer.materials)
                    {
                        if (mat != null) UnityEngine.Object.Destroy(mat);
                    }
                }
            }
            
            UnityEngine.Object.Destroy(gameObject, 0.1f);
        }
        
        /// <summary>
        /// Each frame while visible, this counts down, keeps the renderers on, sets alpha and light
        /// intensity, and hides the ghost at zero.
        /// </summary>
        private void Update()
        {
            if (!_isVisible) return;
            
            _currentTimer -= Time.deltaTime;
            
            // Force renderers to stay enabled during animation
            // (animator might disable them)
            EnsureRenderersEnabled();
            
            // Calculate alpha
            float newAlpha;
            // Elapsed time is derived from the remaining time. With a duration of 5 and 4.7
            // seconds left, 0.3 seconds have passed.
            float elapsed = _displayDuration - _currentTimer;
            float fadeOutStart = 2f;
            
            // The fade-in is checked first, so it wins when the two ranges overlap. For example,
            // with a duration of 5, elapsed 0.25 gives 0.25 / 0.5 × 0.7 = 0.35. Between 0.5 and 3
            // seconds the alpha stays at 0.7.
            if (elapsed < _fadeInTime)
            {
                newAlpha = (elapsed / _fadeInTime) * 0.7f;
            }
            else if (_currentTimer < fadeOutStart)
            {
                // In the last 2 seconds the alpha falls linearly, for example 1 second left gives
                // 0.35. With a duration under 2.5 the fade-in hands over straight to this branch,
                // so the alpha drops below 0.7 at once.
                newAlpha = (_currentTimer / fadeOutStart) * 0.7f;
            }
            else
            {
                newAlpha = 0.7f;
            }
            
            UpdateAlpha(newAlpha);
            
            // Pulse glow
            if (_glowLight != null)
            {
                // Intensity swings between 0.4 and 0.8 with a period of about 2.1 seconds, from
                // the sine of 3 times the game time.
                _glowLight.intensity = 0.6f + Mathf.Sin(Time.time * 3f) * 0.2f;
            }
            
            // Disappear
            if (_currentTimer <= 0)
            {
                // Hide deactivates the object, so Update stops running after this frame.
                Hide();
            }
        }
        
        /// <summary>
        /// Runs every frame on the clone. It turns back on any renderer that was disabled and any
        /// inactive child that carries a renderer, so the ghost stays whole while the animator
        /// plays.
        /// </summary>
        private void EnsureRenderersEnabled()
        {
            if (_visualClone == null) return;
            
            // Keep all renderers enabled during animation
            foreach (var renderer in _visualClone.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && !renderer.enabled)
                {
                    renderer.enabled = true;
                }
            }
            
            // Also keep child objects enabled
            foreach (var child in _visualClone.GetComponentsInChildren<Transform>(true))
            {
                // Only the object's own active flag is checked, and only children with a renderer
                // are reactivated. Empty inactive children stay off.
                if (child != null && child.gameObject != null && !child.gameObject.activeSelf)
                {
                    // Only reactivate if it was our attachment point (has renderer)
                    if (child.GetComponent<Renderer>() != null || child.GetComponent<SkinnedMeshRenderer>() != null)
                    {
                        child.gameObject.SetActive(true);
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets the same colour on every ghost material, with only the alpha changing. The base
        /// tint stays the same throughout the fade.
        /// </summary>
        private void UpdateAlpha(float alpha)
        {
            // Start from the ghost color and only change its alpha
            Color ghostColor = GhostColor;
            ghostColor.a = alpha;
            
            foreach (var renderer in _renderers)
            {
                if (renderer == null) continue;
                
                foreach (var mat in renderer.materials)
                {
                    if (mat != null)
                    {
                        mat.color = ghostColor;
                    }
                }
            }
        }
        
        /// <summary>
        /// Maps the message's index to a name from MessageTemplates.AvailableEmotes. A null list, a
        /// negative index or an index past the end all give "wave".
        /// </summary>
        private string GetEmoteName(int emoteIndex)
        {
            // Use available emotes from MessageTemplates
            // This ensures proper emote names that match animator triggers
            var availableEmotes = MessageTemplates.AvailableEmotes;
            if (availableEmotes != null && emoteIndex >= 0 && emoteIndex < availableEmotes.Count)
            {
                return availableEmotes[emoteIndex];
            }
            return "wave"; // Default fallback
        }
        
        /// <summary>
        /// Destroys the ghost materials when the object is destroyed by any means, not only through
        /// Hide, and then clears the list.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var renderer in _renderers)
            {
                if (renderer != null)
                {
                    foreach (var mat in renderer.materials)
                    {
                        if (mat != null) UnityEngine.Object.Destroy(mat);
                    }
                }
            }
            _renderers.Clear();
        }
    }
    
    /// <summary>
    /// Manager for spawning ghost phantoms.
    /// </summary>
    public static class GhostPhantomManager
    {
        /// <summary>
        /// The one ghost the manager tracks. It is set to null whenever that ghost is hidden
        /// through the manager.
        /// </summary>
        private static GhostPhantom _currentGhost;
        
        /// <summary>
        /// Replaces any current ghost with a new one at the given pose. The ghost builds its model
        /// a frame later, in its own Start. Any failure while spawning is logged and swallowed, so
        /// callers never see an exception.
        /// </summary>
        public static void ShowGhost(Vector3 position, Quaternion rotation, VikingMessage message, float duration = 5f)
        {
            try
            {
                // Remove existing ghost
                if (_currentGhost != null)
                {
                    // Hide destroys the old ghost after a short delay, so it may stay briefly
                    // alongside the new one, but it is already inactive.
                    _currentGhost.Hide();
                    _currentGhost = null;
                }
                
                // Create ghost phantom
                GameObject ghostObj = new GameObject("VikingMessageGhost");
                ghostObj.transform.position = position;
                ghostObj.transform.rotation = rotation;
                
                // Initialize is called straight after AddComponent, so the message and duration
                // are set before Start runs.
                _currentGhost = ghostObj.AddComponent<GhostPhantom>();
                _currentGhost.Initialize(message, duration);
                
                VikingMessagesPlugin.Log?.LogInfo($"Ghost spawned at {position} with rotation {rotation.eulerAngles}");
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogError($"Failed to spawn ghost: {ex}");
            }
        }
        
        /// <summary>
        /// Does nothing when no ghost is tracked, so calling it more than once is harmless.
        /// </summary>
        public static void HideCurrentGhost()
        {
            if (_currentGhost != null)
            {
                _currentGhost.Hide();
                _currentGhost = null;
            }
        }
        
        /// <summary>
        /// Hides any active ghost through HideCurrentGhost.
        /// </summary>
        public static void Cleanup()
        {
            HideCurrentGhost();
        }
    }
}
