/*
 * Tracks a rage meter and five berserk charges for the local player and draws them with IMGUI.
 * Kills reported through OnMonsterKilled raise rage until the mode unlocks; after that they have a
 * random chance to add a charge. Update re-checks which player is tracked, then drains rage, reads
 * a held Q+E chord, runs the berserk countdown and decays the flash timers that OnGUI reads. OnGUI
 * places its widgets next to the game's health panel: an icon and info window before unlock, and a
 * column of five charge circles after it. Per-character progress lives in _data, which
 * EnsurePlayer loads and most state changes save straight away.
 */
using UnityEngine;
using System;

namespace Berserkir
{
    public class BerserkHUD : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this and OnDestroy clears it only when it still points at this object, so
        /// destroying a replaced instance cannot null out the newer one.
        /// </summary>
        public static BerserkHUD Instance { get; private set; }

        // ── State ────────────────────────────────────────────────────────────
        private Player    _trackedPlayer;
        /// <summary>
        /// Starts as a fresh object so _data is never null before a player is tracked. EnsurePlayer
        /// replaces it with the loaded record each time the local player changes.
        /// </summary>
        private BerserkData _data = new BerserkData();

        private bool  _isBerserking;
        private float _berserkTimer;
        /// <summary>
        /// Starting far in the past means Time.time minus this value already exceeds CombatTimeout,
        /// so rage drain is allowed from the first frame.
        /// </summary>
        private float _lastCombatTime = -999f;
        /// <summary>
        /// One timer shared by both Q+E uses. Before unlock it toggles the info window; after
        /// unlock it measures the one-second hold. A negative value latches it until the keys are
        /// released.
        /// </summary>
        private float _holdTimer;
        /// <summary>
        /// Starting far in the past lets the first fatigue message appear at once; after that it is
        /// throttled to one every 3 seconds.
        /// </summary>
        private float _lastFatigueMsg = -999f;

        private bool  _showInfoWindow;
        /// <summary>
        /// Set to 0.85 on activation and reduced by 3 per second in Update, so it fades in about
        /// 0.28 s.
        /// </summary>
        private float _flashAlpha;      // full-screen overlay on zerk trigger
        /// <summary>
        /// Indexed like the circles in DrawPostUnlock, top to bottom. Each slot decays at 2.5 per
        /// second, so a 0.6 flash lasts about 0.24 s.
        /// </summary>
        private float[] _circleFlashTimers = new float[5];
        private float _allCirclesFlash;  // all circles

        // ── Constants ────────────────────────────────────────────────────────
        private const float RagePerKill   = 2f;
        /// <summary>
        /// Measured in percent per second. It applies only once CombatTimeout seconds have passed
        /// since the last kill.
        /// </summary>
        private const float RageDrainRate = 0.083f;  // 100% in ~20 min
        /// <summary>
        /// Seconds after the last kill before passive drain may start.
        /// </summary>
        private const float CombatTimeout = 6f;
        /// <summary>
        /// Compared against UnityEngine.Random.value on each qualifying kill, so roughly one kill
        /// in twenty adds a charge.
        /// </summary>
        private const float ChargeChance  = 0.05f;
        /// <summary>
        /// Also the divisor for the hold progress bar, so the bar reaches full width exactly when
        /// activation fires.
        /// </summary>
        private const float HoldThreshold = 1f; // one second hold required

        // ── Anchor (fallback below health bar) ───────────────────────────────
        // Reference values at 1080p, scaled by Screen.height / 1080f.
        private const float AnchorX = 394f;
        /// <summary>
        /// At 1440p the scale s is 1.333, so the fallback anchor becomes about (525, 1395) in GUI
        /// pixels.
        /// </summary>
        private const float AnchorY = 1046f;

        // ── Zerkir duration cinematic ────────────────────────────────────────
        private int   _zerkCirclesLeft;
        /// <summary>
        /// Grows every frame while berserking; HandleBerserkCountdown turns it into the number of
        /// circles still lit.
        /// </summary>
        private float _zerkElapsed;       // seconds since zerk start

        // ── Berserk shake intensity ──────────────────────────────────────────
        public static float ShakeMag;

        /// <summary>
        /// Raised once each time the lit-circle count drops during a berserk.
        /// </summary>
        public static event Action OnCircleFaded;
        /// <summary>
        /// Set for 2.2 seconds by EndBerserk and counted down in Update until the flag clears.
        /// </summary>
        private bool  _zerkFadingOut;
        private float _zerkFadeTimer;

        public bool IsBerserking { get => _isBerserking; }
        public bool IsUnlocked   { get => _data.IsUnlocked; }

        // ── GUI styles ───────────────────────────────────────────────────────
        private bool  _stylesReady;
        /// <summary>
        /// Screen height at which the styles and textures were last built. A different height
        /// triggers InitStyles again so font sizes follow the resolution.
        /// </summary>
        private int   _lastScreenH;
        private GUIStyle _styleTitle, _styleBody, _styleCentered, _styleQE;
        private Texture2D _texDark, _texPink, _texBorder, _texSegEmpty;
        private Texture2D _texCircleRing, _texCircleFill, _texCircleWhite;
        private Texture2D _texFlash;
        private Sprite _iconSprite;
        /// <summary>
        /// Set after the first lookup that runs with ObjectDB present, so the lookup is never
        /// repeated, even when no icon was found.
        /// </summary>
        private bool   _iconLoaded;

        // ── Awake / Destroy ──────────────────────────────────────────────────
        private void Awake() => Instance = this;
        /// <summary>
        /// Guards against a stale component clearing a newer Instance.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // ── Per-character data ───────────────────────────────────────────────
        private void EnsurePlayer()
        {
            // With no local player, tracking is cleared and every caller that checks
            // _trackedPlayer returns early. _data keeps its last contents.
            var p = Player.m_localPlayer;
            if (p == null) { _trackedPlayer = null; return; }
            // Reloading happens only when the player reference changes, so per-frame calls cost
            // one comparison.
            if (_trackedPlayer == p) return;
            _trackedPlayer = p;
            // Loading replaces any in-memory progress, so a character switch picks up that
            // character's own saved state.
            _data = BerserkData.Load(p);
        }

        public void SaveData() => _data?.Save(_trackedPlayer);

        // ── Admin: instant Berserkir unlock ──────────────────────────────────
        public void AdminFill()
        {
            // Forces the fully unlocked, fully charged state, saves it, and plays the same effect
            // used for a normal unlock.
            EnsurePlayer();
            if (_trackedPlayer == null) return;

            _data.RageProgress  = 100f;
            _data.RageCheckpoint = 5;
            _data.IsUnlocked     = true;
            _data.ZerkCharges    = 5;
            _data.Save(_trackedPlayer);

            _allCirclesFlash = 1f;
            SpawnGPEffect(_trackedPlayer);
        }

        public static void TriggerShake(float mag) => ShakeMag = mag;

        // ── Kill accounting ──────────────────────────────────────────────────
        public void OnMonsterKilled(Character monster)
        {
            EnsurePlayer();
            if (_trackedPlayer == null) return;
            // Every kill, before or after unlock, pauses passive drain for the next CombatTimeout
            // seconds.
            _lastCombatTime = Time.time;

            // Before unlock, kills only build rage. After unlock, kills only roll for charges, and
            // only while not berserking and below 5.
            if (!_data.IsUnlocked)
            {
                // Pre-unlock: accumulate rage
                _data.RageProgress = Mathf.Min(100f, _data.RageProgress + RagePerKill);

                // Checkpoint at every 20% (20, 40, 60, 80)
                int newCp = Mathf.FloorToInt(_data.RageProgress / 20f);
                // The checkpoint only ever rises. With RageProgress at 58, FloorToInt(2.9) is 2,
                // so the checkpoint becomes 2 if it was lower, and later drain never lowers it.
                if (newCp > _data.RageCheckpoint)
                    _data.RageCheckpoint = Mathf.Min(5, newCp);

                // RagePerKill is 2, so reaching 100 from zero takes 50 kills, ignoring any drain
                // between them.
                if (_data.RageProgress >= 100f)
                {
                    _data.IsUnlocked  = true;
                    _data.ZerkCharges = 5;      // full charge on unlock
                    // The info window is drawn only before unlock, so it is closed here to keep it
                    // hidden afterwards.
                    _showInfoWindow   = false;
                    _allCirclesFlash  = 1f;
                    SpawnGPEffect(_trackedPlayer);
                }
            }
            else if (!_isBerserking && _data.ZerkCharges < 5)
            {
                // 5% proc — only when not already full and not zerking
                if (UnityEngine.Random.value < ChargeChance)
                {
                    _data.ZerkCharges++;
                    // After the increment ZerkCharges is between 1 and 5, so the index is 0 to 4
                    // and flashes the circle just filled. Going from 2 to 3 flashes index 2.
                    _circleFlashTimers[_data.ZerkCharges - 1] = 0.6f;

                    // Reaching a full bar flashes all circles and plays the spawn effect, like the
                    // unlock.
                    if (_data.ZerkCharges >= 5)
                    {
                        _allCirclesFlash = 1f;
                        SpawnGPEffect(_trackedPlayer);
                    }
                }
            }
            // When already full (5/5): no charge proc possible, kills have no extra effect

            _data.Save(_trackedPlayer);
        }

        private void SpawnGPEffect(Player player)
        {
            if (player == null) return;
            // The effect is placed half a unit above the player's position.
            Vector3 spawnPos = player.transform.position + Vector3.up * 0.5f;

            // If there is no scene or no prefab with this name, no effect plays.
            var prefab = ZNetScene.instance?.GetPrefab("fx_GP_Player");
            if (prefab == null) return;

            // Instantiating under an inactive parent keeps the copy inactive in the hierarchy, so
            // none of its components' Awake or OnEnable run before the components below are
            // stripped.
            var holder = new GameObject("_gpHolder");
            holder.SetActive(false);

            // The copy is parented to the inactive holder so it does not become active yet.
            var instance = UnityEngine.Object.Instantiate(prefab, holder.transform);
            instance.transform.position = spawnPos;
            instance.transform.rotation = Quaternion.identity;

            // Passing true also finds components on inactive children. DestroyImmediate removes
            // them now rather than at the end of the frame, before activation.
            foreach (var nv in instance.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(nv);
            foreach (var st in instance.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(st);
            foreach (var sa in instance.GetComponentsInChildren<ZSyncAnimation>(true))
                UnityEngine.Object.DestroyImmediate(sa);

            // The copy is unparented before the holder is destroyed, so it survives as a root
            // object.
            instance.transform.SetParent(null);
            UnityEngine.Object.DestroyImmediate(holder);

            // Activated only after stripping, and scheduled for removal after 5 seconds.
            instance.SetActive(true);
            UnityEngine.Object.Destroy(instance, 5f);
        }
        private static void ShowMsg(string msg)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg);
        }

        // ── Per-frame update ─────────────────────────────────────────────────
        private void Update()
        {
            // Nothing else in the frame runs until a local player is tracked, so the handlers
            // below can use _trackedPlayer without null checks.
            EnsurePlayer();
            if (_trackedPlayer == null) return;

            TryLoadIcon();
            HandleRageDrain();
            HandleKeyInput();
            // The countdown runs after input, so a berserk started this frame is checked against
            // its status effect straight away.
            HandleBerserkCountdown();

            // Drain flash alpha toward 0
            if (_flashAlpha > 0f)
                _flashAlpha = Mathf.Max(0f, _flashAlpha - Time.deltaTime * 3f);

            // Per-circle flashes fall at 2.5 per second. The all-circles flash below falls at 1.8
            // per second, so a value of 1 fades in about 0.56 s.
            for (int i = 0; i < 5; i++)
                if (_circleFlashTimers[i] > 0f)
                    _circleFlashTimers[i] = Mathf.Max(0f, _circleFlashTimers[i] - Time.deltaTime * 2.5f);

            // DrawPostUnlock uses the larger of this and each circle's own timer.
            if (_allCirclesFlash > 0f)
                _allCirclesFlash = Mathf.Max(0f, _allCirclesFlash - Time.deltaTime * 1.8f);

            // Zerk fade-out timer
            if (_zerkFadingOut)
            {
                // Clamped at zero so the flag clears on the first frame the timer runs out.
                _zerkFadeTimer = Mathf.Max(0f, _zerkFadeTimer - Time.deltaTime);
                if (_zerkFadeTimer <= 0f) _zerkFadingOut = false;
            }

            // Decay shake
            if (ShakeMag > 0f) ShakeMag = Mathf.Max(0f, ShakeMag - Time.deltaTime * 5f);
        }

        // ── Icon load (once) ─────────────────────────────────────────────────
        private void TryLoadIcon()
        {
            // Runs at most once per component, after ObjectDB exists.
            if (_iconLoaded) return;
            if (ObjectDB.instance == null) return;

            var prefab = ObjectDB.instance.GetItemPrefab("TrophyBjorn");
            var item   = prefab?.GetComponent<ItemDrop>();
            // The null-conditional chain means a missing prefab, component or empty icon array
            // leaves _iconSprite null. DrawPreUnlock then falls back to the skull glyph.
            if (item?.m_itemData?.m_shared?.m_icons?.Length > 0)
                _iconSprite = item.m_itemData.m_shared.m_icons[0];

            // Set whether or not a sprite was found.
            _iconLoaded = true;
        }

        // ── Passive rage drain ───────────────────────────────────────────────
        private void HandleRageDrain()
        {
            // After unlock, and during a berserk, rage stays where it is.
            if (_data.IsUnlocked || _isBerserking) return; // only pre-unlock
            // Drain waits until CombatTimeout seconds after the last kill.
            if (Time.time - _lastCombatTime < CombatTimeout) return;
            // Rage drains toward the floor that _data reports and is clamped so it never goes
            // below it. Values already at or below the floor are left alone.
            float floor = _data.RageFloor;
            if (_data.RageProgress > floor)
                _data.RageProgress = Mathf.Max(floor, _data.RageProgress - RageDrainRate * Time.deltaTime);
        }

        // ── Q + E input ──────────────────────────────────────────────────────
        private void HandleKeyInput()
        {
            bool qDown = Input.GetKey(KeyCode.Q);
            bool eDown = Input.GetKey(KeyCode.E);

            if (!_data.IsUnlocked)
            {
                // Pre-unlock: hold Q+E for 0.3s to toggle info window
                if (qDown && eDown)
                {
                    // A negative timer means the chord already toggled the window during this
                    // press. Nothing more happens until release resets it to 0, giving one toggle
                    // per press.
                    if (_holdTimer >= 0f)
                    {
                        _holdTimer += Time.deltaTime;
                        if (_holdTimer >= 0.3f)
                        {
                            _showInfoWindow = !_showInfoWindow;
                            // A large negative value blocks further accumulation for the rest of
                            // this press.
                            _holdTimer = -9999f;
                        }
                    }
                }
                else { _holdTimer = 0f; }
                // Before unlock, the chord never reaches the activation path below.
                return;
            }

            // Post-unlock: hold Q+E for 1s to activate Berserkir
            if (_isBerserking || _data.ZerkCharges < 5) { _holdTimer = 0f; return; }

            // Fatigue blocks activation and resets the hold. Holding the chord then shows the
            // message at most once every 3 seconds.
            if (SE_Fatigue.HasFatigue(_trackedPlayer))
            {
                _holdTimer = 0f;
                // The message appears only while both keys are held, not merely while fatigued.
                if (qDown && eDown && Time.time - _lastFatigueMsg > 3f)
                {
                    _lastFatigueMsg = Time.time;
                    MessageHud.instance?.ShowMessage(
                        MessageHud.MessageType.Center,
                        "<color=#888888>You are too exhausted to rage...</color>");
                }
                return;
            }

            if (qDown && eDown)
            {
                _holdTimer += Time.deltaTime;
                // At 60 fps this is about 60 consecutive frames with both keys down. Releasing
                // either key earlier resets progress to zero.
                if (_holdTimer >= HoldThreshold)
                {
                    ActivateBerserk();
                    _holdTimer = 0f;
                }
            }
            else { _holdTimer = 0f; }
        }

        // ── Berserk countdown + circle fade ─────────────────────────────────
        private void HandleBerserkCountdown()
        {
            if (!_isBerserking) return;
            // The countdown and the elapsed time move together, so elapsed stays 60 minus the
            // timer.
            _berserkTimer -= Time.deltaTime;
            _zerkElapsed  += Time.deltaTime;

            // Each circle goes out after 12s: 60/5 = 12s per circle
            // Elapsed 0-12s = 5 circles, 12-24 = 4, 24-36 = 3, 36-48 = 2, 48-60 = 1
            int shouldBeShowing = 5 - Mathf.FloorToInt(_zerkElapsed / 12f);
            // Clamping keeps the count between 0 and 5. At 30 s elapsed, 5 minus FloorToInt(2.5)
            // gives 3 circles; at 60 s the count is 0.
            shouldBeShowing = Mathf.Clamp(shouldBeShowing, 0, 5);

            // The count only ever falls. Each drop flashes the circles still lit and raises
            // OnCircleFaded once.
            if (shouldBeShowing < _zerkCirclesLeft)
            {
                _zerkCirclesLeft = shouldBeShowing;
                // Flash the remaining circles
                for (int i = 0; i < _zerkCirclesLeft; i++)
                    _circleFlashTimers[i] = 0.5f;
                // Subscribers are notified after the flash timers are set.
                OnCircleFaded?.Invoke();
            }

            // End from SE side too (in case of edge cases)
            bool stillHasEffect = _trackedPlayer.GetSEMan().HaveStatusEffect(SE_Berserk.EffectHash);
            // Ends on timeout, or earlier if the status effect is no longer on the player, for
            // instance when it was removed elsewhere.
            if (_berserkTimer <= 0f || !stillHasEffect)
                EndBerserk();
        }

        // ── Berserk activation ───────────────────────────────────────────────
        private void ActivateBerserk()
        {
            _isBerserking     = true;
            // Sixty seconds matches five circles at 12 s each in HandleBerserkCountdown.
            _berserkTimer     = 60f;
            _zerkCirclesLeft  = 5;
            _zerkElapsed      = 0f;
            // Charges are spent and saved at once, so a reload during the berserk shows an empty
            // bar.
            _data.ZerkCharges = 0;
            _data.Save(_trackedPlayer);   // persist so restart shows empty bar

            _flashAlpha      = 0.85f;
            _allCirclesFlash = 1f;

            // The effect is looked up by its hash. If the lookup fails, an error is logged and the
            // HUD still counts down.
            var se = ObjectDB.instance?.GetStatusEffect(SE_Berserk.EffectHash);
            if (se != null)
                _trackedPlayer.GetSEMan().AddStatusEffect(se, true);
            else
                BerserkPlugin.Log.LogError("[Berserkir] SE_Berserk not found in ObjectDB!");
        }

        private void EndBerserk()
        {
            _isBerserking     = false;
            _zerkFadingOut    = true;
            // Starts the 2.2-second fade that Update counts down.
            _zerkFadeTimer    = 2.2f;
            // Removal is only requested if the effect is still present. This path also runs when
            // the effect has already gone.
            if (_trackedPlayer.GetSEMan().HaveStatusEffect(SE_Berserk.EffectHash))
                _trackedPlayer.GetSEMan().RemoveStatusEffect(SE_Berserk.EffectHash);
        }

        // ── Anchor helper ────────────────────────────────────────────────────
        private void ComputeAnchor(float s,
            out float bx, out float by)
        {
            // These fallback values stay in place when Hud or its health panel is unavailable, or
            // when reading the corners throws.
            bx = AnchorX * s;
            by = AnchorY * s;  // fallback

            // Query Hud at runtime for the health bar's exact screen position.
            // Hud.instance.m_healthPanel is vanilla's health RectTransform.
            // Bx = right edge of health bar (not left edge).
            // This ensures our circles sit flush right of the health bar
            // regardless of screen aspect ratio or UI scale settings.
            var hud = Hud.instance;
            // Without the game HUD the fallback anchor is used.
            if (hud == null || hud.m_healthPanel == null) return;
            try
            {
                var corners = new Vector3[4];
                // GetWorldCorners fills the four corners in the order noted below.
                hud.m_healthPanel.GetWorldCorners(corners);

                // corners: [0]=bottom-left, [1]=top-left, [2]=top-right, [3]=bottom-right
                // (0,0) = BOTTOM-LEFT (Y increases upward).
                //   corners[1].y = healthBar TOP edge  (larger Y value)
                //   corners[0].y = healthBar BOTTOM edge (smaller Y value)
                // We anchor X to the right edge (corners[2].x).
                // We anchor Y to the bar's vertical centre, then flip to GUI coords.
                float healthRightX = corners[2].x;
                float barTopY      = corners[1].y;   // larger = higher on screen in Unity coords
                float barBotY      = corners[0].y;   // smaller = lower on screen in Unity coords
                // Worked example at s = 1 on a 1080-pixel screen: right edge 300 and centre Y 100
                // give bx = 372 and by = 1080 - 100 + 54 = 1034.
                float healthCentreY = (barTopY + barBotY) * 0.5f;

                // Add 72px gap so circles start after the health bar ends
                bx = healthRightX + 72f * s;
                // GUI Y is inverted: GUI_Y = Screen.height - Unity_Y
                // 54px below the bar's centre
                by = Screen.height - healthCentreY + 54f * s;
            }
            catch { }
        }

        // ── OnGUI ────────────────────────────────────────────────────────────
        private void OnGUI()
        {
            // OnGUI can run before Update has tracked a player, so nothing is drawn until one
            // exists.
            if (_trackedPlayer == null) return;

            // Rebuild GUIStyle objects when resolution changes — required for correct
            // text size at 4K/UHD. GUIStyle.fontSize is set in GUI pixels and does NOT
            // scale automatically with screen resolution.
            if (!_stylesReady || Screen.height != _lastScreenH)
                InitStyles();

            // The scale factor is 1 at 1080p and 2 at 2160p. Every size and offset below is
            // multiplied by it.
            float s = Screen.height / 1080f;
            ComputeAnchor(s, out float bx, out float by);

            if (!_data.IsUnlocked)
                DrawPreUnlock(bx, by, s);
            else
                DrawPostUnlock(bx, by, s);

            // The window is drawn after the main widgets so it sits on top of them. It only
            // appears before unlock.
            if (_showInfoWindow && !_data.IsUnlocked)
                DrawInfoWindow(bx, by, s);

            // Full-screen flash
            if (_flashAlpha > 0.001f)
            {
                // GUI.color multiplies the texture colour. At trigger time the alpha is 0.85 ×
                // 0.55, about 0.47, and it fades with _flashAlpha.
                GUI.color = new Color(1f, 0.35f, 0.05f, _flashAlpha * 0.55f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _texFlash);
                GUI.color = Color.white;
            }
        }

        private void DrawPreUnlock(float x, float y, float s)
        {
            // Every size is in 1080p pixels times s.
            float sz    = 54f * s;  // match vanilla food icon size
            float keyH  = 18f * s;

            // The icon is centred vertically on the anchor Y.
            float skullY = y - sz * 0.5f;

            // Use BjornTrophy icon if already loaded, otherwise fallback to skull text
            if (_iconSprite != null)
            {
                // Trophy icon — tint bright RED
                GUI.color = new Color(1f, 0.2f, 0.2f, 1f);
                DrawSprite(_iconSprite, new Rect(x, skullY, sz, sz));
                GUI.color = Color.white;
            }
            else
            {
                GUI.Label(new Rect(x, skullY, sz, sz), "<color=#CC2222><size=36>☠</size></color>", _styleCentered);
            }

            // An invisible button over the icon toggles the same flag as the Q+E chord, so
            // clicking works too.
            if (GUI.Button(new Rect(x, skullY, sz, sz), GUIContent.none, GUIStyle.none))
                _showInfoWindow = !_showInfoWindow;

            // The label sits 2 px below the icon and extends 6 px past each side so the text is
            // not clipped.
            GUI.Label(new Rect(x - 6 * s, skullY + sz + 2 * s, sz + 12 * s, keyH), "Q + E", _styleQE);
        }

        private void DrawPostUnlock(float x, float y, float s)
        {
            // At s = 1 the circles are 22 px tall with 4 px gaps.
            float cSize = 22f * s;
            float gap   = 4f * s;
            float total = 5f * cSize + 4f * gap;
            // The column ends at the anchor. At s = 1 the total is 5 × 22 + 4 × 4 = 126, so the
            // bottom edge of the fifth circle lands exactly on y.
            float startY = y - total;

            for (int i = 0; i < 5; i++)
            {
                float circY    = startY + i * (cSize + gap);
                // While berserking, the lit circles count down from the top. Otherwise the first
                // ZerkCharges circles are filled.
                bool  showFill = _isBerserking ? (i < _zerkCirclesLeft) : (i < _data.ZerkCharges);
                // Whichever flash is brighter wins, so a global flash is not dimmed by a weaker
                // per-circle one.
                float flash    = Mathf.Max(_circleFlashTimers[i], _allCirclesFlash);
                DrawCircle(new Rect(x, circY, cSize, cSize), showFill, flash, _isBerserking && showFill);
            }

            // "Q + E" label — only visible when fully charged and not zerking
            if (!_isBerserking && _data.ZerkCharges >= 5)
            {
                float keyH   = 18f * s;
                // At s = 1 the label starts 7 px below the column.
                float keyY   = startY + 5f * (cSize + gap) + 3f * s;
                GUI.Label(new Rect(x - 6 * s, keyY, cSize + 12 * s, keyH), "Q + E", _styleQE);
            }

            // Hold progress bar — only when fully charged (must mirror gate above)
            if (!_isBerserking && _holdTimer > 0f && _data.ZerkCharges >= 5)
            {
                // The fill goes from 0 at the start of the hold to full width at HoldThreshold.
                float holdPct = Mathf.Clamp01(_holdTimer / HoldThreshold);
                // Sits just under the Q + E label, 26 px below the anchor at s = 1.
                float barY    = startY + 5f * (cSize + gap) + 22f * s;
                GUI.color = new Color(0.06f, 0.03f, 0.03f, 0.85f);
                GUI.DrawTexture(new Rect(x, barY, cSize, 4f * s), _texDark);
                GUI.color = new Color(0.75f, 0.07f, 0.1f, 1f);
                GUI.DrawTexture(new Rect(x, barY, cSize * holdPct, 4f * s), _texPink);
                GUI.color = Color.white;
            }
        }

        private void DrawInfoWindow(float anchorX, float anchorY, float s)
        {
            float ww = 470f * s;
            float wh = 360f * s;
            float wx = anchorX;
            // The window opens upward from the anchor with a 70-pixel gap.
            float wy = anchorY - wh - 70f * s;
            // Clamped so the window's top stays at least 4 px inside the screen on short displays.
            wy = Mathf.Max(4f, wy);

            var r = new Rect(wx, wy, ww, wh);
            DrawWoodPanel(r, true);

            float pad = 16f * s;
            float tx  = r.x + pad;
            float ty  = r.y + pad;
            float tw  = ww - pad * 2f;

            // Close button top-right
            if (GUI.Button(new Rect(r.xMax - 28 * s, r.y + 6 * s, 22 * s, 20 * s), "✕", _styleBody))
                _showInfoWindow = false;

            // Title
            GUI.Label(new Rect(tx, ty, tw, 38 * s), "Berserkir", _styleTitle);
            ty += 44 * s;

            // Description
            float descH = 170 * s;
            string desc =
                "Fill rage by killing monsters. Once you kill enough monsters, the bar will fill.\n\n" +
                "Wind down — the bar will fade until the checkpoint mark.\n\n" +
                "Fill all 5 bars to unlock Berserkir mode.\n\n" +
                "Activate by holding <color=#FFD400><b>Q + E</b></color> at the same time.";
            // The body style has richText on, so the colour and bold tags are rendered.
            GUI.Label(new Rect(tx, ty, tw, descH), desc, _styleBody);
            // The rage bar follows the description block, 5 px further down.
            ty += descH + 5 * s;

            // Rage bar
            DrawRageBar(tx, ty, tw, 28 * s, s);
        }

        private void DrawRageBar(float x, float y, float w, float h, float s)
        {
            GUI.color = Color.white;

            // Background
            GUI.DrawTexture(new Rect(x, y, w, h), _texDark);

            // Fill — dark red, drawn before the checkpoint borders
            float fillW = Mathf.Clamp01(_data.RageProgress / 100f) * w;
            // Fills narrower than one pixel are skipped.
            if (fillW >= 1f)
                GUI.DrawTexture(new Rect(x, y, fillW, h), _texPink);

            // 4 checkpoint borders at 20/40/60/80% — always on top of fill
            float borderW = 3f * s;
            for (int i = 1; i <= 4; i++)
            {
                // Dividers sit at each fifth of the width, centred on the mark. With w = 438, the
                // first one is centred at x + 87.6.
                float segX = x + (w / 5f) * i - borderW * 0.5f;
                // Divider i turns gold once RageCheckpoint reaches i. Because the checkpoint never
                // falls, a mark stays gold even after rage drains below it.
                GUI.color = (_data.RageCheckpoint >= i)
                    ? new Color(0.9f, 0.65f, 0.1f, 1f)   // gold — hit
                    : new Color(0.75f, 0.73f, 0.71f, 1f);  // light grey — not reached
                GUI.DrawTexture(new Rect(segX, y, borderW, h), _texBorder);
            }

            // Gold border frame on top
            float bw = 2f * s;
            GUI.color = new Color(0.72f, 0.48f, 0.08f, 1f);
            GUI.DrawTexture(new Rect(x,       y,         w,  bw), _texBorder);
            GUI.DrawTexture(new Rect(x,       y + h - bw, w,  bw), _texBorder);
            GUI.DrawTexture(new Rect(x,       y,         bw, h),  _texBorder);
            GUI.DrawTexture(new Rect(x + w - bw, y,      bw, h),  _texBorder);

            GUI.color = Color.white;
        }

        private void DrawWoodPanel(Rect r, bool border = false)
        {
            // Background — translucent dark (tex is opaque; opacity from GUI.color alpha)
            GUI.color = new Color(0.12f, 0.07f, 0.04f, 0.92f);
            GUI.DrawTexture(r, _texDark);
            GUI.color = Color.white;
            if (!border) return;

            // The border width is a fixed 2 px and is not scaled by s.
            float b = 2f;
            GUI.color = new Color(0.72f, 0.48f, 0.08f, 0.92f);
            GUI.DrawTexture(new Rect(r.x,       r.y,         r.width, b),  _texBorder);
            GUI.DrawTexture(new Rect(r.x,       r.yMax - b,  r.width, b),  _texBorder);
            GUI.DrawTexture(new Rect(r.x,       r.y,         b, r.height), _texBorder);
            GUI.DrawTexture(new Rect(r.xMax - b, r.y,         b, r.height), _texBorder);
            GUI.color = Color.white;
        }

        private void DrawCircle(Rect r, bool filled, float flash = 0f, bool zerkGlow = false)
        {
            // The dark backing is inset 5% on each side so it sits inside the ring.
            float pad = r.width * 0.05f;
            var segRect = new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2);

            // Soft dark backing so circle reads cleanly on any HUD color
            var backColor = new Color(0.04f, 0.02f, 0.02f, 0.28f);
            GUI.color = backColor;
            GUI.DrawTexture(segRect, _texCircleFill);
            GUI.color = Color.white;   // restore immediately

            // Ring (gold)
            var ringColor = filled
                ? new Color(0.72f, 0.48f, 0.08f, 1f)
                : new Color(0.72f, 0.48f, 0.08f, 0.4f);
            GUI.color = ringColor;
            GUI.DrawTexture(r, _texCircleRing);
            GUI.color = Color.white;

            // Fill
            if (filled)
            {
                var fillColor = new Color(0.8f, 0.05f, 0.08f, 1f);
                float innerPad = r.width * 0.18f;
                var inner = new Rect(r.x + innerPad, r.y + innerPad,
                                     r.width - innerPad * 2, r.height - innerPad * 2);
                GUI.color = fillColor;
                GUI.DrawTexture(inner, _texCircleFill);
                GUI.color = Color.white;
                // Outer glow ring
                GUI.color = new Color(1f, 0.4f, 0.1f, 0.55f);
                GUI.DrawTexture(r, _texCircleRing);
                GUI.color = Color.white;
            }

            // Pulsing red glow while zerking (stacks on top of normal filled glow)
            if (zerkGlow)
            {
                // The alpha swings between 0.35 and 0.75. The glow extends 18% of the width beyond
                // each edge.
                float pulse = 0.55f + Mathf.Sin(Time.time * 3.5f) * 0.20f;
                float bigPad = r.width * 0.18f;
                var big = new Rect(r.x - bigPad, r.y - bigPad, r.width + bigPad * 2, r.height + bigPad * 2);
                GUI.color = new Color(1f, 0.2f, 0.05f, pulse);
                GUI.DrawTexture(big, _texCircleWhite);
                GUI.color = Color.white;
            }

            // White flash
            if (flash > 0.01f)
            {
                // The flash gets both brighter and larger as the value rises. At flash 1 on a 22
                // px circle, it spreads 5.5 px past each edge at alpha 0.9.
                float pulse = Mathf.Clamp01(flash) * 0.9f;
                // The offset shrinks with the flash, so the halo collapses onto the circle as it
                // fades.
                float off = r.width * 0.25f * Mathf.Clamp01(flash);
                var flashRect = new Rect(r.x - off, r.y - off,
                                         r.width + off * 2, r.height + off * 2);
                GUI.color = new Color(1f, 0.95f, 0.8f, pulse);
                GUI.DrawTexture(flashRect, _texCircleWhite);
                GUI.color = Color.white;
            }
        }

        private static void DrawSprite(Sprite sprite, Rect rect)
        {
            // Converting the sprite's pixel rectangle to normalised UVs draws only its region of a
            // shared atlas. A 64 px sprite at (128, 0) in a 512 px texture maps to (0.25, 0,
            // 0.125, 0.125).
            var tr = sprite.textureRect;
            var tex = sprite.texture;
            GUI.DrawTextureWithTexCoords(rect, tex,
                new Rect(tr.x / tex.width, tr.y / tex.height,
                         tr.width / tex.width, tr.height / tex.height));
        }

        // ── Style initialisation ─────────────────────────────────────────────
        private void InitStyles()
        {
            // Recording the height here makes OnGUI skip rebuilding until the resolution changes.
            _lastScreenH = Screen.height;
            float s = Screen.height / 1080f;

            _texDark        = MakeSolid(new Color(0.12f, 0.07f, 0.04f, 1f));
            _texPink        = MakeSolid(new Color(0.75f, 0.07f, 0.10f, 1f));
            _texBorder      = MakeSolid(new Color(0.72f, 0.48f, 0.08f, 1f));
            _texSegEmpty    = MakeSolid(new Color(0.72f, 0.70f, 0.68f, 1f));
            _texCircleRing  = MakeCircle(64, false, new Color(0.72f, 0.48f, 0.08f, 0.95f));
            _texCircleFill  = MakeCircle(64, true,  new Color(0.85f, 0.08f, 0.22f, 1f));
            _texCircleWhite = MakeCircle(64, true,  Color.white);
            _texFlash       = MakeSolid(new Color(0.7f, 0.05f, 0.05f, 1f)); // semi-transparent via GUI.color alpha

            // Try to use the game's Norse font; fall back to GUI.skin.font
            Font norse = null;
            // The first loaded font whose name matches either spelling, ignoring case, is used. If
            // none matches, the skin's font is kept.
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f.name.Equals("Norsebold", StringComparison.OrdinalIgnoreCase) ||
                    f.name.Equals("Norse Bold",  StringComparison.OrdinalIgnoreCase))
                { norse = f; break; }

            var gold    = new Color(0.83f, 0.53f, 0.16f);
            var cream   = new Color(0.78f, 0.66f, 0.51f);
            var yellow  = new Color(0.91f, 0.75f, 0.25f);

            // At 2160p, s is 2, giving sizes 48, 34 and 34.
            int titleSz = Mathf.RoundToInt(24f * s);
            int bodySz  = Mathf.RoundToInt(17f * s);
            int keySz   = Mathf.RoundToInt(17f * s);

            _styleTitle = new GUIStyle(GUI.skin.label)
            {
                fontSize  = titleSz,
                fontStyle = FontStyle.Bold,
                richText  = true,
                wordWrap  = false,
                alignment = TextAnchor.MiddleLeft,
                normal    = { textColor = gold }
            };
            if (norse != null) _styleTitle.font = norse;

            _styleBody = new GUIStyle(GUI.skin.label)
            {
                fontSize  = bodySz,
                fontStyle = FontStyle.Normal,
                richText  = true,
                wordWrap  = true,
                alignment = TextAnchor.UpperLeft,
                normal    = { textColor = cream }
            };
            if (norse != null) _styleBody.font = norse;

            _styleCentered = new GUIStyle(GUI.skin.label)
            {
                fontSize  = bodySz,
                fontStyle = FontStyle.Bold,
                richText  = true,
                wordWrap  = false,
                alignment = TextAnchor.MiddleCenter,
                normal    = { textColor = yellow }
            };
            if (norse != null) _styleCentered.font = norse;

            // The key-label style is scaled from 12 px and keeps the skin's font.
            _styleQE = new GUIStyle(GUI.skin.label)
            {
                fontSize  = Mathf.RoundToInt(12f * s),
                fontStyle = FontStyle.Bold,
                richText  = true,
                wordWrap  = false,
                alignment = TextAnchor.MiddleCenter,
                normal    = { textColor = new Color(1f, 0.85f, 0.1f) }
            };

            _stylesReady = true;
        }

        private static Texture2D MakeSolid(Color c)
        {
            // A tiny opaque texture; colour and transparency come from GUI.color when it is drawn.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var pixels = new Color[16];
            for (int i = 0; i < 16; i++) pixels[i] = c;
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private static Texture2D MakeCircle(int size, bool filled, Color c)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float cx = size * 0.5f, cy = size * 0.5f;
            // For size 64 the outer radius is 30.5. The ring variant keeps a 6-pixel band between
            // radii 24.5 and 30.5.
            float outer = cx - 1.5f;
            float inner = outer - 6f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Adding 0.5 measures from each pixel's centre, so the disc is symmetric about
                    // the texture centre.
                    float dx = x - cx + 0.5f, dy = y - cy + 0.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels outside the shape become fully transparent.
                    bool inside = filled ? (dist <= outer) : (dist <= outer && dist >= inner);
                    tex.SetPixel(x, y, inside ? c : Color.clear);
                }
            }
            tex.Apply();
            return tex;
        }
    }
}
