/*
 * Turns three existing vault-key items into consumable potions once ObjectDB wakes with all three
 * present. Postfix builds an hour-long SE_Stats for each key through MakeSE. Potionize then
 * rewrites each key's shared item data so it is consumable, stacks to 10, grants its effect on use
 * and borrows a mead icon. If any key is missing, nothing changes and _done stays false, so a
 * later ObjectDB.Awake tries again; after one success, later calls return at once.
 */
using HarmonyLib;
using UnityEngine;
using System;

namespace RenriVan.Episode3.Items
{
    /// <summary>
    /// Converts the three milestone vault keys (bronze/silver/gold) into 1-hour consumable buff potions:
    ///   bronze → doubled stamina regen + reduced stamina drain while sprinting
    ///   silver → +150 carry weight + 15% move speed
    ///   gold   → doubled health regen + damage resistance
    /// Each effect lasts 3600s.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class VaultKeyPotions
    {
        private static bool _done;

        private static void Postfix(ObjectDB __instance)
        {
            if (_done || __instance == null) return;
            var bronze = __instance.GetItemPrefab("dratania_vaultkey_bronze");
            var silver = __instance.GetItemPrefab("dratania_vaultkey_silver");
            var gold   = __instance.GetItemPrefab("dratania_vaultkey_gold");
            if (bronze == null || silver == null || gold == null) return;

            // Runtime status effects for the three potions.
            var seVigor   = MakeSE(__instance, "AuroraPotVigor",   "Draught of Vigor",   se => { se.m_staminaRegenMultiplier = 2f; se.m_runStaminaDrainModifier = -0.25f; });
            var seHauler  = MakeSE(__instance, "AuroraPotHauler",  "Draught of the Hauler", se => { se.m_addMaxCarryWeight = 150f; se.m_speedModifier = 0.15f; });
            // Resistant is applied to the generic Damage type and to Blunt and Slash.
            var seBulwark = MakeSE(__instance, "AuroraPotBulwark", "Draught of the Bulwark", se => { se.m_healthRegenMultiplier = 2f; se.m_mods = new System.Collections.Generic.List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = HitData.DamageType.Damage, m_modifier = HitData.DamageModifier.Resistant }, new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant }, new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant } }; });

            // Each key's prefab is paired with the effect built for it above, and the names passed
            // here overwrite the items' own names.
            Potionize(__instance, bronze, "Draught of Vigor",   "Bronze brew. Doubled stamina regen and reduced sprint drain for 1 hour.", seVigor);
            Potionize(__instance, silver, "Draught of the Hauler", "Silver brew. +150 carry weight and +15% movement speed for 1 hour.", seHauler);
            Potionize(__instance, gold,   "Draught of the Bulwark", "Gold brew. Doubled health regen and resistance to physical damage for 1 hour.", seBulwark);

            MakeSE(__instance, "AuroraSprint", "Sprint", se => se.m_speedModifier = 1f);

            _done = true;
            Episode3Core.Log?.LogInfo("[VaultKeyPotions] Converted 3 vault keys into 1-hour buff potions.");
        }

        private static SE_Stats MakeSE(ObjectDB odb, string name, string display, Action<SE_Stats> cfg)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = display;
            // Every effect made here gets this duration; cfg runs afterwards, so a config lambda
            // could still change it.
            se.m_ttl = 3600f; // 1 hour
            cfg(se);
            // The effect goes into ObjectDB's status-effect list alongside the item data that
            // refers to it.
            if (!odb.m_StatusEffects.Contains(se)) odb.m_StatusEffects.Add(se);
            return se;
        }

        private static void Potionize(ObjectDB odb, GameObject prefab, string name, string desc, SE_Stats se)
        {
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return;
            shared.m_name = name;
            shared.m_description = desc;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_consumeStatusEffect = se;
            shared.m_maxStackSize = 10;
            // All food values are zeroed so the item gives no food stats; its use effect comes
            // from m_consumeStatusEffect.
            shared.m_food = 0f; shared.m_foodStamina = 0f; shared.m_foodEitr = 0f; shared.m_foodBurnTime = 0f;
            shared.m_questItem = false;
            // Borrow a mead's icon for stack visuals
            var brew = odb.GetItemPrefab("MeadTasty") ?? odb.GetItemPrefab("MeadHealthMinor") ?? odb.GetItemPrefab("MeadStaminaMinor");
            // The first mead found in the listed order supplies its icons; if none exists or it
            // has no icons, the key keeps its own.
            var bs = brew?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (bs != null && bs.m_icons != null && bs.m_icons.Length > 0) shared.m_icons = bs.m_icons;
        }
    }
}
