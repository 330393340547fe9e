/*
 * Shows the name of the territory the player has just entered as a short on-screen banner. The
 * singleton component subscribes to ExplorationTracker's OnTileEntered and retries every frame
 * until the tracker exists. On each entry it resolves a display name and PvP flag from
 * TerritoryManager, or a name from GridUtils, and calls ShowTerritoryName. That method first tries
 * to reuse the HUD's own biome-name element through reflection and hides it later with a
 * coroutine. Only when that fails does it build its own TextMeshPro popup on a HUD canvas, which
 * Update fades in, holds and fades out over three seconds by driving a CanvasGroup's alpha.
 */
using BriraVio.Core;
using BriraVio.Data;
using BriraVio.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BriraVio.UI
{
    /// <summary>
    /// Territory notification popup that hooks into ExplorationTracker for ALL tiles
    /// </summary>
    public class TerritoryPopup : MonoBehaviour
    {
        /// <summary>
        /// Total time on screen in seconds, fades included; with 0.5 s fades, the text holds at
        /// full alpha from 0.5 s to 2.5 s.
        /// </summary>
        private const float DisplayDuration = 3f;
        private const float FadeInDuration = 0.5f;
        private const float FadeOutDuration = 0.5f;

        private GameObject _popupObject;
        private TextMeshProUGUI _territoryText;
        /// <summary>
        /// Stored uppercased; set by ShowTerritoryName and read by UpdatePopupText.
        /// </summary>
        private string _currentTerritoryName = "";
        private CanvasGroup _canvasGroup;
        private RectTransform _rectTransform;
        /// <summary>
        /// Seconds since the current popup started; reset on every new tile entry, so a new name
        /// restarts the fade-in.
        /// </summary>
        private float _displayTimer = 0f;
        /// <summary>
        /// True only while the custom popup is animating; while it is false, Update does nothing
        /// past the subscribe check.
        /// </summary>
        private bool _isShowing = false;
        /// <summary>
        /// Set once the handler is attached, so the retries from Update never attach it twice.
        /// </summary>
        private bool _subscribed = false;
        /// <summary>
        /// Set by OnTileEntered before each show and read by UpdatePopupText to pick red or gold.
        /// </summary>
        private bool _isPvPZone = false;

        // Decorative elements - using direct component assignments
        private Image _leftDecor;
        private Image _rightDecor;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; a second component destroys itself rather than
        /// replacing this one.
        /// </summary>
        public static TerritoryPopup Instance { get; private set; }

        private void Awake()
        {
            // Ensure singleton
            if (Instance != null && Instance != this)
            {
                // Destroys only this component, not its GameObject, so anything else on that
                // object survives.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            TrySubscribe();
        }

        private void TrySubscribe()
        {
            // If the tracker does not exist yet at Start, nothing is attached, and Update keeps
            // calling this until it does.
            if (_subscribed) return;
            // Subscribe to exploration tracker - will show popup for ALL tile entries
            if (ExplorationTracker.Instance != null)
            {
                ExplorationTracker.Instance.OnTileEntered += OnTileEntered;
                _subscribed = true;
                Plugin.Log.LogInfo("TerritoryPopup subscribed to ExplorationTracker (all tiles)");
            }
        }

        private void Update()
        {

            if (!_subscribed)
            {
                TrySubscribe();
            }

            if (!_isShowing) return;

            _displayTimer += Time.deltaTime;

            // Fade in
            if (_displayTimer < FadeInDuration)
            {
                // At 0.25 s, t is 0.5 and SmoothStep gives alpha 0.5; the curve eases at both ends
                // instead of rising linearly.
                float t = _displayTimer / FadeInDuration;
                SetAlpha(Mathf.SmoothStep(0f, 1f, t));
            }
            // Fade out
            else if (_displayTimer > DisplayDuration - FadeOutDuration)
            {
                // At 2.75 s the fade has run for 0.25 s, so t is 0.5 and alpha drops to 0.5; at 3
                // s it reaches 0 and the popup is hidden.
                float fadeProgress = _displayTimer - (DisplayDuration - FadeOutDuration);
                float t = fadeProgress / FadeOutDuration;
                SetAlpha(Mathf.SmoothStep(1f, 0f, t));
                if (_displayTimer >= DisplayDuration)
                {
                    HidePopup();
                }
            }
            // Hold
            else
            {
                SetAlpha(1f);
            }
        }

        private void OnTileEntered(Vector2i tile, bool wasExplored)
        {
            // Show territory name popup for every new tile entry
            var territory = TerritoryManager.Instance?.GetTerritory(tile);
            // When no territory is registered for the tile, the name comes from the tile
            // coordinates, so unclaimed tiles still get a banner.
            string name = territory != null ? territory.DisplayName : GridUtils.GetTerritoryName(tile);
            
            // Check if PvP enabled and set red color for border
            if (territory != null && territory.IsPvPEnabled)
            {
                _isPvPZone = true;
            }
            else
            {
                // Tiles without a territory count as non-PvP.
                _isPvPZone = false;
            }

            ShowTerritoryName(name);
        }

        public void ShowTerritoryName(string territoryName)
        {
            // A null or empty name shows nothing and leaves any running popup as it is.
            if (string.IsNullOrEmpty(territoryName)) return;

            _currentTerritoryName = territoryName.ToUpperInvariant();
            _displayTimer = 0f;
            _isShowing = true;

            // Try native Valheim biome display as primary method
            if (TryUseNativeBiomeDisplay(_currentTerritoryName))
            {
                // The custom popup is not animated on this path; the coroutine started by
                // TryUseNativeBiomeDisplay hides the native element instead.
                _isShowing = false; // Native display handles it
                return;
            }

            // Create UI element if needed
            EnsurePopupCreated();

            // Check if creation succeeded
            if (_popupObject == null || _territoryText == null)
            {
                // Creation fails when no TMP font or canvas is found; EnsurePopupCreated then
                // returns without building anything, so it is tried again on the next call.
                _isShowing = false;
                Plugin.Log.LogWarning("Territory popup could not be created - skipping display");
                return;
            }

            // Update text and show
            UpdatePopupText();
            // Visibility comes from Update, which sets the alpha from the timer that was just
            // reset to 0.
            _popupObject.SetActive(true);

            Plugin.Log.LogDebug($"Showing territory popup: {territoryName}");
        }
        /// <summary>
        /// Try to use Valheim's native biome display system
        /// </summary>
        private bool TryUseNativeBiomeDisplay(string territoryName)
        {
            if (Hud.instance == null)
            {
                Plugin.Log.LogDebug("TryUseNativeBiomeDisplay: Hud.instance is null");
                return false;
            }

            try
            {
                // Find m_biome GameObject and m_biomeName TMP_Text in Hud instance
                var biomeField = typeof(Hud).GetField("m_biome", BindingFlags.NonPublic | BindingFlags.Instance);
                // The HUD object and its text must both be found by these private field names; any
                // missing piece returns false, so the caller builds its own popup.
                var biomeNameField = typeof(Hud).GetField("m_biomeName", BindingFlags.NonPublic | BindingFlags.Instance);

                if (biomeField == null)
                {
                    Plugin.Log.LogDebug("TryUseNativeBiomeDisplay: m_biome field not found");
                    return false;
                }

                if (biomeNameField == null)
                {
                    Plugin.Log.LogDebug("TryUseNativeBiomeDisplay: m_biomeName field not found");
                    return false;
                }

                var biomeObject = biomeField.GetValue(Hud.instance) as GameObject;
                var biomeName = biomeNameField.GetValue(Hud.instance) as TextMeshProUGUI;

                if (biomeObject == null)
                {
                    Plugin.Log.LogDebug("TryUseNativeBiomeDisplay: biomeObject is null");
                    return false;
                }

                if (biomeName == null)
                {
                    Plugin.Log.LogDebug("TryUseNativeBiomeDisplay: biomeName is null");
                    return false;
                }

                // Show the native biome display
                biomeName.text = territoryName;
                biomeObject.SetActive(true);

                // Auto-hide after duration
                StartCoroutine(HideBiomeAfterDelay(biomeObject, DisplayDuration));

                Plugin.Log.LogInfo($"Showing territory via native biome display: {territoryName}");
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Native biome display failed: {ex.Message}");
                return false;
            }
        }

        private System.Collections.IEnumerator HideBiomeAfterDelay(GameObject biomeObject, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Unity's null test is also true for a destroyed object, so a HUD torn down during the
            // wait is skipped.
            if (biomeObject != null)
            {
                biomeObject.SetActive(false);
            }
        }

        private void EnsurePopupCreated()
        {
            // Built once and reused; later calls only change its text and color.
            if (_popupObject != null) return;

            // Find a valid font first
            TMP_FontAsset font = FindValidFont();
            // The font is checked before anything is created, so a failure leaves no half-built
            // objects behind.
            if (font == null)
            {
                Plugin.Log.LogWarning("No TMP font available for territory popup - skipping creation");
                return;
            }

            // Find a valid canvas to parent our popup
            Canvas parentCanvas = FindUICanvas();
            if (parentCanvas == null)
            {
                Plugin.Log.LogWarning("Could not find UI canvas for territory popup");
                return;
            }

            // Create main popup container
            _popupObject = new GameObject("TerritoryPopup");
            _popupObject.transform.SetParent(parentCanvas.transform, false);

            // Set up rect transform - position below health bar area (around y=0.7)
            _rectTransform = _popupObject.AddComponent<RectTransform>();
            // Both anchors at one point make the 600 by 100 rect a fixed size, centered
            // horizontally and 70% of the way up the parent canvas.
            _rectTransform.anchorMin = new Vector2(0.5f, 0.7f);
            _rectTransform.anchorMax = new Vector2(0.5f, 0.7f);
            _rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _rectTransform.anchoredPosition = Vector2.zero;
            _rectTransform.sizeDelta = new Vector2(600, 100);

            // Add canvas group for fading
            _canvasGroup = _popupObject.AddComponent<CanvasGroup>();
            // Starts transparent so nothing flashes before Update's fade-in sets the alpha.
            _canvasGroup.alpha = 0f;

            // Create main text
            GameObject textObject = new GameObject("TerritoryText");
            textObject.transform.SetParent(_popupObject.transform, false);

            RectTransform textRectTransform = textObject.AddComponent<RectTransform>();
            // Anchors stretched to the whole parent, with zero offsets, make the text fill the 600
            // by 100 box.
            textRectTransform.anchorMin = Vector2.zero;
            textRectTransform.anchorMax = Vector2.one;
            textRectTransform.offsetMin = Vector2.zero;
            textRectTransform.offsetMax = Vector2.zero;

            _territoryText = textObject.AddComponent<TextMeshProUGUI>();

            // Style the text with Valheim's Norse theme
            _territoryText.font = font;
            _territoryText.alignment = TextAlignmentOptions.Center;
            _territoryText.fontSize = 32;
            _territoryText.fontStyle = FontStyles.Bold;
            _territoryText.color = new Color(1f, 0.85f, 0.4f); // Golden color
            _territoryText.outlineWidth = 0.2f;
            _territoryText.outlineColor = new Color32(20, 15, 10, 200); // Dark outline

            CreateDecorativeLines();

            // Hide by default
            _popupObject.SetActive(false);

            Plugin.Log.LogInfo("Territory popup UI created");
        }
        /// <summary>
        /// Find a valid TMP font asset that can render text, preferably Valheim-style
        /// </summary>
        private TMP_FontAsset FindValidFont()
        {
            try
            {
                // First, try to get font from Valheim's existing UI elements
                if (Hud.instance != null)
                {
                    // Reuses the font of the HUD's biome-name text so the popup matches the game's
                    // own lettering.
                    var nameField = typeof(Hud).GetField("m_biomeName", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (nameField != null)
                    {
                        var existingName = nameField.GetValue(Hud.instance) as TextMeshProUGUI;
                        if (existingName != null && existingName.font != null)
                        {
                            Plugin.Log.LogDebug($"Using font from Hud.m_biomeName: {existingName.font.name}");
                            return existingName.font;
                        }
                    }
                }

                // Find any TMP font asset in scene - prefer norse/valheim fonts
                var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (var f in fonts)
                {
                    if (f != null && !string.IsNullOrEmpty(f.name))
                    {
                        // Lowercasing makes the name match regardless of case.
                        string name = f.name.ToLower();
                        if (name.Contains("norse") || name.Contains("valheim") || name.Contains("averia"))
                        {
                            Plugin.Log.LogDebug($"Using Valheim-style font: {f.name}");
                            return f;
                        }
                    }
                }

                // Fallback to any TMP font
                foreach (var f in fonts)
                {
                    // If no name matched, the first non-null font is accepted.
                    if (f != null)
                    {
                        Plugin.Log.LogDebug($"Using fallback font: {f.name}");
                        return f;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Error finding font: {ex.Message}");
            }

            // Also reached after an exception, so the caller treats a lookup error like having no
            // font.
            return null;
        }
        /// <summary>
        /// Hook for decorative line elements around the text; currently draws nothing
        /// </summary>
        private void CreateDecorativeLines()
        {
            // Decorative lines disabled to prevent floating yellow arrows
        }

        private void UpdatePopupText()
        {
            if (_territoryText != null)
            {
                _territoryText.text = _currentTerritoryName; // Already uppercased in ShowTerritoryName

                // Color based on PvP status
                if (_isPvPZone)
                {
                    // The color is set again on every show, so a red PvP banner turns back to gold
                    // on the next normal tile.
                    _territoryText.color = new Color(1f, 0.3f, 0.3f); // Red for PvP
                }
                else
                {
                    _territoryText.color = new Color(1f, 0.85f, 0.4f); // Gold for normal
                }
            }
        }

        private void SetAlpha(float alpha)
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = alpha;
            }
        }

        private void HidePopup()
        {
            // Clearing the flag stops Update's timer work until the next ShowTerritoryName.
            _isShowing = false;
            if (_popupObject != null)
            {
                _popupObject.SetActive(false);
            }
        }

        private Canvas FindUICanvas()
        {
            // Try to find Hud's canvas first
            if (Hud.instance != null)
            {
                // GetComponentInParent searches the HUD's own object and then its parents, so the
                // popup goes on the canvas the HUD draws on.
                var canvas = Hud.instance.GetComponentInParent<Canvas>();
                if (canvas != null) return canvas;
            }

            // Find any ScreenSpaceOverlay canvas
            var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            foreach (var canvas in canvases)
            {
                // Only ScreenSpaceOverlay canvases are taken, since they draw over the view
                // without needing a camera.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    return canvas;
                }
            }

            return null;
        }

        private void OnDestroy()
        {
            // Unsubscribe from events
            if (ExplorationTracker.Instance != null)
            {
                // Removes the handler added by TrySubscribe; if the tracker is already gone, there
                // is nothing to detach.
                ExplorationTracker.Instance.OnTileEntered -= OnTileEntered;
            }

            // Destroy popup
            if (_popupObject != null)
            {
                UnityEngine.Object.Destroy(_popupObject);
            }
            // Clears the singleton only if it points at this component, so destroying a duplicate
            // leaves the real instance registered.
            if (Instance == this) Instance = null;
        }
    }
}
