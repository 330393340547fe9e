using HarmonyLib;
using AuroraEventManager.Core;
using UnityEngine;

namespace AuroraEventManager
{
    /// <summary>
    /// Patches Character.Damage to intercept player hits on event monsters.
    /// This is the right place to trigger hit loot because it's called on hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Character_Damage_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance, HitData hit)
        {
            // A prefix on Character.Damage runs on every hit in the game, so it exits early on
            // missing data before doing any work.
            if (__instance == null || hit == null) return;
            
            // Get the attacker
            Character attacker = hit.GetAttacker();
            
            if (attacker != null)
            {
                string attackerName = attacker.gameObject.name;
                // Checked against the attacker, not the target: this prefix only neutralises hits
                // dealt by event monsters.
                bool isEventMonster = IsEventMonster(attacker.gameObject);
                
                if (isEventMonster)
                {
                    Debug.Log($"[AuroraEventManager] Event monster {attackerName} attacking {__instance.name}");
                    
                    // If the hit is against a player, apply status effect
                    if (__instance is Player targetPlayer)
                    {
                        // Apply status effect from monster to player
                        ZNetView view = attacker.GetComponent<ZNetView>();
                        if (view?.GetZDO() != null)
                        {
                            // The effect name comes from the monster's ZDO, written at spawn, so
                            // every peer reads the same configured value.
                            string effectName = view.GetZDO().GetString("AEM_StatusEffect", "");
                            if (!string.IsNullOrEmpty(effectName))
                            {
                                ApplyStatusEffect(targetPlayer, effectName);
                                Debug.Log($"[AuroraEventManager] Applied {effectName} debuff to {targetPlayer.GetPlayerName()}");
                            }
                            else
                            {
                                // An empty string means no effect was configured; the hit is still
                                // zeroed below.
                                Debug.Log($"[AuroraEventManager] No status effect configured for {attackerName}");
                            }
                        }
                    }
                    
                    // Cancel ALL damage dealt by event monsters
                    hit.m_damage.m_damage = 0;
                    // Every damage type plus push, backstab and stagger is cleared, so an event
                    // monster's hit does nothing beyond the status effect. A damage type added to
                    // HitData later would not be cleared here.
                    hit.m_damage.m_blunt = 0;
                    hit.m_damage.m_slash = 0;
                    hit.m_damage.m_pierce = 0;
                    hit.m_damage.m_chop = 0;
                    hit.m_damage.m_pickaxe = 0;
                    hit.m_damage.m_fire = 0;
                    hit.m_damage.m_frost = 0;
                    hit.m_damage.m_lightning = 0;
                    hit.m_damage.m_poison = 0;
                    hit.m_damage.m_spirit = 0;
                    hit.m_pushForce = 0f;
                    hit.m_backstabBonus = 0f;
                    // These are multipliers and forces, so zero removes knockback and stagger, not
                    // just damage.
                    hit.m_staggerMultiplier = 0f;
                }
            }
        }
        
        /// <summary>
        /// Postfix: triggers when an event monster is hit by a player.
        /// This is called AFTER damage is applied, so we handle loot here.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance, HitData hit)
        {
            // The postfix runs for every Character.Damage call, including hits the prefix zeroed,
            // so it filters by the damaged instance instead.
            if (__instance == null || hit == null) return;
            
            string monsterName = __instance.gameObject.name;
            
            // Check if this is an event monster being hit
            if (!IsEventMonster(__instance.gameObject)) return;
            
            Debug.Log($"[AuroraEventManager] Event monster {monsterName} was hit!");
            
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Without a ZNetView or ZDO there is no loot data or cooldown stamp to read, so no
            // loot drops.
            if (view == null) 
            {
                Debug.LogWarning($"[AuroraEventManager] No ZNetView on {monsterName}");
                return;
            }
            
            ZDO zdo = view.GetZDO();
            if (zdo == null) 
            {
                Debug.LogWarning($"[AuroraEventManager] No ZDO on {monsterName}");
                return;
            }
            
            // Only the owner should drop loot
            if (!view.IsOwner()) 
            {
                // Only the owner drops loot, so one hit seen by several peers produces a single
                // drop.
                Debug.Log($"[AuroraEventManager] Not owner of {monsterName}, skipping loot");
                return;
            }
            
            // Cooldown check
            float lastHit = zdo.GetFloat("AEM_LastHitTime", 0f);
            // Hits closer than 0.5 s apart drop nothing. Example: hits at 10.0 s and 10.3 s give
            // one drop. The stamp uses the owner's Time.time, which is a per-process clock.
            if (Time.time >= lastHit && Time.time - lastHit < 0.5f) 
            {
                Debug.Log($"[AuroraEventManager] Cooldown active for {monsterName}");
                return;
            }
            // The stamp is written before the pool checks, so a hit that finds no pool still
            // starts the cooldown.
            zdo.Set("AEM_LastHitTime", Time.time);
            
            // Get stored loot data
            string itemPool = zdo.GetString("AEM_ItemPool", "");
            if (string.IsNullOrEmpty(itemPool)) 
            {
                Debug.LogWarning($"[AuroraEventManager] No item pool in ZDO for {monsterName}");
                return;
            }
            
            // The defaults 1 and 3 apply only when the spawn code did not store a range.
            int hitMin = zdo.GetInt("AEM_HitDropMin", 1);
            int hitMax = zdo.GetInt("AEM_HitDropMax", 3);
            
            // Pick random item and amount
            string[] items = itemPool.Split(',');
            // The pool is a comma-joined list; an entry with spaces or an empty entry is passed
            // through as written.
            string selectedItem = items[_random.Next(items.Length)];
            // Random.Next has an exclusive upper bound, hence the +1: a range of 1..3 gives 1, 2
            // or 3. If min is greater than max + 1, Next throws.
            int amount = _random.Next(hitMin, hitMax + 1);
            
            // Drop position - use hit point if available, otherwise monster position
            Vector3 dropPos = hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position;
            
            Debug.Log($"[AuroraEventManager] HIT LOOT: {amount}x {selectedItem} at {dropPos}");
            RewardHandler.DropItemsAtPosition(selectedItem, amount, dropPos);
        }
        
        // Check if a gameobject is an event monster
        private static bool IsEventMonster(GameObject go)
        {
            if (go == null) return false;
            
            // Check by name first (most reliable for event instances)
            string name = go.name;
            // A name match short-circuits the ZDO lookup. Any object whose name contains "AEM_"
            // counts as an event monster.
            if (name.Contains("AEM_")) return true;
            
            // Check ZDO marker (works on all clients)
            ZNetView view = go.GetComponent<ZNetView>();
            if (view?.GetZDO() != null)
            {
                // This ZDO flag is set at spawn, so a renamed instance is still recognised.
                if (view.GetZDO().GetBool("AEM_IsEventMonster", false))
                    return true;
            }
            
            return false;
        }
        
        // Apply status effect to player by name
        private static void ApplyStatusEffect(Player player, string effectName)
        {
            if (player == null || string.IsNullOrEmpty(effectName)) return;
            
            try
            {
                SEMan semanager = player.GetSEMan();
                // The search is by the effect's object name, a linear scan of ObjectDB.
                if (semanager == null) return;
                
                // Find the status effect in ObjectDB
                if (ObjectDB.instance?.m_StatusEffects != null)
                {
                    foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
                    {
                        if (effect != null && effect.name == effectName)
                        {
                            // Apply it with a 1.5 second duration
                            StatusEffect applied = semanager.AddStatusEffect(effect.NameHash(), resetTime: true);
                            if (applied != null)
                            {
                                applied.m_ttl = 1.5f;
                            }
                            // The method returns after the first name match, so the warning below
                            // fires only when nothing matched.
                            return;
                        }
                    }
                }
                
                Debug.LogWarning($"[AuroraEventManager] Status effect '{effectName}' not found in ObjectDB");
            }
            catch (System.Exception e)
            {
                // Any failure while applying the effect is logged and swallowed, so the damage
                // patch still runs.
                Debug.LogWarning($"[AuroraEventManager] Failed to apply status effect: {e.Message}");
            }
        }
        
        private static System.Random _random = new System.Random();
    }
}
