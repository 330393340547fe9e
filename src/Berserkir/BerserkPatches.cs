/*
 * Adds a berserk mode for the local player by patching the game's combat, inventory, HUD, camera,
 * console and player update methods with Harmony. While berserking, damage prefixes double the
 * player's outgoing damage and splash part of it onto nearby enemies, and postfixes play the slam
 * sound, camera shake and hit particles and report dealt damage to the berserk status effect.
 * Kills are credited by three cooperating hooks: the damage prefix's lethal-hit prediction,
 * OnDeath and OnDestroy. These share LastAttacker, RecentlyHitByLocal and KillsCounted, so a kill
 * recorded by one of them is skipped by the others. When a demon prefab is loaded, the player's
 * update reads the mouse buttons to drive claw, charge and slam abilities, keeping their timing in
 * static fields and running delayed effects as coroutines on the plugin instance.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System;
using global::Jotunn.Managers;
using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// All fields here are static, so their state is shared by every patched instance and every
    /// call, and it lasts for as long as the class is loaded.
    /// </summary>
    [HarmonyPatch]
    public static class BerserkPatches
    {
        /// <summary>
        /// Re-entrancy guard. The splash loop calls Character.Damage, which re-enters the damage
        /// prefix; while this is true, the prefix skips doubling and splashing, so splash hits are
        /// neither doubled nor splashed again.
        /// </summary>
        private static bool _inAoe = false;
        /// <summary>
        /// Absolute Time.time before which the hit slam sound is suppressed. Each hit pushes it
        /// 0.15 s ahead, so a burst of hits inside that window plays one sound. The demon slam
        /// ability uses _lastSlamTime instead.
        /// </summary>
        private static float _slamCooldown = 0f;
        /// <summary>
        /// Minimum gap in seconds between demon slams, compared against _lastSlamTime.
        /// </summary>
        private const float SlamCooldownSeconds = 2f;

        /// <summary>
        /// Fraction of maximum health paid for each slam; with 200 max HP a slam costs 20 HP.
        /// </summary>
        private const float SlamHpCost = 0.1f;

        /// <summary>
        /// Before the original runs, reads the private m_instances map by reflection and drops
        /// entries whose view or GameObject is already destroyed. It always returns true, so the
        /// original method still runs, and any exception is swallowed.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyPrefix]
        public static bool ZNetScene_RemoveObjects_Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            try
            {
                // If the field cannot be found, the lookup yields null and the prefix simply lets
                // the original run.
                var field = typeof(ZNetScene).GetField("m_instances", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) return true;

                var m_instances = field.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
                if (m_instances == null) return true;

                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws InvalidOperationException.
                var toRemove = new List<ZDO>();
                foreach (var kvp in m_instances)
                {
                    // Unity's overloaded == reports destroyed objects as null, so this also
                    // catches views that were destroyed but are still referenced.
                    if (kvp.Value == null || kvp.Value.gameObject == null)
                    {
                        toRemove.Add(kvp.Key);
                    }
                }

                foreach (var key in toRemove)
                {
                    m_instances.Remove(key);
                }
            }
            catch { }
            return true;
        }

        // ---------- Attack speed ----------
        [HarmonyPatch(typeof(Attack), "Start")]
        [HarmonyPostfix]
        public static void Attack_Start_Postfix(Attack __instance, Humanoid character)
        {
            // Only attacks by the local player are sped up, and only while berserking.
            if (character != Player.m_localPlayer) return;
            if (!IsBerserking()) return;

            // The as-cast gives null when the effect is absent or has another type, and the patch
            // then leaves the attack alone.
            var se = (Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(SE_Berserk.EffectHash)) as SE_Berserk;
            if (se == null) return;

            float mult = se.GetAttackSpeedMultiplier();
            // Multipliers of 1.01 or less are ignored. For a multiplier of 1.3, the attack's
            // existing speed factor is multiplied by 1.3.
            if (mult > 1.01f)
            {
                __instance.m_speedFactor *= mult;
            }
        }

        // ---------- Disable weapon attacks during Berserkir ----------
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        public static bool Humanoid_StartAttack_BlockInDemonMode(Humanoid __instance)
        {
            // Other humanoids, and the local player outside berserk, attack as normal.
            if (__instance != Player.m_localPlayer) return true;
            if (!IsBerserking()) return true;

            // Block weapon attacks if demon mesh is active
            if (BerserkPlugin.DemonPrefab == null) return true;

            // Returning false skips the original StartAttack, so weapon attacks are blocked; the
            // claw, charge and slam handled in Player_Update_DemonAttacks take their place.
            return false;
        }

        // ---------- Damage boost, multi-phase ignition burst, AoE ----------
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        public static void Character_Damage_Prefix(Character __instance, HitData hit)
        {
            // The last non-null attacker is recorded for every victim, whoever it is, so the
            // OnDeath prefix can later check whether the local player landed the final hit.
            Character attacker = hit.GetAttacker();
            if (attacker != null) LastAttacker[__instance.GetHashCode()] = attacker;

            // Track local hits and count a kill when this hit is going to be lethal
            if (attacker == Player.m_localPlayer && !(__instance is Player))
            {
                // Each local hit on a non-player is remembered so the OnDestroy postfix can credit
                // a victim that disappears without OnDeath.
                RecentlyHitByLocal.Add(__instance);
                // Predicts a lethal hit before armor and resistances are applied, using the raw
                // total. A kill counted here is removed from RecentlyHitByLocal and kept in
                // KillsCounted, so neither a later hit nor the OnDeath and OnDestroy hooks count it
                // a second time.
                if (__instance.GetFaction() != Character.Faction.Players && !__instance.IsDead())
                {
                    float incoming = hit.GetTotalDamage();
                    // KillsCounted.Add returns false if this victim is already counted, so a
                    // second lethal hit cannot count twice. Example: with 30 health and 45
                    // incoming damage, 30 - 45 = -15 ≤ 0, so the kill is counted.
                    if (incoming > 0f && __instance.GetHealth() - incoming <= 0f
                        && KillsCounted.Add(__instance.GetHashCode()))
                    {
                        BerserkHUD.Instance?.OnMonsterKilled(__instance);
                        RecentlyHitByLocal.Remove(__instance);
                        LastAttacker.Remove(__instance.GetHashCode());
                    }
                }
            }

            // Splash hits still pass through the kill tracking above, but they return here before
            // doubling and splashing.
            if (_inAoe) return;
            if (BerserkHUD.Instance == null || !BerserkHUD.Instance.IsBerserking) return;
            // Players, and hits from anyone other than the local player, are not boosted.
            if (__instance is Player) return;
            if (attacker != Player.m_localPlayer) return;

            // The ref binds to the field inside hit, so the multiplications change the hit that
            // the original Damage will apply.
            ref HitData.DamageTypes dmg = ref hit.m_damage;
            // All ten damage types are doubled; for example, 40 slash plus 10 fire becomes 80
            // slash plus 20 fire.
            dmg.m_blunt     *= 2f;
            dmg.m_slash     *= 2f;
            dmg.m_pierce    *= 2f;
            dmg.m_chop      *= 2f;
            dmg.m_pickaxe   *= 2f;
            dmg.m_fire      *= 2f;
            dmg.m_frost     *= 2f;
            dmg.m_lightning *= 2f;
            dmg.m_poison    *= 2f;
            dmg.m_spirit    *= 2f;

            // A zero m_point means no contact point was given, so the splash centre falls back to
            // 1 m above the victim's pivot.
            Vector3 center = hit.m_point != Vector3.zero
                ? hit.m_point
                : __instance.transform.position + Vector3.up * 1f;

            // Splash part of the physical damage onto nearby enemies
            _inAoe = true;
            // The guard is set before the nested Damage calls, and finally clears it even if one
            // throws; if it stayed set, every later hit would skip doubling.
            try
            {
                // Only colliders on the character layer within 2.5 m of the centre are considered.
                Collider[] colliders = Physics.OverlapSphere(center, 2.5f, LayerMask.GetMask("character"));
                foreach (var col in colliders)
                {
                    // Colliders can sit on child objects, so the Character is looked up through
                    // the parents. The victim itself, players and player-faction characters are
                    // skipped.
                    Character other = col.GetComponentInParent<Character>();
                    if (other == null || other is Player || other == __instance) continue;
                    if (other.GetFaction() == Character.Faction.Players) continue;

                    var aoeHit = new HitData();
                    // The splash carries 35% of the already doubled physical parts only. A doubled
                    // slash of 80 gives each neighbour 28 slash, and elemental damage is not
                    // splashed.
                    aoeHit.m_damage.m_blunt  = dmg.m_blunt * 0.35f;
                    aoeHit.m_damage.m_slash  = dmg.m_slash * 0.35f;
                    aoeHit.m_damage.m_pierce = dmg.m_pierce * 0.35f;
                    aoeHit.m_point = other.transform.position;
                    aoeHit.m_dir = (other.transform.position - center).normalized;
                    // Setting the local player as attacker makes the nested prefix record
                    // LastAttacker and predict kills for the splash victims too.
                    aoeHit.m_attacker = Player.m_localPlayer.GetZDOID();
                    aoeHit.m_skill = Skills.SkillType.Unarmed;
                    other.Damage(aoeHit);
                }
            }
            finally
            {
                _inAoe = false;
            }
        }

        /// <summary>
        /// Maps a victim's hash code to the last character that hit it. Entries are removed when a
        /// predicted kill is counted or when the victim dies.
        /// </summary>
        private static readonly Dictionary<int, Character> LastAttacker = new Dictionary<int, Character>();
        /// <summary>
        /// Characters the local player has hit that are still waiting for the OnDestroy check.
        /// </summary>
        private static readonly HashSet<Character> RecentlyHitByLocal = new HashSet<Character>();
        /// <summary>
        /// Hash codes of victims already credited by the damage prefix; OnDeath and OnDestroy check
        /// this set and clear it.
        /// </summary>
        private static readonly HashSet<int> KillsCounted = new HashSet<int>();
        /// <summary>
        /// Cycles 0, 1, 2 on each claw attack.
        /// </summary>
        private static int _m1Combo = 0;

        /// <summary>Застосовує перевірку стану берсерка (null/IsUnlocked/IsBerserking/LocalPlayer).</summary>
        private static bool IsBerserking()
        {
            // All three must hold; callers dereference Player.m_localPlayer right after this
            // check.
            return BerserkHUD.Instance != null
                && BerserkHUD.Instance.IsBerserking
                && Player.m_localPlayer != null;
        }

        private static void OnBerserkHit(Vector3 hitPoint, Vector3 hitDir)
        {
            // Shares the 0.15 s sound gate with the hit postfixes through _slamCooldown.
            if (Time.time > _slamCooldown)
            {
                _slamCooldown = Time.time + 0.15f;
                SE_Berserk.PlaySlam();
            }

            BerserkHUD.TriggerShake(1.2f);

            // НОВЕ: Невеликий візуальний зшиток у точку удару
            BerserkParticle.SpawnHitSplash(hitPoint, hitDir);
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        public static void Character_Damage_Postfix(Character __instance, HitData hit)
        {
            // Runs after the original Damage, and gives feedback only for hits that the local
            // player makes while berserking.
            if (!IsBerserking()) return;

            Character attacker = hit.GetAttacker();
            if (attacker != Player.m_localPlayer) return;

            // Falls back to the victim's centre point when the hit has no contact point.
            Vector3 hitPoint = hit.m_point != Vector3.zero
                ? hit.m_point
                : __instance.GetCenterPoint();

            // Plays at most one slam sound per 0.15 s, however many hits land; the shake and
            // splash still play on every hit.
            if (Time.time > _slamCooldown)
            {
                _slamCooldown = Time.time + 0.15f;
                SE_Berserk.PlaySlam();
            }
            BerserkHUD.TriggerShake(1.2f);

            BerserkParticle.SpawnHitSplash(hitPoint, hit.m_dir);

            // Реферю урон кожного влучання Berserk-у для відновлення
            float dmgTotal = hit.GetTotalDamage();
            // The total is read after the prefix doubled the hit, so a 40-slash hit reports 80.
            // Splash hits are reported at their undoubled 35% value.
            var se = (Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(SE_Berserk.EffectHash)) as SE_Berserk;
            // Only positive totals are passed to the status effect.
            if (se != null && dmgTotal > 0f)
            {
                se.OnDealtDamage(dmgTotal);
            }
        }

        // ══════════════════════════════════════════════════════════
        // Damage multiplier for destructibles (trees, rocks, barrels)
        // Berserkir passive must work on all objects, not just creatures
        // ══════════════════════════════════════════════════════════

        [HarmonyPatch(typeof(Destructible), "Damage")]
        [HarmonyPrefix]
        public static void Destructible_Damage_Prefix(Destructible __instance, HitData hit)
        {
            // Doubles only the five physical and tool damage types, so elemental damage on objects
            // is unchanged; 20 chop plus 5 fire becomes 40 chop plus 5 fire.
            if (!IsBerserking()) return;
            if (hit.GetAttacker() != Player.m_localPlayer) return;

            hit.m_damage.m_blunt   *= 2f;
            hit.m_damage.m_slash   *= 2f;
            hit.m_damage.m_pierce  *= 2f;
            hit.m_damage.m_chop    *= 2f;
            hit.m_damage.m_pickaxe *= 2f;
        }

        [HarmonyPatch(typeof(Destructible), "Damage")]
        [HarmonyPostfix]
        public static void Destructible_Damage_Postfix(Destructible __instance, HitData hit)
        {
            if (!IsBerserking()) return;
            if (hit.GetAttacker() != Player.m_localPlayer) return;

            // Objects have no centre point, so the fallback is the object's transform position.
            // Unlike the character postfix, these hits are not reported to the status effect.
            Vector3 hitPoint = hit.m_point != Vector3.zero
                ? hit.m_point
                : __instance.transform.position;

            if (Time.time > _slamCooldown)
            {
                _slamCooldown = Time.time + 0.15f;
                SE_Berserk.PlaySlam();
            }
            BerserkHUD.TriggerShake(1.2f);
            BerserkParticle.SpawnHitSplash(hitPoint, hit.m_dir);
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        [HarmonyPrefix]
        public static void MineRock5_Damage_Prefix(MineRock5 __instance, HitData hit)
        {
            if (!IsBerserking()) return;
            if (hit.GetAttacker() != Player.m_localPlayer) return;

            // The same five types are doubled for rocks as for other destructibles.
            hit.m_damage.m_blunt   *= 2f;
            hit.m_damage.m_slash   *= 2f;
            hit.m_damage.m_pierce  *= 2f;
            hit.m_damage.m_chop    *= 2f;
            hit.m_damage.m_pickaxe *= 2f;
        }

        [HarmonyPatch(typeof(TreeBase), "Damage")]
        [HarmonyPrefix]
        public static void TreeBase_Damage_Prefix(TreeBase __instance, HitData hit)
        {
            if (!IsBerserking()) return;
            if (hit.GetAttacker() != Player.m_localPlayer) return;

            // Trees and logs double blunt, slash, chop and pickaxe only; pierce is left as it is.
            hit.m_damage.m_blunt   *= 2f;
            hit.m_damage.m_slash   *= 2f;
            hit.m_damage.m_chop    *= 2f;
            hit.m_damage.m_pickaxe *= 2f;
        }

        [HarmonyPatch(typeof(TreeLog), "Damage")]
        [HarmonyPrefix]
        public static void TreeLog_Damage_Prefix(TreeLog __instance, HitData hit)
        {
            if (!IsBerserking()) return;
            if (hit.GetAttacker() != Player.m_localPlayer) return;

            hit.m_damage.m_blunt   *= 2f;
            hit.m_damage.m_slash   *= 2f;
            hit.m_damage.m_chop    *= 2f;
            hit.m_damage.m_pickaxe *= 2f;
        }

        // ---------- Kill counter ----------
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        public static void Character_OnDeath_Prefix(Character __instance)
        {
            // Credits the kill only if the local player was the last recorded attacker and the
            // damage prefix has not counted it already. The tracking entries are cleared for every
            // non-player death.
            if (Player.m_localPlayer == null) return;
            // Player deaths and deaths of player-faction characters are ignored entirely, so their
            // tracking entries are not touched here.
            if (__instance is Player) return;
            if (__instance.GetFaction() == Character.Faction.Players) return;

            int key = __instance.GetHashCode();
            // If the damage prefix already predicted this kill, LastAttacker no longer holds the
            // victim and KillsCounted does, so the kill is not credited a second time.
            if (LastAttacker.TryGetValue(key, out Character attacker)
                && attacker == Player.m_localPlayer && !KillsCounted.Contains(key))
                BerserkHUD.Instance?.OnMonsterKilled(__instance);

            // Removing the victim from RecentlyHitByLocal as well makes the OnDestroy postfix
            // return early for this character.
            LastAttacker.Remove(key);
            KillsCounted.Remove(key);
            RecentlyHitByLocal.Remove(__instance);
        }

        // OnDestroy also covers SE_DeathCharm and other mods that call
        // OnDestroy directly without triggering OnDeath.
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        [HarmonyPostfix]
        public static void Character_OnDestroy_KillDetect(Character __instance)
        {
            // Remove returns false for characters never hit by the local player, or ones already
            // handled by OnDeath or by a predicted kill.
            if (!RecentlyHitByLocal.Remove(__instance)) return;         // not our kill
            if (Player.m_localPlayer == null) return;
            // A destroyed victim is credited only when it is dead and not already counted.
            // KillsCounted.Remove both tests for the earlier count and clears the entry.
            if (__instance is Player) return;
            // Player.OnDeath() never calls OnDestroy, so no double-count with OnDeath prefix.
            if (__instance.IsDead() && !KillsCounted.Remove(__instance.GetHashCode())) BerserkHUD.Instance?.OnMonsterKilled(__instance);
        }

        // ---------- Registration hooks ----------
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake(ObjectDB __instance)
        {
            // Registers the berserk and fatigue status effects and the refill potion each time the
            // object database wakes.
            SE_Berserk.Register(__instance);
            SE_Fatigue.Register(__instance);
            BerserkRefillPotion.Register(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void ObjectDB_CopyOtherDB(ObjectDB __instance)
        {
            // The same registrations run after CopyOtherDB, so the copied database also holds
            // these entries.
            SE_Berserk.Register(__instance);
            SE_Fatigue.Register(__instance);
            BerserkRefillPotion.Register(__instance);
        }

        // Fix existing potion items in inventory after game restart.
        [HarmonyPatch(typeof(Inventory), "Load")]
        [HarmonyPostfix]
        public static void Inventory_Load_FixPotion(Inventory __instance)
        {
            // Every loaded item is passed to FixDropPrefab, which decides for itself which items
            // to change.
            var items = __instance.GetAllItems();
            foreach (var item in items)
            {
                BerserkRefillPotion.FixDropPrefab(item);
            }
        }

        // Register potion on ZNetScene.Awake (fires on every world load / server setup).
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake_RegisterPotion(ZNetScene __instance)
        {
            // If ObjectDB does not exist yet at this point, registration is left to the ObjectDB
            // hooks.
            if (ObjectDB.instance != null)
            {
                BerserkRefillPotion.Register(ObjectDB.instance);
            }
        }

        // ---------- UseItem hook for Refill Potion ----------
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        public static bool UseItem_RefillPotion(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Only the local player's item use is intercepted.
            if (__instance != Player.m_localPlayer) return true;
            // Matches the potion by its shared name token. A null item or shared data gives null,
            // which fails the comparison, so the original UseItem runs.
            if (item?.m_shared?.m_name != "$item_berserkir_refill") return true;

            var hud = BerserkHUD.Instance;
            // While berserk mode is locked, the use is swallowed with a message and the potion is
            // not consumed.
            if (hud == null || !hud.IsUnlocked)
            {
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.Center,
                    "<color=#FF3300>You have not unlocked Berserkir mode yet!</color>");
                return false;
            }

            // AdminFill is the same call the berserkir_fill console command uses.
            hud.AdminFill();
            MessageHud.instance?.ShowMessage(
                MessageHud.MessageType.Center,
                "<color=#FF3300>RAGE REFILLED!</color>");

            // The cast cannot fail, because __instance was already matched to the local player.
            var inv = ((Player)__instance).GetInventory();
            // One potion is consumed: a stack of 3 becomes 2, and a stack of 1 is removed from the
            // inventory.
            if (item.m_stack > 1)
                item.m_stack--;
            else
                inv?.RemoveItem(item);
            // Returning false stops the original UseItem from also acting on the potion.
            return false;
        }

        // ---------- Camera shake ----------
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        [HarmonyPostfix]
        public static void GameCamera_LateUpdate(GameCamera __instance)
        {
            // Magnitudes of 0.005 or less are treated as no shake.
            float mag = BerserkHUD.ShakeMag;
            if (mag <= 0.005f) return;

            Vector3 r = UnityEngine.Random.insideUnitSphere;
            // Runs after the camera's own LateUpdate and offsets it in world X and Y.
            // insideUnitSphere has length at most 1, so a magnitude of 1.2 moves the camera by up
            // to 0.9 m.
            __instance.transform.position += new Vector3(r.x, r.y, 0f) * mag * 0.75f;
        }

        // ---------- Console command to fill rage (dev / admin) ----------
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal()
        {
            // Flagged as a cheat command. The callback only needs the HUD and does nothing beyond
            // logging if the HUD is missing.
            new Terminal.ConsoleCommand(
                "berserkir_fill",
                "[Berserkir] Instantly fill all rage bars and 5 circles",
                (args) => {
                    var hud = BerserkHUD.Instance;
                    if (hud == null) { Terminal.Log("Berserkir HUD not active."); return; }
                    hud.AdminFill();
                    Terminal.Log("<color=#FF3300>Berserkir: all bars filled — RAGE READY!</color>");
                },
                isCheat: true);
        }

        // Використовуємо Hud.Awake замість брожування по CanvasScaler
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        public static void Hud_Awake(Hud __instance)
        {
            // The search includes inactive children, so a HUD that is already present is not added
            // a second time if Awake runs again.
            if (__instance.GetComponentInChildren<BerserkHUD>(true) == null)
            {
                __instance.gameObject.AddComponent<BerserkHUD>();
            }
        }

        // ---------- Auto-save on quit ----------
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        public static void Player_OnDestroy(Player __instance)
        {
            // As a prefix, this saves berserk data before the local player object is torn down.
            if (__instance == Player.m_localPlayer)
                BerserkHUD.Instance?.SaveData();
        }

        // ---------- Demon melee + charge + slam ----------
        private static bool _isCharging = false;
        /// <summary>
        /// Time of the last claw press, used with GetDemonAttackCooldown to gate repeats.
        /// </summary>
        private static float _lastM1Time = 0f;
        /// <summary>
        /// Time of the last drain tick. It is set into the future when a charge starts, so the
        /// first tick waits out the windup.
        /// </summary>
        private static float _lastHealTick = 0f;
        /// <summary>
        /// Base claw cooldown in seconds, divided by the attack speed multiplier.
        /// </summary>
        private const float M1CooldownBase = 0.8f;
        private const float HealTickInterval = 0.1f;
        /// <summary>
        /// Heal per 0.1 s tick, which is 1.5 HP per second while charging.
        /// </summary>
        private const float HealAmountPerTick = 0.15f;
        /// <summary>
        /// Eitr cost per tick, which is 10 eitr per second.
        /// </summary>
        private const float EitrDrainPerTick = 1f;
        /// <summary>
        /// Stamina cost per tick, which is 16.7 stamina per second; stamina is used only when eitr
        /// runs short.
        /// </summary>
        private const float StaminaDrainPerTick = 1.67f;
        /// <summary>
        /// Seconds of charging before any drain or heal begins.
        /// </summary>
        private const float ChargeWindupTime = 1.2f;
        private static float _chargeStartTime = 0f;
        private static float _lastChargeVfx = 0f;
        /// <summary>
        /// Time of the last demon slam, compared with SlamCooldownSeconds.
        /// </summary>
        private static float _lastSlamTime = 0f;

        private static float GetDemonAttackCooldown()
        {
            // With an attack speed multiplier of 1.6, the cooldown is 0.8 / 1.6 = 0.5 s. Without
            // the status effect, it stays at 0.8 s.
            var se = (Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(SE_Berserk.EffectHash)) as SE_Berserk;
            if (se != null)
            {
                float speedMult = se.GetAttackSpeedMultiplier();
                return M1CooldownBase / speedMult;
            }
            return M1CooldownBase;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void Player_Update_DemonAttacks(Player __instance)
        {
            // Demon abilities apply only to the local player while berserking with a demon prefab
            // loaded, which matches the condition that blocks weapon attacks.
            if (__instance != Player.m_localPlayer) return;
            if (!IsBerserking()) return;
            if (BerserkPlugin.DemonPrefab == null) return;

            // Prevent crouch/block in demon mode
            if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.C))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#FF6600>You're too furious to hide!</color>");
            }

            // M1: Bone claw attack (LMB)
            if (Input.GetMouseButton(0) && Time.time - _lastM1Time > GetDemonAttackCooldown())
            {
                // GetMouseButton is true while the button is held, so holding LMB repeats the claw
                // once per cooldown.
                TryDemonClawAttack(__instance);
            }

            // M2: Ёнергетический charge — пока держать RMB, жрет эйтр/стамину для лечения (RMB)
            if (Input.GetMouseButton(1))
            {
                // Called every frame while RMB is held; the first call starts the charge, and
                // later calls advance its phases.
                TryDemonCharge(__instance);
            }
            else
            {
                // Releasing RMB ends an active charge, which resets it for the next press.
                if (_isCharging)
                {
                    StopDemonCharge(__instance);
                }
            }

            // M3: HP Slam AoE (MMB)
            if (Input.GetMouseButtonDown(2))
            {
                // GetMouseButtonDown fires once per press, and the slam has its own 2 s cooldown
                // on top.
                TryDemonSlam(__instance);
            }
        }

        private static void TryDemonCharge(Player player)
        {
            // The setup runs only on the first frame of a charge.
            if (!_isCharging)
            {
                _isCharging = true;
                _chargeStartTime = Time.time;
                _lastHealTick = Time.time + ChargeWindupTime; // delay passive drain/heal by windup time
                _lastChargeVfx = 0f;

                // This searches the scene for the animation driver each time it is called; without
                // one, the charge still works with no animation.
                var boneSync = UnityEngine.Object.FindFirstObjectByType<BoneSync>();
                if (boneSync != null)
                {
                    boneSync.PlayChargeAnimation();
                }

                // Веселые бабахи при входе в зарядку:
                SpawnVfxAt("vfx_corpse_destruction_small", player.transform.position + Vector3.up);
                SpawnVfxAt("sfx_wraith_idle", player.transform.position);
            }

            // Фаза 1 (Windup): 1.2 секунды зарядки без лечения
            if (Time.time - _chargeStartTime < ChargeWindupTime)
            {
                // Рандомные яркие инжекторы ауры вокруг персонажа для нагнетания призрачности
                if (Time.time - _lastChargeVfx > 0.15f)
                {
                    _lastChargeVfx = Time.time;
                    SpawnVfxAt("vfx_FireAddFuel", player.transform.position + Vector3.up * 1.2f);
                }
                // During the windup, only aura effects spawn, one every 0.15 s, and no resources
                // are drained.
                return;
            }

            // Фаза 2 (Drain + Heal)
            if (Time.time - _lastHealTick < HealTickInterval) return;
            // Timing example: with a start at t, the windup ends at t + 1.2 and _lastHealTick is t
            // + 1.2, so the first tick fires at about t + 1.3 and then every 0.1 s.
            _lastHealTick = Time.time;

            float currentEitr = player.GetEitr();
            float currentStamina = player.GetStamina();
            bool drainSuccess = false;

            // Eitr is drained first; stamina is used only when less than 1 eitr remains.
            if (currentEitr >= EitrDrainPerTick)
            {
                player.UseEitr(EitrDrainPerTick);
                drainSuccess = true;
            }
            else if (currentStamina >= StaminaDrainPerTick)
            {
                player.UseStamina(StaminaDrainPerTick);
                drainSuccess = true;
            }

            if (drainSuccess)
            {
                float currentHp = player.GetHealth();
                float maxHp = player.GetMaxHealth();
                // The resource is drained on every tick, even at full health, but healing only
                // happens below maximum health.
                if (currentHp < maxHp)
                {
                    player.Heal(HealAmountPerTick, true);

                    // Тот самый веселый позеленевший бабах лезвия перезарядки:
                    if (UnityEngine.Random.value < HealAmountPerTick)
                    {
                        SpawnVfxAt("vfx_Potion_health_medium", player.transform.position + Vector3.up);
                    }
                }
            }
            else
            {
                // With neither resource available, the charge stops until RMB is pressed again.
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#FF3300>No energy to drain!</color>");
                StopDemonCharge(player);
            }
        }

        private static void StopDemonCharge(Player player)
        {
            // Clearing the flag makes the next RMB press start a fresh windup.
            _isCharging = false;
            var boneSync = UnityEngine.Object.FindFirstObjectByType<BoneSync>();
            if (boneSync != null)
            {
                boneSync.StopChargeAnimation();
            }
        }

        private static void TryDemonClawAttack(Player player)
        {
            // The time is stamped before anything else, so the cooldown starts from the press, not
            // from when the damage lands.
            _lastM1Time = Time.time;
            _m1Combo = (_m1Combo + 1) % 3;

            float speedMult = 1f;
            var se = (Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(SE_Berserk.EffectHash)) as SE_Berserk;
            if (se != null)
            {
                speedMult = se.GetAttackSpeedMultiplier();
            }

            var boneSync = UnityEngine.Object.FindFirstObjectByType<BoneSync>();
            if (boneSync != null)
            {
                boneSync.PlayAttackAnimation(speedMult);
            }

            // Apply damage after 0.5-second delayed synchronization with hit animation frame
            float baseSwingTime = 0.5f;
            // The damage delay shrinks with attack speed; a multiplier of 1.25 gives 0.5 / 1.25 =
            // 0.4 s.
            float effectiveDelay = baseSwingTime / speedMult;
            // The coroutine runs on the plugin's instance, and the damage uses the player's
            // position at the end of the delay.
            BerserkPlugin.Instance.StartCoroutine(DelayedClawDamage(player, effectiveDelay));
        }

        private static System.Collections.IEnumerator DelayedClawDamage(Player player, float delay)
        {
            yield return new WaitForSeconds(delay);

            DealClawDamage(player);
            SE_Berserk.PlaySlam();
            BerserkHUD.TriggerShake(0.4f);
        }

        private static void DealClawDamage(Player player)
        {
            // The hit sphere is centred 2.5 m ahead and 1 m up with a 2.5 m radius, so it reaches
            // from the player out to about 5 m ahead.
            Vector3 attackOrigin = player.transform.position + player.transform.forward * 2.5f + Vector3.up * 1.0f;
            float range = 2.5f;
            float baseWeaponDmg = GetPlayerWeaponDamage(player);
            // 1.5 × 0.85 = 1.275 times the weapon damage.
            float damageMul = 1.5f * 0.85f; // +50% to current weapon (-15%)

            // Damage scaling by unarmed skill (up to +50%)
            float skillFactor = player.GetSkillFactor(Skills.SkillType.Unarmed);
            // Worked example: a 60-damage weapon at skill factor 0.5 gives 1.275 × 1.25 = 1.59375,
            // so 95.6 in total, split into 57.4 slash and 38.3 fire.
            float fireBonusMul = 1f + skillFactor * 0.5f;
            damageMul = damageMul * fireBonusMul;

            // Fire VFX
            SpawnVfxAt("vfx_HitSparks", attackOrigin);
            SpawnVfxAt("fx_crit", attackOrigin);

            // AoE radius around the attack point
            string[] ignites = new[] { "Burning", "Frost", "Poison", "Lightning" };
            int hitCount = 0;

            // Every character is scanned by distance instead of through a physics query; dead,
            // player, tamed and null entries are skipped.
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == player) continue;
                if (c.IsDead()) continue;
                if (c.IsPlayer()) continue;
                if (c.IsTamed()) continue;

                // Check distance via collider closest point (handles large creatures)
                float dist;
                // Only the first collider found is used. ClosestPoint returns the origin itself
                // when the origin is inside it, which gives a distance of 0.
                var collider = c.GetComponentInChildren<Collider>();
                if (collider != null)
                {
                    Vector3 closest = collider.ClosestPoint(attackOrigin);
                    dist = Vector3.Distance(closest, attackOrigin);
                }
                else
                {
                    dist = Vector3.Distance(c.transform.position, attackOrigin);
                }

                if (dist > range) continue;

                hitCount++;

                // Claw damage is split 60% slash / 40% fire
                var hit = new HitData();
                hit.m_damage.m_slash = baseWeaponDmg * damageMul * 0.6f;
                hit.m_damage.m_fire = baseWeaponDmg * damageMul * 0.4f;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - player.transform.position).normalized;
                hit.m_attacker = player.GetZDOID();
                hit.m_pushForce = 8f;

                // Strong stagger
                hit.m_staggerMultiplier = 4f;

                // Because m_attacker is the local player, this hit goes through the damage prefix
                // and postfix too, where berserk doubles it and splashes it.
                c.Damage(hit);

                // 10% chance to ignite target with one of random ignite effects
                if (UnityEngine.Random.value < 0.10f)
                {
                    string seName = ignites[UnityEngine.Random.Range(0, ignites.Length)];

                    // The status effect is looked up by the stable hash of its name, and
                    // AddStatusEffect is called with resetTime true.
                    int seHash = seName.GetStableHashCode();
                    c.GetSEMan()?.AddStatusEffect(seHash, true, 0, 0f);

                    switch (seName)
                    {
                        case "Burning": SpawnVfxAt("vfx_FireAddFuel", c.GetCenterPoint()); break;
                        case "Frost": SpawnVfxAt("vfx_Frost", c.GetCenterPoint()); break;
                        case "Poison": SpawnVfxAt("vfx_Poison", c.GetCenterPoint()); break;
                        case "Lightning": SpawnVfxAt("vfx_Lightning", c.GetCenterPoint()); break;
                    }
                }

                SpawnVfxAt("vfx_HitSparks", c.GetCenterPoint());
                SpawnVfxAt("vfx_FireAddFuel", c.GetCenterPoint());
            }
        }

        private static float GetPlayerWeaponDamage(Player player)
        {
            var weapon = player.GetCurrentWeapon();
            // Falls back to 30 when the player has no weapon or no shared data.
            if (weapon == null) return 30f;
            var shared = weapon.m_shared;
            if (shared == null) return 30f;
            var dmg = shared.m_damages;
            // Sums all base damage types of the weapon.
            float total = dmg.m_damage + dmg.m_blunt + dmg.m_slash + dmg.m_pierce + dmg.m_chop + dmg.m_pickaxe + dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison + dmg.m_spirit;
            int lvl = weapon.m_quality;
            if (lvl > 1)
            {
                var p = shared.m_damagesPerLevel;
                // Each quality level above 1 adds the listed per-level values; at quality 3 with 6
                // slash per level, this adds 12.
                float bonus = (lvl - 1) * (p.m_damage + p.m_blunt + p.m_slash + p.m_pierce + p.m_fire + p.m_frost + p.m_lightning + p.m_poison + p.m_spirit);
                total += bonus;
            }
            // Totals below 10 are replaced by 30, so a tool with 8 total damage claws as if it had
            // 30.
            return total < 10f ? 30f : total;
        }

        private static void TryDemonSlam(Player player)
        {
            // Returns silently while the 2 s cooldown is running.
            if (Time.time - _lastSlamTime < SlamCooldownSeconds) return;

            float currentHp = player.GetHealth();
            float maxHp = player.GetMaxHealth();
            // At least 15% of maximum health is needed, against a cost of 10%. With 100 max HP and
            // 16 HP, the slam is allowed and leaves 6 HP.
            if (currentHp < maxHp * 0.15f)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#FF3300>You lack blood to unleash fury</color>");
                return;
            }

            // The cooldown and health cost are applied at once, and SetHealth takes the cost
            // directly instead of going through Damage. The explosion follows 0.7 s later.
            _lastSlamTime = Time.time;
            float cost = maxHp * SlamHpCost;
            player.SetHealth(currentHp - cost);

            var boneSync = UnityEngine.Object.FindFirstObjectByType<BoneSync>();
            if (boneSync != null)
            {
                boneSync.PlaySlamAnimation();
            }

            // Apply slam explosion after 0.7-second wind-up sync
            BerserkPlugin.Instance.StartCoroutine(DelayedSlamExplosion(player, 0.7f, cost));
        }

        private static System.Collections.IEnumerator DelayedSlamExplosion(Player player, float delay, float hpCost)
        {
            yield return new WaitForSeconds(delay);

            // The position is read after the delay, so the nova lands wherever the player stands
            // by then.
            Vector3 pos = player.transform.position;

            SpawnSpecialSlamVfx(pos);
            SE_Berserk.DealSlamNova(player, pos);
            BerserkHUD.TriggerShake(2f);
            SE_Berserk.PlaySlam();
        }

        private static void SpawnSpecialSlamVfx(Vector3 pos)
        {
            // 1. Raise massive burning ground and magical vanilla flame tongues
            SpawnVfxAt("vfx_Fader_Fissure", pos);
            // These effects are spawned from prefabs by name; any prefab that cannot be found is
            // simply skipped by SpawnVfxAt.
            SpawnVfxAt("vfx_Fader_SummonFlames", pos);
            SpawnVfxAt("fx_Fader_Meteors_impact", pos);

            // 2. Taller 2-meter flaming towers at the player's location
            SpawnVfxAt("vfx_charred_firestaff_fire", pos + Vector3.up * 1.0f);
            SpawnVfxAt("vfx_charred_firestaff_fire", pos + Vector3.up * 2.0f);

            // 3. Dense ring of outward-moving jump vfx and bouncing burning trees around the player
            for (int i = 0; i < 8; i++)
            {
                // Eight points, 45° apart, on a 2.5 m ring.
                float angle = i * 45f * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2.5f;
                SpawnVfxAt("vfx_lava_hit", pos + offset);
                SpawnVfxAt("vfx_BurningTree", pos + offset + Vector3.up * 0.5f);
            }

            // 4. Magical ground burst around the player
            for (int i = 0; i < 12; i++)
            {
                // Twelve points, 30° apart, on a 5 m ring.
                float angle = i * 30f * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5.0f;
                SpawnVfxAt("vfx_FireAddFuel", pos + offset + Vector3.up * 0.5f);
                SpawnVfxAt("fx_float_fire_cold_floorburst", pos + offset);
            }

            // 5. High pitch sound effects
            SpawnVfxAt("sfx_gdking_stomp", pos);
            // Sounds are spawned the same way as visual effects, from prefabs by name.
            SpawnVfxAt("sfx_Fader_Roar", pos);
        }

        private static void SpawnVfxAt(string prefabName, Vector3 pos)
        {
            // A missing scene or prefab makes this a silent no-op.
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) return;

            // Spawn into an inactive holder so Awake/Start don't fire before we strip components
            GameObject holder = new GameObject("_vfxHolder");
            holder.SetActive(false);

            // Instantiating under the inactive holder keeps the copy inactive while its network
            // components are stripped.
            GameObject vfx = UnityEngine.Object.Instantiate(prefab, holder.transform);
            vfx.transform.position = pos;
            vfx.transform.rotation = Quaternion.identity;

            // Remove ZNetView components so Unity doesn't log errors on non-networked spawn
            foreach (var zn in vfx.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(zn);

            // Remove ZSyncTransform to prevent prefab sync from trying to register it
            foreach (var zs in vfx.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(zs);

            // Reparent to scene root before destroying holder so effect stays alive
            vfx.transform.SetParent(null);
            // The holder is destroyed only after the effect is unparented, so the effect survives.
            UnityEngine.Object.DestroyImmediate(holder);

            // Activating here runs the effect's Awake and Start without its network components.
            vfx.SetActive(true);
            // Each effect is destroyed after 5 s, whatever its own length.
            UnityEngine.Object.Destroy(vfx, 5f);
        }
    }
}
