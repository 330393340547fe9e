/*
 * Harmony patches that tie AuroraEquipmentManager's Gear inventory to the vanilla local player.
 * The gear state is saved alongside the player's save. Damaged gear items join the worn list so
 * repairs cover them. Equipping moves an item into Gear, and unequipping moves it back to the main
 * inventory. Two patches sit on UnequipItem: the prefix cancels unequipping a broken, equipped
 * item held in Gear. Harmony still runs postfixes when a prefix skips the original, so the
 * postfix's own broken check keeps such an item from being restored.
 */
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.ExtraInventory
{
    // ---- persistence: piggyback player save ----
    [HarmonyPatch(typeof(Player), "Save", new[] { typeof(ZPackage) })]
    public static class ExtraInv_PlayerSavePatch
    {
        // As a prefix, this runs before the vanilla Save.
        private static void Prefix(Player __instance)
        {
            var em = AuroraEquipmentManager.Instance;
            if (em == null || __instance == null) return;
            if (__instance != Player.m_localPlayer) return;   // only the live local player owns the gear
            em.Save(__instance);
        }
    }

    // ---- damaged gear-slot items count as worn so they get repaired ----
    [HarmonyPatch(typeof(Inventory), "GetWornItems")]
    public static class ExtraInv_RepairWornPatch
    {
        private static void Postfix(Inventory __instance, System.Collections.Generic.List<ItemDrop.ItemData> worn)
        {
            var player = Player.m_localPlayer;
            if (player == null || worn == null || __instance != player.GetInventory()) return;
            var gear = AuroraEquipmentManager.Instance?.Gear;
            if (gear == null) return;
            foreach (var it in gear.GetAllItems())
            {
                if (it?.m_shared == null || !it.m_shared.m_useDurability) continue;
                // Only items below full durability are added, and the Contains check avoids
                // listing one item twice.
                if (it.m_durability < it.GetMaxDurability() && !worn.Contains(it)) worn.Add(it);
            }
        }
    }

    // ---- relocate on equip / restore on unequip ----
    [HarmonyPatch(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    public static class ExtraInv_EquipPatch
    {
        // __0 is the item argument and __result is the equip outcome; a failed equip relocates
        // nothing.
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
        {
            if (!__result || __0 == null) return;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player) return;
            var em = AuroraEquipmentManager.Instance;
            if (em == null) return;
            try { em.RelocateToGear(player, __0); } catch { }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    public static class ExtraInv_UnequipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            if (__0 == null) return;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player) return;
            var em = AuroraEquipmentManager.Instance;
            if (em == null) return;
            // broken gear stays equipped (hard rule) — don't restore it until it's fixed
            if (IsBroken(__0)) return;
            try { em.RestoreToMain(player, __0); } catch { }
        }
        // Items that do not use durability never count as broken.
        internal static bool IsBroken(ItemDrop.ItemData it) => it?.m_shared != null && it.m_shared.m_useDurability && it.m_durability <= 0f;
    }

    // ---- hard rule: a broken armour item can't be unstrapped while it has durability <= 0 ----
    [HarmonyPatch(typeof(Humanoid), "UnequipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    public static class ExtraInv_KeepBrokenEquipped
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance != player || __0 == null) return true;
            var em = AuroraEquipmentManager.Instance;
            if (em == null) return true;
            // All four conditions must hold to block the unequip; any other unequip passes through
            // to the original.
            if (ExtraInv_UnequipPatch.IsBroken(__0) && __0.m_equipped && em.Gear != null && em.Gear.ContainsItem(__0))
            {
                return false;              // skip original
            }
            return true;
        }
    }
}
