/*
 * Turns a character into a scaled-up, glowing, burning berserker for a fixed time. It also gives
 * bonus move and attack speed, fire immunity and area blasts. Setup swaps the body's renderers for
 * an unparented clone of a demon or skeleton prefab and spawns fire, lights and VFX.
 * UpdateStatusEffect then keeps the scale, glow, flicker, attack speed and burn loop running each
 * frame. For the local player, Setup subscribes to BerserkHUD circle fades, and each fade fires a
 * ground blast. Stop undoes every change in reverse through the tracked lists and GameObject
 * fields, releases a final blast if circles remain, and applies fatigue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Berserkir;

namespace Berserkir
{
    /// <summary>
    /// Status effect registered once in ObjectDB by Register and later applied by hash
    /// (EffectHash); instance state lives per applied copy, so each affected character tracks its
    /// own renderers, clones and bonuses.
    /// </summary>
    public class SE_Berserk : StatusEffect
    {
        /// <summary>
        /// Used both as the ScriptableObject name that Register checks for duplicates and as the
        /// source of EffectHash, so changing it changes the lookup hash.
        /// </summary>
        public const  string EffectName = "Berserkir";
        /// <summary>
        /// Lifetime in seconds, written both in Register and again in Setup.
        /// </summary>
        private const float  TTL          = 60f;
        /// <summary>
        /// Multiplied by the base speed in ModifySpeed, so 1 adds the full base speed again: a base
        /// of 5 becomes 10.
        /// </summary>
        private const float  SpeedBonus   = 1f;
        /// <summary>
        /// Factor on the character's original X scale; 1.18 turns a scale of 1 into 1.18 on every
        /// axis.
        /// </summary>
        private const float  ScaleBonus   = 1.18f;

        /// <summary>
        /// GameObjects behind the light components, kept so Stop can destroy them through Kill.
        /// </summary>
        private UnityEngine.GameObject _eyeLGO;
        private UnityEngine.GameObject _eyeRGO;
        private UnityEngine.GameObject _bodyLightGO;
        /// <summary>
        /// Running damage total that drives the attack speed bonus; it decays at 75 per second once
        /// idle, so 500 drains in about 6.7 seconds.
        /// </summary>
        private float _totalDamageDealt = 0f;
        /// <summary>
        /// Bonus added on top of 1.25 in GetAttackSpeedMultiplier; kept in the range 0 to 1 by
        /// OnDealtDamage and UpdateAttackSpeedDecay.
        /// </summary>
        private float _currentAttackSpeedBonus = 0f;
        private const float BaseAttackSpeedBonus = 0.25f;
        private const float MaxDamageAttackSpeedBonus = 1.0f;
        /// <summary>
        /// Time.time of the last damage report; decay only starts once 1.5 seconds have passed
        /// since this.
        /// </summary>
        private float _lastAttackTime = 0f;
        /// <summary>
        /// Damage total at which the bonus reaches its cap: 250 damage gives half the bonus, 600 is
        /// clamped to the full bonus.
        /// </summary>
        private const float DamageForMaxBonus = 500f;
        /// <summary>
        /// Bonus lost per idle second; the full bonus of 1 drains in about 6.7 seconds, matching
        /// the damage total's drain.
        /// </summary>
        private const float AttackSpeedDecayRate = 0.15f;

        // Scale
        private float _originalScale;
        /// <summary>
        /// Guards both the per-frame scale reassertion and the restore in Stop, so the scale is
        /// only restored if ApplyScale ran.
        /// </summary>
        private bool  _scaleApplied;

        // Cloned mesh
        private readonly List<UnityEngine.GameObject>       _transplanted = new();
        /// <summary>
        /// Skinned renderers this effect turned off; only ones that were enabled are recorded, so
        /// Stop re-enables exactly those.
        /// </summary>
        private readonly List<UnityEngine.SkinnedMeshRenderer> _hiddenSkin = new();
        /// <summary>
        /// One property block shared by the clone setup and the per-frame pulse; the pulse
        /// overwrites the demon or skeleton colour chosen in TransplantSkeletonMesh.
        /// </summary>
        private UnityEngine.MaterialPropertyBlock           _mpb = new();

        // Lights
        private UnityEngine.Light _eyeL, _eyeR, _bodyLight;

        // Particles
        private UnityEngine.GameObject _fire, _skelBurn;
        /// <summary>
        /// Destroyed in Stop through its GameObject when set.
        /// </summary>
        private BerserkSwirl           _swirl;

        // Fire nova on circle fade
        private const float NovaRadius = 3f;
        private const float NovaDamage = 15f;
        private const float DemonClawDamage = 50f;
        /// <summary>
        /// Counts the HUD circles left; OnCircleFaded decrements it, and Stop uses it to decide
        /// whether a final blast is still owed.
        /// </summary>
        private int _lastCircleCount = 5;

        // Burning skeleton VFX
        private float _burnSpawnTimer = 0f;
        /// <summary>
        /// Every burn VFX spawned, so Stop can destroy any still alive before their own 2 second
        /// timer runs out.
        /// </summary>
        private readonly List<UnityEngine.GameObject> _burnEffects = new();

        // Track renderers we disable so we can restore on exit
        private readonly List<UnityEngine.Renderer> _hiddenRenderers = new();
        /// <summary>
        /// Countdown that limits the weapon-hiding scan to once per 0.2 seconds.
        /// </summary>
        private float _weaponHideTimer = 0f;
        /// <summary>
        /// Set by TransplantSkeletonMesh depending on whether the custom demon prefab exists; it
        /// switches weapon hiding on and the attack speed change off.
        /// </summary>
        private bool _usingDemonMode = false;

        // -- Setup -----------------------------------------------------------

        public override void Setup(Character character)
        {
            // The base setup runs first so m_character is set before the helpers below use it.
            base.Setup(character);
            // TTL and name are set again here so each copy uses these values even when it was not
            // made through Register.
            m_ttl  = TTL;
            m_name = EffectName;
            // Matches the five HUD circles; each fade decrements this count.
            _lastCircleCount = 5; // start with full circles

            // The spawn order matters: HidePlayerSkin runs before TransplantSkeletonMesh, so the
            // clone's renderers are never among the ones hidden, and the skeleton burn needs the
            // clone to exist.
            PlayClip2D(BerserkPlugin.ClipActivate, 1f);
            ApplyScale(character);
            HidePlayerSkin(character);
            TransplantSkeletonMesh(character);
            SpawnSkeletonBurn();
            SpawnFire(character);
            SpawnEyes(character);
            SpawnBodyLight(character);
            SpawnParticleScatter(character);

            // Fire nova when each circle fades
            if (character == Player.m_localPlayer)
                BerserkHUD.OnCircleFaded += OnCircleFaded;

            // Only the local player's copy turns on the view effect and announces itself; remote
            // copies of the effect skip all of this.
            if (character == Player.m_localPlayer)
            {
                PredatorView.Enable();
                
                // Broadcast to all players
                Player playerChar = character as Player;
                if (playerChar != null)
                {
                    string playerName = playerChar.GetPlayerName();
                    // The same coloured text goes to the centre HUD and to a shout in chat, so
                    // nearby players see it too.
                    string msg = $"<color=#FF4400>{playerName}</color> <color=#FF8800>has entered Berserkir state!</color>";
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg);
                    if (Chat.instance != null)
                    {
                        Chat.instance.SendText(Talker.Type.Shout, msg);
                    }
                }
            }
        }

        /// <summary>Burst of particles at the character's center</summary>
        private void SpawnParticleScatter(Character c)
        {
            // One metre above the feet, around chest height.
            Vector3 center = c.transform.position + Vector3.up * 1.0f;
            SpawnVfx("sfx_offering", center); // burst at start
        }

        /// <summary>
        /// Three rings of fire particles fired outward in quick steps: 6 at 60° spacing, then 8 at
        /// 45° offset by 22°, then 10 at 36°. The upward part of each direction grows from 0.2 to
        /// 0.5 and the speed from 20 to 30, and a guardstone flash ends the burst.
        /// </summary>
        private System.Collections.IEnumerator ScatterParticlesCoroutine(Vector3 center)
        {
            // Inner ring - fast moving
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 60f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0.3f, Mathf.Sin(angle));
                SpawnScatterParticle(center, dir, 20f);
            }
            
            // 30 ms between rings so they read as separate waves.
            yield return new WaitForSeconds(0.03f);
            
            // Middle ring
            for (int i = 0; i < 8; i++)
            {
                float angle = (i * 45f + 22f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0.5f, Mathf.Sin(angle));
                SpawnScatterParticle(center, dir, 25f);
            }
            
            yield return new WaitForSeconds(0.03f);
            
            // Outer burst
            for (int i = 0; i < 10; i++)
            {
                float angle = i * 36f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0.2f, Mathf.Sin(angle));
                SpawnScatterParticle(center, dir, 30f);
            }

            yield return new WaitForSeconds(0.05f);
            SpawnVfx("fx_guardstone_activate", center);
        }

        /// <summary>
        /// Spawns one short-lived fire puff just off the origin and gives it a mover along the
        /// given direction.
        /// </summary>
        private void SpawnScatterParticle(Vector3 origin, Vector3 direction, float speed)
        {
            // Returns with nothing spawned when the scene or prefab is missing.
            GameObject vfx = ZNetScene.instance?.GetPrefab("vfx_FireAddFuel");
            if (vfx == null) return;
            
            // The prefab is instantiated under an inactive holder so its components do not wake up
            // before the network ones are removed; Unity calls no Awake on inactive objects.
            GameObject tmpHolder = new GameObject("_scatterHolder");
            tmpHolder.SetActive(false);
            
            // Starts half a metre out along the direction so the puff does not appear inside the
            // body.
            Vector3 spawnPos = origin + direction.normalized * 0.5f;
            GameObject effect = Object.Instantiate(vfx, tmpHolder.transform);
            effect.transform.position = spawnPos;
            
            // DestroyImmediate removes the network components before the object becomes active, so
            // it stays a purely local effect.
            foreach (var v in effect.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(v);
            foreach (var z in effect.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(z);
            
            effect.transform.SetParent(null);
            Object.DestroyImmediate(tmpHolder);
            effect.SetActive(true);
            
            // Add scatter mover
            var mover = effect.AddComponent<ParticleScatterMover>();
            // The direction is normalized here so the speed argument alone sets how fast it flies.
            mover.Initialize(direction.normalized, speed);
            
            // Destroyed after 0.4 seconds, so the mover only runs briefly.
            Object.Destroy(effect, 0.4f);
        }

        // -- Fire nova on circle fade ----------------------------------------

        private void OnCircleFaded()
        {
            // The HUD event can fire after the character is gone, so there is no count change or
            // blast without one.
            if (m_character == null) return;
            _lastCircleCount--;
            ReleaseFireNova(m_character);
        }

        private void ReleaseFireNova(Character c)
        {
            // 0.3 m above the feet, so distances to enemy positions are measured near the ground.
            Vector3 center = c.transform.position + Vector3.up * 0.3f;
            SpawnVfx("vfx_sledge_hit", center);
            if (BerserkPlugin.ClipPulse != null)
            {
                // Played at 0.32 volume; skipped when the clip failed to load.
                PlayClip2D(BerserkPlugin.ClipPulse, 0.32f);
            }
            // Deal damage to nearby enemies (non-allies)
            DealGroundBlast(c, center);

            // Screen shake from burst
            BerserkHUD.TriggerShake(0.2f);
        }

        /// <summary>
        /// Fire nova of 50 base in a 5 m radius: 25 fire, 15 slash and 10 spirit per target, plus
        /// the Burning status.
        /// </summary>
        private void DealNovaDamage(Character attacker, Vector3 pos)
        {
            DealAreaDamage(attacker, pos, 5f, DemonClawDamage, applyBurn: true, isFireNova: true);
        }

        /// <summary>
        /// Ground blast of 2 base in a 6 m radius: 1.6 blunt and 0.4 slash. The knockback is 8 and
        /// the stagger multiplier is 10, which is at least 5, so DealAreaDamage also calls Stagger.
        /// </summary>
        private void DealGroundBlast(Character attacker, Vector3 pos)
        {
            DealAreaDamage(attacker, pos, 6f, 2f, applyBurn: false, isFireNova: false,
                          knockback: 8f, staggerMult: 10f); // High stagger - knockdown
        }

        /// <summary>
        /// Hits every living, untamed non-player within radius of pos, except the attacker, with an
        /// undodgeable, unblockable hit. The damage split and extra effects depend on the flags.
        /// </summary>
        private void DealAreaDamage(Character attacker, Vector3 pos, float radius, float baseDamage,
                                    bool applyBurn, bool isFireNova, float knockback = 5f, float staggerMult = 1f)
        {
            // GetAllCharacters is not assumed to be free of duplicates; the set makes sure each
            // target is hit at most once per blast.
            var damaged = new HashSet<Character>();
            
            foreach (var target in Character.GetAllCharacters())
            {
                if (target == null || target == attacker) continue;
                if (target.IsDead()) continue;
                if (target.IsPlayer()) continue; // Don't damage players
                
                // Skip tamed creatures
                if (target.IsTamed()) continue;
                
                // Measured from the target's transform position, not its centre point, so tall
                // creatures count by where they stand.
                float dist = Vector3.Distance(target.transform.position, pos);
                if (dist > radius) continue;
                if (damaged.Contains(target)) continue;
                damaged.Add(target);
                
                var hit = new HitData();
                if (isFireNova)
                {
                    // Fire nova split is 50/30/20 percent of the base damage across fire, slash
                    // and spirit.
                    hit.m_damage.m_fire = baseDamage * 0.5f;
                    hit.m_damage.m_slash = baseDamage * 0.3f;
                    hit.m_damage.m_spirit = baseDamage * 0.2f;
                }
                else
                {
                    // Ground split is 80/20 percent blunt and slash.
                    hit.m_damage.m_blunt = baseDamage * 0.8f;
                    hit.m_damage.m_slash = baseDamage * 0.2f;
                }
                
                // Set attacker to the player
                hit.m_point    = target.GetCenterPoint();
                // Points away from the blast centre, so the push force throws targets outward.
                hit.m_dir      = (target.transform.position - pos).normalized;
                // Credits the damage to the attacker's network id.
                hit.m_attacker = attacker.GetZDOID();
                hit.m_pushForce = knockback;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.m_staggerMultiplier = staggerMult; // Flinch effect
                
                target.Damage(hit);
                
                // Heavy stagger knocks the target down
                if (staggerMult >= 5f)
                {
                    // Any exception from Stagger is swallowed so one failing target does not stop
                    // the loop over the rest.
                    try
                    {
                        target.Stagger(hit.m_dir);
                    }
                    catch
                    {
                    }
                }
                
                // Add burning status on mobs hit by fire nova
                if (applyBurn)
                    target.GetSEMan()?.AddStatusEffect(StringExtensionMethods.GetStableHashCode("Burning"), resetTime: true);
                
                // Fire nova hits also get a fire puff at each target's centre.
                if (isFireNova)
                    SpawnVfx("vfx_FireAddFuel", target.GetCenterPoint());
            }
        }

        // -- Static AOE helper for ability use -------------------------------

        public static void DealSlamNova(Character attacker, Vector3 pos)
        {
            // Ability slam: 7 m radius and 120 base, split 72 fire, 24 slash and 24 spirit. Push
            // force is 8, and every hit target gets Burning and a fire puff that lasts 3 seconds.
            float radius    = 7f;
            float dmg       = 120f; // high base damage (NG+ max+)
            // Same target rules as DealAreaDamage; static, so it works without an active effect
            // instance.
            var   damaged   = new HashSet<Character>();

            foreach (var target in Character.GetAllCharacters())
            {
                if (target == null || target == attacker) continue;
                if (target.IsDead()) continue;
                if (target.IsPlayer()) continue; // Don't damage players
                
                // Skip tamed creatures
                if (target.IsTamed()) continue;
                
                float dist   = Vector3.Distance(target.transform.position, pos);
                if (dist > radius) continue;
                if (damaged.Contains(target)) continue;
                damaged.Add(target);

                var hit = new HitData();
                hit.m_damage.m_fire   = dmg * 0.6f;
                hit.m_damage.m_slash  = dmg * 0.2f;
                hit.m_damage.m_spirit = dmg * 0.2f;
                hit.m_point     = target.GetCenterPoint();
                hit.m_dir       = (target.transform.position - pos).normalized;
                hit.m_attacker  = attacker.GetZDOID();
                hit.m_pushForce = 8f;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                target.Damage(hit);
                
                // Add burning status on mobs hit by Berserk Cleave
                target.GetSEMan()?.AddStatusEffect(StringExtensionMethods.GetStableHashCode("Burning"), resetTime: true);

                // Fire VFX on hit
                var vfx = ZNetScene.instance?.GetPrefab("vfx_FireAddFuel");
                if (vfx != null)
                {
                    // Same inactive-holder pattern as SpawnVfx, but only ZNetView is removed here.
                    var slHolder = new GameObject("_slamVfxHolder");
                    slHolder.SetActive(false);
                    var slam = Object.Instantiate(vfx, slHolder.transform);
                    slam.transform.position = target.GetCenterPoint();
                    foreach (var v in slam.GetComponentsInChildren<ZNetView>(true))
                        Object.DestroyImmediate(v);
                    slam.transform.SetParent(null);
                    Object.DestroyImmediate(slHolder);
                    slam.SetActive(true);
                    Object.Destroy(slam, 3f);
                }
            }
        }

        // -- Get weapon damage from equipped weapon -------------------------

        private float GetWeaponDamage(Character c)
        {
            // Demon mode uses fixed high damage with claws
            if (_usingDemonMode)
            {
                // In demon mode the weapon is ignored and a flat 50 is used.
                return DemonClawDamage;
            }

            var player = c as Player;
            if (player != null)
            {
                var weapon = player.GetCurrentWeapon();
                if (weapon != null)
                {
                    var dmgTypes = weapon.GetDamage();
                    // Adds up every damage type of the current weapon; a sword with 40 slash and
                    // 10 fire gives 50.
                    float total = dmgTypes.m_damage
                                + dmgTypes.m_blunt
                                + dmgTypes.m_slash
                                + dmgTypes.m_pierce
                                + dmgTypes.m_fire
                                + dmgTypes.m_frost
                                + dmgTypes.m_lightning
                                + dmgTypes.m_poison
                                + dmgTypes.m_spirit;
                    // A weapon whose types add up to zero or less falls through to the 15
                    // fallback.
                    if (total > 0f) return total;
                }
            }

            // Fallback to nova base damage
            return NovaDamage;
        }

        // -- Helper: spawn and auto-destroy a VFX prefab ---------------------

        private void SpawnVfx(string prefabName, Vector3 pos)
        {
            // Spawns a named scene prefab at pos as a local effect and destroys it after 5
            // seconds; it does nothing if the scene or prefab is missing.
            var vfx = ZNetScene.instance?.GetPrefab(prefabName);
            if (vfx == null) return;
            var tmpHolder = new GameObject("_vfxHolder");
            // Inactive holder: the copy stays asleep while its network and sync components are
            // removed, then it is detached and activated on its own.
            tmpHolder.SetActive(false);
            var effect = Object.Instantiate(vfx, tmpHolder.transform);
            effect.transform.position = pos;
            effect.transform.rotation = Quaternion.identity;
            foreach (var v in effect.GetComponentsInChildren<ZNetView>(true))     Object.DestroyImmediate(v);
            foreach (var z in effect.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(z);
            foreach (var z in effect.GetComponentsInChildren<ZSyncAnimation>(true)) Object.DestroyImmediate(z);
            effect.transform.SetParent(null);
            Object.DestroyImmediate(tmpHolder);
            effect.SetActive(true);
            Object.Destroy(effect, 5f); // generous lifetime for all fire VFX
        }

        // -- Tick ------------------------------------------------------------

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // One time value drives the glow pulse and the light flicker within a frame.
            float t = Time.time;

            // Update attack speed decay
            UpdateAttackSpeedDecay(dt);
            // Decay runs before the speed is applied, so idle frames already use the lowered
            // multiplier.
            ApplyAttackSpeedBonus();

            // Reasserted every frame in case something else resets the character's scale while the
            // effect runs.
            if (_scaleApplied && m_character != null)
            {
                Vector3 targetScale = Vector3.one * _originalScale * ScaleBonus;
                if (m_character.transform.localScale != targetScale)
                    m_character.transform.localScale = targetScale;
            }

            // Hide any new weapon renderers that appear
            if (_usingDemonMode && m_character != null)
            {
                // Weapons can be equipped mid-effect, so the hand scan repeats every 0.2 seconds
                // instead of only at setup.
                _weaponHideTimer -= dt;
                if (_weaponHideTimer <= 0f)
                {
                    _weaponHideTimer = 0.2f;
                    HideWeaponsInDemonMode(m_character);
                }
            }

            // Red glow on skeleton
            if (_transplanted.Count > 0)
            {
                // The pulse swings between 0.25 and 0.55; times 2.5 the red emission runs from
                // about 0.63 to 1.38, about 0.56 cycles per second.
                float pulse = 0.4f + Mathf.Sin(t * 3.5f) * 0.15f;
                _mpb.SetColor("_EmissionColor", new Color(pulse, 0f, 0f) * 2.5f);
                foreach (var clone in _transplanted)
                {
                    if (clone == null) continue;
                    // Applied to every renderer under each clone, including inactive ones, on each
                    // frame.
                    foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                        r.SetPropertyBlock(_mpb);
                }
            }

            // Eye flicker
            if (_eyeL != null) _eyeL.intensity = 6f + Mathf.PerlinNoise(t * 18f, 0)   * 4f;
            if (_eyeR != null) _eyeR.intensity = 6f + Mathf.PerlinNoise(t * 18f, 7)   * 4f;
            // Body light swings between 1.8 and 4.2.
            if (_bodyLight != null) _bodyLight.intensity = 3f + Mathf.Sin(t * 2.2f)   * 1.2f;

            // Spawn burning VFX periodically
            _burnSpawnTimer -= dt;
            // Respawns every 1.5 seconds while each burn lives 2 seconds, so consecutive fires
            // overlap by half a second and the flame never drops out.
            if (_burnSpawnTimer <= 0f)
            {
                _burnSpawnTimer = 1.5f; // respawn every 1.5s
                SpawnBurnVfx();
            }
        }
        
        /// <summary>
        /// Sets the player's own animator speed to the damage-based multiplier; skipped in demon
        /// mode and for non-players.
        /// </summary>
        private void ApplyAttackSpeedBonus()
        {
            if (_usingDemonMode) return;
            if (m_character == null) return;
            
            float mult = GetAttackSpeedMultiplier();
            var playerChar = m_character as Player;
            if (playerChar == null) return;
            
            // Find the visible player animator (not belonging to BerkSkelClone/Berk prefabs)
            Animator playerAnim = null;
            // Takes the first animator whose object and parent names neither start with "Berk" nor
            // contain "Clone".
            foreach (var anim in playerChar.GetComponentsInChildren<Animator>())
            {
                string objName = anim.gameObject.name;
                string parentName = anim.transform.parent?.name ?? "";
                if (objName.StartsWith("Berk") || objName.Contains("Clone")) continue;
                if (parentName.StartsWith("Berk") || parentName.Contains("Clone")) continue;
                playerAnim = anim;
                break;
            }
            
            if (playerAnim == null) return;
            
            // The multiplier is at least 1.25, so this writes the current value each frame.
            if (mult > 1.01f)
            {
                playerAnim.speed = mult;
            }
        }
        
        /// <summary>
        /// Turns off enabled mesh renderers that hang under a hand bone and remembers each one once
        /// for Stop to restore.
        /// </summary>
        private void HideWeaponsInDemonMode(Character c)
        {
            // Hide any weapon mesh that isn't part of the skeleton clone
            var allRenderers = c.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var mr in allRenderers)
            {
                if (!mr.enabled) continue;
                
                // Check if it's in the right hand (should be invisible in demon mode)
                int depth = 0;
                var t = mr.transform.parent;
                bool isWeapon = false;
                // Walks at most 10 ancestors, so a deep hierarchy bounds the cost; both camel case
                // and underscore hand names count.
                while (!isWeapon && depth < 10 && t != null)
                {
                    string name = t.name.ToLowerInvariant();
                    if (name.Contains("righthand") || name.Contains("lefthand") ||
                        name.Contains("right_hand") || name.Contains("left_hand"))
                    {
                        isWeapon = true;
                        break;
                    }
                    t = t.parent;
                    depth++;
                }
                
                if (isWeapon)
                {
                    // Only renderers this code turned off are recorded, and the Contains check
                    // keeps repeat scans from adding duplicates.
                    mr.enabled = false;
                    if (!_hiddenRenderers.Contains(mr))
                        _hiddenRenderers.Add(mr);
                }
            }
        }

        // -- Cleanup ---------------------------------------------------------

        public override void Stop()
        {
            // Fire nova on timeout if circles weren't all consumed; only the local player's
            // effect has HUD circles, so remote copies release none
            if (_lastCircleCount > 0 && m_character != null && m_character == Player.m_localPlayer)
            {
                // A blast is only owed if circles are left over, and only for the local player's
                // copy.
                ReleaseFireNova(m_character);
            }
            
            // Unsubscribe from circle fade events
            BerserkHUD.OnCircleFaded -= OnCircleFaded;

            // Matches the Enable in Setup, which also ran only for the local player.
            if (m_character == Player.m_localPlayer)
            {
                PredatorView.Disable();
            }

            // Each list is restored and then cleared, so a second Stop does nothing; null checks
            // cover renderers destroyed in the meantime.
            foreach (var r in _hiddenSkin) if (r != null) r.enabled = true;
            _hiddenSkin.Clear();
            foreach (var r in _hiddenRenderers) if (r != null) r.enabled = true;
            _hiddenRenderers.Clear();
            // The clone is destroyed at once, so no frame shows the clone and the restored body
            // together.
            foreach (var t in _transplanted) if (t != null) Object.DestroyImmediate(t);
            _transplanted.Clear();

            if (_scaleApplied && m_character != null)
            {
                // Back to the recorded X scale on every axis.
                m_character.transform.localScale = Vector3.one * _originalScale;
                _scaleApplied = false;
            }

            Kill(ref _fire);
            Kill(ref _skelBurn);
            
            // Cleanup burn effects
            CleanupBurnEffects();
            
            // Destroys the whole swirl object, not just the component.
            if (_swirl != null) { Object.Destroy(_swirl.gameObject); _swirl = null; }

            Kill(ref _eyeLGO);
            Kill(ref _eyeRGO);
            Kill(ref _bodyLightGO);

            // Restore player animator speed
            if (m_character != null)
            {
                // Resets the first animator not named with "Berk" itself or in its parent, undoing
                // ApplyAttackSpeedBonus.
                foreach (var anim in m_character.GetComponentsInChildren<Animator>())
                {
                    if (anim.gameObject.name.StartsWith("Berk")) continue;
                    if (anim.transform.parent != null && anim.transform.parent.name.StartsWith("Berk")) continue;
                    anim.speed = 1f;
                    break;
                }
            }

            // Apply fatigue debuff when effect ends (only for players)
            if (m_character != null && m_character is Player)
            {
                // Fatigue goes to players only, once the visuals are cleaned up and before the
                // base stop.
                SE_Fatigue.ApplyFatigue(m_character);
            }

            // The base stop runs last, after all cleanup that still needs m_character.
            base.Stop();
        }

        /// <summary>
        /// Destroys the object and nulls the caller's field through ref, so repeat calls are
        /// harmless.
        /// </summary>
        private static void Kill(ref UnityEngine.GameObject go)
        {
            if (go != null) { Object.Destroy(go); go = null; }
        }

        // -- Speed -----------------------------------------------------------

        public override void ModifySpeed(float baseSpeed, ref float speed,
                                         Character character, Vector3 dir)
        {
            // Adds to the speed already computed rather than setting it, so other effects' changes
            // still apply.
            speed += baseSpeed * SpeedBonus;
        }
        
        /// <summary>
        /// Get the attack speed multiplier based on damage dealt
        /// Base 1.25x + 1x per 500 damage, decays when idle
        /// </summary>
        public float GetAttackSpeedMultiplier()
        {
            // Base 1.25x + current bonus (up to 1x at max)
            return 1.25f + _currentAttackSpeedBonus;
        }
        
        /// <summary>
        /// Call this when the player deals damage
        /// </summary>
        public void OnDealtDamage(float damage)
        {
            // Each report adds to the running total and resets the idle clock.
            _totalDamageDealt += damage;
            _lastAttackTime = Time.time;
            
            // Calculate bonus: 0-1x range based on damage
            float bonusPercentage = Mathf.Clamp01(_totalDamageDealt / DamageForMaxBonus);
            // The bonus is a straight line from total damage: 100 damage gives 0.2, for a
            // multiplier of 1.45.
            _currentAttackSpeedBonus = bonusPercentage * MaxDamageAttackSpeedBonus;
        }
        
        /// <summary>
        /// Called each frame to decay speed and damage if player is idle
        /// </summary>
        private void UpdateAttackSpeedDecay(float dt)
        {
            // If no attacks for 1.5 seconds, decay both speed and damage window
            if (Time.time - _lastAttackTime > 1.5f)
            {
                // 1.5 seconds after the last hit both values drain each frame and are floored at
                // zero; a bonus of 0.6 is gone after 4 more seconds.
                _currentAttackSpeedBonus = Mathf.Max(0f, _currentAttackSpeedBonus - AttackSpeedDecayRate * dt);
                // Decay damage window back to 0
                _totalDamageDealt = Mathf.Max(0f, _totalDamageDealt - 75f * dt);
            }
        }
        
        /// <summary>
        /// Fire damage is zeroed in the incoming hit before the base handling sees it.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Immune to burning while Berserkir is active
            hit.m_damage.m_fire = 0f;
            base.OnDamaged(hit, attacker);
        }

        // -- Skeleton burning VFX (small fire around skeleton base) ------
        
        private void SpawnSkeletonBurn()
        {
            // Lights the first fire at once; after that UpdateStatusEffect spawns more on its
            // timer.
            SpawnBurnVfx();
        }
        
        private void SpawnBurnVfx()
        {
            // Needs the clone from TransplantSkeletonMesh; without a clone there is no burn.
            if (_transplanted.Count == 0) return;
            var skeletonLGO = _transplanted[0];
            if (skeletonLGO == null) return;
            
            var vfxPrefab = ZNetScene.instance?.GetPrefab("vfx_FireAddFuel");
            if (vfxPrefab == null) return;
            
            // Spawn the fire VFX and parent it to the skeleton's root
            var tmpHolder = new GameObject("_burnHolder");
            tmpHolder.SetActive(false);
            var burnVfx = Object.Instantiate(vfxPrefab, tmpHolder.transform);
            burnVfx.name = "BerkBurn";
            
            // Strip network components
            foreach (var v in burnVfx.GetComponentsInChildren<ZNetView>(true))    Object.DestroyImmediate(v);
            foreach (var z in burnVfx.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(z);
            foreach (var z in burnVfx.GetComponentsInChildren<ZSyncAnimation>(true))  Object.DestroyImmediate(z);
            
            // Disable smoke, dust, trail and cloud particle systems
            foreach (var ps in burnVfx.GetComponentsInChildren<ParticleSystem>(true))
            {
                string psName = ps.name.ToLowerInvariant();
                // Child particle systems whose names hold smoke, dust, trail or cloud are stopped,
                // cleared and turned off, leaving only the flames.
                if (psName.Contains("smoke") || psName.Contains("dust") || 
                    psName.Contains("trail") || psName.Contains("cloud"))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.gameObject.SetActive(false);
                    continue;
                }
            }
            
            // Parent to skeleton at base (around feet/knees)
            burnVfx.transform.SetParent(null);
            Object.DestroyImmediate(tmpHolder);
            
            // Parented to the clone with local values kept, so the fire follows the clone rather
            // than the scaled player.
            burnVfx.transform.SetParent(skeletonLGO.transform, false);
            // Position around knee/foot level (lower than hip)
            burnVfx.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            // Scale 1.5 relative to the clone root.
            burnVfx.transform.localScale = Vector3.one * 1.5f; // Looks good on skeleton
            burnVfx.SetActive(true);
            
            // Tracked even though it destroys itself; entries that have already died are skipped
            // as null at cleanup.
            _burnEffects.Add(burnVfx);
            
            // Auto-destroy after 2 seconds (respawns every 1.5s)
            Object.Destroy(burnVfx, 2f);
        }
        
        private void CleanupBurnEffects()
        {
            // Destroyed at once so no flame outlives the clone in Stop.
            foreach (var vfx in _burnEffects)
            {
                if (vfx != null)
                    Object.DestroyImmediate(vfx);
            }
            _burnEffects.Clear();
        }
        // -- Original helpers ------------------------------------------------

        private void ApplyScale(Character c)
        {
            // Only the X scale is recorded, and the restore makes all axes equal to it.
            _originalScale = c.transform.localScale.x;
            c.transform.localScale = Vector3.one * _originalScale * ScaleBonus;
            _scaleApplied = true;
        }

        /// <summary>
        /// Turns off body renderers and records each one so Stop can turn it back on.
        /// </summary>
        private void HidePlayerSkin(Character c)
        {
            // Hide all skinned mesh renderers (body skin)
            foreach (var smr in c.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Already-disabled renderers are skipped so Stop does not turn on anything that
                // was off before.
                if (!smr.enabled) continue;
                smr.enabled = false;
                _hiddenSkin.Add(smr);
            }
            
            // Handle mesh renderers based on mode
            foreach (var mr in c.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mr.enabled) continue;
                
                // The branch depends on _usingDemonMode as it stands when this runs.
                if (_usingDemonMode)
                {
                    // In demon mode, hide ALL weapon meshes
                    mr.enabled = false;
                    _hiddenRenderers.Add(mr);
                }
                else if (!IsWeaponRenderer(mr))
                {
                    // In skeleton mode, hide body but keep weapons
                    mr.enabled = false;
                    _hiddenRenderers.Add(mr);
                }
            }
        }
        
        /// <summary>
        /// True when one of up to 10 ancestors has "righthand" or "lefthand" in its lowercased
        /// name.
        /// </summary>
        private bool IsWeaponRenderer(MeshRenderer mr)
        {
            // Check if this renderer is parented to a hand bone (weapon)
            Transform t = mr.transform.parent;
            int depth = 0;
            while (t != null && depth < 10)
            {
                string boneName = t.name.ToLowerInvariant();
                if (boneName.Contains("righthand") || boneName.Contains("lefthand"))
                {
                    return true;
                }
                t = t.parent;
                depth++;
            }
            return false;
        }

        // -- Skeleton transplant: copy skeleton mesh + bindposes onto player -

        private void TransplantSkeletonMesh(Character c)
        {
            // Try custom demon mesh first, then fall back to skeleton
            UnityEngine.GameObject skelPrefab = null;
            // Holds the chosen prefab's label; only assigned below.
            string sourceName = "";
            
            // Check for custom demon mesh
            if (BerserkPlugin.DemonPrefab != null)
            {
                // The custom demon prefab wins when loaded, and it sets demon mode for the rest of
                // the effect.
                skelPrefab = BerserkPlugin.DemonPrefab;
                sourceName = "Custom DemonGirl";
                _usingDemonMode = true;
            }
            else
            {
                // Fall back to skeleton
                _usingDemonMode = false;
                // Otherwise the first of these scene prefabs that exists is used.
                foreach (var name in new[] { "Skeleton", "SkeletonWarrior", "Skeleton_Friendly", "Ghost" })
                {
                    skelPrefab = ZNetScene.instance?.GetPrefab(name);
                    if (skelPrefab != null) { sourceName = name; break; }
                }
            }
            
            if (skelPrefab == null)
            {
                // Without any model the effect goes on with hidden skin and no clone, so the glow,
                // burn and bone sync are all skipped.
                BerserkPlugin.Log.LogWarning("[Berserkir] No model prefab found.");
                return;
            }

            // Inactive holder so no AI, network or character component on the copy runs before it
            // is removed.
            var tmpHolder = new GameObject("_BerserkInactiveHolder");
            tmpHolder.SetActive(false);
            var clone = Object.Instantiate(skelPrefab, tmpHolder.transform);
            clone.name = _usingDemonMode ? "BerkDemonClone" : "BerkSkelClone";

            // Strip network / AI / physics from the whole hierarchy
            foreach (var v in clone.GetComponentsInChildren<ZNetView>(true))   if (v != null) Object.DestroyImmediate(v);
            // Components are matched by exact runtime type name, so only those exact classes are
            // removed and subclasses with other names stay.
            foreach (var typeName in new[] { "CharacterDrop", "Tameable", "MonsterAI", "BaseAI", "Procreation" })
                foreach (var comp in clone.GetComponentsInChildren<Component>(true))
                    if (comp != null && comp.GetType().Name == typeName) Object.DestroyImmediate(comp);
            // Destroy BOTH sync components AND gameplay components on the clone root
            foreach (var typeName in new[] { "ZSyncTransform", "ZSyncAnimation", "Character", "Humanoid",
                                             "CharacterAnimEvent", "FootStep", "VisEquipment", "RandomAnimation", "LevelEffects" })
                foreach (var comp in clone.GetComponentsInChildren<Component>(true))
                    if (comp != null && comp.GetType().Name == typeName) Object.DestroyImmediate(comp);
            // Physics, colliders and audio go too, so the clone cannot collide, be pushed or play
            // sounds.
            foreach (var r in clone.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
            foreach (var col in clone.GetComponentsInChildren<Collider>(true))  Object.DestroyImmediate(col);
            foreach (var a in clone.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);

            // Keep Animator enabled for animation control
            var animator = clone.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.enabled = true;
                // Always animate, even when off-screen
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            clone.transform.SetParent(null); // detach
            Object.DestroyImmediate(tmpHolder);

            // Red emission for skeleton, red-orange for demon
            if (_usingDemonMode)
            {
                // Starting emission: scaled red-orange for the demon, red for the skeleton; the
                // per-frame pulse then overwrites it.
                _mpb.SetColor("_EmissionColor", new Color(0.8f, 0.2f, 0.1f) * 3f); // Fiery red-orange for demon
            }
            else
            {
                _mpb.SetColor("_EmissionColor", new Color(0.6f, 0f, 0f) * 2.5f); // Red for skeleton
            }
            foreach (var smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Bounds update off-screen as well, so culling works on the posed mesh.
                smr.updateWhenOffscreen = true;
                smr.SetPropertyBlock(_mpb);
            }

            // Snap to player position/rotation before attaching BoneSync
            clone.transform.position = c.transform.position;
            clone.transform.rotation = c.transform.rotation;
            // Scale 1 because the clone is not a child of the scaled player.
            clone.transform.localScale = Vector3.one;
            // DO NOT parent to player - this prevents scaling and ZNetView interference
            clone.SetActive(true);

            // BoneSync is handed the player's transform and the clone's transform; the clone is
            // tracked for the glow, the burn and Stop.
            var bsync = clone.AddComponent<BoneSync>();
            bsync.Init(c.transform, clone.transform);
            _transplanted.Add(clone);
        }

        // -- FireAddFuel VFX -------------------------------------------------

        private void SpawnFire(Character c)
        {
            // Without the loaded fire prefab the character gets no body fire.
            if (BerserkPlugin.FirePrefab == null) return;
            _fire = Object.Instantiate(BerserkPlugin.FirePrefab);
            _fire.name = "BerkFire";
            // Parented to the character at 0.9 m, about waist height.
            _fire.transform.SetParent(c.transform, false);
            _fire.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            _fire.transform.localScale    = Vector3.one;

            foreach (var ps in _fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // World simulation space leaves emitted particles where they spawned, so the fire
                // trails behind a moving character.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // Looping with no stop action keeps the fire going until Stop destroys it.
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                ps.Play();
            }
        }

        // -- Eye lights ------------------------------------------------------

        private void SpawnEyes(Character c)
        {
            // Try head bone, fall back to root
            var headBone = FindBone(c.transform, new[] { "Head", "head" }) ?? 
                          c.transform;
            // Offsets are relative to the head bone when one was found; otherwise absolute heights
            // of 1.72 m from the root are used.
            bool hasBone = headBone != c.transform;
            
            _eyeLGO = MakeLight("EyeL", headBone,
                hasBone ? new Vector3(-0.055f, 0.02f, 0.1f) : new Vector3(-0.07f, 1.72f, 0.12f),
                new Color(1f, 0.1f, 0f), intensity: 6f, range: 1.2f);
            _eyeL   = _eyeLGO.GetComponent<Light>();

            _eyeRGO = MakeLight("EyeR", headBone,
                hasBone ? new Vector3( 0.055f, 0.02f, 0.1f) : new Vector3( 0.07f, 1.72f, 0.12f),
                new Color(1f, 0.1f, 0f), intensity: 6f, range: 1.2f);
            _eyeR   = _eyeRGO.GetComponent<Light>();
        }

        private void SpawnBodyLight(Character c)
        {
            // Red point light at 0.9 m with 6 m range that lights the surroundings.
            _bodyLightGO = MakeLight("BodyLight", c.transform,
                new Vector3(0f, 0.9f, 0f), new Color(1f, 0.05f, 0f), intensity: 3.5f, range: 6f);
            _bodyLight   = _bodyLightGO.GetComponent<Light>();
        }

        /// <summary>
        /// Creates a shadowless point light as a child at the given local position and returns its
        /// GameObject for later destruction.
        /// </summary>
        private static UnityEngine.GameObject MakeLight(string name, Transform parent,
            Vector3 pos, Color color, float intensity, float range)
        {
            var go  = new UnityEngine.GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var lgt = go.AddComponent<UnityEngine.Light>();
            lgt.type      = LightType.Point;
            lgt.color     = color;
            lgt.intensity = intensity;
            lgt.range     = range;
            lgt.shadows   = LightShadows.None;
            return go;
        }

        // -- Bone helpers ----------------------------------------------------

        private static Transform FindBone(Transform root, params string[] names)
        {
            // Depth-first search over the children; the first name that contains any given string,
            // ignoring case, wins, so a matching parent is returned before its children.
            foreach (Transform t in root)
            {
                foreach (var n in names)
                    if (t.name.IndexOf(n, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return t;
                var found = FindBone(t, names);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Plays a clip with no position (spatial blend 0) and destroys its object half a second
        /// after the clip ends; a null clip does nothing.
        /// </summary>
        public static void PlayClip2D(AudioClip clip, float vol)
        {
            if (clip == null) return;
            var go = new GameObject("BerkSfx");
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 0f;
            src.volume = vol;
            src.Play();
            Object.Destroy(go, clip.length + 0.5f);
        }

        /// <summary>Explosive slam sound played when reaching high air during Q.</summary>
        public static void PlaySlam()
        {
            if (BerserkPlugin.ClipSlam == null) return;
            // Played at 2.5 volume; skipped when the clip is missing.
            PlayClip2D(BerserkPlugin.ClipSlam, 2.5f);
        }

        // -- Registration ----------------------------------------------------

        public static void Register(ObjectDB odb)
        {
            // Adds the effect to ObjectDB at most once, matched by name, so calling it again does
            // nothing.
            if (odb == null) return;
            if (odb.m_StatusEffects.Exists(se => se != null && se.name == EffectName)) return;
            // Empty start and stop messages; the announcement in Setup takes their place.
            var se     = ScriptableObject.CreateInstance<SE_Berserk>();
            se.name    = EffectName;
            se.m_name  = EffectName;
            se.m_ttl          = TTL;
            se.m_icon         = null;
            se.m_startMessage = "";
            se.m_stopMessage  = "";
            odb.m_StatusEffects.Add(se);
            BerserkPlugin.Log.LogInfo("[Berserkir] SE_Berserk registered.");
        }

        /// <summary>
        /// Stable hash of the effect name, matching how the Burning status is looked up elsewhere
        /// in this class.
        /// </summary>
        public static int EffectHash => StringExtensionMethods.GetStableHashCode(EffectName);
    }
}
