using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BriraVio.Data;
using BriraVio.Utils;
using BriraVio.Core;
using BriraVio.Network;
using RenriVan.Episode3.Unions;           // TerritoryUnionMap
using RenriVan.Episode3.Territory;        // UnionInfluence

namespace BriraVio.UI
{
    /// <summary>
    /// Displays ALL Voronoi region borders on the Minimap's detailed map view.
    /// </summary>
    public class MapGridOverlay : MonoBehaviour
    {
        public static MapGridOverlay Instance { get; private set; }

        // ===== STATE =====
        private Vector2i? _selectedCell = null;
        private bool _showClaimPanel = false;
        private Vector2 _claimPanelScroll = Vector2.zero;
        private Texture2D _pixelTex;
        private bool _stylesInit = false;

        // ===== STYLES =====
        private GUIStyle _panelStyle, _headerStyle, _labelStyle, _buttonStyle, _closeButtonStyle;
        private GUIStyle _tooltipTitleStyle, _tooltipDetailStyle;
        private GUIStyle _haulQtyStyle;

        // ===== MOUSE STATE =====
        private Vector2 _mouseDownPos;
        private bool _isDragging = false;
        private int _closeCooldown = 0;
        /// <summary>
        /// Cleared by OnGUI once PulseDuration has passed since PulseStartTime.
        /// </summary>
        public static Vector2i? PulsingTerritory;  // tour-completion highlight target
        /// <summary>
        /// Compared against Time.time, so it must be set from that same clock.
        /// </summary>
        public static float PulseStartTime;
        public const float PulseDuration = 30f;     // seconds

        // ===== HOVER STATE =====
        private Vector2i? _stableHoveredCell = null;
        private int _hoverStableFrames = 0;
        private int _frameSkip = 0;
        private Vector2i? _lastLookupResult = null;
        private float _hoverAlpha = 0f;
        private Vector2i? _hoveredTerritory = null;

        // ===== CLAIM STATE =====
        private bool _claimPending;
        private int _pendingClaimCost;
        private string _pendingClaimName;
        private bool _claimSubscribed;
        private Coroutine _claimTimeoutCo;

        // ===== REGION BORDER CACHE =====
        private Vector2i? _cachedHighlightRegion = null;
        private Texture2D _highlightTex = null;
        private float _lastZoom = -1f;
        private Rect _highlightWorldBounds;

        // ===== ALL-REGION RENDERING =====
        private List<Vector2i> _allRegions;
        private const float TerritoryMaxRadius = 10500f;

        // ===== UNION INFLUENCE RENDERING =====
        // One bitmap over the whole map. Recomputed a couple of times a second
        // rather than per frame.
        private const int BorderTexSize = 1024;
        private Texture2D _borderTex;
        private float _influenceCheckTimer;
        /// <summary>
        /// int.MinValue means no raster has been built yet. ExploreAllBorders resets the field to
        /// this value so the next timed check rebuilds.
        /// </summary>
        private int _lastInfluenceRevision = int.MinValue;

        private bool _hasZones;                       // set once the first raster is written

        // Circular clip of the border texture (centre and squared radius, in tex px).
        private float _clipCx;
        private float _clipCy;
        private float _clipR2;

        // ===== VERTEX CACHE =====
        // The highlighted region's border is computed once in world space; the
        // screen projection is redone only when the map's pan or zoom changes.
        private List<Vector2> _cachedBorderWorldPoints = new List<Vector2>();
        private List<Vector2> _cachedScreenPoints = new List<Vector2>();
        private float _lastMapPanX = float.MinValue, _lastMapPanY = float.MinValue;
        private float _lastMapZoom = float.MinValue;

        #region Lifecycle

        // Player-placed radius cap. Falls back to the TerritoryMaxRadius
        // constant when the LandlordConfig value is missing.
        private float WorldRadius
            => LandlordConfig.WorldRadius?.Value ?? TerritoryMaxRadius;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Only this component is removed, not its GameObject, and the first instance stays
                // the one kept in Instance.
                Destroy(this);
                return;
            }
            Instance = this;
            Plugin.Log.LogInfo("Map overlay initialized (Voronoi mode)");
        }

        private void Update()
        {
            // Leaving the large map drops the panel, the selection and any drag in progress, so
            // reopening the map starts clean.
            if (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
            {
                _showClaimPanel = false;
                _selectedCell = null;
                _isDragging = false;
                return;
            }

            // Counts Update frames. ClosePanel sets 10, and a right-button release is ignored
            // until it runs out.
            if (_closeCooldown > 0) _closeCooldown--;

            // Remember where the right button went down; a release without a
            // drag opens the panel for the cell under the mouse.
            if (Input.GetMouseButtonDown(1))
            {
                _mouseDownPos = Input.mousePosition;
                _isDragging = false;
            }
            // More than 10 px of travel while held marks the gesture as a drag, and the release
            // that ends it does not open the panel.
            if (Input.GetMouseButton(1) && Vector2.Distance(_mouseDownPos, (Vector2)Input.mousePosition) > 10f)
            {
                _isDragging = true;
            }
            if (!_isDragging && Input.GetMouseButtonUp(1) && _closeCooldown == 0)
            {
                var hit = GetCellUnderMouse();
                if (hit.HasValue && HasInfoAt(hit.Value))
                {
                    _selectedCell = hit;
                    _showClaimPanel = true;
                    _claimPanelScroll = Vector2.zero;
                    // Ask the server what's been hauled from this region's slice.
                    try { LandlordRPC.Instance?.RequestHaulSlice(hit.Value.x, hit.Value.y); } catch { }
                }
            }
        }

        private void ClosePanel()
        {
            _showClaimPanel = false;
            _selectedCell = null;
            _closeCooldown = 10;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the RPC event no longer holds a handler on a destroyed component.
            if (_claimSubscribed && LandlordRPC.Instance != null)
                LandlordRPC.Instance.OnClaimResultReceived -= HandleClaimResult;
            _claimSubscribed = false;
        }

        // ===== COORDINATE CONVERSIONS =====

        /// <summary>
        /// Convert a world position to a map texture point (0-1 UV coords).
        /// Uses the same formula as Minimap.WorldToMapPoint.
        /// </summary>
        private Vector2 WorldToMapPoint(Vector3 worldPos)
        {
            float textureSize = Minimap.instance.m_textureSize;
            float pixelSize = Minimap.instance.m_pixelSize;
            // Maps world metres to 0-1 map UV with the world origin at the centre. For example,
            // with a texture size of 2048 and a pixel size of 12, x = 1200 m gives (100 + 1024) /
            // 2048 ≈ 0.549.
            float mx = (worldPos.x / pixelSize + textureSize / 2f) / textureSize;
            float my = (worldPos.z / pixelSize + textureSize / 2f) / textureSize;
            return new Vector2(mx, my);
        }

        /// <summary>
        /// Convert a map texture point (0-1 UV coords) back to world position.
        /// Uses the same formula as Minimap.ScreenToWorldPoint.
        /// </summary>
        private Vector3 MapPointToWorld(Vector2 mapPoint)
        {
            float textureSize = Minimap.instance.m_textureSize;
            float pixelSize = Minimap.instance.m_pixelSize;
            // Exact inverse of WorldToMapPoint. For example, 0.549 gives (1124 - 1024) * 12 = 1200
            // m.
            float worldX = (mapPoint.x * textureSize - textureSize / 2f) * pixelSize;
            float worldZ = (mapPoint.y * textureSize - textureSize / 2f) * pixelSize;
            return new Vector3(worldX, 0f, worldZ);
        }

        /// <summary>
        /// Project a world (x, z) position onto the large map panel.
        ///
        /// Convert world position to screen coordinates using the large map RawImage.
        /// screenY is flipped (0 = top) to match GUI coordinates.
        /// Returns null if the position is outside the visible panel.
        /// </summary>
        private Vector2? WorldToScreenGUI(float worldX, float worldZ)
        {
            if (Minimap.instance == null) return null;

            var mapImage = Minimap.instance.m_mapImageLarge;
            if (mapImage == null) return null;

            var rt = mapImage.GetComponent<RectTransform>();
            Rect uv = mapImage.uvRect;

            // Convert world → map texture UV (normalized 0-1)
            Vector2 mapUV = WorldToMapPoint(new Vector3(worldX, 0, worldZ));

            // Account for pan/zoom via the UV rect.
            // uvRect.x/y = offset (pan), uvRect.width/height = zoom scale.
            float localU = (mapUV.x - uv.x) / uv.width;
            // uvRect is the window of the map texture that is visible. For example, uv.x = 0.4 and
            // width = 0.2 put map UV 0.5 at the panel's horizontal centre (localU 0.5).
            float localV = (mapUV.y - uv.y) / uv.height;

            // Reject if outside the visible UV rect by more than a small margin
            // (so border edges that straddle the panel edge still get drawn).
            if (localU < -0.1f || localU > 1.1f || localV < -0.1f || localV > 1.1f) return null;

            // Get actual screen pixel bounds from the RawImage's world corners
            // GetWorldCorners: [0]=bottom-left, [1]=top-left, [2]=top-right, [3]=bottom-right
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // corners[0] = bottom-left (minScreenX, minScreenY in Unity world space)
            // corners[2] = top-right   (maxScreenX, maxScreenY in Unity world space)
            float screenX = Mathf.Lerp(corners[0].x, corners[2].x, localU);
            float screenYUnity = Mathf.Lerp(corners[0].y, corners[2].y, localV);

            // Flip Y to GUI space (0 = top of screen)
            float screenGuiY = Screen.height - screenYUnity;

            return new Vector2(screenX, screenGuiY);
        }

        /// <summary>
        /// Project a GUI-space (screen px, y=0 top) onto world X/Z, using
        /// the same corner/UV maths as WorldToScreenGUI run in reverse. Returns
        /// null if the point is outside the large map panel.
        /// </summary>
        private Vector3? ScreenGUIToWorld(Vector2 guiPos)
        {
            if (Minimap.instance == null) return null;
            var mapImage = Minimap.instance.m_mapImageLarge;
            if (mapImage == null) return null;

            var rt = mapImage.GetComponent<RectTransform>();
            Rect uv = mapImage.uvRect;

            float px = guiPos.x;
            // Input and world corners use y up, while the argument arrives in GUI space, so it is
            // flipped back before the comparison.
            float py = Screen.height - guiPos.y;   // match WorldToScreenGUI's Y flip

            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            // Reject points outside the panel, same early-out style as WorldToScreenGUI.
            if (px < corners[0].x || px > corners[2].x ||
                py < corners[0].y || py > corners[2].y) return null;

            // Screen px → local UV within the panel (0-1).
            float localU = (px - corners[0].x) / (corners[2].x - corners[0].x);
            float localV = (py - corners[0].y) / (corners[2].y - corners[0].y);

            // localUV → map texture UV, accounting for pan/zoom (inverse of
            // "localU = (mapUV.x - uv.x) / uv.width").
            float mapUU = uv.x + localU * uv.width;
            // Inverse of WorldToScreenGUI's pan/zoom step. For example, localU 0.5 with uv.x 0.4
            // and width 0.2 gives map UV 0.5.
            float mapUV_y = uv.y + localV * uv.height;
            Vector2 mapUV = new Vector2(mapUU, mapUV_y);

            return MapPointToWorld(mapUV);
        }

        /// <summary>
        /// Convert a world position to a Voronoi region ID via spatial lookup.
        /// </summary>
        private Vector2i WorldToGridCell(Vector3 worldPos)
        {
            return VoronoiGrid.Instance.GetRegion(worldPos);
        }

        /// <summary>
        /// True if the spot under the mouse would actually tell the player
        /// something - a neutral hub, a union zone or a claimed territory.
        /// </summary>
        private bool HasInfoAt(Vector2i cell)
        {
            // Reads the current mouse position rather than the cell argument, so the answer
            // matches what is at the cursor.
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Vector3? world = ScreenGUIToWorld(mp);
            return world.HasValue && HasInfoAtWorld(world.Value);
        }

        /// <summary>
        /// Info lookup keyed straight off the world position, so the answer
        /// matches what is actually at the cursor.
        /// </summary>
        private bool HasInfoAtWorld(Vector3 world)
        {
            try
            {
                // Order matters: the neutral hub is checked first, then union zones, and only then
                // claimed territory.
                if (UnionInfluence.IsNeutral(world)) return true;
                if (UnionInfluence.ZoneAt(world) != null) return true;
                Vector2i cell = VoronoiGrid.Instance.GetRegion(world);
                return TerritoryManager.Instance?.GetTerritory(cell) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Convert mouse position to Voronoi region ID.
        /// </summary>
        private Vector2i? GetCellUnderMouse()
        {
            Vector2 mouseGUI = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Vector3? world = ScreenGUIToWorld(mouseGUI);
            if (world == null) return null;
            float r = Mathf.Sqrt(world.Value.x * world.Value.x + world.Value.z * world.Value.z);
            // Points beyond ClampRadius from the world origin lie outside the drawn circle and
            // count as no cell, so they get no hover or click.
            if (r > ClampRadius) return null;
            return WorldToGridCell(world.Value);
        }

        #endregion

        #region Rendering

        private void OnGUI()
        {
            if (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large) return;

            // GUI.skin can only be read inside OnGUI, which is why the styles are built here and
            // not in Awake.
            InitStyles();

            // Draw the zone/border texture over the large map
            DrawAllRegionBorders();

            // The cell lookup only runs every third frame; the hovered cell is
            // switched only after it has differed for a few lookups, so the
            // tooltip doesn't flicker.
            _frameSkip++;
            // OnGUI runs once per GUI event, several times per rendered frame, so this counts
            // events and not frames. The cell lookup reuses its last result in between.
            if (_frameSkip >= 3)
            {
                _frameSkip = 0;
                _lastLookupResult = GetCellUnderMouse();
            }
            Vector2i? hit = _lastLookupResult;
            if (hit.HasValue)
            {
                if (!(_stableHoveredCell.HasValue && _stableHoveredCell.Value.x == hit.Value.x && _stableHoveredCell.Value.y == hit.Value.y))
                {
                    _hoverStableFrames++;
                    // A new cell takes over only after it has differed from the stable cell on
                    // four consecutive OnGUI calls. A call that matches the stable cell resets the
                    // count.
                    if (_hoverStableFrames > 3)
                    {
                        _stableHoveredCell = hit;
                        _hoverStableFrames = 0;
                    }
                }
                else
                {
                    _hoverStableFrames = 0;
                }

                // Until a stable cell exists, the raw lookup is used so the first tooltip shows at
                // once.
                Vector2i hover = _stableHoveredCell ?? hit.Value;
                if (!_hoveredTerritory.HasValue || _hoveredTerritory.Value.x != hover.x || _hoveredTerritory.Value.y != hover.y)
                {
                    _hoveredTerritory = hover;
                    _hoverAlpha = 0f;
                }
                // Advanced only on Repaint so the extra Layout and input events do not speed it
                // up. At 5 per second it goes from 0 to 1 in 0.2 s.
                if (Event.current != null && Event.current.type == EventType.Repaint) _hoverAlpha = Mathf.MoveTowards(_hoverAlpha, 1f, 5f * Time.deltaTime);

                if (HasInfoAt(hover)) DrawCellTooltip(hover);
            }
            else
            {
                _stableHoveredCell = null;
                _hoverStableFrames = 0;
                _hoveredTerritory = null;
            }

            // Tour-completion pulse with a short ease in and out. Cleared when elapsed.
            if (PulsingTerritory.HasValue)
            {
                float elapsed = Time.time - PulseStartTime;
                if (elapsed >= PulseDuration)
                {
                    PulsingTerritory = null;
                }
                else
                {
                    const float PulseHz = 1.5f;
                    const float EaseIn  = 0.5f;
                    const float EaseOut = 2.0f;
                    // The wave runs 0..1 at 1.5 Hz, a period of about 0.67 s. The fades reach full
                    // strength after 0.5 s and fall away over the last 2 s. For example, at 0.25
                    // s, wave ≈ 0.85, fadeIn = 0.5 and alpha ≈ 0.93 * 0.5 ≈ 0.47.
                    float wave = Mathf.Sin(elapsed * PulseHz * 2f * Mathf.PI) * 0.5f + 0.5f;
                    float fadeIn  = Mathf.Clamp01(elapsed / EaseIn);
                    float fadeOut = Mathf.Clamp01((PulseDuration - elapsed) / EaseOut);
                    float alpha = Mathf.Lerp(0.55f, 1.0f, wave) * Mathf.Min(fadeIn, fadeOut);
                    // Two-tone: cyan-magenta cycle, alpha between 55% and 100%.
                    Color c = Color.Lerp(new Color(0.2f, 0.85f, 1.0f, 1f), new Color(1.0f, 0.3f, 0.95f, 1f), wave);
                    c.a = alpha;
                    DrawRegionBorder(PulsingTerritory.Value, c);
                    Color soft = c; soft.a *= 0.4f;
                    DrawRegionBorder(PulsingTerritory.Value, soft);
                }
            }

            // Draw claim panel LAST so it appears on top of everything else.
            // Defensive: any GUI exception in DrawClaimPanel must NOT propagate up
            // to Minimap.UpdateMap, which would otherwise close the map entirely.
            if (_showClaimPanel && _selectedCell.HasValue)
            {
                try { DrawClaimPanel(_selectedCell.Value); }
                catch { _stylesInit = false; }      // force a fresh style init next frame
            }
        }

        private void InitStyles()
        {
            // If the cached textures were lost, force a re-init.
            if (_stylesInit && (_pixelTex == null || _panelStyle?.normal?.background == null))
                _stylesInit = false;

            if (_stylesInit) return;

            // Create a 1x1 white pixel texture - the primitive every panel,
            // bar and border is drawn with.
            _pixelTex = new Texture2D(1, 1);
            _pixelTex.SetPixel(0, 0, Color.white);
            _pixelTex.Apply();

            _panelStyle = new GUIStyle(GUI.skin.box);
            _panelStyle.normal.background = MakeTex(2, 2, new Color(0.07f, 0.05f, 0.03f, 0.98f));
            _panelStyle.padding = new RectOffset(18, 18, 14, 14);

            // Header: bold gold, centered
            _headerStyle = new GUIStyle(GUI.skin.label);
            _headerStyle.fontSize = 22;
            _headerStyle.fontStyle = FontStyle.Bold;
            _headerStyle.normal.textColor = new Color(1f, 0.84f, 0.36f);
            _headerStyle.alignment = TextAnchor.MiddleCenter;
            _headerStyle.richText = true;

            // Body: ivory parchment tone that pops against the wood
            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.fontSize = 15;
            _labelStyle.normal.textColor = new Color(0.92f, 0.88f, 0.74f);
            _labelStyle.richText = true;
            _labelStyle.wordWrap = true;

            // Quantity badge on the haul icons, bottom-right aligned
            _haulQtyStyle = new GUIStyle(GUI.skin.label);
            _haulQtyStyle.fontSize = 12;
            _haulQtyStyle.fontStyle = FontStyle.Bold;
            _haulQtyStyle.alignment = TextAnchor.LowerRight;
            _haulQtyStyle.richText = true;
            _haulQtyStyle.padding = new RectOffset(0, 2, 0, 0);

            // Primary action button
            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.fontSize = 14;
            _buttonStyle.normal.textColor = Color.white;
            _buttonStyle.padding = new RectOffset(10, 10, 6, 6);

            // Close (X) button
            _closeButtonStyle = new GUIStyle(GUI.skin.button);
            _closeButtonStyle.fontSize = 16;
            _closeButtonStyle.fontStyle = FontStyle.Bold;
            _closeButtonStyle.normal.textColor = Color.white;

            // ===== LIVE TOOLTIP STYLES =====
            // Hover preview - smaller than the popup but still readable
            _tooltipTitleStyle = new GUIStyle(GUI.skin.label);
            _tooltipTitleStyle.fontSize = 16;
            _tooltipTitleStyle.fontStyle = FontStyle.Bold;
            _tooltipTitleStyle.normal.textColor = new Color(1f, 0.84f, 0.36f);
            _tooltipTitleStyle.richText = true;

            _tooltipDetailStyle = new GUIStyle(GUI.skin.label);
            _tooltipDetailStyle.fontSize = 13;
            _tooltipDetailStyle.normal.textColor = new Color(0.92f, 0.88f, 0.74f);
            _tooltipDetailStyle.richText = true;

            _stylesInit = true;
        }

        private Texture2D MakeTex(int width, int height, Color col)
        {
            Color[] pix = new Color[width * height];
            for (int i = 0; i < pix.Length; i++) pix[i] = col;
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }

        /// <summary>
        /// Draw a fixed-pixel-size center marker for a Voronoi region.
        /// </summary>
        private void DrawRegionMarker(Vector2i regionId, Color color, float size)
        {
            Vector3 center = VoronoiGrid.Instance.GetRegionCenter(regionId);
            Vector2? screenPos = WorldToScreenGUI(center.x, center.z);
            if (!screenPos.HasValue) return;

            GUI.color = color;
            float half = size / 2f;
            GUI.DrawTexture(new Rect(screenPos.Value.x - half, screenPos.Value.y - half, size, size), _pixelTex);
            GUI.color = Color.white;
        }

        // Half-extent of the map texture in world units (pixelSize x textureSize / 2).
        // Territory must not expand past this or it out-runs the map.
        private float MapHalfExtent
            => Minimap.instance != null
                ? Minimap.instance.m_pixelSize * Minimap.instance.m_textureSize * 0.5f
                : WorldRadius;

        // Single source of truth for the rendered radius. Capped by BOTH the
        // player's WorldRadius setting AND the actual map extent so the
        // border never out-runs the map.
        private float ClampRadius
            => Mathf.Min(Mathf.Min(WorldRadius, MapHalfExtent), TerritoryMaxRadius);

        // Enumerates the Voronoi regions that lie within ClampRadius by sampling
        // a lattice, once per session.
        private void EnsureRegionList()
        {
            // The list is built once, with the ClampRadius in force at the first call, and is not
            // rebuilt afterwards. Without a VoronoiGrid it stays null, and CountExploredRegions
            // returns 0.
            if (_allRegions != null || VoronoiGrid.Instance == null) return;
            _allRegions = new List<Vector2i>();
            var seen = new HashSet<long>();
            // ClampRadius is the smallest of WorldRadius, the map half extent and 10500 m. For
            // example, a setting of 12000 with a half extent of 2048 * 12 / 2 = 12288 gives 10500.
            float clampR = ClampRadius;
            // 26 steps per side gives a lattice of about 53 by 53 points. About 2200 of them fall
            // inside the circle, and each inside point is one region lookup.
            float step = clampR / 26f;
            for (float lx = -clampR; lx <= clampR; lx += step)
                for (float lz = -clampR; lz <= clampR; lz += step)
                {
                    if (lx * lx + lz * lz > clampR * clampR) continue;
                    Vector2i rid = VoronoiGrid.Instance.GetRegion(new Vector3(lx, 0f, lz));
                    // Packs the region id into one 64-bit key: x fills the high 32 bits and y the
                    // low 32. The cast to uint zero-extends a negative y, so it cannot spill ones
                    // into x's half. For example, x = 1, y = -1 gives 0x00000001_FFFFFFFF rather
                    // than a value that collides with other ids.
                    long key = ((long)rid.x << 32) ^ (uint)rid.y;
                    if (seen.Add(key)) _allRegions.Add(rid);
                }
        }

        /// <summary>
        /// Rebuild the influence texture from the current zones and claims.
        ///
        /// This runs on a timer, not per frame: at most every half second, and
        /// only when the zone revision or the set of claimed territories changed.
        /// </summary>
        private void BuildInfluenceTexture()
        {
            _influenceCheckTimer += Time.deltaTime;

            // Throttle: between rebuild checks at least half a second of frame time must
            // accumulate. The very first call always builds, because _borderTex is still null
            // then.
            if (_borderTex != null && _influenceCheckTimer < 0.5f) return;
            _influenceCheckTimer = 0f;

            int rev = UnionInfluence.Revision;

            // Claimed territories are part of the picture, so they feed the revision too.
            var terr = TerritoryManager.Instance?.Data?.Territories;
            if (terr != null)
            {
                // The claim set is folded into the zone revision, so a new, lost or moved claim
                // triggers a rebuild even when UnionInfluence.Revision is unchanged. XOR of each
                // position's hash does not depend on dictionary order, and the int arithmetic
                // relies on C#'s default unchecked wrap-around.
                rev = rev * 31 + terr.Count;
                foreach (var t in terr.Values)
                    rev ^= (t.GridPosition.x * 73856093) ^ (t.GridPosition.y * 19349663);
            }

            // The revision matches the last raster, so the existing texture is still current and
            // nothing is recomputed.
            if (_borderTex != null && rev == _lastInfluenceRevision) return;
            _lastInfluenceRevision = rev;
            RasterizeZones();
        }

        // ----- Influence rasterizer ---------------------------------------------
        //
        // Layers, each stamped over the previous, clipped to the circular map:
        //   1. territory field    - a faint fill of every owned cell
        //   2. frontier cells     - solid fill of cells that border other land
        //   3. claimed territories - outline of each claimed Voronoi region
        //   4. town disc          - around VoronoiGrid.SpawnCenter, stamped last

        private void RasterizeZones()
        {
            if (_borderTex == null)
            {
                _borderTex = new Texture2D(BorderTexSize, BorderTexSize, TextureFormat.RGBA32, false);
                _borderTex.wrapMode = TextureWrapMode.Clamp;
                _borderTex.filterMode = FilterMode.Bilinear;
            }

            _clipCx = BorderTexSize * 0.5f;
            _clipCy = BorderTexSize * 0.5f;
            // The clip circle sits 1.5% inside the texture's inscribed circle. With 1024 px that
            // is a radius of about 504.3 px, r² ≈ 254,340, so stamps stop just short of the map's
            // round edge.
            float r = BorderTexSize * 0.5f * 0.985f;
            _clipR2 = r * r;

            IReadOnlyDictionary<long, UnionType> cells = UnionInfluence.OwnedCells;
            // A fresh buffer is built every time, so pixels outside every layer stay fully
            // transparent. Each layer overwrites the one before it and does not blend with it.
            Color32[] px = new Color32[BorderTexSize * BorderTexSize];

            // ---- 1. territory field: a faint wash of the union's own colour
            //         over the land it holds.
            foreach (var kv in cells)
            {
                Color c = UnionColor(kv.Value);
                // Alpha 56 of 255 is about 22%, a faint wash. Layer 2 restamps edge cells at 235
                // (about 92%), so only the frontier reads as solid.
                FillCell(px, kv.Key, new Color32((byte)(c.r * 255f), (byte)(c.g * 255f),
                                                 (byte)(c.b * 255f), 56));
            }

            // ---- 2. frontier cells: cells whose neighbour on any of the four
            //         sides belongs to someone else (or nobody) are filled
            //         almost opaque, which draws the zone's edge.
            foreach (var kv in cells)
            {
                if (!IsFrontierCell(kv.Key, kv.Value)) continue;
                Color c = UnionColor(kv.Value);
                FillCell(px, kv.Key, new Color32((byte)(c.r * 255f), (byte)(c.g * 255f),
                                                 (byte)(c.b * 255f), 235));
            }

            // ---- 3. claimed territories: the contour of each claimed region,
            //         traced as a closed line in its border colour.
            var territories = TerritoryManager.Instance?.Data?.Territories;
            if (territories != null)
            {
                foreach (var t in territories.Values)
                {
                    if (t == null) continue;
                    // 72 rays gives one contour point every 5 degrees. Consecutive points are
                    // joined below, and the modulo closes the last point back to the first.
                    List<Vector2> contour = ComputeBorderWorldPoints(t.GridPosition, 72);
                    if (contour == null || contour.Count < 2) continue;
                    Color bc = BorderColorFor(t.GridPosition);
                    Color32 line = new Color32(
                        (byte)(bc.r * 255f), (byte)(bc.g * 255f), (byte)(bc.b * 255f), 235);
                    for (int i = 0; i < contour.Count; i++)
                    {
                        Vector2 a = WorldToTexPixel(contour[i]);
                        Vector2 b = WorldToTexPixel(contour[(i + 1) % contour.Count]);
                        PlotLine(px, a, b, line);
                    }
                }
            }

            // ---- 4. TOWN CORE: Midgard's disc, stamped last.
            DrawMidgardDisc(px);

            _hasZones = true;

            // Buffer row 0 goes to the bottom row of the texture, and map UV y also grows with
            // world z. The raster therefore lines up with the map without a vertical flip.
            _borderTex.SetPixels32(px);
            _borderTex.Apply(false);
        }

        /// <summary>
        /// Colour of a union, read off its own def so what you see on the map is
        /// the same colour the client uses elsewhere.
        /// </summary>
        private static Color UnionColor(UnionType u)
        {
            var def = UnionRegistry.Get(u);
            return def != null ? def.Color : new Color(0.7f, 0.7f, 0.7f);
        }

        /// <summary>
        /// True when any of the four neighbours of <paramref name="key"/> is
        /// someone else's land (or unclaimed), i.e. the cell lies on the zone's edge.
        /// </summary>
        private static bool IsFrontierCell(long key, UnionType mine)
        {
            int cx = UnionInfluence.KeyX(key), cy = UnionInfluence.KeyY(key);
            return Neighbour(cx + 1, cy) != mine
                || Neighbour(cx - 1, cy) != mine
                || Neighbour(cx, cy + 1) != mine
                || Neighbour(cx, cy - 1) != mine;
        }

        /// <summary>
        /// Owner of an adjacent cell, as recorded by the influence field.
        /// </summary>
        private static UnionType Neighbour(int cx, int cy)
            => UnionInfluence.OwnerOfCell(UnionInfluence.Key(cx, cy));

        /// <summary>
        /// Fill the 32 m cell <paramref name="key"/> with a solid colour.
        /// </summary>
        private void FillCell(Color32[] buf, long key, Color32 col)
        {
            int cx = UnionInfluence.KeyX(key);
            int cy = UnionInfluence.KeyY(key);
            // Influence cells are 32 m squares starting at cx*32. Min/max below handles negative
            // cells, and corners may project in either order. For example, with a texture size of
            // 2048 and a pixel size of 12 the map spans 24,576 m, so one of the 1024 border pixels
            // covers 24 m and a cell spans about 1.3 px.
            Vector2 lo = WorldToTexPixel(new Vector2(cx * 32f, cy * 32f));
            Vector2 hi = WorldToTexPixel(new Vector2((cx + 1) * 32f, (cy + 1) * 32f));

            int iMinX = Mathf.FloorToInt(Mathf.Min(lo.x, hi.x));
            int iMaxX = Mathf.CeilToInt(Mathf.Max(lo.x, hi.x));
            int iMinY = Mathf.FloorToInt(Mathf.Min(lo.y, hi.y));
            int iMaxY = Mathf.CeilToInt(Mathf.Max(lo.y, hi.y));
            // A cell smaller than one texture pixel would otherwise cover an empty range; this
            // keeps at least one pixel.
            if (iMaxX <= iMinX) iMaxX = iMinX + 1;
            if (iMaxY <= iMinY) iMaxY = iMinY + 1;

            for (int y = iMinY; y < iMaxY; y++)
            {
                for (int x = iMinX; x < iMaxX; x++)
                {
                    if (x < 0 || x >= BorderTexSize || y < 0 || y >= BorderTexSize) continue;
                    float dx = x - _clipCx;
                    float dy = y - _clipCy;
                    // Pixels outside the circular map are skipped, so fills never paint past the
                    // round border.
                    if (dx * dx + dy * dy > _clipR2) continue;
                    buf[y * BorderTexSize + x] = col;
                }
            }
        }

        // ----- Town-core circle -----------------------------------

        /// <summary>
        /// Paint Midgard's town-core disc: a translucent blue body with a brighter
        /// rim, centered on VoronoiGrid.SpawnCenter with a radius of
        /// LandlordConfig.SpawnProtectionRadius (1000 m when unset).
        /// </summary>
        private void DrawMidgardDisc(Color32[] buf)
        {
            if (VoronoiGrid.Instance == null) return;
            Vector2 center  = VoronoiGrid.Instance.SpawnCenter;
            float   townRadius = LandlordConfig.SpawnProtectionRadius?.Value ?? 1000f;

            Color32 disc = new Color32( 90, 165, 235,  46);
            Color32 brim = new Color32(140, 205, 255, 225);

            // SpawnCenter is a Vector2 whose y is passed on as the world z coordinate.
            Vector2 pCenter = WorldToTexPixel(new Vector2(center.x, center.y));
            Vector2 pEdge   = WorldToTexPixel(new Vector2(center.x + townRadius, center.y));
            // Radius in texture pixels is measured along x only, which assumes equal scale on both
            // axes. At 24 m per pixel, 1000 m gives about 41.7 px. A disc under one pixel is not
            // drawn.
            float rPx = Mathf.Abs(pEdge.x - pCenter.x);
            if (rPx < 1f) return;

            int minX = Mathf.FloorToInt(pCenter.x - rPx);
            int maxX = Mathf.CeilToInt (pCenter.x + rPx);
            int minY = Mathf.FloorToInt(pCenter.y - rPx);
            int maxY = Mathf.CeilToInt (pCenter.y + rPx);
            // Pixels within 1.5 px of the disc's outer edge get the bright rim colour; everything
            // inside that takes the translucent body colour.
            float rEdge = rPx - 1.5f;
            float rEdge2 = rEdge * rEdge, rPx2 = rPx * rPx;

            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                if (x < 0 || x >= BorderTexSize || y < 0 || y >= BorderTexSize) continue;
                float cx = x - _clipCx, cy = y - _clipCy;
                if (cx*cx + cy*cy > _clipR2) continue;
                float dx = x - pCenter.x, dy = y - pCenter.y;
                float r2 = dx*dx + dy*dy;
                if (r2 > rPx2) continue;
                buf[y * BorderTexSize + x] = (r2 >= rEdge2) ? brim : disc;
            }
        }

        /// <summary>
        /// world (x, z) > this texture's 0..1 UV > texture pixel coords (0..BorderTexSize).
        /// </summary>
        private Vector2 WorldToTexPixel(Vector2 world)
        {
            Vector2 uv = WorldToMapPoint(new Vector3(world.x, 0, world.y));
            return new Vector2(uv.x * BorderTexSize, uv.y * BorderTexSize);
        }

        /// <summary>
        /// Line between two texture pixels, stamped with a 2x2 brush at each
        /// step and clipped to the circular map.
        /// </summary>
        private void PlotLine(Color32[] buf, Vector2 a, Vector2 b, Color32 col)
        {
            // One sample per texture pixel of segment length. Two coincident points still yield
            // one sample and do not divide by zero.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b));
            if (steps <= 0) steps = 1;
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, (float)i / steps);
                int px = Mathf.RoundToInt(p.x), py = Mathf.RoundToInt(p.y);
                float dx = px - _clipCx, dy = py - _clipCy;
                if (dx * dx + dy * dy > _clipR2) continue;
                // The 2x2 brush covers offsets -1..0, so the stroke sits up and left of each
                // sample. The clip test above uses the sample point only.
                for (int oy = -1; oy <= 0; oy++)
                    for (int ox = -1; ox <= 0; ox++)
                    {
                        int tx = px + ox, ty = py + oy;
                        if (tx >= 0 && tx < BorderTexSize && ty >= 0 && ty < BorderTexSize)
                            buf[ty * BorderTexSize + tx] = col;
                    }
            }
        }

        #endregion

        /// <summary>How many of the generated regions the player has actually discovered.</summary>
        private int CountExploredRegions()
        {
            if (_allRegions == null) return 0;
            int n = 0;
            for (int i = 0; i < _allRegions.Count; i++)
                if (IsRegionExplored(_allRegions[i])) n++;
            return n;
        }

        /// <summary>
        /// Reveal the whole minimap and mark every region within the rendered
        /// radius as explored, in one step.
        /// </summary>
        public void ExploreAllBorders()
        {
            EnsureRegionList();

            // 1. Clear the minimap fog.
            if (Minimap.instance != null)
            {
                try { Minimap.instance.ExploreAll(); }
                catch { }
            }

            // 2. The exploration tracker: mark each region explored.
            var tracker = ExplorationTracker.Instance;
            if (tracker != null && _allRegions != null)
            {
                for (int i = 0; i < _allRegions.Count; i++)
                {
                    // Regions are marked by their id, the tile the tracker records for a player
                    // anywhere in the region and the one IsRegionExplored checks.
                    tracker.MarkTileExplored(_allRegions[i]);
                }
            }

            // Force the border texture to be rebuilt on the next check.
            _lastInfluenceRevision = int.MinValue;
        }

        #region Geometry Helpers

        /// <summary>
        /// Compute the contour (world space) of a Voronoi region by casting rays
        /// from its center and bisecting where each ray leaves the region.
        /// </summary>
        private List<Vector2> ComputeBorderWorldPoints(Vector2i regionId, int rayCount)
        {
            var points = new List<Vector2>();
            Vector3 center = VoronoiGrid.Instance.GetRegionCenter(regionId);

            // Find approximate region radius by sampling.
            float approxRadius = VoronoiGrid.Instance.GetApproximateRegionRadius(regionId) * 4f;
            if (approxRadius < 2000f) approxRadius = 2000f;

            float angleStep = Mathf.PI * 2f / rayCount;
            for (int i = 0; i < rayCount; i++)
            {
                float angle = i * angleStep;
                float dirX = Mathf.Cos(angle);
                float dirZ = Mathf.Sin(angle);

                // March out in 40 m steps.
                float searchStart = 40f;
                float searchEnd = approxRadius;

                float lastGood = searchEnd;
                // Samples every 40 m. The first sample outside the region marks the crossing, and
                // the sample before it was still inside.
                for (float t = searchStart; t < searchEnd; t += searchStart)
                {
                    float checkX = center.x + dirX * t;
                    float checkZ = center.z + dirZ * t;
                    Vector2i check = VoronoiGrid.Instance.GetRegion(new Vector3(checkX, 0, checkZ));
                    if (check.x != regionId.x || check.y != regionId.y)
                    {
                        // Overshoot - back off to the last sample, then refine.
                        float lo = t - searchStart;
                        float hi = t;
                        // 4-iteration bisection.
                        for (int refine = 0; refine < 4; refine++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            float midX = center.x + dirX * mid;
                            float midZ = center.z + dirZ * mid;
                            Vector2i midCheck = VoronoiGrid.Instance.GetRegion(new Vector3(midX, 0, midZ));
                            if (midCheck.x == regionId.x && midCheck.y == regionId.y)
                                lo = mid;
                            else
                                hi = mid;
                        }
                        lastGood = (lo + hi) * 0.5f;
                        break;
                    }
                }

                float contourX = center.x + dirX * lastGood;
                float contourZ = center.z + dirZ * lastGood;

                // Radius clamp so no point escapes the drawable area.
                float maxRadius = ClampRadius;
                float rr = Mathf.Sqrt(contourX * contourX + contourZ * contourZ);
                // Pulls the point back along the line to the world origin, onto the ClampRadius
                // circle. For example, (12000, 0) with a 10500 cap becomes (10500, 0).
                if (rr > maxRadius)
                {
                    contourX = contourX * maxRadius / rr;
                    contourZ = contourZ * maxRadius / rr;
                }

                points.Add(new Vector2(contourX, contourZ));
            }

            return points;
        }

        /// <summary>True if this region has been explored (the tracker's tiles are region ids).</summary>
        private bool IsRegionExplored(Vector2i id)
        {
            var tracker = ExplorationTracker.Instance;
            if (tracker == null) return false;
            return tracker.IsTileExplored(id);
        }

        // Border-line colour for a region: white for the spawn zone, gold for
        // Midgard, otherwise the colour of the union the region belongs to.
        private Color BorderColorFor(Vector2i id)
        {
            if (VoronoiGrid.Instance.IsSpawnZone(id))
                return new Color(0.95f, 0.95f, 0.95f, 0.85f);
            if (VoronoiGrid.Instance.IsMidgard(id))
                return new Color(0.91f, 0.76f, 0.48f, 0.85f); // #e8c27a

            Color c = TerritoryUnionMap.ColorFor(id);
            return new Color(c.r, c.g, c.b, 0.95f);
        }

        #endregion

        #region OnGUI Drawing

        /// <summary>
        /// Draw the influence/border texture over the large map, following its pan and zoom.
        /// </summary>
        private void DrawAllRegionBorders()
        {
            var mapImage = Minimap.instance?.m_mapImageLarge;
            if (VoronoiGrid.Instance == null || mapImage == null) return;

            BuildInfluenceTexture();
            if (_borderTex == null || !_hasZones) return;

            Vector3[] corners = new Vector3[4];
            mapImage.rectTransform.GetWorldCorners(corners);
            float screenX = corners[0].x;
            // corners[1] is the top-left corner; flipping its y gives the top edge of the panel in
            // GUI space.
            float screenY = Screen.height - corners[1].y;
            float panelW = corners[2].x - corners[0].x;
            float panelH = corners[1].y - corners[0].y;
            Rect drawRect = new Rect(screenX, screenY, panelW, panelH);

            GUI.color = Color.white;
            // Passing the map's own uvRect as texture coordinates crops the full-map border
            // texture to the window the map shows, so pans and zooms stay in step. The border
            // texture uses the same WorldToMapPoint mapping.
            GUI.DrawTextureWithTexCoords(drawRect, _borderTex, mapImage.uvRect, true);
        }


        /// <summary>
        /// Draw the player's current Voronoi unit with a semi-transparent cell marker.
        /// </summary>
        private void DrawPlayerCellMarker()
        {
            if (Player.m_localPlayer == null) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector2i cell = WorldToGridCell(playerPos);

            // Draw a small semi-transparent cell-center marker so the player
            // knows which territory they're standing in.
            DrawRegionMarker(cell, new Color(0.3f, 0.8f, 0.3f, 0.4f), 10f);
        }

        /// <summary>
        /// Border color for a region: white for the spawn zone, gold for Midgard,
        /// the union's colour once explored, warm gold otherwise.
        /// </summary>
        private Color UnionBorderColor(Vector2i cell, float alpha)
        {
            // Special regions stay semantic (they are not per-union owned).
            if (VoronoiGrid.Instance.IsSpawnZone(cell))
                return new Color(0.95f, 0.95f, 0.95f, alpha);
            if (VoronoiGrid.Instance.IsMidgard(cell))
                return new Color(0.91f, 0.76f, 0.48f, alpha); // #e8c27a

            if (IsCellExplored(cell))
            {
                // Explored cell: its union's own colour, same as its fill.
                Color c = TerritoryUnionMap.ColorFor(cell);
                return new Color(c.r, c.g, c.b, alpha);
            }
            return new Color(1f, 0.85f, 0.3f, alpha);
        }

        /// <summary>
        /// Draw the outline of one region in the given colour.
        /// </summary>
        private void DrawRegionBorder(Vector2i regionId, Color color)
        {
            // Only one region's outline is cached. Alternating between two regions rebuilds the
            // world contour on every call.
            bool needsRebuild = (!_cachedHighlightRegion.HasValue ||
                                 _cachedHighlightRegion.Value.x != regionId.x ||
                                 _cachedHighlightRegion.Value.y != regionId.y);
            if (needsRebuild)
            {
                BuildBorderWorldPoints(regionId);
                _cachedHighlightRegion = regionId;
                // Resetting the pan sentinel forces the world-to-screen projection below to run
                // for the new points.
                _lastMapPanX = float.MinValue; // force vertex re-cache below
            }

            if (_cachedBorderWorldPoints == null || _cachedBorderWorldPoints.Count < 3) return;

            // Re-project world→GUI only when Minimap's pan/zoom actually moved.
            // When idle, the cached vertices are reused.
            var uvCheck = Minimap.instance.m_mapImageLarge.uvRect;
            // A change in pan or horizontal zoom of more than 0.0001 UV triggers a fresh
            // projection; otherwise the cached screen points are reused.
            if (Mathf.Abs(uvCheck.x - _lastMapPanX) > 0.0001f
                || Mathf.Abs(uvCheck.y - _lastMapPanY) > 0.0001f
                || Mathf.Abs(uvCheck.width - _lastMapZoom) > 0.0001f)
            {
                _lastMapPanX = uvCheck.x;
                _lastMapPanY = uvCheck.y;
                _lastMapZoom = uvCheck.width;
                _cachedScreenPoints.Clear();
                for (int i = 0; i < _cachedBorderWorldPoints.Count; i++)
                {
                    Vector2 wp = _cachedBorderWorldPoints[i];
                    Vector2? screenPos = WorldToScreenGUI(wp.x, wp.y);
                    // Points outside the visible panel are stored as a far-off sentinel so indices
                    // stay aligned with the world points. Segments touching one are skipped below.
                    _cachedScreenPoints.Add(screenPos ?? new Vector2(-9999f, -9999f));
                }
            }

            if (_cachedScreenPoints.Count < 3) return;

            GUI.color = color;
            for (int ci = 0; ci < _cachedScreenPoints.Count; ci++)
            {
                Vector2 a = _cachedScreenPoints[ci];
                Vector2 b = _cachedScreenPoints[(ci + 1) % _cachedScreenPoints.Count];
                // -9000 catches the -9999 sentinel with room for float error; real on-screen
                // points are never this far left.
                if (a.x < -9000f || b.x < -9000f) continue;
                DrawLineSimple(a, b, 2f);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draw a line segment as a rotated thin rect.
        /// </summary>
        private void DrawLineSimple(Vector2 a, Vector2 b, float thickness)
        {
            Vector2 delta = b - a;
            float len = delta.magnitude;
            // Segments shorter than half a pixel are skipped; they would be invisible.
            if (len < 0.5f) return;

            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            Matrix4x4 matBackup = GUI.matrix;
            // Rotating the GUI matrix about a turns a horizontal thin rect into the segment a→b.
            // The matrix is restored afterwards so later GUI calls are not rotated.
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.DrawTexture(new Rect(a.x, a.y - thickness * 0.5f, len, thickness), _pixelTex);
            GUI.matrix = matBackup;
        }

        // Cached border world points for the highlighted region. Same ray-and-
        // bisection contour as ComputeBorderWorldPoints, with 90 rays.
        private void BuildBorderWorldPoints(Vector2i regionId)
        {
            _cachedBorderWorldPoints.Clear();

            Vector3 center = VoronoiGrid.Instance.GetRegionCenter(regionId);
            float approxRadius = VoronoiGrid.Instance.GetApproximateRegionRadius(regionId) * 4f;
            if (approxRadius < 2000f) approxRadius = 2000f;

            const int rayCount = 90;  // ~4 deg per ray
            float angleStep = Mathf.PI * 2f / rayCount;

            for (int i = 0; i < rayCount; i++)
            {
                float angle = i * angleStep;
                float cosA = Mathf.Cos(angle);
                float sinA = Mathf.Sin(angle);

                float searchStart = 30f;
                float searchEnd = approxRadius;
                float lastGood = searchEnd;

                // Same march as ComputeBorderWorldPoints but finer. 30 m steps and five halvings
                // leave a bracket of about 0.94 m, and 90 rays put a point every 4 degrees.
                for (float t = searchStart; t < searchEnd; t += searchStart)
                {
                    float checkX = center.x + cosA * t;
                    float checkZ = center.z + sinA * t;
                    Vector2i check = VoronoiGrid.Instance.GetRegion(new Vector3(checkX, 0, checkZ));

                    if (check.x != regionId.x || check.y != regionId.y)
                    {
                        float lo = t - searchStart;
                        float hi = t;
                        // 5-iteration bisection.
                        for (int refine = 0; refine < 5; refine++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            Vector2i midCheck = VoronoiGrid.Instance.GetRegion(
                                new Vector3(center.x + cosA * mid, 0, center.z + sinA * mid));
                            if (midCheck.x == regionId.x && midCheck.y == regionId.y)
                                lo = mid;
                            else
                                hi = mid;
                        }
                        lastGood = (lo + hi) * 0.5f;
                        break;
                    }
                }

                float wx = center.x + cosA * lastGood;
                float wz = center.z + sinA * lastGood;

                // Same radial clamp as the rasterized contour, so the highlight and the baked
                // outline stop at the same circle.
                float maxRadius = ClampRadius;
                float rr = Mathf.Sqrt(wx * wx + wz * wz);
                if (rr > maxRadius)
                {
                    wx = wx * maxRadius / rr;
                    wz = wz * maxRadius / rr;
                }

                _cachedBorderWorldPoints.Add(new Vector2(wx, wz));
            }
        }

        #endregion

        #region Live Cell Tooltip

        /// <summary>
        /// Small info tooltip that follows the mouse while hovering the large map.
        /// Shows the union zone under the cursor (name, union, founder, whether it
        /// is your own union's land), otherwise the Midgard hub card.
        /// </summary>
        private void DrawCellTooltip(Vector2i cell)
        {
            // Position the info card next to the cursor.
            Vector2 mouseGUI   = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

            // "You are here" - read the cell from your own POSITION.
            bool isPlayerCell = false;
            if (Player.m_localPlayer != null)
            {
                Vector2i pc = WorldToGridCell(Player.m_localPlayer.transform.position);
                // Compares Voronoi region ids, the same lookup that produced the hovered cell.
                isPlayerCell = (pc.x == cell.x && pc.y == cell.y);
            }

            // Classify by the zone at the cursor's world position rather than by
            // the cell id, so neighbouring zones don't blur together.
            Vector3? world = ScreenGUIToWorld(mouseGUI);
            // When the cursor is off the panel there is no zone, and the card falls back to the
            // Midgard text.
            var zone = world.HasValue ? UnionInfluence.ZoneAt(world.Value) : null;

            string titleText;
            string detailText;
            if (zone != null)
            {
                var zDef = UnionRegistry.Get(zone.Union);
                bool mine = zone.Union == UnionMembership.LocalUnion;
                titleText = "<color=" + (zDef?.ColorHex ?? "#e8c27a") + ">"
                          + zone.Name + "</color>";
                detailText = "<color=#C9BFA0>" + (zDef?.Name ?? "Unaligned") + "</color> · founded by "
                           + zone.OwnerName + "\n"
                           + (mine
                              ? "<color=#9FE0A0>Your union — builds protected</color>"
                              : "<color=#E8C27A>Foreign land — hauling here is taxed</color>");
            }
            else
            {
                // Midgard is nobody's - it is the hub every union shares.
                titleText  = "<color=#e8c27a>Midgard</color>";
                detailText = "<color=#d8b878>Neutral hub town · always safe" +
                             "\nNo claims · no union land · no PvP</color>";
            }

            // "You are here" indicator inside the info card.
            string positionRow = isPlayerCell
                ? "<color=#9FE0A0>● you are here</color>"
                : "";

            float cardWidth = 280f;
            // The position row adds 26 px below the detail text, which starts at y + 34 and is 44
            // px high.
            float cardHeight = string.IsNullOrEmpty(positionRow) ? 76f : 102f;
            float cardX = mouseGUI.x + 22f;
            float cardY = mouseGUI.y - cardHeight / 2f;
            // Keeps the card 10 px inside the screen edges. Near the right edge, the card flips to
            // the screen side of the cursor and no longer trails it.
            cardX = Mathf.Clamp(cardX, 10f, Screen.width - cardWidth - 10f);
            cardY = Mathf.Clamp(cardY, 10f, Screen.height - cardHeight - 10f);

            DrawBerserkirWoodPanel(new Rect(cardX, cardY, cardWidth, cardHeight));
            GUI.Label(new Rect(cardX + 12f, cardY + 10f, cardWidth - 24f, 24f), titleText, _tooltipTitleStyle);
            GUI.Label(new Rect(cardX + 12f, cardY + 34f, cardWidth - 24f, 44f), detailText, _tooltipDetailStyle);

            if (!string.IsNullOrEmpty(positionRow))
            {
                GUI.Label(new Rect(cardX + 12f, cardY + 78f, cardWidth - 24f, 22f), positionRow, _tooltipDetailStyle);
            }
        }

        private void EnsureTooltipPx()
        {
        }

        /// <summary>
        /// Wood-and-gold panel: a drop shadow, a gold frame, a dark wood fill with
        /// a darker lower band, and a thin rim line along the top edge.
        /// </summary>
        private void DrawBerserkirWoodPanel(Rect r, float border = 2f)
        {
            // 1) Drop shadow underneath.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(r.x + 5f, r.y + 7f, r.width, r.height), _pixelTex);

            // 2) Gold frame.
            GUI.color = new Color(0.62f, 0.45f, 0.13f, 1.00f);
            GUI.DrawTexture(r, _pixelTex);

            // 3) Inner wood fill.
            Rect disc = new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
            GUI.color = new Color(0.110f, 0.085f, 0.055f, 0.99f);
            GUI.DrawTexture(disc, _pixelTex);

            // 4) Darker lower band inside the fill.
            GUI.color = new Color(0.040f, 0.030f, 0.018f, 0.55f);
            GUI.DrawTexture(new Rect(disc.x, disc.y + disc.height * 0.42f,
                                     disc.width, disc.height * 0.58f), _pixelTex);

            // 5) Rim line along the top edge.
            GUI.color = new Color(0.96f, 0.72f, 0.28f, 0.22f);
            GUI.DrawTexture(new Rect(disc.x, disc.y, disc.width, 1f), _pixelTex);
            GUI.color = new Color(0.00f, 0.00f, 0.00f, 0.50f);
            GUI.DrawTexture(new Rect(disc.x, disc.y, disc.width, 1f), _pixelTex);
            GUI.color = Color.white;
        }

        #endregion

        #region Territory Log (haul contributions)

        /// <summary>
        /// Territory Log panel: the items hauled out of this region, with their
        /// summed quantities, as a grid of item icons (at most 18).
        /// </summary>
        private void DrawTerritoryLog(Vector2i cell)
        {
            var key = TerritoryHaulLog.CellKey(cell.x, cell.y);
            var log = TerritoryHaulLog.Get(key);
            GUILayout.Label("<color=#FFD86A><b>Territory Log</b></color>",
                _headerStyle);
            if (log == null || log.Count == 0)
            {
                GUILayout.Label("<color=#888888><i>Nothing has been hauled from this region yet.</i></color>",
                    _labelStyle);
                return;
            }

            // Sort by qty desc, then name asc as a stable tiebreaker.
            var sorted = new List<KeyValuePair<string, long>>(log);
            // Ties in quantity sort by name, ignoring case, so equal counts keep a fixed order
            // between frames.
            sorted.Sort((a, b) =>
            {
                int c = b.Value.CompareTo(a.Value); // desc by qty
                if (c != 0) return c;
                return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });

            // Grid layout - 6 icons per row at 58px each.
            const int MaxIconsShown = 18;
            int colsPerRow = 6;
            // Six per row and 18 in all give at most three rows. The rest are counted in the line
            // below the grid.
            int shown = Mathf.Min(MaxIconsShown, sorted.Count);
            for (int i = 0; i < shown; i++)
            {
                if (i % colsPerRow == 0)
                {
                    // Each row's horizontal group is closed before the next opens. IMGUI reports a
                    // layout error when Begin and End calls are unbalanced.
                    if (i > 0) GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(4f);
                }

                var pair = sorted[i];
                Rect icon = GUILayoutUtility.GetRect(58f, 58f, GUILayout.Width(58f), GUILayout.Height(58f));
                DrawHaulIconSlot(icon, pair.Key, pair.Value);
                GUILayout.Space(4f);
            }

            // Closes the last open row, which exists only if at least one icon was drawn.
            if (shown > 0)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            if (sorted.Count > shown)
                GUILayout.Label(string.Format("<color=#888888>…and {0} more kind{1}</color>",
                    sorted.Count - shown, (sorted.Count - shown) == 1 ? "" : "s"), _labelStyle);
        }

        /// <summary>
        /// One haul-contribution tile: the item's own icon (from ObjectDB) inside
        /// a framed slot, with a quantity badge in the lower right.
        /// </summary>
        private void DrawHaulIconSlot(Rect r, string prefab, long qty)
        {
            // Burnt border + dark inner frame to make the icon pop.
            GUI.color = new Color(0.40f, 0.28f, 0.10f, 0.95f);
            GUI.DrawTexture(r, _pixelTex);
            GUI.color = new Color(0.06f, 0.05f, 0.04f, 0.96f);
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), _pixelTex);

            GUI.color = Color.white;

            // The item icon itself; nothing is drawn when the prefab can't be resolved.
            Sprite icon = IconForPrefab(prefab);
            if (icon != null && icon.texture != null)
            {
                // Sprite.textureRect is in pixels of its atlas texture; GUI.DrawTextureWithTexCoords
                // wants the 0-1 UV of that sub-rect, so normalize by the full texture size.
                Rect pr = icon.textureRect;
                Texture2D atlas = icon.texture;
                Rect uv = new Rect(
                    pr.x / atlas.width,
                    pr.y / atlas.height,
                    pr.width / atlas.width,
                    pr.height / atlas.height);
                // The icon is inset 7 px on each side, so a 58 px tile shows it at 44 px.
                GUI.DrawTextureWithTexCoords(new Rect(r.x + 7f, r.y + 7f, r.width - 14f, r.height - 14f), atlas, uv, true);
            }

            // Qty badge at the bottom-right of the tile.
            Color prevColor = _haulQtyStyle.normal.textColor;
            GUI.Label(
                new Rect(r.x + 2f, r.yMax - 18f, r.width - 5f, 16f),
                "<color=#FFF0B4>" + FormatHaulQty(qty) + "</color>",
                _haulQtyStyle);
            _haulQtyStyle.normal.textColor = prevColor;
        }

        /// <summary>Compact quantity: 999, 1.2k, 3.4M.</summary>
        private static string FormatHaulQty(long n)
        {
            if (n < 1000L) return n.ToString();
            // The "0.#" format keeps at most one decimal and drops a trailing zero, for example
            // 1234 → "1.2k" and 1000 → "1k". The separator follows the current culture.
            if (n < 1000000L) return (n / 1000f).ToString("0.#") + "k";
            return (n / 1000000f).ToString("0.#") + "M";
        }

        /// <summary>
        /// Resolve an item prefab name to its icon sprite via ObjectDB.
        /// Cached per prefab, misses included.
        /// </summary>
        private static Dictionary<string, Sprite> _iconByPrefab;
        private static Sprite IconForPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            if (_iconByPrefab == null) _iconByPrefab = new Dictionary<string, Sprite>();
            // A cached null means an earlier lookup found no icon. Entries are never removed, so a
            // miss lasts for the rest of the session.
            if (_iconByPrefab.TryGetValue(prefab, out var cached)) return cached;

            Sprite resolved = null;
            try
            {
                var go = ObjectDB.instance?.GetItemPrefab(prefab);
                var iconComponent = go?.GetComponent<ItemDrop>();
                var shared = iconComponent?.m_itemData?.m_shared;
                if (shared != null && shared.m_icons != null && shared.m_icons.Length > 0)
                    resolved = shared.m_icons[0];
            }
            catch
            {
                // Prefab not resolvable from ObjectDB - treated as no icon.
            }

            // Cached either way, so a bad prefab isn't looked up every frame.
            _iconByPrefab[prefab] = resolved;
            return resolved;
        }

        /// <summary>Localized display name of an item prefab, or the prefab name itself.</summary>
        private static string LocalizeItem(string prefab)
        {
            try
            {
                var drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                string token = drop != null ? drop.m_itemData?.m_shared?.m_name : null;
                if (!string.IsNullOrEmpty(token)) return Localization.instance.Localize(token);
            }
            catch { }
            return prefab;
        }

        #endregion

        #region The Claim Panel

        /// <summary>
        /// True if the cell has been explored; without a tracker, only the cell
        /// the player is standing in counts as explored.
        /// </summary>
        private bool IsCellExplored(Vector2i cell)
        {
            if (ExplorationTracker.Instance != null)
                return IsRegionExplored(cell);

            if (Player.m_localPlayer != null)
            {
                Vector2i pc = GridUtils.WorldToVisualGrid(Player.m_localPlayer.transform.position);
                // Without a tracker, the only cell that counts as explored is the visual-grid tile
                // the player stands on.
                if (pc.x == cell.x && pc.y == cell.y) return true;
            }
            return false;
        }

        /// <summary>
        /// Draws the framed claim panel: a 460x460 wood panel centered on screen,
        /// with the panel body inset inside.
        /// </summary>
        private void DrawClaimPanel(Vector2i cell)
        {
            float w = 460, h = 460;
            float x = (Screen.width - w) / 2f;
            float y = (Screen.height - h) / 2f;
            Rect outerRect = new Rect(x, y, w, h);

            DrawBerserkirWoodPanel(outerRect, border: 2f);

            // Header band: a dark wash behind the "Territory" title and a gold
            // rule under it.
            GUI.color = new Color(0.03f, 0.022f, 0.012f, 0.70f);
            GUI.DrawTexture(new Rect(x + 3f, y + 3f, w - 6f, 42f), _pixelTex);
            GUI.color = new Color(0.85f, 0.62f, 0.20f, 0.85f);
            GUI.DrawTexture(new Rect(x + 14f, y + 46f, w - 28f, 2f), _pixelTex);

            GUI.color = Color.white;
            // The layout area is inset 18 px left and right and 14 px top and bottom, so the
            // content gets 424 x 432 of the 460 x 460 panel.
            GUILayout.BeginArea(new Rect(x + 18, y + 14, w - 36, h - 28));

            // ---- Header (Territory with X close) ----
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Territory", _headerStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", _closeButtonStyle, GUILayout.Width(30)))
                ClosePanel();
            GUILayout.EndHorizontal();

            GUILayout.Space(14);

            _claimPanelScroll = GUILayout.BeginScrollView(
                _claimPanelScroll, GUILayout.ExpandHeight(true));

            var territory = TerritoryManager.Instance?.GetTerritory(cell);

            if (territory != null)
            {
                DrawOwnedTerritoryInfo(territory, cell);
            }
            else
            {
                DrawUnclaimedTerritoryInfo(cell);
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void DrawOwnedTerritoryInfo(Territory territory, Vector2i cell)
        {
            GUILayout.Label(
                "<color=#88ff88>" + territory.DisplayName + "</color>", _headerStyle);
            GUILayout.Space(5);
            GUILayout.Label(
                "<color=#ffcc00>Owner:</color> " + territory.OwnerName, _labelStyle);
            GUILayout.Space(5);

            // Territory Log - who's hauled what out of this region.
            DrawTerritoryLog(cell);
            GUILayout.Space(5);

            var def = TerritoryUnionMap.DefFor(cell);
            if (def != null)
                GUILayout.Label(
                    "<color=" + def.ColorHex + ">" + def.Name + " land</color>", _labelStyle);

            if (territory.HasMerchant)
                GUILayout.Label(
                    "<color=#ffcc00>Merchant Territory</color>", _labelStyle);

            if (territory.IsEmperorTerritory)
                GUILayout.Label(
                    "<color=#ffd700>EMPEROR TERRITORY</color>", _labelStyle);

            if (territory.IsPvPEnabled)
                GUILayout.Label(
                    "<color=#ff4444>PvP Zone</color>", _labelStyle);

            if (territory.LootTaxPercent > 0)
                GUILayout.Label(
                    $"<color=#ff9900>Loot Tax: {territory.LootTaxPercent}%</color>", _labelStyle);

            GUILayout.Space(20);

            // Allow abandoning if player owns this territory
            if (Player.m_localPlayer != null)
            {
                long playerId = Player.m_localPlayer.GetPlayerID();
                // Only the owner by player id gets the abandon option.
                if (territory.OwnerPlayerId == playerId)
                {
                    GUILayout.Label("<color=#00ff00>You own this territory</color>", _labelStyle);
                    GUILayout.Space(10);

                    // Because of short-circuit evaluation, the button is not even drawn for
                    // emperor territory. A click sends the request and closes the panel without
                    // waiting for a reply.
                    if (!territory.IsEmperorTerritory &&
                        GUILayout.Button("Abandon Territory", _buttonStyle))
                    {
                        LandlordRPC.Instance?.RequestAbandonTerritory(cell);
                        ClosePanel();
                    }
                }
            }
        }

        private void DrawUnclaimedTerritoryInfo(Vector2i cell)
        {
            bool explored = IsCellExplored(cell);

            // Unexplored cells stop here, before any name, log or cost is shown.
            if (!explored)
            {
                // Territory is locked - hide name, details, everything
                GUILayout.Label("<color=#888888>? ? ? ? ? ?</color>", _headerStyle);
                GUILayout.Space(10);
                GUILayout.Label("<color=#666666>Unexplored Territory</color>", _labelStyle);
                GUILayout.Space(15);
                GUILayout.Label(
                    "You must explore this area before\nyou can see its details or claim it.",
                    _labelStyle);
                GUILayout.Space(10);
                GUILayout.Label("<color=#ffaa00>Tip: Travel there to reveal!</color>", _labelStyle);
                return;
            }

            var territoryName = GridUtils.GetTerritoryName(cell);

            GUILayout.Label(
                "<color=#ffcc66>" + territoryName + "</color>", _headerStyle);
            GUILayout.Space(5);

            var def = TerritoryUnionMap.DefFor(cell);
            if (def != null)
                GUILayout.Label(
                    "<color=" + def.ColorHex + ">" + def.Name + " land</color>", _labelStyle);
            GUILayout.Label("<color=#888888>Unclaimed Territory</color>", _labelStyle);
            GUILayout.Space(10);

            bool hasMerchant  = GridUtils.CellHasMerchant(cell);

            // Territory Log - shown for unclaimed cells too.
            DrawTerritoryLog(cell);
            GUILayout.Space(5);
            if (hasMerchant)
            {
                GUILayout.Label("<color=#ffcc00>Merchant Territory</color>", _labelStyle);
                GUILayout.Label("<color=#ff9900>2x claim cost</color>", _labelStyle);
            }

            // Spawn protection is checked before the union gate, so protected cells show this
            // notice to everyone.
            if (GridUtils.IsInSpawnProtection(cell))
            {
                GUILayout.Space(10);
                GUILayout.Label(
                    "<color=#ff6666>Cannot claim: Spawn protection zone</color>", _labelStyle);
                return;
            }

            // Union gate: land that belongs to another union can only be claimed
            // by that union's members; a player without a union can claim nothing.
            var localUnit = UnionMembership.LocalUnion;
            bool ownUnion   = def != null && def.Type == localUnit;
            // Land with no union def skips this gate and can be claimed by anyone, including a
            // player without a union.
            if (def != null && !ownUnion)
            {
                GUILayout.Space(10);
                string uName  = def.Name;

                string notice;
                if (localUnit == RenriVan.Episode3.Unions.UnionType.None)
                    notice = "<color=#ff9966>Join a union to claim land.</color>";
                else
                    notice = "<color=#ff9966>Only <color=" + def.ColorHex + ">" + uName
                           + "</color> members may claim this land.</color>";
                GUILayout.Label(notice, _labelStyle);
                return;
            }

            bool isInside = false;
            if (Player.m_localPlayer != null)
            {
                Vector2i pcCell = WorldToGridCell(Player.m_localPlayer.transform.position);
                isInside = (pcCell.x == cell.x && pcCell.y == cell.y);
            }

            GUILayout.Space(20);
            // Standing inside is checked by the Voronoi region under the player, the same test
            // TryClaimTerritory repeats.
            if (!isInside)
            {
                GUILayout.Label(
                    "<color=#ffaa00>You must be standing in this territory to claim it.</color>",
                    _labelStyle);
                return;
            }

            int cost = GridUtils.GetClaimCost(cell);
            GUILayout.Label("<color=#FFD86A><b>Claim Requirements</b></color>", _headerStyle);
            GUILayout.Space(2);

            // Coins are counted from the player's inventory.
            DrawProgressBar(cost, LocalCoins(),
                string.Format("Pay {0:N0} coins", cost), _pixelTex);

            // Further objectives for this cell.
            var realmObjs = ClaimObjectiveTracker.GetForCell(cell);
            foreach (var obj in realmObjs)
            {
                string label = string.Format("{0} {1}× {2}", obj.Verb, obj.RequiredAmount, obj.TargetDisplayName);
                if (obj.Kind == ClaimObjectiveKind.Survive) label = "Survive " + obj.TargetDisplayName;
                DrawProgressBar(obj.RequiredAmount, obj.CurrentAmount, label, _pixelTex);
            }

            // Once this lands, the union owns this cell.
            if (def != null)
                GUILayout.Label("<color=#9FE0A0>Adds this land to the " + def.Name + " economy.</color>", _labelStyle);
            GUILayout.Space(10);

            bool objsMet   = AllObjectivesMet(realmObjs);
            // Coins are counted again here; the bar above drew its own count.
            bool coinsMet  = LocalCoins() >= cost;
            bool canAfford = objsMet && coinsMet;
            string claimLabel = !objsMet ? "Complete all objectives first"
                                : !coinsMet ? string.Format("Need {0:N0} coins", cost)
                                : "Claim for your Union";
            bool wasEnabled = GUI.enabled;
            // A disabled button draws greyed and returns false, so the claim cannot fire; the
            // previous GUI.enabled is restored afterwards.
            GUI.enabled = canAfford;
            if (GUILayout.Button(claimLabel, _buttonStyle))
                TryClaimTerritory(cell);
            GUI.enabled = wasEnabled;
        }

        private void TryClaimTerritory(Vector2i cell)
        {
            if (Player.m_localPlayer == null) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector2i playerCell = WorldToGridCell(playerPos);

            // All gates are re-run on click, because the player may have moved or spent coins
            // since the panel was drawn.
            if (playerCell.x != cell.x || playerCell.y != cell.y)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "You must be standing in the territory to claim it!");
                return;
            }

            // All objectives must be complete before the claim fires.
            var objectives = ClaimObjectiveTracker.GetForCell(cell);
            if (!AllObjectivesMet(objectives))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Complete all territory objectives first.");
                return;
            }

            // Coins: an exact count of the coins in the player's inventory.
            var claimCost = GridUtils.GetClaimCost(cell);
            int currentCoins = LocalCoins();

            if (currentCoins < claimCost)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    $"Not enough coins! Need {claimCost}, have {currentCoins}");
                return;
            }

            // Only one claim can be in flight. A second click is refused until the result arrives
            // or the timeout fires.
            if (_claimPending)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "A claim is already being processed…");
                return;
            }

            EnsureClaimSubscription();
            // The cost is captured now, and this amount is removed on success even if the cell's
            // cost changes meanwhile.
            _pendingClaimCost = claimCost;
            _pendingClaimName = GridUtils.GetTerritoryName(cell);
            _claimPending = true;
            // A leftover timeout from an earlier claim is stopped so it cannot clear this one.
            if (_claimTimeoutCo != null) StopCoroutine(_claimTimeoutCo);
            _claimTimeoutCo = StartCoroutine(ClaimTimeout());

            LandlordRPC.Instance?.RequestClaimTerritory(cell);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Claiming " + _pendingClaimName + "…");
            ClosePanel();
        }

        private void EnsureClaimSubscription()
        {
            if (_claimSubscribed) return;
            var rpc = LandlordRPC.Instance;
            // When no RPC instance exists, the flag stays false so the next claim attempt
            // subscribes again.
            if (rpc == null) return; // try again next call once RPC instance exists
            rpc.OnClaimResultReceived += HandleClaimResult;
            _claimSubscribed = true;
        }

        private void HandleClaimResult(ClaimResult result)
        {
            // Results that arrive when no claim is pending, including ones after the timeout, are
            // ignored and take no coins.
            if (!_claimPending) return;            // no in-flight claim → ignore stray event
            _claimPending = false;
            if (_claimTimeoutCo != null) { StopCoroutine(_claimTimeoutCo); _claimTimeoutCo = null; }

            var player = Player.m_localPlayer;
            if (player == null) return;

            if (result != null && result.Success)
            {
                // Coins leave the inventory only after the server reports success; failure and
                // timeout take none.
                player.GetInventory()?.RemoveItem("$item_coins", _pendingClaimCost, -1, true);
                player.Message(MessageHud.MessageType.Center,
                    "<color=#7CFC66>" + result.Message + "</color>");
            }
            else
            {
                string msg = result?.Message ?? "Claim failed";
                player.Message(MessageHud.MessageType.Center,
                    "<color=#FF6B6B>" + msg + "</color>\n<color=#B9B295>No coins were taken.</color>");
            }
        }

        // Gives up on a claim the server hasn't answered within 8 seconds.
        private IEnumerator ClaimTimeout()
        {
            yield return new WaitForSeconds(8f);
            _claimTimeoutCo = null;
            // A result that already came in cleared the flag, and in that case the timeout stays
            // silent.
            if (!_claimPending) yield break;
            _claimPending = false;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "<color=#FF6B6B>Claim timed out — the server didn't respond.</color>\n<color=#B9B295>No coins were taken. Try again.</color>");
        }

        // Coins in the local player's inventory.
        private static int LocalCoins()
        {
            var inv = (Player.m_localPlayer as Humanoid)?.GetInventory();
            if (inv == null) return 0;
            int total = 0;
            foreach (var it in inv.GetAllItems())
                if (it?.m_shared != null && it.m_shared.m_name == "$item_coins") total += it.m_stack;
            return total;
        }

        // True when every objective is complete (or there are none).
        private static bool AllObjectivesMet(List<ClaimObjective> objs)
        {
            // A null list or an empty one both count as met.
            if (objs == null) return true;
            foreach (var o in objs) if (!o.IsComplete) return false;
            return true;
        }

        /// <summary>
        /// Progress bar with a dark track, a gold frame and a fill that is gold
        /// while incomplete and green once complete, with the label and
        /// "(current / required)" drawn over it.
        /// </summary>
        private void DrawProgressBar(int required, int current, string label, Texture2D px)
        {
            // A required amount of 0 shows as a full bar. For example, 200 of 500 fills 40% and
            // stays gold until current reaches required.
            float frac = required > 0 ? Mathf.Clamp01((float)current / required) : 1f;
            bool ok = current >= required;

            GUILayout.Space(2f);
            Rect barRect = GUILayoutUtility.GetRect(
                360f, 22f,
                GUILayout.ExpandWidth(true));

            // Track first - dark wood.
            GUI.color = new Color(0.030f, 0.020f, 0.010f, 0.85f);
            GUI.DrawTexture(barRect, px);
            // Top border + bottom border.
            GUI.color = new Color(0.55f, 0.38f, 0.10f, 0.9f);
            GUI.DrawTexture(new Rect(
                barRect.x, barRect.y, barRect.width, 1f), px);
            GUI.DrawTexture(new Rect(
                barRect.x, barRect.yMax - 1f, barRect.width, 1f), px);
            // Left + right borders.
            GUI.DrawTexture(new Rect(
                barRect.x, barRect.y, 1f, barRect.height), px);
            GUI.DrawTexture(new Rect(
                barRect.xMax - 1f, barRect.y, 1f, barRect.height), px);

            // Fill.
            GUI.color = ok
                ? new Color(0.45f, 0.75f, 0.30f, 0.85f)   // green
                : new Color(0.85f, 0.62f, 0.22f, 0.85f);  // gold
            GUI.DrawTexture(new Rect(
                barRect.x + 1f, barRect.y + 1f,
                (barRect.width - 2f) * frac,
                barRect.height - 2f), px);
            GUI.color = Color.white;

            // Label inset slightly from the bar's edges.
            var labelStyle = new GUIStyle(_labelStyle);
            labelStyle.alignment = TextAnchor.MiddleLeft;
            labelStyle.fontSize = 13;
            // The "(current / required)" suffix is left out when nothing is required.
            string progress = required > 0 ? $"  ({current:N0} / {required:N0})" : "";
            string color = ok ? "#9FE0A0" : "#FFD86A";
            GUI.Label(
                new Rect(barRect.x + 8f, barRect.y, barRect.width - 16f, barRect.height),
                $"<color={color}>{label}</color>{progress}",
                labelStyle
            );
        }

        #endregion
    }
}
