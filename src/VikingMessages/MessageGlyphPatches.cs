/*
 * Harmony patches take over the item whose drop prefab is named MessageGlyph. UseItem_Prefix sends
 * it to Player.ConsumeItem, and ConsumeItem_Prefix checks placement conditions, starts the timed
 * placement in MessagePlacementHandler and removes one glyph. All other items pass through to the
 * game's own methods. A postfix on Character.Damage cancels a running placement when the local
 * player is hit.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingMessages
{
    [HarmonyPatch]
    public static class MessageGlyphPatches
    {
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        [HarmonyPrefix]
        public static bool ConsumeItem_Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning false skips the game's ConsumeItem, and __result becomes its return value.
            if (item?.m_dropPrefab?.name != "MessageGlyph")
            {
                return true;
            }
            
            if (!CanPlaceMessage(__instance))
            {
                __instance.Message(MessageHud.MessageType.Center, "Cannot place message here!", 0, null);
                __result = false;
                return false;
            }
            
            // One glyph is spent as soon as placement starts; the message itself is created later,
            // when the placement timer runs out.
            MessagePlacementHandler.Instance.StartPlacement(__instance);
            __instance.GetInventory().RemoveItem(item, 1);
            
            __result = true;
            return false;
        }
        
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        public static bool UseItem_Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab?.name != "MessageGlyph")
            {
                return true;
            }
            
            if (__instance is Player player)
            {
                player.ConsumeItem(player.GetInventory(), item, false);
                return false;
            }
            
            // Humanoids that are not players fall through to the original UseItem.
            return true;
        }
        
        /// <summary>
        /// Refuses placement indoors, while swimming, while attached, or when dead.
        /// </summary>
        private static bool CanPlaceMessage(Player player)
        {
            if (player.InInterior())
            {
                return false;
            }
            
            if (player.IsSwimming())
            {
                return false;
            }
            
            if (player.IsAttached())
            {
                return false;
            }
            
            if (player.IsDead())
            {
                return false;
            }
            
            return true;
        }
        
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        public static void Character_Damage_Postfix(Character __instance, HitData hit)
        {
            // This runs after the damage has been processed. CancelPlacement also checks
            // IsPlacing, so this guard only skips the call.
            if (__instance == Player.m_localPlayer && MessagePlacementHandler.Instance.IsPlacing)
            {
                MessagePlacementHandler.Instance.CancelPlacement();
            }
        }
    }
}
