using System;
using System.Reflection;
using BriraVio.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace BriraVio.UI
{
    /// <summary>
    /// Pulse indicator drawn on the map. Positions at the given world position
    /// and animates an orange pulsing ring for up to 30s while the large map is open.
    /// </summary>
    public class TerritoryMapPulse : MonoBehaviour
    {
        /// <summary>
        /// Once this many seconds have passed, Update disposes the pulse whether or not the map is
        /// still open.
        /// </summary>
        private const float MaxDuration = 30f;        // Safety timeout
        private const float PulseFrequency = 1.5f;    // Pulses per second
        private const float BaseSizePixels = 48f;
        private const float MaxSizePixels = 92f;
        /// <summary>
        /// Never read in this class; cell conversion goes through GridUtils.WorldToVisualGrid
        /// instead.
        /// </summary>
        private const float CellSize = 500f;

        /// <summary>
        /// Only one pulse exists at a time; a new highlight destroys the previous one before
        /// creating its own.
        /// </summary>
        private static TerritoryMapPulse _active;

        /// <summary>
        /// Highlight on the map for the given territory. Converts the world
        /// position to its grid cell and forwards to HighlightTerritoryByGrid.
        /// </summary>
        public static void HighlightTerritory(Vector3 worldPos, string territoryName)
        {
            // GridUtils.WorldToVisualGrid matches what TerritoryPopup uses
            // (via GridUtils.GetTerritoryName).
            Vector2i playerGrid = GridUtils.WorldToVisualGrid(worldPos);

            // The same world position is used both to pick the border cell and as the map center
            // and ring position.
            HighlightTerritoryByGrid(playerGrid, worldPos, territoryName);
        }

        /// <summary>
        /// Sets the grid-border pulse (via MapGridOverlay.PulsingTerritory + PulseStartTime),
        /// opens the large map, centers it on the given world position and
        /// creates the pulsing ring overlay.
        /// </summary>
        public static void HighlightTerritoryByGrid(Vector2i grid, Vector3 mapCenterWorldPos, string territoryName)
        {
            Plugin.Log?.LogInfo($"[Pulse] HighlightTerritoryByGrid name='{territoryName}' grid=({grid.x},{grid.y}) center={mapCenterWorldPos}");
            var mm = Minimap.instance;
            // Without a minimap nothing is set, so the grid-border state is left as it was.
            if (mm == null) return;

            // ---- Grid-border pulse ----
            // Drives the grid cell border color via MapGridOverlay.
            try
            {
                // The pulse start time is taken from Time.time, so the overlay can time the border
                // animation from this moment.
                MapGridOverlay.PulsingTerritory = grid;
                MapGridOverlay.PulseStartTime = Time.time;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Pulse] Failed to set grid-border pulse: {ex.Message}");
            }

            // The map is switched to Large before centering, because Update only shows the ring
            // while the mode reads "Large".
            mm.SetMapMode(Minimap.MapMode.Large);

            // Center via reflection on the CenterMap(Vector3) method; fall back
            // to the m_mapCenter field only if the method is gone.
            try
            {
                var mmType = typeof(Minimap);
                var centerMethod = mmType.GetMethod("CenterMap",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (centerMethod != null)
                {
                    // The argument array holds a boxed Vector3, so this call only succeeds if
                    // CenterMap takes a single Vector3 parameter.
                    centerMethod.Invoke(mm, new object[] { mapCenterWorldPos });
                }
                else
                {
                    var centerField = mmType.GetField("m_mapCenter",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (centerField != null) centerField.SetValue(mm, mapCenterWorldPos);
                }
            }
            catch { /* centering is non-critical */ }

            if (_active != null)
            {
                // The overlay lives on the map canvas rather than on the pulse's host object, so
                // it has to be destroyed separately.
                UnityEngine.Object.Destroy(_active._overlayGO);
                UnityEngine.Object.Destroy(_active);
                _active = null;
            }

            // The host GameObject is not destroyed by Dispose, which only removes the component
            // and the overlay.
            var host = new GameObject("TerritoryMapPulse");
            var pulse = host.AddComponent<TerritoryMapPulse>();
            pulse._worldPos = mapCenterWorldPos;
            pulse._label = territoryName;
            pulse.CreateOverlay(mm);
            _active = pulse;

            MessageHud.instance?.ShowMessage(
                MessageHud.MessageType.Center,
                $"<color=#ffd700>Map location highlighted: {territoryName}</color>", 0, null);
        }

        // ---- Instance state ----
        private Vector3 _worldPos;
        private string _label;
        private float _elapsed;

        private GameObject _overlayGO;
        private RectTransform _overlayRect;
        private Image _overlayImage;

        private static Sprite _circleSprite;

        /// <summary>
        /// The ring is parented under the map UI so that its anchored position is measured in that
        /// container's local space.
        /// </summary>
        private void CreateOverlay(Minimap mm)
        {
            // Prefer the bigger container so pixels aren't clipped; fall back to Canvas root.
            Transform parent = FindLargeMapContainer(mm);
            if (parent == null)
            {
                var canvas = mm.gameObject.GetComponentInChildren<Canvas>(true);
                // If no Canvas is found, the ring goes under the Minimap transform, where it may
                // not render as UI.
                parent = canvas != null ? canvas.transform : mm.transform;
            }

            _overlayGO = new GameObject("DrataniaTerritoryPulse");
            _overlayGO.transform.SetParent(parent, false);

            _overlayRect = _overlayGO.AddComponent<RectTransform>();
            // Each frame Update overwrites this starting size, the position and the color.
            _overlayRect.sizeDelta = new Vector2(BaseSizePixels, BaseSizePixels);
            _overlayRect.anchorMin = new Vector2(0.5f, 0.5f);
            _overlayRect.anchorMax = new Vector2(0.5f, 0.5f);
            _overlayRect.pivot = new Vector2(0.5f, 0.5f);

            _overlayImage = _overlayGO.AddComponent<Image>();
            _overlayImage.sprite = GetCircleSprite();
            _overlayImage.color = new Color(1f, 0.65f, 0.15f, 0.85f);
            // Disabling raycasts keeps the ring from swallowing clicks meant for the map or its
            // pins.
            _overlayImage.raycastTarget = false;
        }

        private static Transform FindLargeMapContainer(Minimap mm)
        {
            var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            // Candidates are checked in this order and the first field holding a GameObject or
            // Component wins; TryWorldToMapUI must get the same result so the ring's position
            // matches its parent.
            string[] names = { "m_largeRoot", "m_mapLargeShader", "m_mapImageLarge", "m_pinRootLarge", "m_largeRootNonRotating" };
            foreach (var n in names)
            {
                var f = typeof(Minimap).GetField(n, flags);
                if (f == null) continue;
                var val = f.GetValue(mm);
                if (val is GameObject go) return go.transform;
                if (val is Transform t) return t;
                if (val is Component c) return c.transform;
            }
            return null;
        }

        /// <summary>
        /// Soft ring sprite with smooth edge falloff and no hard corners.
        /// Computes circular distance per pixel, Creates radial gradient.
        /// </summary>
        private static Sprite GetCircleSprite()
        {
            // The texture is built once and shared by every pulse for the life of the process;
            // HideAndDontSave keeps it across scene loads.
            if (_circleSprite != null) return _circleSprite;

            int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false)
            {
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            Vector2 center = new Vector2(size / 2f, size / 2f);
            // With size 128 the ring spans radii 46.08 to 61.44 pixels, a band about 15 pixels
            // wide.
            float maxRadius = size * 0.48f;
            float innerRadius = size * 0.36f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    float alpha = 0f;
                    
                    if (dist < maxRadius)
                    {
                        // t is 0 at the outer edge and reaches 1 at the inner radius; inside that
                        // radius it stays clamped at 1.
                        float t = Mathf.Clamp01((maxRadius - dist) / (maxRadius - innerRadius));
                        // Linear falloff towards both edges of the ring
                        float innerT = Mathf.Clamp01(1f - t);
                        // Alpha peaks mid-band: at t = 0.5 it is min(0.5, 0.5) * 2 = 1. Inside the
                        // inner radius t = 1 gives alpha 0, which makes the center hollow.
                        alpha = Mathf.Min(t, innerT) * 2f;
                        alpha = Mathf.Clamp01(alpha);
                    }
                    
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();

            _circleSprite = Sprite.Create(
                tex,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f));
            return _circleSprite;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            // The lifetime counts while the map is closed too, so reopening the map after 30 s
            // shows nothing.
            if (_elapsed >= MaxDuration) { Dispose(); return; }

            var mm = Minimap.instance;
            if (mm == null) return;

            // Show overlay only when the Minimap is in Large mode (map panel open),
            // hide otherwise.
            bool largeVisible = false;
            try
            {
                var modeField = typeof(Minimap).GetField("m_mode",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (modeField != null)
                {
                    var modeVal = modeField.GetValue(mm);
                    // The mode is compared by its enum name, so a renamed Large value would keep
                    // the ring hidden.
                    largeVisible = modeVal != null && modeVal.ToString() == "Large";
                }
            }
            catch { /* ignore reflection errors */ }

            if (!largeVisible)
            {
                if (_overlayGO != null) _overlayGO.SetActive(false);
                return;
            }

            if (_overlayGO != null && !_overlayGO.activeSelf) _overlayGO.SetActive(true);

            // Track world position
            if (TryWorldToMapUI(mm, _worldPos, out var uiPos))
            {
                // If conversion fails, the ring stays at its last position, or at the container
                // center the first time.
                _overlayRect.anchoredPosition = uiPos;
            }

            // Pulse animation - smooth sine wave between base and max size
            float t = (Mathf.Sin(_elapsed * PulseFrequency * 2 * Mathf.PI) * 0.5f) + 0.5f;
            float size = Mathf.Lerp(BaseSizePixels, MaxSizePixels, t);
            _overlayRect.sizeDelta = new Vector2(size, size);

            // Alpha pulse - fades in/out smoothly with size
            float alpha = Mathf.Lerp(0.45f, 0.95f, t);
            // Fade in at start and out before the timeout
            float opener = Mathf.Clamp01(_elapsed / 0.5f);       // 0-1 over first 0.5s
            // At 29 s closer is (30 - 29) / 2 = 0.5, which halves the alpha before the 30 s
            // dispose.
            float closer = Mathf.Clamp01((MaxDuration - _elapsed) / 2f);  // fade out 2s before end
            alpha *= Mathf.Min(opener, closer);
            if (_overlayImage != null) _overlayImage.color = new Color(1f, 0.65f, 0.15f, alpha);
        }

        /// <summary>
        /// Converts world position to map UI coordinates (local to overlay's parent).
        /// Uses reflection to access the private WorldToMapPoint method; returns
        /// false if it or the map container is unavailable.
        /// </summary>
        private static bool TryWorldToMapUI(Minimap mm, Vector3 world, out Vector2 uiPos)
        {
            // WorldToMapPoint's out floats come back through the args array after Invoke.
            uiPos = Vector2.zero;
            try
            {
                // Try accessing WorldToMapPoint via reflection
                var bf = BindingFlags.Instance | BindingFlags.NonPublic;
                var miWorldToMapPoint = typeof(Minimap).GetMethod("WorldToMapPoint", bf);
                if (miWorldToMapPoint != null)
                {
                    // WorldToMapPoint(Vector3 pos, out float x, out float y)
                    object[] args = { world, null, null };
                    miWorldToMapPoint.Invoke(mm, args);
                    float x = (float)args[1];
                    float y = (float)args[2];

                    // Remap from texture space to the visible (zoomed/panned) region of the large map image
                    var imgField = typeof(Minimap).GetField("m_mapImageLarge",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (imgField?.GetValue(mm) is RawImage img && img.uvRect.width != 0f && img.uvRect.height != 0f)
                    {
                        var uv = img.uvRect;
                        x = (x - uv.xMin) / uv.width;
                        y = (y - uv.yMin) / uv.height;
                    }

                    // Map point is 0..1 space, scale to map container rect size
                    var container = FindLargeMapContainer(mm);
                    if (container != null)
                    {
                        var containerRect = container as RectTransform ?? container.GetComponent<RectTransform>();
                        if (containerRect != null)
                        {
                            float w = containerRect.rect.width;
                            float h = containerRect.rect.height;
                            // Centered pivot (0.5, 0.5) - convert from 0..1 to -0.5..0.5, then scale
                            uiPos = new Vector2((x - 0.5f) * w, (y - 0.5f) * h);
                            return true;
                        }
                    }
                }
            }
            catch { /* conversion is non-critical */ }
            return false;
        }

        private void Dispose()
        {
            if (_overlayGO != null) UnityEngine.Object.Destroy(_overlayGO);
            // Only clears the static slot if no newer pulse has replaced this one.
            if (_active == this) _active = null;
            UnityEngine.Object.Destroy(this);
        }
    }
}
