/*
 * Makes a separate model follow a player every LateUpdate by copying the root position and
 * rotation and driving the model's Animator. BoneSync has two modes, chosen once in Init. In demon
 * mode it picks idle, run and attack states from the player's forward_speed and from the public
 * Play*Animation calls. In the other mode it gives the model the player's controller, copies
 * parameters and current states layer by layer, and mirrors hand-held MeshRenderers onto the
 * model's matching hand bones. DemonSync is a smaller variant that picks demon states from the
 * player's current state name, forward_speed and jump; both classes stay idle until Init runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Berserkir
{
    public class BoneSync : MonoBehaviour
    {
        private Transform _playerRoot;
        private Transform _modelRoot;
        private Animator _playerAnimator;
        private Animator _modelAnimator;
        /// <summary>
        /// Set only at the end of Setup; until then LateUpdate returns at once, so the model
        /// neither moves nor animates.
        /// </summary>
        private bool _ready;
        private bool _isDemonMode;
        /// <summary>
        /// Counts down only in non-demon LateUpdate, so the weapon clones are rescanned every
        /// RefreshInterval seconds (0.3 s) instead of every frame.
        /// </summary>
        private float _refreshTimer;
        private const float RefreshInterval = 0.3f;

        /// <summary>
        /// Pairs a player MeshRenderer, which is hidden while it is mirrored, with its copy. It
        /// also holds the same-named hand bone in each hierarchy, which is used to carry the
        /// renderer's offset over to the model.
        /// </summary>
        private struct WeaponClone
        {
            public MeshRenderer OriginalRenderer;
            public GameObject Clone;
            public Transform PlayerHand;
            public Transform ModelHand;
        }
        private List<WeaponClone> _weaponClones = new List<WeaponClone>();

        /// <summary>
        /// Filled in Setup with case-insensitive keys; when several transforms share a name, the
        /// first one in GetComponentsInChildren order wins.
        /// </summary>
        private Dictionary<string, Transform> _modelBones = new Dictionary<string, Transform>();
        private Dictionary<string, Transform> _playerBones = new Dictionary<string, Transform>();

        /// <summary>
        /// Clip names sorted by keyword in Setup; clips that match no keyword are dropped.
        /// </summary>
        private List<string> _demonIdleAnims = new List<string>();
        private List<string> _demonAttackAnims = new List<string>();
        private List<string> _demonMoveAnims = new List<string>();
        /// <summary>
        /// Incremented before use, so the attack cycle runs attack01, attack02, attack00, attack01
        /// and so on.
        /// </summary>
        private int _attackAnimIndex = 0;
        /// <summary>
        /// While _isPlayingAttack is set and Time.time has not passed this value, LateUpdate skips
        /// locomotion so an attack clip is not overridden.
        /// </summary>
        private float _attackAnimEndTime = 0f;
        private bool _isPlayingAttack = false;
        private bool _isCharging = false;
        /// <summary>
        /// Previous locomotion state: clips are restarted only when this changes or when the 2 s
        /// refresh fires.
        /// </summary>
        private bool _wasMoving = false;
        private bool _wasRunning = false;

        public void Init(Transform playerRoot, Transform modelRoot)
        {
            _playerRoot = playerRoot;
            _modelRoot = modelRoot;
            // Demon mode needs both a loaded DemonPrefab and a model root whose name contains
            // "Demon" (case-sensitive).
            _isDemonMode = BerserkPlugin.DemonPrefab != null && modelRoot.name.Contains("Demon");
            StartCoroutine(Setup());
        }

        private IEnumerator Setup()
        {
            // Yielding null resumes on the next frame, so the component lookups below run one
            // frame after Init rather than inside it.
            yield return null;

            // Either root may have been destroyed during the frame that was skipped.
            if (_playerRoot == null || _modelRoot == null) yield break;

            _playerAnimator = _playerRoot.GetComponentInChildren<Animator>();
            _modelAnimator = _modelRoot.GetComponentInChildren<Animator>();

            // Returning here leaves _ready false, so LateUpdate never touches the model.
            if (_playerAnimator == null)
            {
                BerserkPlugin.Log.LogError("[BoneSync] Player animator not found!");
                yield break;
            }

            if (_isDemonMode)
            {
                if (_modelAnimator != null)
                {

                    if (_modelAnimator.runtimeAnimatorController != null)
                    {
                        var clips = _modelAnimator.runtimeAnimatorController.animationClips;

                        foreach (var clip in clips)
                        {
                            // Checks run in order. "IdleCombat00" contains both idle and combat,
                            // so it skips the idle test and lands in the attack list; a clip named
                            // "Walk" goes to the move list.
                            string low = clip.name.ToLower();
                            if (low.Contains("idle") && !low.Contains("combat"))
                                _demonIdleAnims.Add(clip.name);
                            else if (low.Contains("attack") || low.Contains("combat") || low.Contains("slash") || low.Contains("hit"))
                                _demonAttackAnims.Add(clip.name);
                            else if (low.Contains("run") || low.Contains("walk") || low.Contains("move"))
                                _demonMoveAnims.Add(clip.name);
                        }
                    }

                    _modelAnimator.enabled = true;
                    // Root motion is off because LateUpdate overwrites the model root with the
                    // player's pose every frame; AlwaysAnimate keeps the animation running when
                    // the model is not visible.
                    _modelAnimator.applyRootMotion = false;
                    _modelAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    _modelAnimator.speed = 1f;

                    // Idle preference: idlecombat00, then idle00, then PlayDemonAnim's pattern and
                    // list fallbacks.
                    if (!TryPlayAnim("idlecombat00")) {
                        if (!TryPlayAnim("idle00")) {
                        PlayDemonAnim(_demonIdleAnims, "idle");
                        }
                    }
                }
            }
            else
            {
                if (_modelAnimator != null)
                {
                    _modelAnimator.enabled = true;
                    // Sharing the player's controller makes the parameter and state hashes copied
                    // in LateUpdate valid on the model.
                    _modelAnimator.runtimeAnimatorController = _playerAnimator.runtimeAnimatorController;
                    _modelAnimator.applyRootMotion = false;
                }
            }

            // updateWhenOffscreen makes the skinned bounds follow the animated pose every frame,
            // including when off screen.
            var skinnedRenderers = _modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var sr in skinnedRenderers)
                sr.updateWhenOffscreen = true;

            // OrdinalIgnoreCase lets a hand name found on the player match the model's bone when
            // only the letter case differs.
            _playerBones = new Dictionary<string, Transform>(System.StringComparer.OrdinalIgnoreCase);
            var playerTransforms = _playerRoot.GetComponentsInChildren<Transform>(true);
            foreach (var t in playerTransforms)
                if (!_playerBones.ContainsKey(t.name)) _playerBones[t.name] = t;

            _modelBones = new Dictionary<string, Transform>(System.StringComparer.OrdinalIgnoreCase);
            var modelTransforms = _modelRoot.GetComponentsInChildren<Transform>(true);
            foreach (var t in modelTransforms)
                if (!_modelBones.ContainsKey(t.name)) _modelBones[t.name] = t;

            // Weapon mirroring exists only in non-demon mode; the demon model's hands are never
            // fitted with clones.
            if (!_isDemonMode)
            {
                RefreshWeaponClones();
            }

            _ready = true;
        }
        /// <summary>
        /// Tries pattern+"00", pattern+"01", the bare pattern, then each collected clip name, and
        /// stops at the first state that exists. With "idle" the order is idle00, idle01, idle. If
        /// none exists, nothing changes.
        /// </summary>
        private void PlayDemonAnim(List<string> anims, string fallbackPattern)
        {
            if (_modelAnimator == null) return;

            if (TryPlayAnim(fallbackPattern + "00")) return;
            if (TryPlayAnim(fallbackPattern + "01")) return;
            if (TryPlayAnim(fallbackPattern)) return;

            foreach (var anim in anims)
                if (TryPlayAnim(anim)) return;
        }

        /// <summary>
        /// Looks in layer 0 for the hash of the name as given, then for the hash of "Base Layer."
        /// plus the name. Found states get a 0.15 s fixed-time cross-fade, or a hard restart at
        /// time 0 when useBlend is false. Returning false lets callers chain fallbacks.
        /// </summary>
        private bool TryPlayAnim(string animName, bool useBlend = true)
        {
            if (_modelAnimator == null) return false;

            int hash = Animator.StringToHash(animName);
            if (_modelAnimator.HasState(0, hash))
            {
                if (useBlend)
                {
                    _modelAnimator.CrossFadeInFixedTime(hash, 0.15f);
                }
                else
                {
                    _modelAnimator.Play(hash, 0, 0f);
                }
                return true;
            }

            int fullPathHash = Animator.StringToHash("Base Layer." + animName);
            if (_modelAnimator.HasState(0, fullPathHash))
            {
                if (useBlend)
                {
                    _modelAnimator.CrossFadeInFixedTime(fullPathHash, 0.15f);
                }
                else
                {
                    _modelAnimator.Play(fullPathHash, 0, 0f);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Demon mode only. The lock lasts 0.7 / speedMult seconds, so speedMult 2 gives 0.35 s at
        /// animator speed 2. A speedMult of 0 gives an infinite end time, so the lock lasts until
        /// StopChargeAnimation clears it.
        /// </summary>
        public void PlayAttackAnimation(float speedMult = 1f)
        {
            if (_modelAnimator == null || !_isDemonMode) return;

            _isPlayingAttack = true;
            _attackAnimEndTime = Time.time + 0.7f / speedMult;

            _modelAnimator.speed = speedMult;

            string[] attackAnims = { "attack00", "attack01", "attack02" };
            _attackAnimIndex = (_attackAnimIndex + 1) % attackAnims.Length;

            // If the rotated choice is missing, the loop plays the first attack state that exists,
            // in list order.
            if (TryPlayAnim(attackAnims[_attackAnimIndex])) return;

            foreach (var anim in attackAnims)
                if (TryPlayAnim(anim)) return;
        }

        /// <summary>
        /// Holds a fixed 1.2 s lock and prefers attack02. Animator speed is left as it was, and
        /// LateUpdate resets it to 1 when the lock expires.
        /// </summary>
        public void PlaySlamAnimation()
        {
            if (_modelAnimator == null || !_isDemonMode) return;

            _isPlayingAttack = true;
            _attackAnimEndTime = Time.time + 1.2f;

            if (TryPlayAnim("attack02")) return;
            if (TryPlayAnim("attack01")) return;
            if (TryPlayAnim("attack00")) return;
        }

        /// <summary>
        /// Restarts attack01, or else attack00, at 0.1 speed to hold a slow wind-up pose. The 30 s
        /// lock blocks locomotion until StopChargeAnimation runs or the time passes. If neither
        /// state exists, the lock is still set.
        /// </summary>
        public void PlayChargeAnimation()
        {
            if (_modelAnimator == null || !_isDemonMode) return;

            _isPlayingAttack = true;
            _attackAnimEndTime = Time.time + 30f;
            _isCharging = true;

            int hash = Animator.StringToHash("attack01");
            if (_modelAnimator.HasState(0, hash))
            {
                _modelAnimator.Play(hash, 0, 0f);
                _modelAnimator.speed = 0.1f;
            }
            else
            {
                hash = Animator.StringToHash("attack00");
                if (_modelAnimator.HasState(0, hash))
                {
                    _modelAnimator.Play(hash, 0, 0f);
                    _modelAnimator.speed = 0.1f;
                }
            }
        }

        /// <summary>
        /// Clears the lock and restores normal speed; the next LateUpdate resumes locomotion with
        /// whatever state _wasMoving holds.
        /// </summary>
        public void StopChargeAnimation()
        {
            _isPlayingAttack = false;
            _attackAnimEndTime = 0f;
            _isCharging = false;
            if (_modelAnimator != null)
            {
                _modelAnimator.speed = 1f;
            }
        }

        /// <summary>
        /// Starts at the parent, not at t itself, and checks at most 10 ancestors. It returns the
        /// nearest name containing "righthand" or "lefthand" in its original case, which is then
        /// used as a key in both bone maps.
        /// </summary>
        private string FindHandNameInParents(Transform t)
        {
            Transform check = t.parent;
            for (int i = 0; i < 10 && check != null; i++)
            {
                string name = check.name.ToLowerInvariant();
                if (name.Contains("righthand") || name.Contains("lefthand"))
                    return check.name;
                check = check.parent;
            }
            return null;
        }

        private void RefreshWeaponClones()
        {
            if (_playerRoot == null || _modelRoot == null) return;

            // Walks backwards so RemoveAt does not skip entries. A destroyed or inactive original
            // gets its renderer re-enabled and its clone destroyed; if the original becomes active
            // again, the scan below clones it anew.
            for (int i = _weaponClones.Count - 1; i >= 0; i--)
            {
                var wc = _weaponClones[i];
                if (wc.OriginalRenderer == null || !wc.OriginalRenderer.gameObject.activeInHierarchy)
                {
                    if (wc.OriginalRenderer != null) wc.OriginalRenderer.enabled = true;
                    if (wc.Clone != null) Destroy(wc.Clone);
                    _weaponClones.RemoveAt(i);
                }
            }

            MeshRenderer[] renderers = _playerRoot.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var r in renderers)
            {
                // Inactive renderers are skipped here and would be pruned by the loop above
                // anyway.
                if (!r.gameObject.activeInHierarchy) continue;

                bool already = false;
                foreach (var wc in _weaponClones)
                    if (wc.OriginalRenderer == r) { already = true; break; }
                if (already) continue;

                string handName = FindHandNameInParents(r.transform);
                if (handName == null) continue;

                Transform modelHand;
                // Both hierarchies need a transform with the hand's name, or the renderer stays
                // visible on the player and is not mirrored.
                if (!_modelBones.TryGetValue(handName, out modelHand)) continue;

                Transform playerHand;
                if (!_playerBones.TryGetValue(handName, out playerHand)) continue;

                // The clone has no parent; LateUpdate places it in world space every frame. Mesh
                // and materials are assigned as shared assets.
                var clone = new GameObject("WeaponClone_" + r.name);
                var cf = clone.AddComponent<MeshFilter>();
                var cr = clone.AddComponent<MeshRenderer>();

                var orig = r.GetComponent<MeshFilter>();
                if (orig != null) cf.sharedMesh = orig.sharedMesh;
                cr.sharedMaterials = r.sharedMaterials;

                _weaponClones.Add(new WeaponClone
                {
                    OriginalRenderer = r,
                    Clone = clone,
                    PlayerHand = playerHand,
                    ModelHand = modelHand
                });

                // Only the renderer is disabled; its GameObject stays active, so it still passes
                // the activeInHierarchy checks and stays mirrored.
                r.enabled = false;
            }
        }

        /// <summary>
        /// Demon-mode timer: every 2 s the current locomotion clip is triggered again even when
        /// movement has not changed.
        /// </summary>
        private float _animRefreshTimer = 0f;

        private void LateUpdate()
        {
            if (!_ready || _playerRoot == null || _modelRoot == null) return;

            // Runs in LateUpdate, so the model takes the player's root pose as it stands at the
            // end of the frame.
            _modelRoot.position = _playerRoot.position;
            _modelRoot.rotation = _playerRoot.rotation;

            if (_isDemonMode)
            {
                if (_isPlayingAttack)
                {
                    // Once the lock expires, speed returns to 1 and locomotion runs in the same
                    // frame; before that, the method returns and leaves the attack clip alone.
                    if (Time.time > _attackAnimEndTime)
                    {
                        _isPlayingAttack = false;
                        if (_modelAnimator != null)
                        {
                            _modelAnimator.speed = 1f;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                if (_playerAnimator != null && !_isPlayingAttack)
                {
                    float playerSpeed = 0f;
                    // Any exception leaves the speed at 0, which reads as standing still.
                    try { playerSpeed = _playerAnimator.GetFloat("forward_speed"); } catch { }

                    // Thresholds are on the absolute speed. With 2, the model is moving but not
                    // running; with 4, it is running; with 0.05, it is idle. Both moving cases
                    // play run00.
                    bool isMoving = Mathf.Abs(playerSpeed) > 0.1f;
                    bool isRunning = Mathf.Abs(playerSpeed) > 3f;

                    _animRefreshTimer -= Time.deltaTime;
                    bool refresh = _animRefreshTimer <= 0f;
                    if (refresh) _animRefreshTimer = 2f; 

                    if (isRunning && (!_wasRunning || refresh))
                    {
                        TryPlayAnim("run00");
                        _wasMoving = true;
                        _wasRunning = true;
                    }
                    else if ((isMoving && !isRunning && (!_wasMoving || refresh)))
                    {
                        TryPlayAnim("run00");
                        _wasMoving = true;
                        _wasRunning = false;
                    }
                    else if (!isMoving && (_wasMoving || refresh))
                    {
                        if (!TryPlayAnim("idlecombat00"))
                            TryPlayAnim("idle00");
                        _wasMoving = false;
                        _wasRunning = false;
                    }
                }
            }
            else
            {
                if (_playerAnimator == null || _modelAnimator == null) return;

                // Float, Int and Bool parameters are copied by hash; other types, such as
                // triggers, fall through the switch. A failed copy is swallowed per parameter.
                foreach (var param in _playerAnimator.parameters)
                {
                    try
                    {
                        switch (param.type)
                        {
                            case AnimatorControllerParameterType.Float:
                                _modelAnimator.SetFloat(param.nameHash, _playerAnimator.GetFloat(param.nameHash));
                                break;
                            case AnimatorControllerParameterType.Int:
                                _modelAnimator.SetInteger(param.nameHash, _playerAnimator.GetInteger(param.nameHash));
                                break;
                            case AnimatorControllerParameterType.Bool:
                                _modelAnimator.SetBool(param.nameHash, _playerAnimator.GetBool(param.nameHash));
                                break;
                        }
                    }
                    catch { }
                }

                // Forcing each layer to the player's current state at its normalized time keeps
                // the model's pose in step frame by frame. Transitions in progress on the player
                // are not copied.
                for (int i = 0; i < _playerAnimator.layerCount; i++)
                {
                    var state = _playerAnimator.GetCurrentAnimatorStateInfo(i);
                    _modelAnimator.Play(state.fullPathHash, i, state.normalizedTime);
                }
                _modelAnimator.speed = _playerAnimator.speed;

                _refreshTimer -= Time.deltaTime;
                if (_refreshTimer <= 0f)
                {
                    _refreshTimer = RefreshInterval;
                    RefreshWeaponClones();
                }

                foreach (var wc in _weaponClones)
                {
                    if (wc.Clone == null || wc.OriginalRenderer == null) continue;
                    if (wc.PlayerHand == null || wc.ModelHand == null) continue;

                    // The offset of the renderer from the player hand is moved into the hand's
                    // local space and then re-applied from the model hand. A weapon 0.1 along the
                    // player hand's local forward ends up 0.1 along the model hand's local
                    // forward.
                    Vector3 localPos = wc.OriginalRenderer.transform.position - wc.PlayerHand.position;
                    localPos = Quaternion.Inverse(wc.PlayerHand.rotation) * localPos;
                    Quaternion localRot = Quaternion.Inverse(wc.PlayerHand.rotation) * wc.OriginalRenderer.transform.rotation;

                    wc.Clone.transform.position = wc.ModelHand.position + wc.ModelHand.rotation * localPos;
                    wc.Clone.transform.rotation = wc.ModelHand.rotation * localRot;
                    // The clone has no parent, so its localScale is its world scale; copying
                    // lossyScale matches the original's size.
                    wc.Clone.transform.localScale = wc.OriginalRenderer.transform.lossyScale;
                }
            }
        }

        /// <summary>
        /// Re-enables every hidden player renderer and removes the clones, so the player's held
        /// items show again once this component is gone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var wc in _weaponClones)
            {
                if (wc.OriginalRenderer != null) wc.OriginalRenderer.enabled = true;
                if (wc.Clone != null) Destroy(wc.Clone);
            }
            _weaponClones.Clear();
        }
    }

    /// <summary>
    /// Unlike BoneSync, Init marks it ready at once, with no one-frame delay, and starts the "Idle"
    /// state by name.
    /// </summary>
    public class DemonSync : MonoBehaviour
    {
        private Transform _playerRoot;
        private Transform _demonRoot;
        private Animator _playerAnimator;
        private Animator _demonAnimator;
        private bool _ready;
        private bool _wasAttacking;
        /// <summary>
        /// Incremented before use, so the first attack plays Attack2, then Attack3, then Attack1.
        /// </summary>
        private int _attackCombo;

        public void Init(Transform playerRoot, Transform demonRoot)
        {
            _playerRoot = playerRoot;
            _demonRoot = demonRoot;
            // If the player has no Animator, LateUpdate still copies position and rotation but
            // skips the animation sync.
            _playerAnimator = playerRoot.GetComponentInChildren<Animator>();
            _demonAnimator = demonRoot.GetComponentInChildren<Animator>();

            if (_demonAnimator != null)
            {
                _demonAnimator.enabled = true;
                _demonAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _demonAnimator.Play("Idle", 0, 0f);
            }

            _ready = true;
        }

        private void LateUpdate()
        {
            if (!_ready || _playerRoot == null || _demonRoot == null) return;

            _demonRoot.position = _playerRoot.position;
            _demonRoot.rotation = _playerRoot.rotation;

            if (_playerAnimator != null && _demonAnimator != null)
            {
                SyncAnimationState();
            }
        }

        private void SyncAnimationState()
        {
            if (_playerAnimator == null || _demonAnimator == null) return;

            var currentInfo = _playerAnimator.GetCurrentAnimatorStateInfo(0);

            // Layer 0 only: a state counts as an attack if it has the "attack" tag or one of these
            // exact names.
            bool isAttacking = currentInfo.IsTag("attack") || 
                               currentInfo.IsName("Attack1") || 
                               currentInfo.IsName("Attack2") || 
                               currentInfo.IsName("Attack3") ||
                               currentInfo.IsName("swing_axe0") ||
                               currentInfo.IsName("swing_axe1") ||
                               currentInfo.IsName("swing_axe2") ||
                               currentInfo.IsName("swing_pickaxe") ||
                               currentInfo.IsName("swing_sledge") ||
                               currentInfo.IsName("swing_longsword0") ||
                               currentInfo.IsName("swing_longsword1") ||
                               currentInfo.IsName("swing_longsword2") ||
                               currentInfo.IsName("atgeir_attack0") ||
                               currentInfo.IsName("atgeir_attack1") ||
                               currentInfo.IsName("atgeir_attack2") ||
                               currentInfo.IsName("battleaxe_attack0") ||
                               currentInfo.IsName("battleaxe_attack1") ||
                               currentInfo.IsName("battleaxe_attack2") ||
                               currentInfo.IsName("knife_stab0") ||
                               currentInfo.IsName("knife_stab1") ||
                               currentInfo.IsName("knife_stab2") ||
                               currentInfo.IsName("mace_attack0") ||
                               currentInfo.IsName("mace_attack1") ||
                               currentInfo.IsName("mace_attack2") ||
                               currentInfo.IsName("spear_poke") ||
                               currentInfo.IsName("sword_attack0") ||
                               currentInfo.IsName("sword_attack1") ||
                               currentInfo.IsName("sword_attack2") ||
                               currentInfo.IsName("unarmed0") ||
                               currentInfo.IsName("unarmed1") ||
                               currentInfo.IsName("unarmed2");

            float forwardSpeed = 0f;
            try { forwardSpeed = _playerAnimator.GetFloat("forward_speed"); } catch { }
            // Only forward speed above 0.5 counts, so backward movement plays idle here, unlike
            // BoneSync's absolute-value test.
            bool isMoving = forwardSpeed > 0.5f;

            bool isJumping = false;
            // A jump counts only out of water; an exception from either lookup leaves it false.
            try { isJumping = !_playerAnimator.GetBool("inWater") && _playerAnimator.GetBool("jump"); } catch { }

            // An attack fires only on the frame it begins. While the same attack continues, only
            // the jump branch can change the demon's state.
            if (isAttacking && !_wasAttacking)
            {
                _attackCombo = (_attackCombo + 1) % 3;
                string attackName = _attackCombo == 0 ? "Attack1" : _attackCombo == 1 ? "Attack2" : "Attack3";

                TryPlayAnimation(attackName, "Attack", "attack", "Punch", "Slash", "Hit");
            }
            else if (isJumping)
            {
                TryPlayAnimation("Jump", "jump", "Jumping");
            }
            else if (isMoving && !isAttacking)
            {
                TryPlayAnimation("Run", "run", "Running", "Walk", "walk");
            }
            else if (!isAttacking && !isMoving && !isJumping)
            {
                TryPlayAnimation("Idle", "idle", "Breathing Idle");
            }

            _wasAttacking = isAttacking;
        }

        /// <summary>
        /// Names are tried in order, and the first that HasAnimation accepts is chosen even if no
        /// cross-fade follows. A 0.1 s cross-fade starts only when the demon is neither in nor
        /// moving into that state, so calling this every frame does not restart the clip.
        /// </summary>
        private void TryPlayAnimation(params string[] names)
        {
            if (_demonAnimator == null) return;

            foreach (var name in names)
            {
                if (HasAnimation(name))
                {
                    if (!_demonAnimator.GetCurrentAnimatorStateInfo(0).IsName(name) &&
                        !_demonAnimator.GetNextAnimatorStateInfo(0).IsName(name))
                    {
                        _demonAnimator.CrossFade(name, 0.1f);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Matches a clip whose name is equal, or that contains the name ignoring case. "Idle"
        /// matches a clip called "Breathing Idle", so the first candidate usually wins. Returns
        /// false when there is no controller.
        /// </summary>
        private bool HasAnimation(string name)
        {
            if (_demonAnimator == null || _demonAnimator.runtimeAnimatorController == null) return false;

            foreach (var clip in _demonAnimator.runtimeAnimatorController.animationClips)
            {
                if (clip.name == name || clip.name.ToLower().Contains(name.ToLower()))
                    return true;
            }
            return false;
        }
    }
}
