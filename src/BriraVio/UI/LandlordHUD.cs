/*
 * Draws the in-game land management panel with Unity's immediate-mode GUI. It is made of a tabbed
 * main window, a floating vault raid window and a confirmation modal, all painted from OnGUI under
 * a matrix that treats the screen as 1080 units tall. Update handles toggling, Escape, the raid
 * countdown and input suppression; OnGUI only draws. Each tab reads shared state from
 * TerritoryManager.Instance.Data and sends changes through LandlordRPC, while coin and item moves
 * are applied to the local inventory in the same step. Costly actions are stored as closures by
 * RequestConfirmation and run only from the modal's Confirm button. A raid runs from the raid
 * window to StartRaid, then the Update countdown, then ProcessRaidResult, which takes the key,
 * rolls the outcome and moves vault stacks into the inventory.
 */
using System;
using System.Collections.Generic;
using BriraVio.Core;
using BriraVio.Data;
using BriraVio.Network;
using BriraVio.Utils;
using UnityEngine;

namespace BriraVio.UI {
    /// <summary>
    /// Singleton component: Awake keeps the first instance and removes later copies. Every draw
    /// method runs inside OnGUI, and OnGUI returns early when there is no local player. That is why
    /// several tab methods dereference Player.m_localPlayer directly.
    /// </summary>
    public class LandlordHUD : MonoBehaviour {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component.
        /// ShouldBlockInput reads it statically, so other code can ask whether the panel is open
        /// without holding a reference.
        /// </summary>
        public static LandlordHUD Instance { get; private set; }
        private bool _isVisible = false;
        /// <summary>
        /// Index into _tabNames. The switch in DrawWindow maps the same index 0 to 9 onto the tab
        /// draw methods, so _tabNames and that switch must keep the same order.
        /// </summary>
        private int _currentTab = 0;
        private readonly string[] _tabNames = {
            "Overview", "Your Land", "Vault", "Leaderboard", "Vassals", "Auctions", "Raid Log", "Tax Log", "Railroad", "?"
        };

        /// <summary>
        /// One scroll position shared by all tabs. It is reset to zero whenever a tab button is
        /// clicked, so a new tab always opens at its top.
        /// </summary>
        private Vector2 _scrollPos = Vector2.zero;

        // Tracking UI state
        private Dictionary<string, string> _renameInputs = new Dictionary<string, string>();
        /// <summary>
        /// Grid key from LandlordData.GridToKey for the one territory row whose inline rename
        /// editor is open. Null means every row shows its plain name and rename button.
        /// </summary>
        private string? _renamingTerritoryKey = null;
        /// <summary>
        /// Grid cell of the territory whose add-guardian form is open. DrawGuardianAddModal draws
        /// nothing while this is null, and Confirm or Cancel sets it back to null.
        /// </summary>
        private Vector2i? _addingGuardianFor = null;
        private string _guardianNameInput = "";

        // Vault raid state
        private bool _isRaiding = false;
        /// <summary>
        /// Last successful teleport time per player ID, checked against a 15-minute window in
        /// DrawTeleportButton. Being static and in memory, it is shared by all instances of the
        /// component and is empty again after a restart.
        /// </summary>
        private static Dictionary<long, DateTime> _teleportCooldowns = new Dictionary<long, DateTime>();
        /// <summary>
        /// Vault slot index that DrawVaultItemGrid tints. DrawRaidWindow sets it just before
        /// drawing the target vault and resets it to -1 right after, so grids drawn elsewhere never
        /// show the raid flicker.
        /// </summary>
        private static int _highlightVaultIndex = -1;
        /// <summary>
        /// Grid cell of the raid target, captured in StartRaid. Update and ProcessRaidResult look
        /// the territory up again from this cell rather than keeping the object.
        /// </summary>
        private Vector2i _raidTerritory;
        /// <summary>
        /// Seconds left in the running raid. It counts down from _raidDuration in Update, and
        /// ProcessRaidResult runs once it reaches zero.
        /// </summary>
        private float _raidTimer = 0f;
        /// <summary>
        /// Full length of the current raid, used as the denominator of the countdown bar's fill
        /// ratio in DrawRaidWindow.
        /// </summary>
        private float _raidDuration = 0f;
        /// <summary>
        /// Key type locked in when the raid starts. Values 0 to 2 index KeyNames, KeyColors and
        /// VaultKeySetup.PrefabNames, and -1 means no raid key is held.
        /// </summary>
        private int _raidKeyType = -1; // 0=Bronze, 1=Silver, 2=Gold
        /// <summary>
        /// When non-null, the raid window shows the results panel instead of the raid controls.
        /// Failures store an empty list so the panel still appears; Dismiss sets it back to null.
        /// </summary>
        private List<VaultItem>? _raidResults = null;
        private bool _raidSuccess = false;
        /// <summary>
        /// Flavour text built by GetRaidSuccessMessage for a successful raid. Null makes the
        /// results panel fall back to a generic success line.
        /// </summary>
        private string? _raidSuccessMessage = null;
        /// <summary>
        /// Key slot highlighted in the raid window before the raid starts. Clicking the same slot
        /// again sets it back to -1, and StartRaid clears it.
        /// </summary>
        private int _raidSelectedKey = -1; // which key the user has selected to use

        /// <summary>
        /// Parallel to KeyColors and indexed by key type 0 to 2, so the three arrays must keep the
        /// same order.
        /// </summary>
        private static readonly string[] KeyNames = { "Bronze", "Silver", "Gold" };
        /// <summary>
        /// Tints for the key icon fallback square and the selected-key frame, in key-type order.
        /// </summary>
        private static readonly Color[] KeyColors = {
            new Color(0.8f, 0.5f, 0.2f),    // Bronze
            new Color(0.75f, 0.75f, 0.8f),  // Silver
            new Color(1f, 0.85f, 0.4f)       // Gold
        };

        // Raid VFX tracking
        private GameObject? _raidVfxInstance = null;
        /// <summary>
        /// Scroll position of the raid results panel, which is capped at 150 units high. Dismiss
        /// resets it to zero.
        /// </summary>
        private Vector2 _raidResultsScroll = Vector2.zero;

        // Raid tracking / notification
        private float _raidNotifyTimer = 0f; // timer for global notification every 10s

        // Raid log viewing
        private Vector2 _raidLogScroll = Vector2.zero;

        // Vault raid flicker effect
        private int _raidFlickerIndex = -1;
        /// <summary>
        /// Counts down to the next random pick of the flickering vault slot. Update refills it to
        /// 0.15 s, so the highlight jumps about seven times a second.
        /// </summary>
        private float _raidFlickerTimer = 0f;


        // Raid window (separate floating window)
        private bool _showRaidWindow = false;
        /// <summary>
        /// Territory whose vault the raid window shows. It is set by the Raid buttons on the
        /// Overview and Vault tabs, and Update clears it when the player leaves that grid cell
        /// while no raid is running.
        /// </summary>
        private Territory? _raidTargetTerritory = null;
        /// <summary>
        /// Position and size of the raid window in the scaled 1080-tall space. GUILayout.Window
        /// grows the height to fit its content.
        /// </summary>
        private Rect _raidWindowRect = new Rect(100, 100, 450, 500);
        /// <summary>
        /// Window ID one above the main window's, so IMGUI tracks the two windows separately.
        /// </summary>
        private int _raidWindowId = 0;

        // Confirmation modal state
        private bool _showConfirmDialog = false;
        /// <summary>
        /// Title, message and cost shown by DrawConfirmationModalWindow. They are all set together
        /// by RequestConfirmation.
        /// </summary>
        private string _confirmTitle = "";
        private string _confirmMessage = "";
        /// <summary>
        /// Cost is only displayed, and only when above zero; the stored closure does any actual
        /// coin removal.
        /// </summary>
        private int _confirmCost = 0;
        /// <summary>
        /// Pending action for the modal. It holds one action at a time, so a second request before
        /// Confirm replaces the first.
        /// </summary>
        private Action? _onConfirm = null;
        /// <summary>
        /// Recomputed every OnGUI pass to stay centred, so the modal cannot be moved away from the
        /// middle of the screen.
        /// </summary>
        private Rect _confirmWindowRect = new Rect(0, 0, 480, 220);

        // Valheim-styled GUI
        private GUIStyle? _windowStyle;
        private GUIStyle? _headerStyle;
        private GUIStyle? _tabStyle;
        private GUIStyle? _tabActiveStyle;
        private GUIStyle? _labelStyle;
        private GUIStyle? _labelGoldStyle;
        private GUIStyle? _labelGreenStyle;
        private GUIStyle? _labelRedStyle;
        private GUIStyle? _buttonStyle;
        private GUIStyle? _boxStyle;
        private GUIStyle? _scrollStyle;
        /// <summary>
        /// 1x1 white texture. Drawing it with different GUI.color tints produces every solid bar,
        /// border and background in the panel.
        /// </summary>
        private Texture2D? _pixelTex;
        private Texture2D? _panelBg;
        private Texture2D? _btnNormalTex;
        private Texture2D? _btnHoverTex;
        private Texture2D? _insetTex;
        /// <summary>
        /// Font found by LoadValheimFont. It is only applied to the styles when _fontLoaded is
        /// true.
        /// </summary>
        private Font? _valheimFont;
        /// <summary>
        /// Guard for InitStyles. InitStyles clears it again if any generated texture has been
        /// destroyed.
        /// </summary>
        private bool _stylesInit = false;
        private bool _fontLoaded = false;

        /// <summary>
        /// Main window rectangle in scaled units. It is set in Start, re-centred on toggle and
        /// resized by the expand button.
        /// </summary>
        private Rect _windowRect;
        private int _windowId;
        /// <summary>
        /// Compact and expanded window sizes in the 1080-tall virtual space. The expand button
        /// switches between the two pairs and re-centres the window.
        /// </summary>
        private const float BaseWidth = 800f;
        private const float BaseHeight = 450f;
        private const float ExpandedWidth = 1200f;
        private const float ExpandedHeight = 585f;

        /// <summary>
        /// Persisted through LandlordConfig.HUDExpanded, so the chosen size survives restarts. It
        /// is read in Awake and written when the expand button is clicked.
        /// </summary>
        private bool _isExpanded = false;

        /// <summary>
        /// Debtor ID whose debt history is expanded on the Vassals tab. Zero means every history is
        /// closed, so at most one is open at a time.
        /// </summary>
        private long _expandedDebtHistoryId = 0;

        /// <summary>
        /// Bid text per auction, keyed by "x,y" grid coordinates. Typed text is kept between frames
        /// and is seeded with the minimum bid the first time an auction is drawn.
        /// </summary>
        private Dictionary<string, string> _auctionBidInputs = new Dictionary<string, string>();

        // Cache for item icons in tax log
        private Dictionary<string, Sprite?> _taxIconCache = new Dictionary<string, Sprite?>();

        // Cache for vault item sprites (keyed by prefab name)
        private Dictionary<string, Sprite?> _spriteCache = new Dictionary<string, Sprite?>();
        /// <summary>
        /// Flag declared next to the sprite cache.
        /// </summary>
        private bool _spriteCacheBuilt = false;

        // Vault tooltip state
        private VaultItem? _vaultHoverItem = null;
        /// <summary>
        /// Item under the mouse in a vault grid and the mouse position at that moment. The grid
        /// records them and DrawVaultTooltipIfNeeded draws and clears them after the tab content.
        /// </summary>
        private Vector2 _vaultHoverPos;

        // Rent tooltip state
        private bool _rentTooltipActive = false;
        /// <summary>
        /// Mouse position when the rent "(?)" hint was hovered. DrawRentTooltipIfNeeded consumes
        /// the flag on the same pass.
        /// </summary>
        private Vector2 _rentTooltipPos;

        /// <summary>
        /// Open the confirmation modal; the action runs only when the player confirms.
        /// </summary>
        private void RequestConfirmation(string title, string message, int cost, Action onConfirm) {
            // Opening the modal only stores state; OnGUI draws it on every later pass while
            // _showConfirmDialog is true, independent of whether the main window is visible.
            _showConfirmDialog = true;
            _confirmTitle = title;
            _confirmMessage = message;
            _confirmCost = cost;
            _onConfirm = onConfirm;
        }

        /// <summary>
        /// Laid out inside a 12-unit inset of the fixed 480x220 modal. FlexibleSpace pushes the
        /// Cancel and Confirm buttons to the bottom edge whatever the message length.
        /// </summary>
        private void DrawConfirmationModalWindow(int id) {
            float w = _confirmWindowRect.width;
            float h = _confirmWindowRect.height;
            GUILayout.BeginArea(new Rect(12, 12, w - 24, h - 24));
            GUILayout.Label("<size=18><b><color=#ffd700>" + _confirmTitle + "</color></b></size>", _labelGoldStyle);
            GUILayout.Space(8);
            DrawSeparator();
            GUILayout.Space(10);
            GUILayout.Label(_confirmMessage, _labelStyle);
            GUILayout.Space(6);
            // Cost line is skipped for zero, so confirmations such as tribute offers or raids show
            // no coin amount.
            if (_confirmCost > 0) GUILayout.Label($"<color=#ffd700>Cost: {_confirmCost} coins</color>", _labelGoldStyle);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<color=#ff4444>Cancel</color>", _buttonStyle, GUILayout.Height(34))) {
                _showConfirmDialog = false;
                _onConfirm = null;
            }
            if (GUILayout.Button("<color=#00ff00>Confirm</color>", _buttonStyle, GUILayout.Height(34))) {
                // Copy the action and clear the modal before invoking it. If the action opens
                // another confirmation, that new request is not wiped out by the clearing steps.
                Action? action = _onConfirm;
                _showConfirmDialog = false;
                _onConfirm = null;
                action?.Invoke();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Destroy(this) removes only the duplicate component, not its GameObject. Window IDs come
        /// from the instance ID: +1 for the raid window and +100 for the modal.
        /// </summary>
        void Awake() {
            if (Instance != null && Instance != this) {
                Destroy(this);
                return;
            }
            Instance = this;
            _windowId = GetInstanceID();
            _raidWindowId = _windowId + 1;
            // A config read that throws or returns null leaves the panel compact.
            try { _isExpanded = LandlordConfig.HUDExpanded?.Value ?? false; } catch { _isExpanded = false; }
        }

        void Start() {
            float screenW = Screen.width / UIScale;
            // Virtual screen size: physical pixels divided by UIScale. At 2560x1440 the scale is
            // 1.333, giving a 1920x1080 space.
            float screenH = Screen.height / UIScale;
            float w = _isExpanded ? ExpandedWidth : BaseWidth;
            float h = _isExpanded ? ExpandedHeight : BaseHeight;
            // Centred horizontally and 20 units above the bottom edge. At 1920x1080 in compact
            // mode this gives x = (1920 - 800) / 2 = 560 and y = 1080 - 470 = 610.
            _windowRect = new Rect((screenW - w) / 2, screenH - (h + 20), w, h);
            // Runs once, so a matching font that loads after Start is never picked up.
            LoadValheimFont();
        }

        /// <summary>
        /// Order inside Update matters. Map check, toggle key and Escape run first, then the
        /// off-territory check, then the raid countdown, so a cancel in the same frame stops the
        /// countdown before it can finish the raid.
        /// </summary>
        void Update() {
            // Auto-close if the world map opens
            if (_isVisible && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) {
                // Hides only the main window. The raid window and a running raid continue.
                _isVisible = false;
            }

            // Toggle visibility with configured key
            if (Input.GetKeyDown(LandlordConfig.HUDToggleKey.Value)) {
                // The toggle key flips only the main window's visibility. The raid window has its
                // own flag and is not affected.
                _isVisible = !_isVisible;
                if (_isVisible) {
                    // Re-center window on screen so it doesn't open off-screen
                    float screenW = Screen.width / UIScale;
                    float screenH = Screen.height / UIScale;
                    // Re-centring uses the current width and height, so an expanded window reopens
                    // at its expanded size.
                    _windowRect.x = (screenW - _windowRect.width) / 2;
                    _windowRect.y = screenH - _windowRect.height - 20;
                }
            }

            // Esc to close HUD
            if (Input.GetKeyDown(KeyCode.Escape)) {
                // Escape is handled in priority order. An idle raid window closes back to the main
                // panel; a running raid is cancelled; otherwise the main window closes. The key is
                // only taken in ProcessRaidResult, so cancelling here leaves it in the inventory.
                if (_showRaidWindow && !_isRaiding) {
                    // Close raid sub-window, return to main HUD
                    _showRaidWindow = false;
                    _isVisible = true;
                } else if (_isRaiding) {
                    // Cancel raid and return to main
                    _isRaiding = false;
                    _raidTimer = 0f;
                    _raidKeyType = -1;
                    _raidSelectedKey = -1;
                    _showRaidWindow = false;
                    _isVisible = true;
                    if (_raidVfxInstance != null) { Destroy(_raidVfxInstance); _raidVfxInstance = null; }
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ffaa66>Raid cancelled. Key returned to inventory.</color>");
                } else if (_isVisible) {
                    _isVisible = false;
                }
            }

            // Close raid window if player moves off the territory (but not mid-raid)
            if (_showRaidWindow && _raidTargetTerritory != null && Player.m_localPlayer != null) {
                // Compares the player's visual grid cell with the target's. Leaving the cell
                // closes the raid window only while no raid runs; mid-raid, the window and
                // countdown stay active.
                Vector2i playerGrid = GridUtils.WorldToVisualGrid(Player.m_localPlayer.transform.position);
                if (playerGrid.x != _raidTargetTerritory.GridX || playerGrid.y != _raidTargetTerritory.GridY) {
                    if (!_isRaiding) {
                        _showRaidWindow = false;
                        _raidTargetTerritory = null;
                    }
                }
            }

            // Raid countdown + vault flicker
            if (_isRaiding) {
                // All three raid timers run on frame time, so a 60 s raid ends after 60 s of game
                // frames.
                _raidTimer -= Time.deltaTime;
                _raidNotifyTimer -= Time.deltaTime;
                _raidFlickerTimer -= Time.deltaTime;

                // Flicker vault items on screen
                if (_raidFlickerTimer <= 0f) {
                    // Every 0.15 s a random slot of the owner's vault is picked to flicker. An
                    // empty or missing vault gives -1, which highlights nothing.
                    _raidFlickerTimer = 0.15f;
                    Territory? t = TerritoryManager.Instance?.Data?.GetTerritory(_raidTerritory);
                    List<VaultItem>? vault = t != null ? TerritoryManager.Instance?.Data?.GetPlayerVault(t.OwnerPlayerId) : null;
                    int count = vault?.Count ?? 0;
                    _raidFlickerIndex = count > 0 ? UnityEngine.Random.Range(0, count) : -1;
                }

                if (_raidNotifyTimer <= 0f) {
                    // Broadcasts every 10 s. StartRaid sets this timer to zero, so the first
                    // broadcast goes out on the frame after the raid starts; the seconds are
                    // rounded up, so 42.3 s shows as 43s.
                    _raidNotifyTimer = 10f;
                    string raiderName = Player.m_localPlayer?.GetPlayerName() ?? "Someone";
                    Territory? t = TerritoryManager.Instance?.Data?.GetTerritory(_raidTerritory);
                    string ownerName = t?.OwnerName ?? "Unknown";
                    string msg = $"<color=#ff0000>{raiderName} is raiding {ownerName}'s Vault! ({Mathf.CeilToInt(_raidTimer)}s remaining)</color>";
                    LandlordRPC.Instance?.BroadcastGlobalMessage(msg);
                }

                // VFX on raid start
                if (_raidVfxInstance == null && Player.m_localPlayer != null) {
                    try {
                        var prefab = ZNetScene.instance?.GetPrefab("vfx_Potion_health_medium") ?? ZNetScene.instance?.GetPrefab("vfx_FireAddFuel");
                        if (prefab != null) {
                            _raidVfxInstance = UnityEngine.Object.Instantiate(prefab, Player.m_localPlayer.transform.position,
                                Quaternion.identity, Player.m_localPlayer.transform);
                        }
                    } catch { }
                }

                // Raid complete
                if (_raidTimer <= 0f) {
                    // ProcessRaidResult clears _isRaiding first, so the result is processed
                    // exactly once even though this branch is checked every frame.
                    ProcessRaidResult();
                }
            }

            // Keep cursor visible whenever HUD is open (game keeps re-locking it)
            if (_isVisible) {
                // Runs every frame the main window is visible, and again in LateUpdate, so any
                // relock by other scripts earlier in the frame is undone.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                // Prevent game from swinging weapon / using tool when HUD is open
                if (ZInput.instance != null) {
                    // Clears the named input buttons each frame while the panel is visible, so
                    // clicks on the panel do not also reach the character as attacks, blocks, uses
                    // or jumps.
                    ZInput.ResetButtonStatus("Attack");
                    ZInput.ResetButtonStatus("SecondaryAttack");
                    ZInput.ResetButtonStatus("Block");
                    ZInput.ResetButtonStatus("Use");
                    ZInput.ResetButtonStatus("Jump");
                }
            }
        }

        /// <summary>
        /// Repeats the cursor unlock after other scripts' Update calls, covering relocks that
        /// happen later in the same frame.
        /// </summary>
        void LateUpdate() {
            if (_isVisible) {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        // ===== Valheim Styling Setup =====

        private void LoadValheimFont() {
            // Scans every loaded Font asset and takes the first whose lower-cased name contains
            // any of the three fragments. With no match, the styles keep the skin's default font,
            // and errors are only logged.
            try {
                // Try to find Valheim's Norse font from loaded resources
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (var f in fonts) {
                    string fn = f.name.ToLower();
                    if (fn.Contains("norse") || fn.Contains("averia") || fn.Contains("valheim")) {
                        _valheimFont = f;
                        _fontLoaded = true;
                        Plugin.Log.LogDebug($"Loaded Valheim font: {f.name}");
                        break;
                    }
                }
            } catch (Exception ex) {
                Plugin.Log.LogDebug($"Could not load Valheim font: {ex.Message}");
            }
        }

        private void InitStyles() {
            // Unity's overloaded null check is true for destroyed textures, so a texture lost
            // while the flag was set forces a full rebuild of textures and styles on this pass.
            if (_stylesInit && (_pixelTex == null || _panelBg == null || _btnNormalTex == null || _btnHoverTex == null || _insetTex == null))
                _stylesInit = false;
            if (_stylesInit) return;

            // Create dark parchment background texture
            _pixelTex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _pixelTex.SetPixel(0, 0, Color.white);
            _pixelTex.Apply();

            // Dark wood panel background
            _panelBg = CreatePanelTexture(64, 64);
            // HideAndDontSave keeps the generated textures from being saved or unloaded with
            // scenes. OnDestroy destroys them explicitly.
            _panelBg.hideFlags = HideFlags.HideAndDontSave;
            _btnNormalTex = CreateButtonTexture(32, 32, false);
            _btnNormalTex.hideFlags = HideFlags.HideAndDontSave;
            _btnHoverTex = CreateButtonTexture(32, 32, true);
            _btnHoverTex.hideFlags = HideFlags.HideAndDontSave;
            _insetTex = CreateInsetTexture(32, 32);
            _insetTex.hideFlags = HideFlags.HideAndDontSave;

            // Window style (dark wood panel with gold trim)
            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _panelBg;
            _windowStyle.onNormal.background = _panelBg;
            // The 45-unit top border and 50-unit top padding leave room for the title bar that
            // DrawTitleBar paints between y 5 and 43.
            _windowStyle.border = new RectOffset(12, 12, 45, 12);
            _windowStyle.padding = new RectOffset(16, 16, 50, 16);
            _windowStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            _windowStyle.fontSize = 20;
            _windowStyle.fontStyle = FontStyle.Bold;
            _windowStyle.alignment = TextAnchor.UpperCenter;
            if (_fontLoaded) _windowStyle.font = _valheimFont;

            // Header style
            _headerStyle = new GUIStyle(GUI.skin.label);
            _headerStyle.fontSize = 16;
            _headerStyle.fontStyle = FontStyle.Bold;
            _headerStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            _headerStyle.margin = new RectOffset(0, 0, 10, 8);
            if (_fontLoaded) _headerStyle.font = _valheimFont;

            // Tab style
            _tabStyle = new GUIStyle(GUI.skin.button);
            _tabStyle.normal.background = _btnNormalTex;
            _tabStyle.hover.background = _btnHoverTex;
            _tabStyle.active.background = _btnHoverTex;
            _tabStyle.normal.textColor = new Color(0.85f, 0.8f, 0.65f);
            _tabStyle.hover.textColor = new Color(1f, 0.95f, 0.8f);
            _tabStyle.fontSize = 13;
            _tabStyle.fontStyle = FontStyle.Bold;
            _tabStyle.padding = new RectOffset(12, 12, 8, 8);
            _tabStyle.margin = new RectOffset(2, 2, 0, 0);
            if (_fontLoaded) _tabStyle.font = _valheimFont;

            // Active tab
            _tabActiveStyle = new GUIStyle(_tabStyle);
            _tabActiveStyle.normal.background = _btnHoverTex;
            _tabActiveStyle.normal.textColor = new Color(1f, 0.9f, 0.5f);

            // Label style
            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.normal.textColor = new Color(0.9f, 0.88f, 0.8f);
            _labelStyle.fontSize = 14;
            _labelStyle.wordWrap = true;
            // Rich text lets the many <color>, <b> and <size> tags in labels render. The gold,
            // green and red styles inherit it because they are copied from this style after it is
            // configured.
            _labelStyle.richText = true;
            _labelStyle.margin = new RectOffset(0, 0, 2, 2);
            if (_fontLoaded) _labelStyle.font = _valheimFont;

            // Must follow the _labelStyle setup, because the copy constructor snapshots its
            // settings at this point.
            _labelGoldStyle = new GUIStyle(_labelStyle);
            _labelGoldStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            _labelGoldStyle.fontStyle = FontStyle.Bold;
            _labelGoldStyle.fontSize = 15;

            _labelGreenStyle = new GUIStyle(_labelStyle);
            _labelGreenStyle.normal.textColor = new Color(0.5f, 0.95f, 0.4f);
            _labelGreenStyle.fontStyle = FontStyle.Bold;

            _labelRedStyle = new GUIStyle(_labelStyle);
            _labelRedStyle.normal.textColor = new Color(0.98f, 0.5f, 0.4f);
            _labelRedStyle.fontStyle = FontStyle.Bold;

            // Button style
            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.normal.background = _btnNormalTex;
            _buttonStyle.hover.background = _btnHoverTex;
            _buttonStyle.active.background = _btnHoverTex;
            _buttonStyle.normal.textColor = new Color(1f, 0.9f, 0.7f);
            _buttonStyle.hover.textColor = Color.white;
            _buttonStyle.fontSize = 14;
            _buttonStyle.fontStyle = FontStyle.Bold;
            _buttonStyle.padding = new RectOffset(14, 14, 8, 8);
            _buttonStyle.margin = new RectOffset(0, 0, 4, 4);
            if (_fontLoaded) _buttonStyle.font = _valheimFont;

            // Box style (for section containers)
            _boxStyle = new GUIStyle(GUI.skin.box);
            // Sections drawn with BeginVertical(_boxStyle) use the inset texture, which gives each
            // block its recessed look.
            _boxStyle.normal.background = _insetTex;
            _boxStyle.padding = new RectOffset(10, 10, 8, 8);
            _boxStyle.margin = new RectOffset(0, 0, 4, 4);

            // Scroll style
            _scrollStyle = new GUIStyle(GUI.skin.scrollView);

            // Marks the build done only after every style exists, so a throw above leads to a
            // retry next pass.
            _stylesInit = true;
        }

        /// <summary>
        /// Builds a framed panel texture. A 3-pixel dark outer border, a 2-pixel lighter ring and a
        /// faint vertical gradient inside; on 64x64, columns 0-2 are border, 3-4 the ring and 5-58
        /// the interior.
        /// </summary>
        private Texture2D CreatePanelTexture(int width, int height) {
            Texture2D tex = new Texture2D(width, height);
            // Dark wood panel colors (Valheim-style)
            Color outerDark = new Color(0.08f, 0.06f, 0.04f, 0.96f);
            Color innerHighlight = new Color(0.45f, 0.35f, 0.22f, 0.9f);
            Color borderColor = new Color(0.02f, 0.015f, 0.01f, 1f);

            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    Color c;
                    // Texture rows count up from the bottom, so the edge checks treat the top and
                    // bottom the same way.
                    if (x < 3 || x >= width - 3 || y < 3 || y >= height - 3) {
                        c = borderColor;
                    } else if (x < 5 || x >= width - 5 || y < 5 || y >= height - 5) {
                        c = innerHighlight;
                    } else {
                        // Slight wood grain gradient
                        float t = (float)y / height;
                        // Lerp factor is at most 0.3 toward a 10% brighter colour, so the top
                        // interior row is only about 3% brighter. At y = 58 of 64, t is 0.906, the
                        // factor is 0.272 and the red channel becomes about 0.0822.
                        c = Color.Lerp(outerDark, new Color(outerDark.r * 1.1f, outerDark.g * 1.1f, outerDark.b * 1.1f, outerDark.a), t * 0.3f);
                    }
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            // Point filtering keeps the borders hard-edged when the window style stretches the
            // texture.
            tex.filterMode = FilterMode.Point;
            return tex;
        }

        /// <summary>
        /// Button texture. The top two rows use the border colour, the bottom two a near-black, and
        /// the side columns are mixed 40% toward that dark colour; the interior blends up to 25%
        /// toward the border colour going upward.
        /// </summary>
        private Texture2D CreateButtonTexture(int width, int height, bool highlighted) {
            Texture2D tex = new Texture2D(width, height);
            Color bg = highlighted ? new Color(0.28f, 0.20f, 0.12f, 0.95f) : new Color(0.18f, 0.13f, 0.08f, 0.95f);
            Color border = highlighted ? new Color(0.5f, 0.38f, 0.22f, 1f) : new Color(0.35f, 0.27f, 0.16f, 1f);
            Color topBottom = new Color(0.06f, 0.04f, 0.02f, 1f);

            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    Color c;
                    // Texture y = height - 1 is the visual top, so the two highest rows form the
                    // top border.
                    if (y >= height - 2) c = border;        // Top border
                    else if (y < 2) c = topBottom;           // Bottom border
                    else if (x < 1 || x >= width - 1) c = Color.Lerp(bg, topBottom, 0.4f);
                    else {
                        // Gradient inside
                        float t = (float)y / height;
                        c = Color.Lerp(bg, border, t * 0.25f);
                    }
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Flat inset background with a dark top edge and a slightly lighter bottom edge, used by
        /// the box style for sections and tooltips.
        /// </summary>
        private Texture2D CreateInsetTexture(int width, int height) {
            Texture2D tex = new Texture2D(width, height);
            Color insetBg = new Color(0.05f, 0.04f, 0.025f, 0.9f);
            Color insetBorder = new Color(0.02f, 0.015f, 0.01f, 0.95f);
            Color topLine = new Color(0.12f, 0.09f, 0.05f, 0.9f);

            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    Color c;
                    if (y >= height - 2) c = insetBorder;    // Top border
                    else if (y < 2) c = topLine;              // Bottom highlight
                    else c = insetBg;
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Scale from a 1080-tall virtual space to the real screen. Every rect in the panel is in
        /// virtual units; at 720p the scale is 0.667, so an 800-wide window covers 533 physical
        /// pixels.
        /// </summary>
        private static float UIScale => Screen.height / 1080f;

        void OnGUI() {
            // The GUI runs when any of the three windows is open, so the raid window or the modal
            // can be shown while the main panel is hidden.
            if (!_isVisible && !_showRaidWindow && !_showConfirmDialog) return;
            if (Player.m_localPlayer == null) return;

            // Cheap after the first call; it only rebuilds when the generated textures are gone.
            InitStyles();

            // Block ALL game input while HUD is visible (mouse + keyboard)
            Event e = Event.current;
            // Marks every key event except Escape and the configured toggle key as used before any
            // window is drawn. Scroll-wheel events are marked used as well.
            if (e.type == EventType.KeyDown || e.type == EventType.KeyUp) {
                if (e.keyCode != KeyCode.Escape && e.keyCode != LandlordConfig.HUDToggleKey.Value) {
                    e.Use();
                }
            }
            if (e.type == EventType.ScrollWheel) {
                e.Use();
            }

            // Keep cursor unlocked while any HUD window is open
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            float uiScale = UIScale;
            // Previous matrix is saved and restored at the end, so other OnGUI code keeps its own
            // scaling.
            Matrix4x4 prevMatrix = GUI.matrix;
            // Uniform scale on x and y. Window rects, drag areas and hover positions all live in
            // the virtual 1080-tall space.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1f));

            // Draw main HUD window
            if (_isVisible) {
                // GUI.Window returns the rect after any drag, which is stored so the window stays
                // where it was moved.
                _windowRect = GUI.Window(_windowId, _windowRect, DrawWindow, "", _windowStyle);
            }

            // Draw raid window separately if open
            if (_showRaidWindow && _raidTargetTerritory != null) {
                // Drawn only while a target exists. GUILayout.Window resizes the rect to fit the
                // content each frame.
                _raidWindowRect = GUILayout.Window(_raidWindowId, _raidWindowRect, DrawRaidWindow, "Vault Raid", _windowStyle);
            }

            // Draw confirmation modal if open
            if (_showConfirmDialog) {
                // The modal is brought to the front and focused every frame, so it stays above the
                // main and raid windows while open.
                int modalId = _windowId + 100;
                float screenW = Screen.width / UIScale;
                float screenH = Screen.height / UIScale;
                float cw = 480f, ch = 220f;
                _confirmWindowRect = new Rect((screenW - cw) / 2, (screenH - ch) / 2, cw, ch);
                GUI.depth = -100;
                _confirmWindowRect = GUI.Window(modalId, _confirmWindowRect, DrawConfirmationModalWindow, "", _windowStyle);
                GUI.BringWindowToFront(modalId);
                GUI.FocusWindow(modalId);
                GUI.depth = 0;
            }

            GUI.matrix = prevMatrix;
        }

        /// <summary>
        /// Main window body. The title bar is drawn at fixed coordinates, a 48-unit gap clears it,
        /// then come the tab row, a separator, the scrolling content of the current tab, and the
        /// tooltips last so they cover the content.
        /// </summary>
        private void DrawWindow(int id) {
            DrawTitleBar();

            GUILayout.Space(48);

            // === Tab Bar (centered) ===
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Tab widths are looked up by caption, with 90 as the fallback for any caption not
            // listed.
            for (int i = 0; i < _tabNames.Length; i++) {
                GUIStyle tabStyle = _tabStyle ?? GUI.skin.button;
                int tabWidth = 90;
                switch (_tabNames[i]) {
                    case "?": tabWidth = 34; break;
                    case "Overview": tabWidth = 85; break;
                    case "Your Land": tabWidth = 95; break;
                    case "Vault": tabWidth = 70; break;
                    case "Leaderboard": tabWidth = 105; break;
                    case "Vassals": tabWidth = 80; break;
                    case "Auctions": tabWidth = 90; break;
                    case "Raid Log": tabWidth = 90; break;
                    case "Tax Log": tabWidth = 85; break;
                    case "Railroad": tabWidth = 90; break;
                }
                GUILayoutOption[] tabOpts = { GUILayout.Width(tabWidth), GUILayout.Height(32) };
                // A click switches the tab and scrolls back to the top. The active tab uses the
                // brighter style.
                if (GUILayout.Button(_tabNames[i], i == _currentTab ? _tabActiveStyle : tabStyle, tabOpts)) {
                    _currentTab = i;
                    _scrollPos = Vector2.zero;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            // Divider line
            DrawSeparator();
            GUILayout.Space(6);

            // === Content Area ===
            _scrollPos = GUILayout.BeginScrollView(_scrollPos, _scrollStyle, GUILayout.ExpandHeight(true));

            // Case numbers follow the order of _tabNames.
            switch (_currentTab) {
                case 0: DrawOverview(); break;
                case 1: DrawYourLand(); break;
                case 2: DrawVaultTab(); break;
                case 3: DrawLeaderboard(); break;
                case 4: DrawVassals(); break;
                case 5: DrawAuctions(); break;
                case 6: DrawRaidLog(); break;
                case 7: DrawTaxHistory(); break;
                case 8: DrawRailroadTab(); break;
                case 9: DrawHelp(); break;
            }

            GUILayout.EndScrollView();

            // Tooltips are drawn after the scroll view so they render over the content. Each draw
            // method clears its own hover state.
            DrawRentTooltipIfNeeded();
            DrawVaultTooltipIfNeeded();

            // Only a 45-unit strip at the top drags the window, leaving out the rightmost 40 units
            // where the close button sits.
            GUI.DragWindow(new Rect(0, 0, _windowRect.width - 40, 45));
        }

        /// <summary>
        /// Draw the Valheim-styled title bar with custom close button.
        /// </summary>
        private void DrawTitleBar() {
            // Title bar background
            GUI.color = new Color(0.06f, 0.045f, 0.03f, 0.95f);
            // Dark strip behind the title, then a one-unit light line at y 42 forming its lower
            // edge.
            if (_pixelTex != null) GUI.DrawTexture(new Rect(5, 5, _windowRect.width - 10, 38), _pixelTex);
            GUI.color = new Color(0.55f, 0.42f, 0.25f, 0.8f);
            if (_pixelTex != null) GUI.DrawTexture(new Rect(5, 42, _windowRect.width - 10, 1), _pixelTex);
            GUI.color = Color.white;

            // Title text
            GUIStyle titleStyle = new GUIStyle(_headerStyle);
            // New style copied from the header style each frame, so the 18-point centred title
            // leaves _headerStyle unchanged.
            titleStyle.fontSize = 18;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            GUI.Label(new Rect(0, 8, _windowRect.width, 32), "LAND MANAGEMENT", titleStyle);

            // Custom close button (top-right)
            if (GUI.Button(new Rect(_windowRect.width - 38, 10, 28, 26), "X", _tabStyle)) {
                _isVisible = false;
            }

            // Expand / Shrink button (top-right)
            string expandLabel = _isExpanded ? "><" : "<>";
            string expandTooltip = _isExpanded ? "Shrink" : "Expand";
            // Toggles between the two size pairs, re-centres the window at the bottom of the
            // screen and saves the choice. A failed config write is ignored, so only persistence
            // is lost.
            if (GUI.Button(new Rect(_windowRect.width - 72, 10, 30, 26), expandLabel, _tabStyle)) {
                _isExpanded = !_isExpanded;
                float newW = _isExpanded ? ExpandedWidth : BaseWidth;
                float newH = _isExpanded ? ExpandedHeight : BaseHeight;
                float screenW = Screen.width / UIScale;
                float screenH = Screen.height / UIScale;
                _windowRect.width = newW;
                _windowRect.height = newH;
                _windowRect.x = (screenW - newW) / 2;
                _windowRect.y = screenH - newH - 20;
                try { if (LandlordConfig.HUDExpanded != null) LandlordConfig.HUDExpanded.Value = _isExpanded; } catch { }
            }
        }

        /// <summary>
        /// Draw a horizontal divider line.
        /// </summary>
        private void DrawSeparator() {
            // Reserves a one-unit-high layout row spanning the full width and fills it with the
            // tinted pixel.
            Rect sepRect = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true));
            GUI.color = new Color(0.45f, 0.35f, 0.22f, 0.5f);
            if (_pixelTex != null) GUI.DrawTexture(sepRect, _pixelTex);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draw a styled section header.
        /// </summary>
        private void DrawSectionHeader(string text) {
            GUILayout.Space(4);
            GUILayout.Label(text, _labelGoldStyle);
            GUILayout.Space(4);
        }

        // ===== Tab Contents =====

        private void DrawOverview() {
            // Overview reads the territory under the player, their keys, a personal debt, their
            // own stats, the global debt and the current tribute, each in its own section.
            LandlordData? data = TerritoryManager.Instance?.Data;
            // Falls back to 0 when there is no player ID, which matches no owner.
            long localPlayerId = Player.m_localPlayer?.GetPlayerID() ?? 0;

            // Current territory info
            DrawSectionHeader("Current Territory");

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            // Lookup uses the visual grid cell of the player's position, the same conversion the
            // raid window uses to decide when the player has left a territory.
            Vector2i currentGrid = GridUtils.WorldToVisualGrid(playerPos);
            Territory? currentTerritory = TerritoryManager.Instance?.GetTerritory(currentGrid);

            if (currentTerritory != null) {
                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label($"{currentTerritory.DisplayName}", _labelGoldStyle);
                string biomeComp = TerritoryNaming.GetBiomeCompositionDescription(currentTerritory.BiomeComposition);
                GUILayout.Label("Biomes: " + biomeComp, _labelStyle);

                // Owners see income and guardians; everyone else sees the owner's name and a
                // pointer to the Vault tab.
                if (currentTerritory.OwnerPlayerId == localPlayerId) {
                    GUILayout.Label($"<color=#00ff00>Your Territory</color>", _labelGreenStyle);
                    // Guardian count is shown out of 2, the same limit that hides the Add Guardian
                    // button in DrawGuardianSection.
                    GUILayout.Label($"Toll: <color=#ffd700>{currentTerritory.CalculateToll()}</color> coins  |  Guardians: {currentTerritory.Guardians.Count}/2", _labelStyle);
                    GUILayout.Label($"PvP: {(currentTerritory.IsPvPEnabled ? "<color=#ff4444>ON</color>" : "OFF")}  |  Loot Tax: {currentTerritory.LootTaxPercent}%  |  Prestige: {currentTerritory.Prestige}", _labelStyle);
                    GUILayout.Label($"Accumulated Income: {currentTerritory.AccumulatedIncome} coins", _labelGreenStyle);
                } else {
                    GUILayout.Label($"Owner: <color=#ffd700><b>{currentTerritory.OwnerName}</b></color>", _labelStyle);
                    GUILayout.Label($"Toll: <color=#ffd700>{currentTerritory.CalculateToll()}</color> coins", _labelStyle);
                    GUILayout.Label($"PvP: {(currentTerritory.IsPvPEnabled ? "<color=#ff4444>ON</color>" : "OFF")}  |  Loot Tax: {currentTerritory.LootTaxPercent}%  |  Prestige: {currentTerritory.Prestige}", _labelStyle);

                    GUILayout.Space(4);
                    GUILayout.Label("<color=#888888>Check the Vault tab for vault contents</color>", _labelStyle);
                }
                GUILayout.EndVertical();
            } else {
                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label("Unclaimed Territory", _labelStyle);
                string computedBiomeComp = "Unknown";
                try {
                    // For unclaimed land the biome mix is sampled live with the argument 100. Any
                    // exception or an empty result leaves "Unknown".
                    var biomeContext = BiomeUtils.SampleBiomeComposition(currentGrid, 100);
                    if (biomeContext != null && biomeContext.Count > 0) {
                        computedBiomeComp = TerritoryNaming.GetBiomeCompositionDescription(biomeContext);
                    }
                } catch { }
                GUILayout.Label("Biomes: " + computedBiomeComp, _labelStyle);
                GUILayout.Label("Open the map (M) and click on a grid cell to claim territory.", _labelStyle);
            GUILayout.EndVertical();
            }

            // Vault Keys section — show all key types
            Inventory? invKeys = Player.m_localPlayer?.GetInventory();
            // The returned array is indexed by key type 0 to 2. The section appears only when the
            // three counts add up to more than zero.
            int[] keys = VaultKeySetup.CountKeysInInventory(invKeys);
            int totalKeys = keys[0] + keys[1] + keys[2];
            if (totalKeys > 0) {
            GUILayout.Space(12);
                DrawSectionHeader("Vault Keys");
                GUILayout.BeginVertical(_boxStyle);

                GUILayout.BeginHorizontal();
                for (int i = 0; i < 3; i++) {
                    if (keys[i] > 0) {
                        // Key icon
                        Rect iconRect = GUILayoutUtility.GetRect(24, 24, GUILayout.Width(24), GUILayout.Height(24));
                        // With no sprite for the key prefab, a square tinted with the key's colour
                        // is drawn instead.
                        Sprite? keySprite = GetVaultItemSprite(VaultKeySetup.PrefabNames[i]);
                        if (keySprite != null) {
                            DrawSprite(iconRect, keySprite);
                        } else {
                            GUI.color = KeyColors[i];
                            GUI.DrawTexture(iconRect, _pixelTex);
                            GUI.color = Color.white;
                        }
                        GUILayout.Label($"{KeyNames[i]}: {keys[i]}", _labelStyle, GUILayout.Width(80));
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.Label("Stand on another player's territory to raid their vault.", _labelStyle);

                GUILayout.EndVertical();
            }

            // === Raid button when standing on ANOTHER player's territory ===
            if (currentTerritory != null && currentTerritory.OwnerPlayerId != localPlayerId) {
                Inventory? invForRaid = Player.m_localPlayer?.GetInventory();
                int[] keysForRaid = VaultKeySetup.CountKeysInInventory(invForRaid);
                int raidKeyTotal = keysForRaid[0] + keysForRaid[1] + keysForRaid[2];
                // The Raid button shows if the player holds a key, has a raid running, or still
                // has undismissed results, so they can get back to an ongoing raid.
                if (raidKeyTotal > 0 || _isRaiding || _raidResults != null) {
                GUILayout.Space(4);
                // Opens the raid window for this territory and hides the main panel, so only the
                // raid window is shown.
                if (GUILayout.Button("Raid " + currentTerritory.OwnerName + "'s Vault", _buttonStyle, GUILayout.Height(30))) {
                    _showRaidWindow = true;
                    _raidTargetTerritory = currentTerritory;
                    _isVisible = false;
                }
                }
            }

            // Vassal debt section if in debt
            Debt? debt = data?.GetDebt(localPlayerId);
            // Section appears only for a positive balance. A zero or negative debt record is
            // treated as no vassalage.
            if (debt != null && debt.Amount > 0) {
                GUILayout.Space(12);
                DrawSectionHeader("Your Vassalage");
                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label($"Total Owed: {debt.Amount} coins", _labelRedStyle);
                GUILayout.Label("Lord: " + debt.CreditorName, _labelStyle);
                GUILayout.Label($"Loot Redirect: {debt.VassalLootPercent}%", _labelRedStyle);

                // The escalated flag comes from the debt record; this label only reflects it.
                if (debt.IsEscalated) {
                    GUILayout.Label("ESCALATED - 30% loot redirected!", _labelRedStyle);
                } else {
                    GUILayout.Label("Escalation in: " + debt.GetTimeRemainingString() + " (then 30%)", _labelStyle);
                }
                GUILayout.EndVertical();

                if (GUILayout.Button("Pay Debt", _buttonStyle, GUILayout.Height(32))) {
                    LandlordRPC.Instance?.RequestPayDebt();
                }
            }

            GUILayout.Space(12);
            DrawSeparator();
            GUILayout.Space(8);

            // Player stats
            List<Territory>? playerTerritories = data?.GetPlayerTerritories(localPlayerId);
            int ownedCount = playerTerritories?.Count ?? 0;
            // Falls back to the configured per-player maximum when no data is loaded.
            int maxCount = data?.GetMaxTerritories(localPlayerId) ?? LandlordConfig.MaxTerritoriesPerPlayer.Value;
            int bossKills = data?.GetBossKillCount(localPlayerId) ?? 0;

            GUILayout.Label($"Territories Owned: {ownedCount} / {maxCount}", _labelStyle);
            // Boss count is shown against the full list length in LandlordData.AllBossPrefabs.
            GUILayout.Label($"Bosses Defeated: {bossKills} / {LandlordData.AllBossPrefabs.Length}", _labelStyle);

            bool isEmperor = data?.IsEmperor(localPlayerId) ?? false;
            if (isEmperor) {
                GUILayout.Space(4);
                GUILayout.Label("<color=#ffd700>*** EMPEROR - All territories permanent, 50% tax ***</color>", _labelGoldStyle);
            } else if (data?.HasKilledAllBosses(localPlayerId) == true) {
                GUILayout.Space(4);
                // Number of further claims shown is 10 minus the current count; with 7 owned it
                // reads "Claim 3 more".
                GUILayout.Label($"<color=#ffaa00>All bosses defeated! Claim {10 - (playerTerritories?.Count ?? 0)} more territories to become Emperor!</color>", _labelStyle);
            }

            // === Global Debt Section ===
            GUILayout.Space(12);
            DrawSectionHeader("Global Debt (Odin's Wrath)");

            int globalDebt = data?.GlobalDebt ?? 0;
            int starBonus = data?.GetStarLevelBonus() ?? 0;
            // Pay buttons appear only while global debt is above zero.
            if (globalDebt > 0) {
                GUILayout.Label($"Total Global Debt: {globalDebt} coins", _labelRedStyle);
                GUILayout.Label($"Monster Star Bonus: +{starBonus} stars", _labelRedStyle);
                GUILayout.Label("Monsters are empowered by collective debt!", _labelStyle);
                GUILayout.Space(6);

                Sprite? coinIcon = GetVaultItemSprite("Coins");
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Pay 100  ", _buttonStyle, GUILayout.Width(115), GUILayout.Height(32))) {
                    // The debt shown now is captured, so the confirmed payment is capped by this
                    // figure even if the live value changes before Confirm.
                    int gdCopy = globalDebt;
                    RequestConfirmation("Pay Debt", "Pay 100 coins towards debt?", 100, () => PayGlobalDebtAmount(100, gdCopy));
                }
                // Coin icon is painted over the right end of the button just drawn; the trailing
                // spaces in the caption leave room for it.
                Rect coin1 = GUILayoutUtility.GetLastRect();
                if (coinIcon != null) DrawSprite(new Rect(coin1.xMax - 22, coin1.y + 8, 16, 16), coinIcon);
                GUILayout.Space(6);
                if (GUILayout.Button("Pay 500  ", _buttonStyle, GUILayout.Width(115), GUILayout.Height(32))) {
                    int gdCopy = globalDebt;
                    RequestConfirmation("Pay Debt", "Pay 500 coins towards debt?", 500, () => PayGlobalDebtAmount(500, gdCopy));
                }
                Rect coin5 = GUILayoutUtility.GetLastRect();
                if (coinIcon != null) DrawSprite(new Rect(coin5.xMax - 22, coin5.y + 8, 16, 16), coinIcon);
                GUILayout.Space(6);
                if (GUILayout.Button("Pay All  ", _buttonStyle, GUILayout.Width(115), GUILayout.Height(32))) {
                    int gdCopy = globalDebt;
                    int canPay = Math.Min(gdCopy, int.MaxValue);
                    // Pay All passes int.MaxValue as the cap, so PayGlobalDebtAmount pays the
                    // smaller of the coins held and the captured debt.
                    RequestConfirmation("Pay Debt", $"Pay up to {gdCopy} coins towards debt?", gdCopy, () => PayGlobalDebtAmount(int.MaxValue, gdCopy));
                }
                Rect coinAll = GUILayoutUtility.GetLastRect();
                if (coinIcon != null) DrawSprite(new Rect(coinAll.xMax - 22, coinAll.y + 8, 16, 16), coinIcon);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            } else {
                GUILayout.Label("No global debt. Odin is pleased!", _labelGreenStyle);
            }

            // === Tribute Status ===
            GUILayout.Space(12);
            DrawSectionHeader("Tribute to the Gods");

            GlobalTribute? activeTribute = data?.CurrentTribute;
            if (activeTribute != null) {
                int claimedTerritories = data?.Territories?.Count ?? 0;
                // Required amount and completion both depend on how many territories are claimed
                // server-wide; GlobalTribute does the adjustment.
                int adjRequired = activeTribute.GetAdjustedRequired(claimedTerritories);
                bool tributeComplete = activeTribute.IsComplete(claimedTerritories);
                double daysLeft = activeTribute.DaysRemaining();
                // Fraction of the seven-day tribute window already used. With 5.25 days left it is
                // (7 - 5.25) / 7 = 0.25, and the bar below draws the remaining 0.75.
                float totalFill = Mathf.Clamp01((float)(7.0 - daysLeft) / 7f);
                // Kill tributes read "Slay" and every other type reads "Offer".
                string typeStr = activeTribute.Type == ObjectiveType.KillMonsters ? "Slay" : "Offer";
                string color = tributeComplete ? "#00ff00" : "#ff8844";

                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label($"<color=#ffd700>{typeStr} {activeTribute.TargetDisplayName}</color>", _labelGoldStyle);
                GUILayout.Label($"<color={color}>{activeTribute.CurrentAmount} / {adjRequired}</color>  <color=#888888>(base: {activeTribute.BaseRequiredAmount}, -{claimedTerritories}% from claimed territories)</color>", _labelStyle);


                if (tributeComplete) {
                    GUILayout.Label("<color=#00ff00>Tribute fulfilled! Awaiting the gods' judgment...</color>", _labelGreenStyle);
                } else {
                    // Only gather-type tributes can be fed from the inventory; kill tributes
                    // advance elsewhere.
                    if (activeTribute.Type == ObjectiveType.GatherResources) {
                        // Count how much the player has in inventory for this item
                        Inventory? invForTribute = Player.m_localPlayer?.GetInventory();
                        int inInventory = 0;
                        if (invForTribute != null) {
                            foreach (var item in invForTribute.GetAllItems()) {
                                string itemPrefab = item.m_dropPrefab?.name ?? "";
                                // Counts matching stacks by drop prefab name, ignoring case.
                                if (itemPrefab.Equals(activeTribute.TargetPrefab, StringComparison.OrdinalIgnoreCase))
                                    inInventory += item.m_stack;
                            }
                        }

                        // How much more we can give to fulfill the remaining need
                        int remaining = adjRequired - activeTribute.CurrentAmount;
                        // Offer is capped by both the inventory and what is still needed. Needing
                        // 40 with 25 held offers 25; holding 60 offers 40, and with nothing left
                        // to give the button is replaced by the grey label.
                        int canOffer = Math.Min(inInventory, remaining);



                        GUILayout.BeginHorizontal();
                        if (inInventory > 0 && canOffer > 0) {
                            if (GUILayout.Button($"Offer {canOffer}x {activeTribute.TargetDisplayName}", _buttonStyle, GUILayout.Height(28))) {
                                // Values are copied before the closure so the confirmed action
                                // uses what was shown on the button.
                                GlobalTribute tributeCopy = activeTribute;
                                int canOfferCopy = canOffer;
                                string itemNameCopy = tributeCopy.TargetDisplayName;
                                RequestConfirmation("Offer Tribute", $"Offer {canOfferCopy}x {itemNameCopy} to the gods?", 0, () => {
                                        // Inventory is read again at confirm time and the item
                                        // list is copied, because RemoveItem changes the inventory
                                        // while whole stacks are taken and the last stack is
                                        // reduced in place.
                                        Inventory? inv = Player.m_localPlayer?.GetInventory();
                                        if (inv == null) return;
                                        int toDeduct = canOfferCopy;
                                        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
                                        foreach (var m_item in items) {
                                            if (toDeduct <= 0) break;
                                            string p = m_item.m_dropPrefab?.name ?? "";
                                            if (!p.Equals(tributeCopy.TargetPrefab, StringComparison.OrdinalIgnoreCase)) continue;
                                            if (m_item.m_stack <= toDeduct) {
                                                toDeduct -= m_item.m_stack;
                                                inv.RemoveItem(m_item);
                                            } else {
                                                m_item.m_stack -= toDeduct;
                                                toDeduct = 0;
                                            }
                                        }
                                        // If items went missing between the click and Confirm,
                                        // fewer than offered may be removed; only the amount
                                        // actually taken is sent and announced.
                                        int actuallyDeducted = canOfferCopy - toDeduct;
                                        if (actuallyDeducted > 0) {
                                            LandlordRPC.Instance?.RequestContributeTribute(actuallyDeducted);
                                            MessageHud.instance?.ShowMessage(
                                                MessageHud.MessageType.Center,
                                                $"<color=#ffd700>Offered {actuallyDeducted}x {itemNameCopy} to the gods!</color>");
                                        }
                                    });
                            }
                        } else {
                            GUILayout.Label($"<color=#888888>You have 0x {activeTribute.TargetDisplayName}</color>", _labelStyle);
                        }
                        GUILayout.EndHorizontal();
                    }
                }

                // Show contributors
                if (data?.TributeContributions != null && data.TributeContributions.Count > 0) {
                    GUILayout.Space(6);
                    GUILayout.Label("<color=#ffaa00>Contributors:</color>", _labelStyle);
                    var sorted = new List<KeyValuePair<long, int>>(data.TributeContributions);
                    // Contributors are sorted by amount, largest first. A missing name shows as
                    // "Unknown".
                    sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
                    foreach (var kvp in sorted) {
                        string name = data.TributeContributorNames != null && data.TributeContributorNames.TryGetValue(kvp.Key, out var n) ? n : "Unknown";
                        GUILayout.Label($"  {name}: <color=#ffd700>{kvp.Value}</color>", _labelStyle);
                    }
                }

                float timeRatio = Mathf.Clamp01(1f - totalFill);
                Rect barRect = GUILayoutUtility.GetRect(1, 22, GUILayout.ExpandWidth(true));
                // Bar shows remaining time, not progress: with a quarter of the window used, the
                // fill covers 75% of the width.
                float fillW = barRect.width * timeRatio;
                GUI.color = new Color(0.08f, 0.04f, 0.04f, 0.9f);
                GUI.DrawTexture(barRect, _pixelTex);
                // Brightness swings by ±8% on a sine wave, about one full cycle every 3.1 s.
                float emissionPulse = 1.0f + Mathf.Sin(Time.time * 2f) * 0.08f;
                Color urgentColor = new Color(
                    Mathf.Clamp01(0.6f * emissionPulse),
                    Mathf.Clamp01(0.1f * emissionPulse),
                    Mathf.Clamp01(0.08f * emissionPulse),
                    0.95f);
                GUI.color = urgentColor;
                // Inner fill is inset by one unit on every side and never given a negative width.
                GUI.DrawTexture(new Rect(barRect.x + 1, barRect.y + 1, Mathf.Max(0, fillW - 2), barRect.height - 2), _pixelTex);

                // Shimmer sweep effect traveling along the filled bar
                if (fillW > 4f) {
                    // (Time × 0.35) mod 1.3 wraps every 1.3 / 0.35 ≈ 3.7 s of game time. The
                    // highlight position runs from 1.15 down to -0.15 of the fill width, so it
                    // sweeps right to left and is clipped at both ends by s1 and s2.
                    float sweepCycle = 1.3f; // seconds for one sweep cycle
                    float sweepAlpha = 1f - (((Time.time * 0.35f) % sweepCycle) - 0.15f);
                    float sweepX = fillW * sweepAlpha;
                    float sweepWidth = fillW * 0.2f;
                    // Clamping keeps the highlight band inside the filled part; when the band lies
                    // fully outside, s2 ≤ s1 and nothing is drawn.
                    float s1 = Mathf.Max(barRect.x + 1, barRect.x + 1 + sweepX - sweepWidth * 0.5f);
                    float s2 = Mathf.Min(barRect.x + 1 + fillW - 2, barRect.x + 1 + sweepX + sweepWidth * 0.5f);
                    if (s2 > s1) {
                        GUI.color = new Color(1f, 0.6f, 0.5f, 0.12f);
                        GUI.DrawTexture(new Rect(s1, barRect.y + 1, s2 - s1, barRect.height - 2), _pixelTex);
                    }
                }

                // Border alpha pulses between 0.1 and 0.5.
                float borderPulse = 0.3f + 0.2f * Mathf.Sin(Time.time * 2.5f);
                GUI.color = new Color(0.8f, 0.15f, 0.1f, borderPulse);
                GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width, 1), _pixelTex);
                GUI.DrawTexture(new Rect(barRect.x, barRect.yMax - 1, barRect.width, 1), _pixelTex);
                GUI.DrawTexture(new Rect(barRect.x, barRect.y, 1, barRect.height), _pixelTex);
                GUI.DrawTexture(new Rect(barRect.xMax - 1, barRect.y, 1, barRect.height), _pixelTex);

                GUI.color = Color.white;
                // Example: 2.5 days left gives "2d 12h"; 0.4 days gives "9h".
                string timeStr = daysLeft >= 1
                    ? $"{(int)daysLeft}d {(int)((daysLeft % 1) * 24)}h"
                    : $"{(int)(daysLeft * 24)}h";
                GUIStyle timeStyle = new GUIStyle(_labelStyle);
                timeStyle.alignment = TextAnchor.MiddleCenter;
                timeStyle.fontSize = 12;
                timeStyle.fontStyle = FontStyle.Bold;
                // Black copy offset by one unit, then the white text on top, forming a drop shadow
                // that keeps the time readable over the red fill.
                GUI.color = new Color(0, 0, 0, 0.7f);
                GUI.Label(new Rect(barRect.x + 1, barRect.y + 1, barRect.width, barRect.height), timeStr, timeStyle);
                GUI.color = Color.white;
                GUI.Label(barRect, timeStr, timeStyle);

                GUILayout.EndVertical();
            } else {
                GUILayout.Label("No active tribute.", _labelStyle);
            }
        }

        /// <summary>
        /// Lists each owned territory as a box with name and rename, biomes, toll, guardians,
        /// teleport, PvP and tax settings, rent status and prestige. Total income and the
        /// add-guardian form follow the list.
        /// </summary>
        private void DrawYourLand() {
            LandlordData? data = TerritoryManager.Instance?.Data;
            long playerId = Player.m_localPlayer?.GetPlayerID() ?? 0;

            DrawSectionHeader("Your Territories");

            List<Territory>? territories = data?.GetPlayerTerritories(playerId);
            if (territories == null || territories.Count == 0) {
                GUILayout.Label("You don't own any territories yet.", _labelStyle);
                GUILayout.Space(6);
                GUILayout.Label("Open the map (M) and click on a grid cell to claim territory.", _labelStyle);

            } else {
                // Player's current cell, used to hide the Teleport button on the territory they
                // are already standing in.
                Vector2i currentGrid = GridUtils.WorldToVisualGrid(Player.m_localPlayer.transform.position);

                int totalIncome = 0;
                foreach (Territory t in territories) {
                    GUILayout.BeginVertical(_boxStyle);

                    // Territory name row (with rename button)
                    string key = LandlordData.GridToKey(t.GridPosition);
                    // Only the row whose key matches shows the text field; every other row shows
                    // its name and rename button.
                    if (_renamingTerritoryKey == key) {
                            GUILayout.BeginHorizontal();
                            // Input is seeded with the custom name if set, otherwise the display
                            // name.
                            if (!_renameInputs.ContainsKey(key)) _renameInputs[key] = t.CustomName ?? t.DisplayName;
                            // TextField limits input to 32 characters, matching the length check
                            // on Save.
                            _renameInputs[key] = GUILayout.TextField(_renameInputs[key], 32, GUILayout.Width(300), GUILayout.Height(26));
                            if (GUILayout.Button("Save", _buttonStyle, GUILayout.Width(80), GUILayout.Height(30))) {
                                // Names that are empty or only whitespace are dropped silently.
                                // The editor closes on Save in every case.
                                string newName = _renameInputs[key]?.Trim();
                                if (!string.IsNullOrEmpty(newName) && newName.Length <= 32) {
                                    Territory tCopy = t;
                                    string nameCopy = newName;
                                    // The 500-coin cost is checked and removed inside the closure
                                    // at Confirm time, so coins spent between Save and Confirm are
                                    // caught.
                                    RequestConfirmation("Rename Territory", $"Rename to: {nameCopy}?", 500, () => {
                                        Inventory? inv = Player.m_localPlayer?.GetInventory();
                                        int coinCount = 0;
                                        // Coins are counted by the shared item name token across
                                        // all stacks.
                                        if (inv != null) { foreach (var m_item in inv.GetAllItems()) { if (m_item.m_shared.m_name == "$item_coins") coinCount += m_item.m_stack; } }
                                        if (coinCount < 500) {
                                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#ff4444>Need 500 coins to rename! (have {coinCount})</color>");
                                        } else {
                                            // Coins are removed locally before the rename request
                                            // is sent.
                                            inv!.RemoveItem("$item_coins", 500, -1, true);
                                            LandlordRPC.Instance?.RequestRenameTerritory(tCopy.GridPosition, nameCopy);
                                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#ffd700>Territory renamed to: {nameCopy} (500 coins)</color>");
                                        }
                                    });
                                }
                                _renamingTerritoryKey = null;
                            }
                            if (GUILayout.Button("Cancel", _buttonStyle, GUILayout.Width(80), GUILayout.Height(30))) {
                                _renamingTerritoryKey = null;
                            }
                            GUILayout.EndHorizontal();
                        } else {
                            // Name label with rename button on the same line
                            GUILayout.BeginHorizontal();
                            // Display name on the left, with cooldown text or the rename button
                            // beside it.
                            GUILayout.Label(t.DisplayName, _labelGoldStyle);
                            // 24h cooldown check
                            double hoursSinceRename = t.LastRenameTicks != 0 ? (DateTime.UtcNow - t.LastRenameTime).TotalHours : 24d;
                            bool renameOnCooldown = hoursSinceRename < 24;
                            if (renameOnCooldown) {
                                int remaining = (int)(24.0 - hoursSinceRename);
                                GUILayout.Label($"(Rename: {remaining}h)", _labelStyle, GUILayout.Width(110));
                            } else {
                                if (GUILayout.Button("  Rename for 500  ", _buttonStyle, GUILayout.Width(190), GUILayout.Height(28))) {
                                    _renamingTerritoryKey = key;
                                    // Input is reset to the current name each time editing starts,
                                    // discarding any earlier unsaved text.
                                    _renameInputs[key] = t.CustomName ?? t.DisplayName;
                                }
                                Rect coinR = GUILayoutUtility.GetLastRect();
                                Sprite? coinS = GetVaultItemSprite("Coins");
                                // Coin icon drawn over the right end of the rename button, the
                                // same way as the debt buttons.
                                if (coinS != null) DrawSprite(new Rect(coinR.xMax - 22, coinR.y + 6, 16, 16), coinS);
                            }
                            GUILayout.FlexibleSpace();
                            GUILayout.EndHorizontal();
                        }

                    // Biome info
                    string biomeComp = TerritoryNaming.GetBiomeCompositionDescription(t.BiomeComposition);
                    GUILayout.Label("Biomes: " + biomeComp, _labelStyle);

                    // Toll and guardian info
                    GUILayout.Label($"Toll: <color=#ffd700>{t.CalculateToll()}</color> coins  |  Guardians: {t.Guardians.Count}/2", _labelStyle);
                    DrawGuardianSection(t);

                    // Quick-travel button (hidden if standing on it)
                    DrawTeleportButton(t, currentGrid);

                    // Emperor territories hide the PvP and tax controls and show a fixed notice
                    // instead.
                    if (t.IsEmperorTerritory) {
                        GUILayout.Label("<color=#ffd700>EMPEROR TERRITORY - 50% Loot Tax, No Upkeep</color>", _labelGoldStyle);
                    } else {
                        // PvP toggle
                        GUILayout.BeginHorizontal();
                        GUILayout.Label($"PvP: " + (t.IsPvPEnabled ? "<color=#ff4444>ON</color>" : "OFF"), _labelStyle, GUILayout.Width(100));
                        // The one-hour lock applies only while PvP is on. Enabling is always
                        // allowed; disabling waits an hour from the last toggle, so a toggle 20
                        // minutes ago shows "Cooldown: 40m".
                        bool pvpOnCooldown = t.IsPvPEnabled && t.LastPvPToggleTicks != 0 && (DateTime.UtcNow - t.LastPvPToggleTime).TotalHours < 1;
                        if (pvpOnCooldown) {
                            int minutesLeft = (int)(60.0 - (DateTime.UtcNow - t.LastPvPToggleTime).TotalMinutes);
                            GUILayout.Label($"Cooldown: {minutesLeft}m", _labelStyle);
                        } else if (GUILayout.Button(t.IsPvPEnabled ? "Disable PvP" : "Enable PvP", _buttonStyle, GUILayout.Width(160), GUILayout.Height(30))) {
                            bool newPvp = !t.IsPvPEnabled;
                            // Setting ID 1 is sent for PvP with value 1 or 0; loot tax uses
                            // setting ID 0 below. The broadcast goes out immediately, without
                            // waiting for a reply.
                            LandlordRPC.Instance?.RequestUpdateTerritorySetting(t.GridX, t.GridY, 1, newPvp ? 1 : 0, "");
                            string pvpMsg = newPvp
                                ? $"<color=#ff4444>{t.OwnerName} enabled PvP on {t.DisplayName}!</color>"
                                : $"<color=#88ff88>{t.OwnerName} disabled PvP on {t.DisplayName}</color>";
                            LandlordRPC.Instance?.BroadcastGlobalMessage(pvpMsg);
                        }
                        GUILayout.EndHorizontal();

                        // Loot tax slider
                        GUILayout.BeginHorizontal();
                        GUILayout.Label($"Loot Tax: {t.LootTaxPercent}%", _labelStyle, GUILayout.Width(100));
                        // Fixed set of tax options. Clicking the option already in effect sends
                        // nothing.
                        int[] taxValues = { 0, 5, 10, 15, 20 };
                        double taxCooldownHours = (DateTime.UtcNow - t.LastLootTaxChangeTime).TotalHours;
                        // Zero ticks means the tax has never been changed, so there is no cooldown
                        // even though the hours figure above is then very large.
                        bool taxOnCooldown = t.LastLootTaxChangeTicks != 0 && taxCooldownHours < 24;
                        if (taxOnCooldown) {
                            int taxCooldownLeft = (int)(24.0 - taxCooldownHours);
                            GUILayout.Label($" ({taxCooldownLeft}h cooldown)", _labelStyle);
                        } else {
                            foreach (int taxVal in taxValues) {
                                // The current rate uses the active tab style, so the row reads
                                // like a segmented selector.
                                if (GUILayout.Button($"{taxVal}%", t.LootTaxPercent == taxVal ? _tabActiveStyle : _tabStyle, GUILayout.Width(60), GUILayout.Height(30))) {
                                    if (t.LootTaxPercent != taxVal) {
                                        LandlordRPC.Instance?.RequestUpdateTerritorySetting(t.GridX, t.GridY, 0, taxVal, "");
                                        string taxMsg = $"<color=#ff9900>{t.OwnerName} changed loot tax on {t.DisplayName} to {taxVal}%</color>";
                                        LandlordRPC.Instance?.BroadcastGlobalMessage(taxMsg);
                                    }
                                }
                            }
                        }
                        GUILayout.EndHorizontal();
                    }

                    // Rent progress bar
                    if (!t.IsEmperorTerritory) {
                        // Elapsed days since the last upkeep drive both states. A paid cycle
                        // counts toward a 14-day mark; an unpaid one toward a 7-day deadline.
                        double daysSinceUpkeep = (DateTime.UtcNow - t.LastUpkeepTime).TotalDays;
                        bool rentPaid = t.RentPaidForCycle;
                        if (rentPaid) {
                            // Paid 3.5 days ago gives 10.5 days, shown as "10d 12h". The value is
                            // clamped at zero so it never goes negative.
                            double daysUntilDue = 14.0 - daysSinceUpkeep;
                            if (daysUntilDue < 0) daysUntilDue = 0;
                            string daysStr = daysUntilDue >= 1 ? $"{(int)daysUntilDue}d {(int)((daysUntilDue % 1) * 24)}h" : $"{(int)(daysUntilDue * 24)}h";
                            GUILayout.Label("<color=#88ff88>Rent Paid! Next rent in: " + daysStr + "</color>", _labelGreenStyle);
                        } else {
                            double daysUntilDue = 7.0 - daysSinceUpkeep;
                            // Share of the seven-day rent window used. Two days in gives 0.286,
                            // the fill covers about 71%, and the bar colour is amber.
                            float progressRatio = Mathf.Clamp01((float)(daysSinceUpkeep / 7.0));
                            DrawRentHeader();

                            // Required objectives with sprites
                            if (t.Objectives != null) {
                                // Each objective row shows its icon when one resolves, a [+] or
                                // [-] status and its description.
                                foreach (var obj in t.Objectives) {
                                    GUILayout.BeginHorizontal();
                                    Sprite? objSprite = GetObjectiveSprite(obj);
                                    if (objSprite != null) {
                                        Rect iconRect = GUILayoutUtility.GetRect(28, 28, GUILayout.Width(28), GUILayout.Height(28));
                                        DrawSprite(iconRect, objSprite);
                                    }
                                    string status = obj.IsComplete ? "<color=#00ff00>[+]</color>" : "<color=#ff6666>[-]</color>";
                                    GUILayout.Label($"{status} {obj.GetDescription()}", _labelStyle);
                                    GUILayout.EndHorizontal();

                                    // "Pay" button for incomplete PayMaterials / GatherResources objectives
                                    if ((obj.Type == ObjectiveType.PayMaterials ||
                                         obj.Type == ObjectiveType.GatherResources) && !obj.IsComplete) {
                                        // Pay buttons appear only for incomplete payment or gather
                                        // objectives; kill objectives have no button.
                                        GUILayout.BeginHorizontal();
                                        GUILayout.Space(32); // indent under the icon
                                        // Amount still needed; the button offers all of it, though
                                        // TryPayRentObjective pays only what the player holds.
                                        int remaining = obj.RequiredAmount - obj.CurrentAmount;
                                        if (GUILayout.Button($"Pay {remaining}", _buttonStyle, GUILayout.Width(120), GUILayout.Height(26))) {
                                            Territory tCopy2 = t;
                                            TerritoryObjective objCopy = obj;
                                            long localIdCopy = playerId;
                                        int remainingPay = remaining;
                                        // Coin objectives are recognised by the target prefab
                                        // "Coins", ignoring case; only these show a coin cost in
                                        // the modal.
                                        bool isCoins = objCopy.TargetPrefab != null && objCopy.TargetPrefab.Equals("Coins", StringComparison.OrdinalIgnoreCase);
                                        string itemName = objCopy.TargetDisplayName;
                                        string pt = isCoins ? "Pay Rent" : "Pay Rent";
                                        string pm = isCoins
                                            ? $"Pay {remainingPay} coins towards rent on {tCopy2.DisplayName}?"
                                            : $"Offer {remainingPay}x {itemName} towards rent on {tCopy2.DisplayName}?";
                                        int pc = isCoins ? remainingPay : 0;
                                        RequestConfirmation(pt, pm, pc, () => {
                                                // Inventory and remaining amount are re-read at
                                                // Confirm time inside TryPayRentObjective.
                                                TryPayRentObjective(tCopy2, objCopy, localIdCopy);
                                            });
                                        }
                                        GUILayout.EndHorizontal();
                                    }
                                }
                            }

                            // Visual progress bar
                            float barFill = Mathf.Clamp01(1f - progressRatio);
                            Rect barRect = GUILayoutUtility.GetRect(1, 22, GUILayout.ExpandWidth(true));
                            float fillWidth = barRect.width * barFill;

                            // Background
                            GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.9f);
                            GUI.DrawTexture(barRect, _pixelTex);

                            // Fill with color shift: green → yellow → red with slow pulse
                            Color fillColor;
                            // Bands by elapsed share: over 0.5 red-brown, over 0.2 amber,
                            // otherwise green. The fill shrinks as the colour warms.
                            if (progressRatio > 0.5f)
                                fillColor = new Color(0.7f, 0.25f, 0.15f, 0.95f);
                            else if (progressRatio > 0.2f)
                                fillColor = new Color(0.85f, 0.6f, 0.1f, 0.95f);
                            else
                                fillColor = new Color(0.2f, 0.7f, 0.25f, 0.95f);

                            float emissionPulse = 1.0f + Mathf.Sin(Time.time * 2f) * 0.08f;
                            Color urgentColor = new Color(
                                Mathf.Clamp01(fillColor.r * emissionPulse),
                                Mathf.Clamp01(fillColor.g * emissionPulse),
                                Mathf.Clamp01(fillColor.b * emissionPulse),
                                fillColor.a);
                            GUI.color = urgentColor;
                            GUI.DrawTexture(new Rect(barRect.x + 1, barRect.y + 1, Mathf.Max(0, fillWidth - 2), barRect.height - 2), _pixelTex);

                            // Shimmer sweep effect traveling along the filled bar
                            if (fillWidth > 4f) {
                                float sweepCycle = 1.3f; // seconds for one sweep cycle
                                float sweepAlpha = 1f - (((Time.time * 0.35f) % sweepCycle) - 0.15f);
                                float sweepX = fillWidth * sweepAlpha;
                                float sweepWidth = fillWidth * 0.2f;
                                float s1 = Mathf.Max(barRect.x + 1, barRect.x + 1 + sweepX - sweepWidth * 0.5f);
                                float s2 = Mathf.Min(barRect.x + 1 + fillWidth - 2, barRect.x + 1 + sweepX + sweepWidth * 0.5f);
                                if (s2 > s1) {
                                    GUI.color = new Color(1f, 1f, 1f, 0.12f);
                                    GUI.DrawTexture(new Rect(s1, barRect.y + 1, s2 - s1, barRect.height - 2), _pixelTex);
                                }
                            }

                            // Pulsing border glow
                            float borderPulse = 0.3f + 0.2f * Mathf.Sin(Time.time * 2.5f);
                            GUI.color = new Color(1f, 0.85f, 0.4f, borderPulse);
                            GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width, 1), _pixelTex);
                            GUI.DrawTexture(new Rect(barRect.x, barRect.yMax - 1, barRect.width, 1), _pixelTex);
                            GUI.DrawTexture(new Rect(barRect.x, barRect.y, 1, barRect.height), _pixelTex);
                            GUI.DrawTexture(new Rect(barRect.xMax - 1, barRect.y, 1, barRect.height), _pixelTex);

                            // Time remaining text overlay
                            GUI.color = Color.white;
                            string timeLeft;
                            // A non-positive daysUntilDue shows "OVERDUE!" over an empty bar.
                            if (daysUntilDue > 0) {
                                timeLeft = daysUntilDue >= 1 ? $"{(int)daysUntilDue}d {(int)((daysUntilDue % 1) * 24)}h" : $"{(int)(daysUntilDue * 24)}h";
                            } else {
                                timeLeft = "OVERDUE!";
                            }
                            // Text shadow
                            GUIStyle timeStyle = new GUIStyle(_labelStyle);
                            timeStyle.alignment = TextAnchor.MiddleCenter;
                            timeStyle.fontSize = 12;
                            timeStyle.fontStyle = FontStyle.Bold;
                            GUI.color = new Color(0, 0, 0, 0.7f);
                            GUI.Label(new Rect(barRect.x + 1, barRect.y + 1, barRect.width, barRect.height), timeLeft, timeStyle);
                            GUI.color = Color.white;
                            GUI.Label(barRect, timeLeft, timeStyle);
                        }
                    }

                    GUILayout.Space(4);
                    int prestigeLevel = t.Prestige;
                    // Bonus text is simply prestige × 100%, so level 2 reads "+200%".
                    GUILayout.Label($"Prestige Level: {prestigeLevel}  (+{prestigeLevel * 100}% toll bonus)", _labelGoldStyle);
                    GUILayout.Label("<color=#888888>Earned by contributing to Tribute to the Gods</color>", _labelStyle);
                    GUILayout.Label($"Accumulated: {t.AccumulatedIncome} coins", _labelGreenStyle);
                    // Sum across all owned territories, used for the total line and to decide
                    // whether Withdraw appears.
                    totalIncome += t.AccumulatedIncome;

                    GUILayout.Space(4);
                    GUILayout.Label("<color=#888888>Taxed items go to your Vault tab</color>", _labelStyle);

                    GUILayout.EndVertical();
                    GUILayout.Space(4);
                }

                GUILayout.Space(8);
                GUILayout.Label($"Total Accumulated: {totalIncome} coins", _labelGoldStyle);
                if (totalIncome > 0) {
                    GUILayout.Space(4);
                    // Withdrawal is left to the server through the RPC; no coins are added locally
                    // here.
                    if (GUILayout.Button("Withdraw All Coins", _buttonStyle, GUILayout.Height(32))) {
                        LandlordRPC.Instance?.RequestWithdrawIncome();
                    }
                }

                // Guardian Add modal
                DrawGuardianAddModal();
            }
        }

        /// <summary>
        /// Resolve a display name for a guardian's player ID.
        /// </summary>
        private string GuardianDisplayName(long id) {
            // Online players are checked first, then stored player stats; if neither has a name,
            // the raw ID is shown.
            foreach (Player? p in Player.GetAllPlayers()) {
                if (p.GetPlayerID() == id) return p.GetPlayerName();
            }
            var data = TerritoryManager.Instance?.Data;
            // A stats entry with an empty name is skipped in favour of the numeric ID.
            if (data?.PlayerStats != null && data.PlayerStats.TryGetValue(id, out var stats)) {
                if (!string.IsNullOrEmpty(stats.PlayerName)) return stats.PlayerName;
            }
            return id.ToString();
        }

        /// <summary>
        /// Draws the guardian list for a territory with remove buttons.
        /// </summary>
        private void DrawGuardianSection(Territory t) {
            if (t.Guardians != null && t.Guardians.Count > 0) {
                // Loops over a copy of the guardian list, so a change to t.Guardians during the
                // loop does not break the enumeration.
                foreach (long gId in new List<long>(t.Guardians)) {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"  Guardian: <color=#ffd700>{GuardianDisplayName(gId)}</color>", _labelStyle);
                    if (GUILayout.Button("Remove", _buttonStyle, GUILayout.Width(80), GUILayout.Height(26))) {
                        LandlordRPC.Instance?.RequestRemoveGuardian(t.GridPosition, gId);
                    }
                    GUILayout.EndHorizontal();
                }
            }
            // Add button only below two guardians. It opens the shared form for this territory and
            // clears any earlier input.
            if (t.Guardians == null || t.Guardians.Count < 2) {
                if (GUILayout.Button("Add Guardian", _buttonStyle, GUILayout.Width(170), GUILayout.Height(28))) {
                    _addingGuardianFor = t.GridPosition;
                    _guardianNameInput = "";
                }
            }
        }

        /// <summary>
        /// Resolve a player name (online or from stats) to a player ID, or 0 if not found.
        /// </summary>
        private long ResolvePlayerIdByName(string name) {
            // Zero means "not found". Names match without regard to case; online players are
            // checked before stats, and the first match wins if names repeat.
            if (string.IsNullOrWhiteSpace(name)) return 0;
            foreach (Player? p in Player.GetAllPlayers()) {
                if (p.GetPlayerName().Equals(name, StringComparison.OrdinalIgnoreCase)) return p.GetPlayerID();
            }
            var data = TerritoryManager.Instance?.Data;
            if (data?.PlayerStats != null) {
                foreach (var kvp in data.PlayerStats) {
                    // Stats are checked only when no online player matched, so offline players
                    // with a stored name can still be found.
                    if (!string.IsNullOrEmpty(kvp.Value.PlayerName) && kvp.Value.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase)) return kvp.Key;
                }
            }
            return 0;
        }

        /// <summary>
        /// Draws the inline add-guardian input form.
        /// </summary>
        private void DrawGuardianAddModal() {
            if (_addingGuardianFor == null) return;
            GUILayout.Space(8);
            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label($"<color=#ffd700>Add Guardian to {_addingGuardianFor.Value.x},{_addingGuardianFor.Value.y}</color>", _labelGoldStyle);
            GUILayout.Label("Enter player name:", _labelStyle);
            // Null is treated as empty, and input is capped at 32 characters.
            _guardianNameInput = GUILayout.TextField(_guardianNameInput ?? "", 32, GUILayout.Width(300), GUILayout.Height(26));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Confirm", _buttonStyle, GUILayout.Width(100), GUILayout.Height(30))) {
                string name = (_guardianNameInput ?? "").Trim();
                long pid = ResolvePlayerIdByName(name);
                // On failure the form stays open with the typed name, so it can be corrected.
                if (pid == 0) {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff4444>Player not online/known</color>");
                } else {
                    // The trimmed name is sent with the ID, and the form closes only after a
                    // successful lookup.
                    LandlordRPC.Instance?.RequestAddGuardian(_addingGuardianFor.Value, pid, name);
                    _addingGuardianFor = null;
                    _guardianNameInput = "";
                }
            }
            if (GUILayout.Button("Cancel", _buttonStyle, GUILayout.Width(100), GUILayout.Height(30))) {
                _addingGuardianFor = null;
                _guardianNameInput = "";
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws a "Teleport" button for a territory (excludes current territory).
        /// </summary>
        private void DrawTeleportButton(Territory t, Vector2i currentGrid) {
            // Skipped for the cell the player stands in, since travel there would be pointless.
            if (t.GridPosition == currentGrid) return;

            Player? player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 currentPos = player.transform.position;
            Vector3 targetPos = GridUtils.GridToWorldCenter(t.GridPosition);
            // Destination height is fixed at 30 and is included in the distance that sets the
            // price.
            targetPos.y = 30f;
            float distance = Vector3.Distance(currentPos, targetPos);

            int prestigeLevel = t.Prestige;
            const float baseRate = 0.001f;
            // Prestige reduces the rate by 10% per level, floored at 0.1 from level 9 up. Distance
            // 2000 at prestige 2 costs 2000 × 0.001 × 0.8 × 100 = 160; 300 at prestige 0 works out
            // to 30 and is raised to the minimum of 50.
            float rate = Mathf.Max(0.1f, 1f - 0.1f * prestigeLevel);
            int cost = Mathf.Clamp(Mathf.RoundToInt(distance * baseRate * rate * 100f), 50, 1500);

            // Check 15-minute cooldown
            long playerId = player.GetPlayerID();
            // Cooldown comes from the static per-player map; no entry means the player can travel
            // now.
            bool onCooldown = _teleportCooldowns.TryGetValue(playerId, out DateTime lastTp)
                              && (DateTime.UtcNow - lastTp).TotalMinutes < 15;
            GUILayout.BeginHorizontal();
            if (onCooldown) {
                // Whole minutes elapsed are subtracted from 15, so 4.6 minutes in shows 11m
                // remaining.
                int remaining = 15 - (int)(DateTime.UtcNow - lastTp).TotalMinutes;
                GUILayout.Label($"<color=#888888>Travel cooldown: {remaining}m remaining</color>", _labelStyle);
            } else {
                string btnLabel = $"Teleport ({cost} coins)";
                if (GUILayout.Button(btnLabel, _buttonStyle, GUILayout.Width(180), GUILayout.Height(28))) {
                    Territory tCopy = t;
                    Vector3 targetCopy = targetPos;
                    int costCopy = cost;
                    float distCopy = distance;
                    // Distance, cost and destination are captured at click time, so the confirmed
                    // trip charges the price that was shown.
                    RequestConfirmation($"Travel to {tCopy.DisplayName}",
                        $"Teleport across {distCopy:F0}m?", costCopy, () => {
                            DoTeleport(tCopy, targetCopy, costCopy);
                        });
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Perform the travel: deduct coins from local inventory, warp player, apply immunity.
        /// </summary>
        private void DoTeleport(Territory t, Vector3 targetPos, int cost) {
            // Runs after Confirm. It re-checks coins, removes them, moves the player, starts the
            // protection coroutine and records the cooldown, all only after payment succeeds.
            Player? player = Player.m_localPlayer;
            if (player == null) return;

            Inventory? inv = player.GetInventory();
            if (inv == null) return;

            int coinCount = 0;
            foreach (var item in inv.GetAllItems()) {
                if (item?.m_shared?.m_name == "$item_coins") coinCount += item.m_stack;
            }
            // Too few coins stops everything: nothing is removed and no cooldown is recorded.
            if (coinCount < cost) {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color=#ff4444>Need {cost} coins to travel (have {coinCount})</color>");
                return;
            }

            // Coins are removed before the move, so a failed move still costs the fee.
            inv.RemoveItem("$item_coins", cost, -1, true);

            // Teleport
        try {
                // If TeleportTo throws, the transform is set directly instead, which skips
                // whatever loading TeleportTo would have done.
                player.TeleportTo(targetPos, player.transform.rotation, true);
        } catch {
                // TeleportTo failed — fall back to snap
                player.transform.position = targetPos;
            }

            // Start immunity coroutine
            StartCoroutine(TeleportImmunity(player, 20f));

            // Record cooldown
            _teleportCooldowns[player.GetPlayerID()] = DateTime.UtcNow;

            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color=#ffd700>Traveled to {t.DisplayName} for {cost} coins</color>");
        }

        /// <summary>
        /// Temporarily make player invulnerable after teleport (up to 20s).
        /// </summary>
        private System.Collections.IEnumerator TeleportImmunity(Player player, float duration) {
            // Remembers the earlier god-mode state, so a player who already had it keeps it
            // afterwards.
            if (player == null) yield break;

            bool wasGodMode = player.InGodMode();
        if (!wasGodMode)
                player.SetGodMode(true);

            // Announced duration is the 20 s cap, though protection can end earlier.
            player.Message(MessageHud.MessageType.TopLeft, $"<color=#88ffff>Travel protection active ({(int)duration}s)</color>");

            float elapsed = 0f;
            while (elapsed < duration && player != null) {
                // Remove protection once the player touches the ground
                if (elapsed > 3f && player.IsOnGround()) {
                    // After 3 s, touching the ground ends protection early, so a clean landing
                    // removes it quickly while a long fall stays covered up to the cap.
                    break;
                }
                // Elapsed time adds up frame by frame while the coroutine yields each frame.
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Switched back off only if this coroutine switched it on and the player still exists.
            if (player != null && !wasGodMode) {
                player.SetGodMode(false);
            player.Message(MessageHud.MessageType.TopLeft, "<color=#88ffff>Travel protection ended</color>");
            }
        }

        /// <summary>
        /// Raid window body. The close button comes first, then the target vault grid, then one of
        /// three panels: results, countdown, or key selection with the start button.
        /// </summary>
        private void DrawRaidWindow(int windowId) {
            // Custom close button matching main HUD header
            if (GUI.Button(new Rect(_raidWindowRect.width - 38, 10, 28, 26), "X", _tabStyle)) {
                // Closing mid-raid clears the same state as Escape does in Update and destroys the
                // effect.
                if (_isRaiding) {
                    _isRaiding = false;
                    _raidTimer = 0f;
                    _raidKeyType = -1;
                    _raidSelectedKey = -1;
                    if (_raidVfxInstance != null) { Destroy(_raidVfxInstance); _raidVfxInstance = null; }
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff6666>Raid cancelled! Key wasted.</color>");
                }
                _showRaidWindow = false;
                // Closing also discards undismissed results and brings the main panel back.
                _raidResults = null;
                // Return to main HUD
                _isVisible = true;
                return;
            }

            // Drag strip stops 45 units short of the right edge so the close button stays
            // clickable.
            GUI.DragWindow(new Rect(0, 0, _raidWindowRect.width - 45, 25));

            LandlordData? data = TerritoryManager.Instance?.Data;
            long localId = Player.m_localPlayer?.GetPlayerID() ?? 0;
            Territory? territory = _raidTargetTerritory;

            // Bail if target territory is gone (e.g. disconnected)
            if (territory == null || data == null) {
                _showRaidWindow = false;
                return;
            }

            Inventory? inv = Player.m_localPlayer?.GetInventory();
            int[] raidKeys = VaultKeySetup.CountKeysInInventory(inv);
            // Owner's vault is read live each frame, so items removed by a raid disappear at once.
            List<VaultItem>? vault = data?.GetPlayerVault(territory.OwnerPlayerId);

            // Target vault contents
            GUILayout.Label($"<color=#ffd700>{territory.OwnerName}'s Vault:</color>", _labelStyle);
            // Flicker index applies only while raiding and only to this one grid call.
            _highlightVaultIndex = _isRaiding ? _raidFlickerIndex : -1;
            DrawVaultItemGrid(vault);
            _highlightVaultIndex = -1;
            GUILayout.Space(6);

            // Results or raid controls
            if (_raidResults != null) {
                // Show results (scrollable)
                _raidResultsScroll = GUILayout.BeginScrollView(_raidResultsScroll, GUILayout.Height(150));

                if (_raidSuccess) {
                    // Fallback text is used when no flavour message was built.
                    GUILayout.Label(_raidSuccessMessage ?? "<color=#00ff00>Raid successful!</color>", _labelGreenStyle);
                    GUILayout.Space(4);
                    // Successful raids list the taken stacks as icons; a success against an empty
                    // vault shows only the message.
                    if (_raidResults.Count > 0) {
                        DrawVaultItemGrid(_raidResults);
                    }
                } else {
                    GUILayout.Label("<color=#ff4444>The key broke... The vault holds firm.</color>", _labelRedStyle);
                }

                GUILayout.EndScrollView();

                GUILayout.Space(4);
                if (GUILayout.Button("Dismiss", _buttonStyle, GUILayout.Width(120), GUILayout.Height(28))) {
                    // Dismiss clears the results and message, resets the scroll and returns to the
                    // main panel.
                    _raidResults = null;
                    _raidSuccessMessage = null;
                    _raidResultsScroll = Vector2.zero;
                    _showRaidWindow = false;
                    _isVisible = true;
                }
            } else if (_isRaiding) {
                // Show countdown with progress bar
                int secondsLeft = Mathf.CeilToInt(_raidTimer);
                // Fraction of time left, so the bar empties as the raid runs. 45 s left of a 60 s
                // raid draws 75% of the width.
                float progress = _raidTimer / _raidDuration;

                // _raidKeyType is valid here because StartRaid sets it to 0 to 2 before _isRaiding
                // becomes true.
                GUILayout.Label($"<color=#ff6600>Raiding with {KeyNames[_raidKeyType]} Key... {secondsLeft}s remaining</color>", _labelRedStyle);
                Rect cdBarRect = GUILayoutUtility.GetRect(1, 22, GUILayout.ExpandWidth(true));
                GUI.color = new Color(0.1f, 0.08f, 0.05f, 0.9f);
                GUI.DrawTexture(cdBarRect, _pixelTex);
                float cdEmission = 1.0f + Mathf.Sin(Time.time * 3f) * 0.12f;
                Color cdColor = new Color(
                    Mathf.Clamp01(0.85f * cdEmission),
                    Mathf.Clamp01(0.25f * cdEmission),
                    Mathf.Clamp01(0.1f * cdEmission),
                    0.95f);
                GUI.color = cdColor;
                // Fill width follows the remaining-time fraction, inset one unit on each side.
                GUI.DrawTexture(new Rect(cdBarRect.x + 1, cdBarRect.y + 1, (cdBarRect.width - 2) * progress, cdBarRect.height - 2), _pixelTex);
                GUI.color = Color.white;

                GUILayout.Space(4);
                GUILayout.Label("<color=#ffaa00>WARNING: You are vulnerable while raiding! You cannot move or fight.</color>", _labelRedStyle);

                GUILayout.Space(8);
                DrawSeparator();
                GUILayout.Space(4);

                // === Raid tips carousel ===
                GUILayout.Label("<color=#ffd700>Did you know?</color>", _labelGoldStyle);
                // Tip changes every 12 seconds of game time.
                string tip = GetRaidTip();
                GUILayout.Label(tip, _labelStyle);

                GUILayout.Space(4);
                // Clears the same raid state as the close button but keeps the window's results
                // state.
                if (GUILayout.Button("Cancel Raid (wastes key)", _buttonStyle, GUILayout.Height(28))) {

                    _isRaiding = false;
                    _raidTimer = 0f;
                    _raidKeyType = -1;
                    _raidSelectedKey = -1;
                    _showRaidWindow = false;
                    if (_raidVfxInstance != null) { Destroy(_raidVfxInstance); _raidVfxInstance = null; }
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff6666>Raid cancelled! Key wasted.</color>");
                }
            } else {
                // Selected key display box
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                Rect selBox = GUILayoutUtility.GetRect(48, 48, GUILayout.Width(48), GUILayout.Height(48));
                GUI.color = new Color(0.06f, 0.05f, 0.03f, 0.9f);
                GUI.DrawTexture(selBox, _pixelTex);
                // A valid selection gets a frame in the key's colour with its icon; otherwise a
                // dim outline and an "Insert Key" hint are drawn.
                if (_raidSelectedKey >= 0 && _raidSelectedKey < 3) {
                    GUI.color = KeyColors[_raidSelectedKey];
                    GUI.DrawTexture(new Rect(selBox.x, selBox.y, selBox.width, 2), _pixelTex);
                    GUI.DrawTexture(new Rect(selBox.x, selBox.yMax - 2, selBox.width, 2), _pixelTex);
                    GUI.DrawTexture(new Rect(selBox.x, selBox.y, 2, selBox.height), _pixelTex);
                    GUI.DrawTexture(new Rect(selBox.xMax - 2, selBox.y, 2, selBox.height), _pixelTex);
                    GUI.color = Color.white;
                    Sprite? keySprite = GetVaultItemSprite(VaultKeySetup.PrefabNames[_raidSelectedKey]);
                    if (keySprite != null) {
                        DrawSprite(new Rect(selBox.x + 6, selBox.y + 6, 36, 36), keySprite);
                    }
                } else {
                    GUI.color = new Color(0.3f, 0.25f, 0.18f, 0.5f);
                    GUI.DrawTexture(new Rect(selBox.x, selBox.y, selBox.width, 1), _pixelTex);
                    GUI.DrawTexture(new Rect(selBox.x, selBox.yMax - 1, selBox.width, 1), _pixelTex);
                    GUI.DrawTexture(new Rect(selBox.x, selBox.y, 1, selBox.height), _pixelTex);
                    GUI.DrawTexture(new Rect(selBox.xMax - 1, selBox.y, 1, selBox.height), _pixelTex);
                    GUI.color = Color.white;
                    GUIStyle hintStyle = new GUIStyle(_labelStyle);
                    hintStyle.fontSize = 10;
                    hintStyle.alignment = TextAnchor.MiddleCenter;
                    hintStyle.normal.textColor = new Color(0.5f, 0.45f, 0.35f);
                    // Hint drawn directly into the reserved 48x48 box.
                    GUI.Label(selBox, "Insert\nKey", hintStyle);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.Space(4);

                // Key slot buttons — uniform width
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                for (int i = 0; i < 3; i++) {
                    bool hasKey = raidKeys[i] > 0;
                    // Slots are disabled for key types the player has none of. The flag is reset
                    // after each button so later controls stay enabled.
                    GUI.enabled = hasKey;
                    bool isSelected = _raidSelectedKey == i;
                    GUIStyle slotStyle = isSelected ? _tabActiveStyle : _buttonStyle;
                    string keyLabel = $"  {KeyNames[i]} x{raidKeys[i]}";
                    if (GUILayout.Button(keyLabel, slotStyle, GUILayout.Width(125), GUILayout.Height(42))) {
                        // Clicking the selected slot again deselects it.
                        _raidSelectedKey = isSelected ? -1 : i;
                    }
                    GUI.enabled = true;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.Space(6);

                // Start button appears only with a valid selection that the inventory still holds.
                if (_raidSelectedKey >= 0 && _raidSelectedKey < 3 && raidKeys[_raidSelectedKey] > 0) {
                    // These formulas must match StartRaid and ProcessRaidResult. Prestige 2 with
                    // Silver gives max(30, 60) × 1.25 = 75 s, and Gold at prestige 0 gives 30 ×
                    // 1.5 = 45 s; chances are 25, 50 and 75%.
                    int chance = _raidSelectedKey == 0 ? 25 : _raidSelectedKey == 1 ? 50 : 75;
                    float baseDuration = Math.Max(30f, 30f * territory.Prestige);
                    float multiplier = _raidSelectedKey == 1 ? 1.25f : (_raidSelectedKey == 2 ? 1.5f : 1f);
                    float cdSeconds = baseDuration * multiplier;
                    int cd = Mathf.RoundToInt(cdSeconds);

                    if (GUILayout.Button($"Begin Raid ({chance}% | {cd}s)", _buttonStyle, GUILayout.Height(34))) {
                        Territory terrCopy = territory;
                        LandlordData dataCopy = data;
                        long localIdCopy = localId;
                        int keyCopy = _raidSelectedKey;
                        string keyN = KeyNames[keyCopy];
                        string ownerN = terrCopy.OwnerName ?? "Unknown";
                        // Territory, data, ID and key are captured so the raid starts on what was
                        // shown, even if the selection changes before Confirm.
                        RequestConfirmation($"Raid {ownerN}'s Vault", $"Use {keyN} key?", 0, () => {
                            StartRaid(terrCopy, dataCopy, localIdCopy, keyCopy);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Pays as much of a rent objective as the inventory allows, with coins and items taken by
        /// different paths, then reports the amount through RequestObjectiveProgress. Needing 30
        /// while holding 12 pays 12.
        /// </summary>
        private void TryPayRentObjective(Territory territory, TerritoryObjective obj, long localId) {
            Player? player = Player.m_localPlayer;
            if (player == null) return;
            Inventory? inv = player.GetInventory();
            if (inv == null) return;

            // Already-met objectives return early without any message.
            int needed = obj.RequiredAmount - obj.CurrentAmount;
            if (needed <= 0) return;

            bool isCoins = obj.TargetPrefab.Equals("Coins", StringComparison.OrdinalIgnoreCase);
            if (isCoins) {
                int coinCount = 0;
                foreach (var m_item in inv.GetAllItems()) {
                    if (m_item.m_shared.m_name == "$item_coins") coinCount += m_item.m_stack;
                }
                // Partial payment is allowed: the smaller of what is needed and what is held.
                int canPay = Math.Min(needed, coinCount);
                if (canPay <= 0) {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff4444>You don't have enough coins!</color>");
                    return;
                }
                // Coins are removed by name, then the progress request is sent for the same
                // amount.
                inv.RemoveItem("$item_coins", canPay, -1, true);
                LandlordRPC.Instance?.RequestObjectiveProgress(localId, territory.GridPosition, obj.TargetPrefab, canPay);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#ffd700>Paid {canPay} {obj.TargetDisplayName}!</color>");
            } else {
                int haveInInv = 0;
                foreach (var m_item in inv.GetAllItems()) {
                    string m_itemPrefab = m_item.m_dropPrefab?.name ?? "";
                    if (m_itemPrefab.Equals(obj.TargetPrefab, StringComparison.OrdinalIgnoreCase)) haveInInv += m_item.m_stack;
                }
                // Item path uses the same cap, matching stacks by drop prefab name without regard
                // to case.
                int canPay = Math.Min(needed, haveInInv);
                if (canPay <= 0) {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#ff4444>You don't have enough {obj.TargetDisplayName}!</color>");
                    return;
                }
                int toDeduct = canPay;
                var inventoryItems = new List<ItemDrop.ItemData>(inv.GetAllItems());
                // Iterates a copy because RemoveItem changes the inventory. Whole stacks up to the
                // amount are removed, then the last stack is reduced in place.
                foreach (var m_item in inventoryItems) {
                    if (toDeduct <= 0) break;
                    string ip = m_item.m_dropPrefab?.name ?? "";
                    if (!ip.Equals(obj.TargetPrefab, StringComparison.OrdinalIgnoreCase)) continue;
                    if (m_item.m_stack <= toDeduct) { toDeduct -= m_item.m_stack; inv.RemoveItem(m_item); }
                    else { m_item.m_stack -= toDeduct; toDeduct = 0; }
                }
                // Reported amount is what was actually taken, which can be lower than canPay if
                // the stacks ran short.
                int paid = canPay - toDeduct;
                LandlordRPC.Instance?.RequestObjectiveProgress(localId, territory.GridPosition, obj.TargetPrefab, paid);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#ffd700>Paid {paid} {obj.TargetDisplayName}!</color>");
            }
        }

        private void StartRaid(Territory territory, LandlordData data, long localId, int keyType) {
            Inventory? inv = Player.m_localPlayer?.GetInventory();
            int[] keys = VaultKeySetup.CountKeysInInventory(inv);
            // Key is checked again at Confirm time; an invalid index or a missing key stops the
            // raid before any state changes.
            if (keyType < 0 || keyType > 2 || keys[keyType] <= 0) {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff4444>You don't have that key!</color>");
                return;
            }

            // Defer key removal until the raid completes
            _raidSelectedKey = -1;
            // The key stays in the inventory while the raid runs; ProcessRaidResult removes it at
            // the end.
            _isRaiding = true;
            _raidKeyType = keyType;
            _raidTerritory = territory.GridPosition;
            // Duration scales with prestige and key type
            float prestigeFactor = Math.Max(30, 30 * territory.Prestige);
            float keyMult = keyType == 0 ? 1f : keyType == 1 ? 1.25f : 1.5f;
            _raidDuration = prestigeFactor * keyMult;
            _raidTimer = _raidDuration;
            // Update broadcasts the countdown message on the next frame, on top of the start
            // broadcast below.
            _raidNotifyTimer = 0f; // Immediate notification
            _raidResults = null;
            _raidSuccess = false;

            // VFX burst
            try {
                Player? p = Player.m_localPlayer;
                if (p != null && ZNetScene.instance != null) {
                    // Same prefab lookup and fallback as in Update. If this fails, Update keeps
                    // retrying while the raid runs.
                    var prefab = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") ?? ZNetScene.instance.GetPrefab("vfx_FireAddFuel");
                    if (prefab != null) {
                        _raidVfxInstance = UnityEngine.Object.Instantiate(prefab, p.transform.position,
                            Quaternion.identity, p.transform);
                    }
                }
            } catch { }

            // Notify server and others
            string raiderName = Player.m_localPlayer?.GetPlayerName() ?? "Someone";
            string notifyMsg = $"<color=#ff0000>{raiderName} is raiding {territory.OwnerName}'s Vault!</color>";
            LandlordRPC.Instance?.BroadcastGlobalMessage(notifyMsg);
            // On-screen notification for players
            foreach (Player? p in Player.GetAllPlayers()) {
                p.Message(MessageHud.MessageType.Center, notifyMsg);
            }
        }

        /// <summary>
        /// Clears the raid flags first so the Update branch cannot run this twice. It then takes
        /// the key, rolls the outcome, moves stacks into the inventory, and reports to the server.
        /// </summary>
        private void ProcessRaidResult() {
            _isRaiding = false;
            _raidTimer = 0f;
            _raidFlickerIndex = -1;

            if (_raidVfxInstance != null) { Destroy(_raidVfxInstance); _raidVfxInstance = null; }

            // Validate key still present before rolling (may have been dropped/lost during raid)
            Inventory? inv = Player.m_localPlayer?.GetInventory();
            // RemoveKeyFromInventory must succeed for the roll to happen. A key dropped or lost
            // during the raid ends in failure with an empty result and no server report.
            if (_raidKeyType < 0 || _raidKeyType > 2 || !VaultKeySetup.RemoveKeyFromInventory(inv, _raidKeyType)) {
                _raidResults = new List<VaultItem>();
                _raidSuccess = false;
                _raidSuccessMessage = null;
                _raidKeyType = -1;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff4444>Raid failed — key missing at completion!</color>");
                return;
            }

            LandlordData? data = TerritoryManager.Instance?.Data;
            Territory? territory = data?.GetTerritory(_raidTerritory);
            // Territory released during the raid: the key is already spent, the result is a
            // failure, and nothing is reported.
            if (territory == null) {
                _raidResults = new List<VaultItem>();
                _raidSuccess = false;
                return;
            }

            // Success chance based on key type
            float chance = _raidKeyType == 0 ? 0.25f : (_raidKeyType == 1 ? 0.50f : 0.75f);
            int maxStacks = _raidKeyType == 0 ? 1 : (_raidKeyType == 1 ? 2 : 3);
            // Random.value falls between 0 and 1, so Silver succeeds when the roll is below 0.50.
            _raidSuccess = UnityEngine.Random.value < chance;
            _raidResults = new List<VaultItem>();

            // This is the owner's live vault list, so the removals below change it directly.
            List<VaultItem>? vault = data?.GetPlayerVault(territory.OwnerPlayerId);

            if (_raidSuccess && vault != null && vault.Count > 0) {
                // Integer Range excludes its upper bound, so the roll is 1 to maxStacks and is
                // then capped by the vault size. Gold against a two-stack vault can take at most
                // 2.
                int stacksToTake = UnityEngine.Random.Range(1, maxStacks + 1);
                stacksToTake = Math.Min(stacksToTake, vault.Count);
                Player? player = Player.m_localPlayer;
                Inventory? inventory = player?.GetInventory();
                for (int i = 0; i < stacksToTake && vault.Count > 0; i++) {
                    int idx = UnityEngine.Random.Range(0, vault.Count);
                    VaultItem item = vault[idx];
                    bool added = false;
                    if (inventory != null) {
                        try {
                            GameObject? prefab = ObjectDB.instance?.GetItemPrefab(item.PrefabName);
                            if (prefab != null) added = inventory.AddItem(prefab, item.Amount);
                        } catch { }
                    }
                    // A stack that fails to enter the inventory stays in the vault. Its attempt
                    // still uses up one of the rolled stacks.
                    if (!added) continue;
                    _raidResults.Add(new VaultItem(item.PrefabName, item.DisplayName, item.Amount));
                    vault.RemoveAt(idx);
                }
                // The vault list was edited in place, so the data is marked dirty for saving.
                TerritoryManager.Instance?.MarkDirty();
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color=#00ff00>Vault raided! Pulled {_raidResults.Count} item stacks!</color>");
                _raidSuccessMessage = GetRaidSuccessMessage(territory?.OwnerName ?? "Unknown", _raidResults);
            } else if (!_raidSuccess) {
                _raidSuccessMessage = null;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color=#ff4444>Key broke! The vault holds firm.</color>");
            } else {
                _raidSuccessMessage = null;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color=#ffaa00>Vault was empty!</color>");
            }

            // Report raid result to server for logging
            string raiderName = Player.m_localPlayer?.GetPlayerName() ?? "Unknown";
            string itemsSummary = _raidSuccess && _raidResults.Count > 0
                ? string.Join(", ", _raidResults.ConvertAll(r => $"{r.Amount}x {r.DisplayName}"))
                : "";
            string keyTypeName = _raidKeyType >= 0 && _raidKeyType < KeyNames.Length ? KeyNames[_raidKeyType] : "Unknown";
            _raidKeyType = -1;
            // Report includes success, key name and an item summary that stays empty unless stacks
            // were taken.
            LandlordRPC.Instance?.ReportRaidResult(raiderName, territory?.OwnerName ?? "Unknown",
                territory?.DisplayName ?? "Unknown", _raidSuccess, keyTypeName, itemsSummary);
        }

        private void DrawVaultTab() {
            LandlordData? data = TerritoryManager.Instance?.Data;
            long localId = Player.m_localPlayer?.GetPlayerID() ?? 0;

            // Check if player is on territory (for withdraw access)
            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector2i currentGrid = GridUtils.WorldToVisualGrid(playerPos);
            Territory? currentTerritory = TerritoryManager.Instance?.GetTerritory(currentGrid);

            // If standing on someone else's territory, show their vault + option to raid
            if (currentTerritory != null && currentTerritory.OwnerPlayerId != localId) {
                // Visitors see the owner's vault and item totals, and can raid it when they hold a
                // key.
                DrawSectionHeader(currentTerritory.OwnerName + "'s Vault");

                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label($"<color=#aaaaaa>Territory:</color> {currentTerritory.DisplayName}", _labelStyle);
                var vault = data?.GetPlayerVault(currentTerritory.OwnerPlayerId);
                if (vault != null && vault.Count > 0) {
                    int totalItems = 0;
                    // Total counts items across all stacks, not stack types.
                    foreach (VaultItem item in vault) totalItems += item.Amount;
                    GUILayout.Label($"<color=#aaaaaa>{vault.Count} types, {totalItems} items</color>", _labelStyle);
                    GUILayout.Space(4);
                    DrawVaultItemGrid(vault);

                    // Check if player has raid keys
                    Inventory? inv = Player.m_localPlayer?.GetInventory();
                    int[] raidKeys = VaultKeySetup.CountKeysInInventory(inv);
                    int raidKeyCount = raidKeys[0] + raidKeys[1] + raidKeys[2];
                    // Raid button opens the raid window for this territory, same as the Overview
                    // button.
                    if (raidKeyCount > 0) {
                        GUILayout.Space(4);
                        if (GUILayout.Button("Raid " + currentTerritory.OwnerName + "'s Vault", _buttonStyle, GUILayout.Height(30))) {
                            _showRaidWindow = true;
                            _raidTargetTerritory = currentTerritory;
                            _isVisible = false;
                        }
                    }
                } else {
                    GUILayout.Label("  Empty vault", _labelStyle);
                }
                GUILayout.EndVertical();


                GUILayout.Space(12);
                DrawSeparator();
                GUILayout.Space(8);
            }

            DrawSectionHeader("Your Vault");

            GUILayout.BeginVertical(_boxStyle);
            var playerVault = data?.GetPlayerVault(localId);
            // Own vault section. Withdrawal also needs the player standing on their own territory
            // and no active cooldown.
            if (playerVault != null && playerVault.Count > 0) {
                int total = 0;
                foreach (VaultItem item in playerVault) total += item.Amount;
                GUILayout.Label($"<color=#ffd700>{playerVault.Count} types, {total} items total</color>", _labelGoldStyle);
                GUILayout.Space(4);

                // Item grid with hover tooltip
                DrawVaultItemGrid(playerVault);

                GUILayout.Space(6);
                // Any of the player's territories counts, not a specific one.
                bool onOwnTerritory = currentTerritory != null && currentTerritory.OwnerPlayerId == localId;

                // Cooldown: abuse prevention
                long ticksLeft = LandlordRPC.GetVaultWithdrawCooldownRemaining(localId);
                bool onCooldown = ticksLeft > 0;
                string cdStr = "";
                if (onCooldown) {
                    TimeSpan ts = TimeSpan.FromTicks(ticksLeft);
                    cdStr = $"Withdraw Vault (cooldown: {(int)ts.TotalHours}h {ts.Minutes}m)";
                }

                // Button caption explains why it is disabled, or shows the remaining cooldown such
                // as "3h 25m".
                string label = !onOwnTerritory ? "Stand on your territory to withdraw"
                    : (onCooldown ? cdStr : "Withdraw All Items");

                // GUI.enabled gates the button and is restored to true after it.
                GUI.enabled = onOwnTerritory && !onCooldown;
                if (GUILayout.Button(label, _buttonStyle, GUILayout.Height(30))) {
                    Player? player = Player.m_localPlayer;
                    if (player != null && data != null) {
                        // Ask server to clear its vault data for us
                        LandlordRPC.Instance?.RequestWithdrawVault(localId);

                        // Add items directly on the client
                        Inventory? inv = player.GetInventory();
                        var withdrawn = playerVault;
                        int addedCount = 0;
                        int droppedCount = 0;
                        // Items are added from the list read when the tab was drawn. Unknown
                        // prefabs are skipped, and exceptions per item are swallowed.
                        foreach (VaultItem item in withdrawn) {
                            try {
                                GameObject? prefab = ObjectDB.instance?.GetItemPrefab(item.PrefabName);
                                if (prefab == null) {
                                    continue;
                                }

                                // Add to inventory client-side; AddItem returns false when full
                                bool? added = inv?.AddItem(prefab, item.Amount);
                                if (added == true) {
                                    addedCount++;
                                } else {
                                    // Inventory full — drop on the ground near the player
                                    Vector3 dropPos = player.transform.position + Vector3.up * 0.5f;
                                    // When AddItem fails, the prefab is spawned half a unit above
                                    // the player with its stack set to the vault amount.
                                    GameObject dropped = UnityEngine.Object.Instantiate(prefab, dropPos, Quaternion.identity);
                                    ItemDrop? dropComp = dropped.GetComponent<ItemDrop>();
                                    if (dropComp != null)
                                        dropComp.m_itemData.m_stack = item.Amount;
                                    dropped.SetActive(true);
                                    droppedCount++;
                                }
                            } catch { }
                        }

                        // Message reports how many stacks were dropped, or success if none were.
                        if (droppedCount > 0)
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                                $"<color=#ffaa00>Inventory full — {droppedCount} item stacks dropped on the ground!</color>");
                        else
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                                $"<color=#00ff00>Vault items withdrawn!</color>");
                    }
                }
                GUI.enabled = true;
            } else {
                GUILayout.Label("Your vault is empty.", _labelStyle);
                GUILayout.Space(4);
                GUILayout.Label("Loot taxed from visitors and vassals will appear here.", _labelStyle);
            }
            GUILayout.EndVertical();
        }

        private void DrawLeaderboard() {
            DrawSectionHeader("Landlord Leaderboard");

            LandlordData? data = TerritoryManager.Instance?.Data;
            if (data == null) {
                GUILayout.Label("No data available.", _labelStyle);
                return;
            }

            // Build sorted list of players by territory count
            Dictionary<string, (long id, List<Territory> territories, int totalIncome)> ownerStats = new Dictionary<string, (long, List<Territory>, int)>();
            // Groups territories by owner name. Income comes from the stats of the first territory
            // seen for each name.
            foreach (KeyValuePair<string, Territory> kvp in data.Territories) {
                Territory t = kvp.Value;
                if (!ownerStats.ContainsKey(t.OwnerName)) {
                    int totalIncome = 0;
                    if (data.PlayerStats.TryGetValue(t.OwnerPlayerId, out LandlordStats? stats)) {
                        totalIncome = stats.TotalIncomeEarned;
                    }
                    ownerStats[t.OwnerName] = (t.OwnerPlayerId, new List<Territory>(), totalIncome);
                }
                ownerStats[t.OwnerName].territories.Add(t);
            }

            List<KeyValuePair<string, (long id, List<Territory> territories, int totalIncome)>>? sorted = new List<KeyValuePair<string, (long, List<Territory>, int)>>(ownerStats);
            // Sorted by territory count, largest first, with total income breaking ties.
            sorted.Sort((a, b) => {
                int cmp = b.Value.territories.Count.CompareTo(a.Value.territories.Count);
                return cmp != 0 ? cmp : b.Value.totalIncome.CompareTo(a.Value.totalIncome);
            });

            if (sorted.Count == 0) {
                GUILayout.Label("No territories claimed yet.", _labelStyle);
                return;
            }

            // Draw leaderboard
            Color[] rankColors = {
                new Color(1f, 0.84f, 0f, 0.9f),    // Gold - 1st
                new Color(0.75f, 0.75f, 0.78f, 0.8f),  // Silver - 2nd
                new Color(0.8f, 0.5f, 0.2f, 0.7f)      // Bronze - 3rd
            };

            Sprite? coinIcon = GetVaultItemSprite("Coins");
            int rank = 1;
            foreach (KeyValuePair<string, (long id, List<Territory> territories, int totalIncome)> entry in sorted) {
                // Only the first 10 owners are listed.
                if (rank > 10) break; // Top 10

                bool isTopThree = rank <= 3;

                GUILayout.BeginVertical(_boxStyle);

                Rect rowRect = Rect.zero;

                GUILayout.BeginHorizontal();

                // Rank badge
                GUIStyle rankStyle = new GUIStyle(_labelStyle);
                rankStyle.alignment = TextAnchor.MiddleCenter;
                rankStyle.fontStyle = FontStyle.Bold;
                if (isTopThree) {
                    rankStyle.fontSize = 16;
                    // Top three ranks get gold, silver or bronze colouring and larger text; later
                    // ranks are grey.
                    string rankColor = rank == 1 ? "#ffd700" : (rank == 2 ? "#c0c0c0" : "#cd7f32");
                    GUILayout.Label($"<color={rankColor}>#{rank}</color>", rankStyle, GUILayout.Width(36), GUILayout.Height(24));
                } else {
                    rankStyle.fontSize = 13;
                    GUILayout.Label($"<color=#666666>#{rank}</color>", rankStyle, GUILayout.Width(36), GUILayout.Height(24));
                }

                // Player info
                GUILayout.BeginVertical();
                GUIStyle nameStyle = new GUIStyle(_labelStyle);
                nameStyle.fontStyle = FontStyle.Bold;
                if (isTopThree) {
                    nameStyle.fontSize = 15;
                    string nameColor = rank == 1 ? "#ffd700" : (rank == 2 ? "#c0c0c0" : "#cd7f32");
                    GUILayout.Label($"<color={nameColor}>{entry.Key}</color>", nameStyle);
                } else {
                    GUILayout.Label(entry.Key, nameStyle);
                }

                // Territory names with wrap — each one clickable
                if (isTopThree) {
                    foreach (Territory t in entry.Value.territories) {
                        Territory tCopy = t;
                        int gx = tCopy.GridX;
                        int gy = tCopy.GridY;
                        string dispName = tCopy.DisplayName;
                        GUILayout.BeginHorizontal();
                        GUILayout.Space(8);
                        GUIStyle tLabelStyle = new GUIStyle(_labelStyle);
                        tLabelStyle.normal.background = null;
                        tLabelStyle.hover.textColor = new Color(1f, 0.9f, 0.3f);
                        tLabelStyle.active.textColor = new Color(1f, 0.7f, 0.2f);
                        // Each territory of a top-three owner is a clickable label that highlights
                        // it on the map and hides the panel.
                        if (GUILayout.Button($"<color=#9ad1ff>• {dispName}</color>  <color=#666666>(click to locate)</color>", tLabelStyle)) {
                            Vector2i tGrid = new Vector2i(gx, gy);
                            Vector3 tWorld = GridUtils.GridToWorldCenter(tGrid);
                            TerritoryMapPulse.HighlightTerritoryByGrid(tGrid, tWorld, dispName);
                            _isVisible = false;
                        }
                        GUILayout.EndHorizontal();
                    }
                }

                GUILayout.EndVertical();

                GUILayout.FlexibleSpace();

                // Territory count + income
                GUILayout.BeginVertical();
                // Right column shows territory count and lifetime income earned.
                GUILayout.Label($"{entry.Value.territories.Count} territories", _labelStyle);
                GUILayout.BeginHorizontal();
                if (coinIcon != null) { Rect icR = GUILayoutUtility.GetRect(18, 20, GUILayout.Width(18), GUILayout.Height(20)); DrawSprite(new Rect(icR.x, icR.y + 2, 18, 18), coinIcon); }
                GUILayout.Label($"<color=#ffd700>{entry.Value.totalIncome}</color>", _labelStyle);
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();

                GUILayout.EndHorizontal();

                GUILayout.EndVertical();

                // Accent bar on the left edge for top-3 rows (drawn after layout so Rect is valid)
                if (isTopThree) {
                    // After EndVertical, GetLastRect returns the whole row box, which is used to
                    // draw the coloured accent bar on its left edge.
                    Rect barRect = GUILayoutUtility.GetLastRect();
                    GUI.color = rankColors[rank - 1];
                    GUI.DrawTexture(new Rect(barRect.x, barRect.y + 2, 3, barRect.height - 4), _pixelTex);
                    GUI.color = Color.white;
                }

                GUILayout.Space(2);
                rank++;
            }
        }

        private void DrawVassals() {
            DrawSectionHeader("Vassals List");

            LandlordData? data = TerritoryManager.Instance?.Data;
            if (data == null) {
                GUILayout.Label("No data available.", _labelStyle);
                return;
            }

            Sprite? coinIcon = GetVaultItemSprite("Coins");
            long localId = Player.m_localPlayer?.GetPlayerID() ?? 0;

            bool anyDebts = false;
            // Every debt with a positive amount is listed, in dictionary order.
            List<Debt>? sortedDebts = new List<Debt>(data.Debts.Values);
            foreach (Debt debt in sortedDebts) {
                if (debt.Amount <= 0) continue;
                anyDebts = true;

                bool escalated = debt.IsEscalated;
                // Escalated debts get a stronger orange accent.
                Color accentColor = escalated ? new Color(0.9f, 0.3f, 0.1f, 0.7f) : new Color(0.8f, 0.6f, 0.2f, 0.5f);

                GUILayout.BeginVertical(_boxStyle);

                // Debtor name row
                GUILayout.BeginHorizontal();
                GUILayout.Label("<color=#ff8844><b>" + debt.DebtorName + "</b></color>", _labelStyle);
                GUILayout.FlexibleSpace();
                bool isExpanded = _expandedDebtHistoryId == debt.DebtorPlayerId;
                GUIStyle histBtnStyle = new GUIStyle(_tabStyle);
                histBtnStyle.normal.textColor = new Color(1f, 0.84f, 0.2f);
                histBtnStyle.hover.textColor = new Color(1f, 0.95f, 0.4f);
                // Toggles this debtor's history and closes any other, since one ID is stored.
                if (GUILayout.Button(isExpanded ? "Close History" : "Debt History", histBtnStyle, GUILayout.Width(160), GUILayout.Height(22))) _expandedDebtHistoryId = isExpanded ? 0 : debt.DebtorPlayerId;
                if (coinIcon != null) { Rect icR = GUILayoutUtility.GetRect(18, 20, GUILayout.Width(18), GUILayout.Height(20)); DrawSprite(new Rect(icR.x, icR.y + 2, 18, 18), coinIcon); }
                GUILayout.Label($"<color=#ff6666>{debt.Amount}</color>", _labelStyle);
                GUILayout.EndHorizontal();

                // Debt history log (shown when expanded)
                if (isExpanded) {
                    // History is filtered to toll-debt and debt-paid events.
                    List<TaxEvent>? logEvents = data.GetTaxHistory(debt.DebtorPlayerId);
                    List<TaxEvent>? debtEvents = new List<TaxEvent>();
                    foreach (var ev in logEvents) if (ev.EventType == TaxEventType.TollDebt || ev.EventType == TaxEventType.DebtPaid) debtEvents.Add(ev);
                    if (debtEvents.Count > 0) {
                        GUILayout.Label("<color=#aaaaaa>Debt History:</color>", _labelStyle);
                        int startIdx = Math.Max(0, debtEvents.Count - 10);
                        // Shows the last 10 events, newest first. With 14 events, indices 13 down
                        // to 4 are shown.
                        for (int hi = debtEvents.Count - 1; hi >= startIdx; hi--) {
                            TaxEvent ev = debtEvents[hi];
                            string tagStr = ev.EventType == TaxEventType.TollDebt
                                ? "<color=#ff6644>[TOLL]</color>"
                                : "<color=#88ff88>[PAID]</color>";
                            GUILayout.Label($"  <color=#888888>{ev.TimeAgo}</color> {tagStr} {ev.Message}", _labelStyle);
                        }
                    } else {
                        GUILayout.Label("<color=#888888>No debt history recorded.</color>", _labelStyle);
                    }
                    GUILayout.Space(4);
                }

                // Creditor and status
                GUILayout.BeginHorizontal();
                GUILayout.Label("<color=#aaaaaa>Owed to:</color> " + debt.CreditorName, _labelStyle);
                GUILayout.FlexibleSpace();
                GUILayout.Label($"<color=#aaaaaa>Loot redirect:</color> {debt.VassalLootPercent}%", _labelStyle);
                GUILayout.EndHorizontal();

                // Status line shows either the escalated notice or the time left before
                // escalation.
                if (escalated) {
                    GUILayout.Label("<color=#ff4400>ESCALATED - 30% loot redirected to lord</color>", _labelRedStyle);
                } else {
                    GUILayout.Label("<color=#aaaaaa>Escalation in:</color> " + debt.GetTimeRemainingString(), _labelStyle);
                }

                // Action buttons — only for the creditor
                GUILayout.BeginHorizontal();
                // Forgive shows only to the creditor and Pay only to the debtor, so most viewers
                // see neither button.
                if (debt.CreditorPlayerId == localId) {
                    if (GUILayout.Button("Forgive Debt", _buttonStyle, GUILayout.Width(130), GUILayout.Height(32))) {
                        LandlordRPC.Instance?.RequestForgiveDebt(debt.DebtorPlayerId);
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, $"<color=#88ff88>Forgave {debt.DebtorName}'s debt of {debt.Amount} coins</color>");
                    }
                }
                // Only the debtor can pay
                if (debt.DebtorPlayerId == localId) {
                    if (GUILayout.Button($"Pay {debt.Amount} Coins", _buttonStyle, GUILayout.Width(150), GUILayout.Height(32))) {
                        LandlordRPC.Instance?.RequestPayDebt();
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();

                // Accent bar
                Rect debtBarRect = GUILayoutUtility.GetLastRect();
                GUI.color = accentColor;
                GUI.DrawTexture(new Rect(debtBarRect.x, debtBarRect.y + 2, 3, debtBarRect.height - 4), _pixelTex);
                GUI.color = Color.white;
                GUILayout.Space(3);
            }

            // Shown when no debt had a positive amount.
            if (!anyDebts) {
                GUILayout.Label("No personal vassals.", _labelGreenStyle);
            }


            // === ODIN'S WRATH CONTRIBUTORS ===
            GUILayout.Space(12);
            DrawSectionHeader("Odin's Wrath - Debt Contributors");

            if (data.GlobalDebtContributions != null && data.GlobalDebtContributions.Count > 0) {
                var sortedContributors = new List<KeyValuePair<long, int>>(data.GlobalDebtContributions);
                sortedContributors.Sort((a, b) => b.Value.CompareTo(a.Value));

                int cRank = 1;
                foreach (var kvp in sortedContributors) {
                    if (kvp.Value <= 0) continue;

                    // Missing names appear as "Unknown".
                    string? cName = data.GlobalDebtContributorNames.TryGetValue(kvp.Key, out var nm) ? nm : "Unknown";

                    GUILayout.BeginVertical(_boxStyle);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"<color=#888888>#{cRank}</color>", _labelStyle, GUILayout.Width(28));
                    GUILayout.Label("<b>" + cName + "</b>", _labelStyle);
                    GUILayout.FlexibleSpace();
                    if (coinIcon != null) { Rect icR = GUILayoutUtility.GetRect(18, 20, GUILayout.Width(18), GUILayout.Height(20)); DrawSprite(new Rect(icR.x, icR.y + 2, 18, 18), coinIcon); }
                    GUILayout.Label($"<color=#ff6666>{kvp.Value}</color> <color=#aaaaaa>owed</color>", _labelStyle);
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();

                    Rect glRect = GUILayoutUtility.GetLastRect();
                    GUI.color = new Color(0.8f, 0.2f, 0.1f, 0.5f);
                    GUI.DrawTexture(new Rect(glRect.x, glRect.y + 2, 3, glRect.height - 4), _pixelTex);
                    GUI.color = Color.white;
                    GUILayout.Space(2);
                    cRank++;
                }
            } else {
                GUILayout.Label("No global debt contributors.", _labelGreenStyle);
            }
        }

        private void DrawAuctions() {
            DrawSectionHeader("Territory Auctions");

            // Active auctions come from AuctionManager; with none, an explanation is shown and the
            // method ends.
            List<Auction>? auctions = AuctionManager.Instance?.GetActiveAuctions();
            if (auctions == null || auctions.Count == 0) {
                GUILayout.Label("No active auctions.", _labelStyle);
                GUILayout.Space(8);
                GUILayout.Label("Bankrupt territories will appear here for auction.", _labelStyle);
                return;
            }

            LandlordData? data = TerritoryManager.Instance?.Data;
            foreach (Auction auction in auctions) {
                GUILayout.BeginVertical(_boxStyle);

                // Territory name
                string? territoryName = null;
                if (data != null) {
                    // Name is taken from territory data when available, else built from the
                    // auction's grid coordinates.
                    Territory? t = data.GetTerritory(auction.TerritoryGrid);
                    if (t != null) territoryName = t.DisplayName;
                }
                territoryName = territoryName ?? $"Territory ({auction.TerritoryGridX}, {auction.TerritoryGridY})";

                GUILayout.Label($"{territoryName}", _labelGoldStyle);
                GUILayout.Label($"Minimum Bid: {auction.MinimumValidBid} coins", _labelStyle);

                // Current leader
                AuctionBid? leader = auction.CurrentLeader;
                // Leader and minimum bid come from the Auction object; the panel only displays
                // them.
                if (leader != null) {
                    GUILayout.Label($"Highest Bidder: {leader.PlayerName} ({leader.Amount} coins)", _labelStyle);
                } else {
                    GUILayout.Label("No bids yet", _labelStyle);
                }

                GUILayout.Label("Time Left: " + auction.GetTimeRemainingString(), _labelStyle);

                // Bid history (last 5 bids)
                if (auction.Bids != null && auction.Bids.Count > 0) {
                    GUILayout.Space(2);
                    GUILayout.Label("<color=#aaaaaa>Bid History:</color>", _labelStyle);
                    // Last five bids, newest first; the very latest is shown in gold.
                    int start = Math.Max(0, auction.Bids.Count - 5);
                    for (int i = auction.Bids.Count - 1; i >= start; i--) {
                        AuctionBid bid = auction.Bids[i];
                        string highlight = (i == auction.Bids.Count - 1) ? "#ffd700" : "#888888";
                        GUILayout.Label($"  <color={highlight}>{bid.PlayerName}: {bid.Amount} coins</color>", _labelStyle);
                    }
                }

                GUILayout.Space(4);

                // Bid input
                string auctionKey = $"{auction.TerritoryGridX},{auction.TerritoryGridY}";
                if (!_auctionBidInputs.ContainsKey(auctionKey)) _auctionBidInputs[auctionKey] = auction.MinimumValidBid.ToString();

                GUILayout.BeginHorizontal();
                GUILayout.Label($"Your bid (min {auction.MinimumValidBid}):", _labelStyle, GUILayout.Width(150), GUILayout.Height(26));
                _auctionBidInputs[auctionKey] = GUILayout.TextField(_auctionBidInputs[auctionKey], _buttonStyle, GUILayout.Width(80), GUILayout.Height(26));
                if (GUILayout.Button("Place Bid", _buttonStyle, GUILayout.Width(90), GUILayout.Height(26))) {
                    // Rejects unparsable or non-positive text, and amounts below the minimum, with
                    // a message.
                    if (int.TryParse(_auctionBidInputs[auctionKey], out int bidAmount) && bidAmount > 0) {
                        if (bidAmount < auction.MinimumValidBid) {
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#ff4444>Minimum bid is {auction.MinimumValidBid} coins!</color>");
                        } else {
                            Auction auctionCopy = auction;
                            int bidCopy = bidAmount;
                            RequestConfirmation("Place Bid", $"Bid {bidCopy} on this territory?", bidCopy, () => {
                                // The confirmed closure only sends the bid request; no coins are
                                // removed locally here.
                                LandlordRPC.Instance?.RequestPlaceBid(auctionCopy.TerritoryGrid, bidCopy);
                            });
                        }
                    } else {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff4444>Enter a valid bid amount!</color>");
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
                GUILayout.Space(4);
            }
        }

        private void DrawRaidLog() {
            DrawSectionHeader("Skyreach Raid Log");

            LandlordData? data = TerritoryManager.Instance?.Data;
            // Missing data or an empty log shows a single message.
            if (data == null || data.RaidLog == null || data.RaidLog.Count == 0) {
                GUILayout.Label("No raids have been attempted yet.", _labelStyle);
                return;
            }

            GUILayout.Label($"Total raids: {data.RaidLog.Count}", _labelStyle);
            GUILayout.Space(4);

            // Show most recent first
            for (int i = data.RaidLog.Count - 1; i >= 0; i--) {
                RaidLogEntry entry = data.RaidLog[i];
                string resultColor = entry.Success ? "#00ff00" : "#ff4444";
                string resultText = entry.Success ? "SUCCESS" : "FAILED";
                // Timestamp is in Unix seconds, converted to local time as "MM/dd HH:mm".
                string timeStr = DateTimeOffset.FromUnixTimeSeconds(entry.Timestamp).LocalDateTime.ToString("MM/dd HH:mm");

                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label($"<color=#aaaaaa>[{timeStr}]</color> <color={resultColor}>{resultText}</color>", _labelStyle);
                GUILayout.Label($"{entry.RaiderName} raided {entry.OwnerName}'s <color=#ffd700>{entry.TerritoryName}</color> with {entry.KeyType} Key", _labelStyle);
                // Loot line only for successful raids with a non-empty summary.
                if (entry.Success && !string.IsNullOrEmpty(entry.ItemsSummary))
                    GUILayout.Label($"  Loot: <color=#00ff00>{entry.ItemsSummary}</color>", _labelStyle);
                GUILayout.EndVertical();
                GUILayout.Space(2);
            }
        }
        private Sprite? GetItemIcon(string prefabName) {
            if (string.IsNullOrEmpty(prefabName)) return null;
            // Results are cached, including nulls, so a prefab without an icon is looked up once
            // and never retried.
            if (_taxIconCache.TryGetValue(prefabName, out Sprite? cached)) return cached;
            Sprite? sprite = null;
            try {
                var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                var itemDrop = prefab?.GetComponent<ItemDrop>();
                var icons = itemDrop?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0) sprite = icons[0];
            } catch { }
            // Exceptions during lookup also cache a null.
            _taxIconCache[prefabName] = sprite;
            return sprite;
        }

        private void DrawTaxHistory() {
            DrawSectionHeader("Skyreach Tax Log");

            LandlordData? data = TerritoryManager.Instance?.Data;
            var history = data?.GlobalTaxHistory ?? new List<TaxEvent>();

            if (history.Count == 0) {
                GUILayout.Label("No tax events recorded.", _labelStyle);
                GUILayout.Space(4);
                GUILayout.Label("Toll payments, debts, and loot taxes from all players will appear here.", _labelStyle);
                return;
            }

            // Collapse consecutive identical events into groups
            var groups = new List<(TaxEvent evt, int count, int totalAmt, long earliest, long latest)>();
            // Walks newest first and merges an event into the last group when the type, prefab and
            // other party match, it is within 60 s of the group's earliest time, and it has a
            // prefab. Loot events at 170, 130 and 100 s chain into one "x3" group.
            for (int i = history.Count - 1; i >= 0; i--) {
                var e = history[i];
                if (groups.Count > 0) {
                    var last = groups[groups.Count - 1];
                    bool sameType = last.evt.EventType == e.EventType;
                    bool sameItem = (last.evt.PrefabName ?? "") == (e.PrefabName ?? "");
                    bool sameOther = (last.evt.OtherParty ?? "") == (e.OtherParty ?? "");
                    // Distance is measured against the group's earliest timestamp, which moves
                    // back as events merge, so chains longer than 60 s can form.
                    bool closeTime = Math.Abs(last.earliest - e.Timestamp) <= 60;
                    // Events without a prefab name are never merged and always form their own
                    // group.
                    if (sameType && sameItem && sameOther && closeTime && !string.IsNullOrEmpty(e.PrefabName)) {
                        groups[groups.Count - 1] = (last.evt, last.count + 1, last.totalAmt + e.Amount, Math.Min(last.earliest, e.Timestamp), Math.Max(last.latest, e.Timestamp));
                        continue;
                    }
                }
                // New group starts with this event's amount and time; its message is the newest
                // event's.
                groups.Add((e, 1, e.Amount, e.Timestamp, e.Timestamp));
            }

            // Header shows raw event count against displayed group count.
            GUILayout.Label($"{history.Count} events ({groups.Count} grouped)", _labelStyle);
            GUILayout.Space(4);

            foreach (var grp in groups) {
                TaxEvent evt = grp.evt;
                string typeStr = "";
                switch (evt.EventType) {
                    // Each event type maps to a coloured tag, with unknown types shown as "[???]".
                    case TaxEventType.TollPaid: typeStr = "<color=#88ff88>[TOLL]</color>"; break;
                    case TaxEventType.TollDebt: typeStr = "<color=#ff6644>[DEBT]</color>"; break;
                    case TaxEventType.TollGlobalDebt: typeStr = "<color=#ff4444>[GLOBAL]</color>"; break;
                    case TaxEventType.LootTaxed: typeStr = "<color=#ff8844>[LOOT]</color>"; break;
                    case TaxEventType.DebtPaid: typeStr = "<color=#88ff88>[PAID]</color>"; break;
                    case TaxEventType.TollReceived: typeStr = "<color=#ffd700>[INCOME]</color>"; break;
                    default: typeStr = "<color=#aaaaaa>[???]</color>"; break;
                }

                GUILayout.BeginVertical(_boxStyle);
                GUILayout.BeginHorizontal();
                GUILayout.Label($"<color=#888888>{evt.TimeAgo}</color>", _labelStyle, GUILayout.Width(80));

                // Prefab icon (loaded from ObjectDB)
                Sprite? iconSprite = GetItemIcon(evt.PrefabName);
                // Icon is optional; events without a prefab or icon show only text.
                if (iconSprite != null) {
                    Rect iconR = GUILayoutUtility.GetRect(24, 24, GUILayout.Width(24), GUILayout.Height(24));
                    DrawSprite(new Rect(iconR.x, iconR.y, 24, 24), iconSprite);
                }

                // Count badge appears only for merged groups.
                string countStr = grp.count > 1 ? $"<color=#ffd700>x{grp.count}</color> " : "";
                GUILayout.Label($"{countStr}{typeStr} {evt.Message}", _labelStyle);
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(1);
            }
        }

        private void DrawRailroadTab() {
            DrawSectionHeader("Railroad Leaderboard");

            GUILayout.Label("<color=#9FE0FF>Mid-summer Rail Rush</color> — every rail piece you place is <b>+1</b>. " +
                            "Rail materials weigh nothing, and monsters slain on claimed union land drop rail parts. " +
                            "<b>Every Sunday</b> the top three builders are paid Iron to their Activity Crate: " +
                            "<color=#ffd700>#1  +300</color>   <color=#c0c0c0>#2  +200</color>   <color=#cd7f32>#3  +100</color>.", _labelStyle);
            GUILayout.Space(8);

            // Snapshot comes from a static leaderboard sync; null means an empty list.
            var snapshot = RenriVan.Episode3.Sync.LeaderboardSync.Snapshot;
            var sorted = new List<RenriVan.Episode3.Sync.LeaderboardEntry>();
            // Keeps entries that are non-null, have built at least one rail, and are not hidden by
            // name.
            if (snapshot != null) { foreach (var e in snapshot) if (e != null && e.RailBuilt > 0 && !RenriVan.Episode3.Episode3Manager.IsHidden(e.Name)) sorted.Add(e); }
            sorted.Sort((a, b) => b.RailBuilt.CompareTo(a.RailBuilt));

            if (sorted.Count == 0) {
                GUILayout.Label("No rails laid yet — be the first to build!", _labelStyle);
                return;
            }

            // Prize amounts match the ranks shown in the intro text and are only displayed.
            int[] prizes = { 300, 200, 100 };
            int rank = 1;
            foreach (var entry in sorted) {
                if (rank > 15) break;
                bool top3 = rank <= 3;
                // Top three get gold, silver or bronze; the rest grey. At most 15 rows appear.
                string col = rank == 1 ? "#ffd700" : rank == 2 ? "#c0c0c0" : rank == 3 ? "#cd7f32" : "#888888";

                GUILayout.BeginVertical(_boxStyle);
                GUILayout.BeginHorizontal();
                GUIStyle rankStyle = new GUIStyle(_labelStyle) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = top3 ? 16 : 13 };
                GUILayout.Label($"<color={col}>#{rank}</color>", rankStyle, GUILayout.Width(38), GUILayout.Height(24));
                GUIStyle nameStyle = new GUIStyle(_labelStyle) { fontStyle = FontStyle.Bold, fontSize = top3 ? 15 : 13 };
                GUILayout.Label($"<color={col}>{entry.Name}</color>", nameStyle);
                GUILayout.FlexibleSpace();
                GUILayout.Label($"<color=#9FE0FF><b>{entry.RailBuilt}</b></color> pieces", _labelStyle, GUILayout.Width(110));
                // Prize label for the top three only.
                if (top3) GUILayout.Label($"<color=#ffd700>+{prizes[rank - 1]} iron</color>", _labelStyle, GUILayout.Width(90));
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                rank++;
            }
        }

        private void DrawHelp() {
            DrawSectionHeader("Guide");

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Getting Started</color>", _labelGoldStyle);
            GUILayout.Label("Open the <color=#ffffff>map (M)</color> to see the territory grid across the world. " +
                "Click any unclaimed cell to open the claim panel and pay coins to make it yours. " +
                "You must be standing inside the territory to claim it.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Territories & Rent</color>", _labelGoldStyle);
            GUILayout.Label("Once you own a territory, you must pay rent every 7 days by completing objectives " +
                "(kill monsters, gather resources, or pay coins). Check the <color=#ffffff>Your Land</color> tab to see what's needed. " +
                "If rent expires, your territory goes to auction.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Tolls & Income</color>", _labelGoldStyle);
            GUILayout.Label("Players crossing your territory pay a toll based on the biome (harder biomes cost more). " +
                "Merchant territories earn double. Tolls are paid once per border crossing with a 1-hour cooldown. " +
                "Your accumulated income can be withdrawn from the <color=#ffffff>Your Land</color> tab.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ff6666>Debt & Vassalage</color>", _labelRedStyle);
            GUILayout.Label("Can't pay a toll? You become a vassal to the territory owner. " +
                "10% of items you pick up are redirected to your lord. After 7 days unpaid, " +
                "this escalates to 30%. Pay off your debt to break free. Check the <color=#ffffff>Vassals</color> tab for details.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ff4444>Odin's Wrath (Global Debt)</color>", _labelRedStyle);
            GUILayout.Label("Unpaid tolls in unclaimed territories anger Odin. Every 5000 coins of global debt " +
                "adds +1 star level to all monsters on the server. Keep coins on you, or the whole world suffers!", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Territory Prestige</color>", _labelGoldStyle);
            GUILayout.Label("Territories earn prestige through Tribute contributions. " +
                "Higher prestige multiplies the toll rate: Level 1 = 2x, up to Level 5 = 6x. " +
                "Contribute items via the Global Tribute to increase your territory's prestige and income.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Vault Raiding</color>", _labelGoldStyle);
            GUILayout.Label("Territory owners can set a loot tax (0-20%). Taxed items go into the owner's vault. " +
                "Other players can raid vaults using keys dropped by " +
                "monsters. Stand on someone's territory and open the Vault Raid window to try your luck.", _labelStyle);
            GUILayout.Space(4);
            GUILayout.Label("<color=#aaaaaa>Bronze Key:</color> 25% success, 1 stack  |  <color=#aaaaaa>Silver Key:</color> 50%, up to 2 stacks  |  <color=#aaaaaa>Gold Key:</color> 75%, up to 3 stacks", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Territory Settings</color>", _labelGoldStyle);
            GUILayout.Label("In the <color=#ffffff>Your Land</color> tab you can toggle PvP, adjust loot tax, and rename your territory. " +
                "Use the <color=#ffffff>Vault</color> tab to view and withdraw taxed items.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>Emperor Mode</color>", _labelGoldStyle);
            GUILayout.Label("Defeat all bosses to unlock additional territory slots. Claim 10 territories with all bosses defeated " +
                "to become Emperor: no rent, boosted loot tax, and your territories become permanent.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(4);

            GUILayout.BeginVertical(_boxStyle);
            GUILayout.Label("<color=#ffd700>New Player Protection</color>", _labelGoldStyle);
            GUILayout.Label("New characters receive toll immunity for their first day on the server. " +
                "Use this time to explore and gather coins before the economy kicks in.", _labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(8);
            DrawSeparator();
            GUILayout.Space(4);

            // Exploration stats
            if (ExplorationTracker.Instance != null) {
                // Exploration count appears only when the tracker exists.
                int explored = ExplorationTracker.Instance.ExploredTileCount;
                GUILayout.Label($"<color=#88ccff>Territories Discovered:</color> {explored}", _labelStyle);
            }
        }

        private void PayGlobalDebtAmount(int maxAmount, int globalDebt) {
            Player? player = Player.m_localPlayer;
            Inventory? inv = player?.GetInventory();
            int coins = 0;
            if (inv != null) {
                foreach (var m_item in inv.GetAllItems()) if (m_item.m_shared.m_name == "$item_coins") coins += m_item.m_stack;
            }
            // Amount paid is the smallest of the cap, the coins held and the captured debt. Cap
            // 500, 320 coins and 12000 debt pays 320.
            int paid = Math.Min(maxAmount, Math.Min(coins, globalDebt));
            if (paid > 0) {
                // inv is non-null here because coins are only counted from it, so a positive
                // amount means an inventory was found.
                inv!.RemoveItem("$item_coins", paid, -1, true);
                LandlordRPC.Instance?.RequestPayGlobalDebt(paid);
                int newDebt = globalDebt - paid;
                // Local estimate: 11680 remaining / 5000 gives +2 stars. The server holds the
                // actual figure.
                int newBonus = newDebt / 5000;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"<color=green>Paid {paid} coins to Odin!</color>\n<color=yellow>Global Debt: {newDebt} (Monster bonus: +{newBonus} stars)</color>");
            } else {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#ff4444>Not enough coins!</color>");
            }
        }

        // Draws an icon grid of vault items with hover tooltips
        private void DrawVaultItemGrid(List<VaultItem>? vault) {
            if (vault == null || vault.Count == 0) {
                GUILayout.Label("  Empty", _labelStyle);
                return;
            }

            int iconSize = 48;
            int padding = 4;
            int perRow = (int)((_windowRect.width - 60) / (iconSize + padding));
            if (perRow < 1) perRow = 1;

            int col = 0;
            int vi = 0;
            GUILayout.BeginHorizontal();
            foreach (VaultItem item in vault) {
                // New row when the current one is full.
                if (col >= perRow) {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    col = 0;
                }

                // Fixed-size slot with a dark background and a one-unit border drawn around it.
                Rect slotRect = GUILayoutUtility.GetRect(iconSize, iconSize, GUILayout.Width(iconSize), GUILayout.Height(iconSize));
                // Background for slot
                GUI.color = new Color(0.12f, 0.10f, 0.07f, 0.9f);
                GUI.DrawTexture(slotRect, _pixelTex);
                GUI.color = new Color(0.35f, 0.28f, 0.18f, 0.8f);
                GUI.DrawTexture(new Rect(slotRect.x, slotRect.y, slotRect.width, 1), _pixelTex);
                GUI.DrawTexture(new Rect(slotRect.x, slotRect.yMax - 1, slotRect.width, 1), _pixelTex);
                GUI.DrawTexture(new Rect(slotRect.x, slotRect.y, 1, slotRect.height), _pixelTex);
                GUI.DrawTexture(new Rect(slotRect.xMax - 1, slotRect.y, 1, slotRect.height), _pixelTex);
                GUI.color = Color.white;

                // Sprite from ObjectDB
                Sprite? itemSprite = GetVaultItemSprite(item.PrefabName);
                // Sprite is inset by 4 units inside the slot.
                if (itemSprite != null) {
                    Rect spriteRect = new Rect(slotRect.x + 4, slotRect.y + 4, slotRect.width - 8, slotRect.height - 8);
                    DrawSprite(spriteRect, itemSprite);
                }

                // Flicker highlight during raid
                if (_highlightVaultIndex == vi) {
                    // Flicker highlight pulses alpha between 0.15 and 0.45; vi is the list index,
                    // the same index Update picks.
                    GUI.color = new Color(1f, 0.85f, 0f, 0.3f + 0.15f * Mathf.Sin(Time.time * 8f));
                    GUI.DrawTexture(slotRect, _pixelTex);
                    GUI.color = Color.white;
                }

                // Amount badge
                if (item.Amount > 1) {
                    // Count badge only above 1, drawn in the lower-right corner.
                    GUIStyle badgeStyle = new GUIStyle(_labelStyle);
                    badgeStyle.fontSize = 11;
                    badgeStyle.alignment = TextAnchor.LowerRight;
                    badgeStyle.normal.textColor = Color.white;
                    badgeStyle.fontStyle = FontStyle.Bold;
                GUI.Label(new Rect(slotRect.x, slotRect.y, slotRect.width - 3, slotRect.height - 2), item.Amount.ToString(), badgeStyle);
                }

                // Hover tooltip
                if (slotRect.Contains(Event.current.mousePosition)) {
                    // Hover is captured here and drawn after the tab content by
                    // DrawVaultTooltipIfNeeded.
                    _vaultHoverItem = item;
                    _vaultHoverPos = Event.current.mousePosition;
                }

                col++;
                vi++;
            }
            // Closes the last row, whether or not it is full.
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Only successful lookups are cached, so an icon missing now is retried on later calls.
        /// </summary>
        private Sprite? GetVaultItemSprite(string prefabName) {
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (_spriteCache.TryGetValue(prefabName, out Sprite? cached)) return cached;

            Sprite? sprite = null;
            try {
                GameObject? prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                if (prefab != null) {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                        sprite = itemDrop.m_itemData.m_shared.m_icons[0];
                }
            } catch { }
            // Vault keys fall back to the matching Hildir key icon
            if (sprite == null) {
                // Vault key prefabs without an icon fall back to the icon of the entry at the same
                // index in a three-name list.
                for (int ki = 0; ki < VaultKeySetup.PrefabNames.Length; ki++) {
                    if (prefabName == VaultKeySetup.PrefabNames[ki]) {
                        string[] hildirKeys = { "HildirKey_forestcrypt", "HildirKey_mountaincave", "HildirKey_plainsfortress" };
                        // Index guard keeps a key list longer than the fallback list from going
                        // out of range.
                        if (ki < hildirKeys.Length) {
                            GameObject? hildirKey = ObjectDB.instance?.GetItemPrefab(hildirKeys[ki]);
                            if (hildirKey != null) {
                                var itemDrop = hildirKey.GetComponent<ItemDrop>();
                                if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                                    sprite = itemDrop.m_itemData.m_shared.m_icons[0];
                            }
                        }
                        break;
                    }
                }
            }
            // Null results are not cached, so the next call tries again.
            if (sprite != null) _spriteCache[prefabName] = sprite;
            return sprite;
        }

        private void DrawVaultTooltipIfNeeded() {
            if (_vaultHoverItem == null) return;
            string tName = _vaultHoverItem.DisplayName;
            string tAmt = $"Amount: {_vaultHoverItem.Amount}";
            try {
                var prefab = ObjectDB.instance?.GetItemPrefab(_vaultHoverItem.PrefabName);
                if (prefab != null) {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop?.m_itemData?.m_shared != null) {
                        // Localized description is appended under the amount when non-empty.
                        string desc = Localization.instance?.Localize(itemDrop.m_itemData.m_shared.m_description) ?? "";
                        if (!string.IsNullOrEmpty(desc)) tAmt = tAmt + "\n" + desc;
                    }
                }
            } catch { }
            float tw = 250f;
            float th = string.IsNullOrEmpty(tAmt) ? 40f : 80f;
            Rect tRect = new Rect(_vaultHoverPos.x + 15, _vaultHoverPos.y - 10, tw, th);
            // The tooltip flips left or up when it would pass the window's right or bottom edge.
            // Height is always 80, since the amount line is never empty.
            if (tRect.xMax > _windowRect.width) tRect.x = _vaultHoverPos.x - tw - 5;
            if (tRect.yMax > _windowRect.height) tRect.y = _vaultHoverPos.y - th - 5;
            GUI.Box(tRect, "", _boxStyle);
            GUI.Label(new Rect(tRect.x + 8, tRect.y + 4, tw - 16, 20), "<color=#ffd700>" + tName + "</color>", _labelStyle);
            GUI.Label(new Rect(tRect.x + 8, tRect.y + 22, tw - 16, th - 26), tAmt, _labelStyle);
            // Cleared after drawing, so the tooltip shows only on frames where a slot is hovered.
            _vaultHoverItem = null;
        }

        private void DrawRentHeader() {
            GUILayout.BeginHorizontal();
            GUILayout.Label("<color=#ffaa00>Required Rent</color>", _labelStyle);
            GUILayout.Space(2);
            GUILayout.Label("<color=#888888>(?)</color>", _labelStyle, GUILayout.Width(22));
            // GetLastRect returns the "(?)" label's rect; hovering it sets the tooltip flag for
            // this frame.
            if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition)) {
                _rentTooltipActive = true;
                _rentTooltipPos = Event.current.mousePosition;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void DrawRentTooltipIfNeeded() {
            if (!_rentTooltipActive) return;
            // Flag is consumed immediately, so the tooltip lasts only while hovering.
            _rentTooltipActive = false;
            string tipMsg = "Rent is due every 7 days. Complete all\nobjectives below to keep your territory.\nIf the timer runs out, your territory goes\nto auction!";
            float tw = 280f, th = 60f;
            Rect tRect = new Rect(_rentTooltipPos.x + 15, _rentTooltipPos.y - 5, tw, th);
            // Flips left or up within a 10-unit margin of the window edges.
            if (tRect.xMax > _windowRect.width - 10) tRect.x = _rentTooltipPos.x - tw - 5;
            if (tRect.yMax > _windowRect.height - 10) tRect.y = _rentTooltipPos.y - th - 5;
            GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.95f);
            GUI.DrawTexture(tRect, _pixelTex);
            GUI.color = new Color(0.7f, 0.55f, 0.2f, 0.8f);
            GUI.DrawTexture(new Rect(tRect.x, tRect.y, tRect.width, 1), _pixelTex);
            GUI.DrawTexture(new Rect(tRect.x, tRect.yMax - 1, tRect.width, 1), _pixelTex);
            GUI.DrawTexture(new Rect(tRect.x, tRect.y, 1, tRect.height), _pixelTex);
            GUI.DrawTexture(new Rect(tRect.xMax - 1, tRect.y, 1, tRect.height), _pixelTex);
            GUI.color = Color.white;
            GUIStyle tipStyle = new GUIStyle(_labelStyle);
            tipStyle.fontSize = 11;
            tipStyle.wordWrap = true;
            GUI.Label(new Rect(tRect.x + 8, tRect.y + 5, tRect.width - 16, tRect.height - 10), tipMsg, tipStyle);
        }

        private Sprite? GetObjectiveSprite(TerritoryObjective obj) {
            if (obj == null || string.IsNullOrEmpty(obj.TargetPrefab) || ObjectDB.instance == null) return null;
            string target = obj.TargetPrefab;
            if (_spriteCache.TryGetValue(target, out Sprite? cached)) return cached;

            Sprite? result = null;
            try {
                // For KillMonsters, prefer Trophy<prefab> which maps directly to drop icons; fall back to raw prefab
                string[] candidates;
                if (obj.Type == ObjectiveType.KillMonsters) {
                    // Kill objectives try the "Trophy" + target prefab first, then the raw target;
                    // other types try only the target.
                    candidates = new[] { "Trophy" + target, target };
                } else {
                    candidates = new[] { target };
                }

                foreach (var candidate in candidates) {
                    var prefab = ObjectDB.instance.GetItemPrefab(candidate);
                    if (prefab == null) continue;
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop?.m_itemData?.m_shared?.m_icons == null) continue;
                    if (itemDrop.m_itemData.m_shared.m_icons.Length == 0) continue;
                    result = itemDrop.m_itemData.m_shared.m_icons[0];
                    // The first candidate with a non-null icon wins.
                    if (result != null) break;
                }
            } catch { }

            // Shares _spriteCache with vault sprites, keyed by the raw target name.
            if (result != null) _spriteCache[target] = result;
            return result;
        }

        private void DrawSprite(Rect position, Sprite? sprite) {
            if (sprite == null || sprite.texture == null) return;
            Rect texRect = sprite.textureRect;
            float texW = sprite.texture.width;
            float texH = sprite.texture.height;
            // Converts the sprite's pixel rect in its atlas to UV coordinates. A 64x64 sprite at
            // (64, 128) in a 512x512 texture gives (0.125, 0.25, 0.125, 0.125).
            Rect uvRect = new Rect(texRect.x / texW, texRect.y / texH, texRect.width / texW, texRect.height / texH);
            GUI.DrawTextureWithTexCoords(position, sprite.texture, uvRect);
        }

        /// <summary>
        /// Affects only the main window; raid window and modal keep their own flags.
        /// </summary>
        public void Show() => _isVisible = true;
        public void Hide() => _isVisible = false;
        public void Toggle() => _isVisible = !_isVisible;
        public bool IsVisible => _isVisible;
        public static bool ShouldBlockInput() {
            // True while the main window is visible, a raid runs, or the raid window is open. An
            // open modal alone does not count.
            return Instance != null && (Instance._isVisible || Instance._isRaiding || Instance._showRaidWindow);
        }

        private string GetRaidSuccessMessage(string ownerName, List<VaultItem> results) {
            if (results == null || results.Count == 0) return "<color=#00ff00>The vault was empty... nothing to take.</color>";

            string items = string.Join(", ", results.ConvertAll(r =>
                $"{r.Amount}x {r.DisplayName}"));

            string[] templates = {
                "You have successfully nicked {0} from {1}'s vault!",
                "A swift hand and a bit of luck! You swiped {0} from {1}!",
                "The vault crumbles before you! {0} now belongs to you, courtesy of {1}.",
                "{1} won't be happy... you've made off with {0}!",
                "Odin smiles upon your boldness! You claimed {0} from {1}'s hoard!",
                "Under cover of chaos, you pocketed {0} from {1}'s vault!",
                "The lock gives way! {0} liberated from {1}'s greedy clutches!",
                "A daring heist! You escaped with {0} from {1}'s coffers!"
            };

            // {0} is the item list and {1} the owner's name in every template.
            int templateIndex = UnityEngine.Random.Range(0, templates.Length);
            string formatted = string.Format(templates[templateIndex], items, ownerName);
            return $"<color=#00ff00>{formatted}</color>";
        }

        private string GetRaidTip() {
            string[] tips = {
                "Toll rates vary by biome. The deeper you venture, the more it costs to pass.",
                "Territory owners earn coins from every player who crosses their land.",
                "Odin's Wrath grows when debts go unpaid. Monsters across the world grow stronger!",
                "Gold keys have a 75% success rate and can pull up to 3 item stacks from vaults!",
                "Silver keys are balanced: 50% success with up to 2 stacks. A solid middle ground.",
                "Bronze keys are common drops but unreliable: only 25% chance to crack a vault.",
                "Setting a loot tax stores a cut of items visitors pick up in your vault.",
                "Check the Leaderboard in the F4 panel to see who dominates the land.",
                "New players enjoy toll immunity for their first day on the server.",
                "Merchant territories see heavy traffic. High tolls there mean steady income.",
                "Keep coins on you when traveling! Unpaid tolls become debts that follow you.",
                "Territory names are generated from Viking lore based on the local biome.",
                "The world spawn zone is neutral ground. No one can claim the land around it.",
                "You can enable PvP on your territory to defend it from unwanted visitors.",
                "Prestige is earned by contributing to Tribute to the Gods. Each completed tribute = +1 level.",
                "Raid duration increases with territory prestige. Higher prestige = longer raids.",
                "Silver key raids take 25% longer. Gold key raids take 50% longer.",
                "All raid attempts are logged. Check the Raid Log tab to see server history.",
                "Completing rent objectives on time prevents your territory from going to auction."
            };
            // Time / 12 floored, modulo 19 tips. At 250 s this gives 20 % 19 = 1, the second tip.
            int idx = Mathf.FloorToInt(Time.time / 12f) % tips.Length;
            return tips[idx];
        }

        private void OnDestroy() {
            if (_pixelTex != null) Destroy(_pixelTex);
            if (_panelBg != null) Destroy(_panelBg);
            if (_btnNormalTex != null) Destroy(_btnNormalTex);
            if (_btnHoverTex != null) Destroy(_btnHoverTex);
            if (_insetTex != null) Destroy(_insetTex);
            // Generated textures use HideAndDontSave and are destroyed here. Instance is cleared
            // only if it still points at this component.
            if (Instance == this) Instance = null;
        }
    }
}
