using HarmonyLib;
using AuroraEventManager.Core;

namespace AuroraEventManager
{
    /// <summary>
    /// Patches to intercept death loot for event monsters
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class Character_OnDeath_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance)
        {
            // Unlike the hit patch, this check is by name only and never reads the ZDO marker.
            if (__instance == null) return;
            
            string prefabName = __instance.gameObject.name;
            
            // Check if this is an event monster by name
            if (!prefabName.Contains("AEM_")) return;
            
            UnityEngine.Debug.Log($"[AuroraEventManager] Event monster dying: {prefabName}");
            
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Death loot needs the ZDO, both for the loot data and for the already-dropped flag.
            if (view == null || view.GetZDO() == null)
            {
                UnityEngine.Debug.LogWarning($"[AuroraEventManager] No ZNetView/ZDO on dying {prefabName}");
                return;
            }
            
            // Only the owner drops loot
            if (!view.IsOwner())
            {
                // Only the owner drops death loot, so each kill drops once across peers.
                UnityEngine.Debug.Log($"[AuroraEventManager] Not owner of dying {prefabName}, skipping death loot");
                return;
            }
            
            ZDO zdo = view.GetZDO();
            
            // Check if we already dropped death loot
            if (zdo.GetBool("AEM_DeathLootDropped", false))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Death loot already dropped for {prefabName}");
                return;
            }
            
            // Mark as dropped
            zdo.Set("AEM_DeathLootDropped", true);
            
            // Get stored loot data
            string itemPool = zdo.GetString("AEM_ItemPool", "");
            if (string.IsNullOrEmpty(itemPool))
            {
                UnityEngine.Debug.LogWarning($"[AuroraEventManager] No item pool in ZDO for dying {prefabName}");
                return;
            }
            
            // The defaults 10..20 apply only if spawning stored no range. The amount is inclusive,
            // for example 10 to 20.
            int killMin = zdo.GetInt("AEM_KillDropMin", 10);
            int killMax = zdo.GetInt("AEM_KillDropMax", 20);
            
            // Pick random item and amount
            string[] items = itemPool.Split(',');
            string selectedItem = items[_random.Next(items.Length)];
            int amount = _random.Next(killMin, killMax + 1);
            
            UnityEngine.Debug.Log($"[AuroraEventManager] DEATH LOOT: {amount}x {selectedItem}");
            RewardHandler.DropItemsAtPosition(selectedItem, amount, __instance.transform.position);
        }
        
        private static System.Random _random = new System.Random();
    }
    
    /// <summary>
    /// Blocks vanilla loot drops for event monsters
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    public static class CharacterDrop_OnDeath_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(CharacterDrop __instance)
        {
            // This check is by name only, so an event monster that has lost "AEM_" from its name
            // keeps its vanilla drops.
            string prefabName = __instance.gameObject.name;
            
            // Block vanilla loot for any event monster
            if (prefabName.Contains("AEM_"))
            {
                UnityEngine.Debug.Log($"[AuroraEventManager] Blocking vanilla loot for {prefabName}");
                // Returning false skips the original CharacterDrop.OnDeath, so only the mod's own
                // loot appears.
                return false; // Block vanilla loot
            }
            
            return true; // Allow loot to drop
        }
    }
    
    /// <summary>
    /// Additional patch to monitor monster setup
    /// </summary>
    [HarmonyPatch(typeof(Character), "Start")]
    public static class Character_Start_Patch
    {
        /// <summary>
        /// Logging only; it changes nothing on the monster.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            
            string prefabName = __instance.gameObject.name;
            
            // Check for our custom monsters
            if (prefabName.Contains("AEM_"))
            {
                var view = __instance.GetComponent<ZNetView>();
                bool hasZDO = view?.GetZDO() != null;
                bool isOwner = view?.IsOwner() ?? false;
                
                UnityEngine.Debug.Log($"[AuroraEventManager] Event monster started: {prefabName}, hasZDO={hasZDO}, isOwner={isOwner}");
            }
        }
    }
}
