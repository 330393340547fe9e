using System;
using HarmonyLib;
using UnityEngine;

namespace WardInfusion.Patches
{
    /// <summary>
    /// Applies every WardInfusion hook one by one, so one patch that fails (a game update renamed
    /// its target) is logged and the rest still apply.
    /// </summary>
    public static class SafePatcher
    {
        public static void ApplyPatches(Harmony harmony)
        {
            int applied = 0;
            applied += Patch(harmony, typeof(ObjectDB), "Awake", postfix: nameof(ObjectDB_Postfix));
            applied += Patch(harmony, typeof(ObjectDB), "CopyOtherDB", postfix: nameof(ObjectDB_Postfix));
            applied += Patch(harmony, typeof(ZNetScene), "Awake", postfix: nameof(ZNetScene_Awake_Postfix));
            applied += Patch(harmony, typeof(Piece), "Awake", postfix: nameof(Piece_Awake_Postfix));
            applied += Patch(harmony, typeof(Player), "Update", postfix: nameof(Player_Update_Postfix));
            // The pieces a ward can guard refuse their use to players the ward does not permit.
            foreach (Type type in new[] { typeof(Container), typeof(TeleportWorld) })
                applied += Patch(harmony, type, "Interact", prefix: nameof(Interact_Prefix));
            WardInfusionPlugin.Instance.Logger.LogInfo($"SafePatcher: {applied} patch(es) applied.");
        }

        private static int Patch(Harmony harmony, Type type, string method, string prefix = null, string postfix = null)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null)
                {
                    WardInfusionPlugin.Instance.Logger.LogWarning($"SafePatcher: {type.Name}.{method} not found, skipped.");
                    return 0;
                }
                harmony.Patch(original,
                    prefix != null ? new HarmonyMethod(typeof(SafePatcher), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(SafePatcher), postfix) : null);
                return 1;
            }
            catch (Exception ex)
            {
                WardInfusionPlugin.Instance.Logger.LogWarning($"SafePatcher: {type.Name}.{method} failed: {ex.Message}");
                return 0;
            }
        }

        // The Ward Essence item and its recipe join the object database whenever it starts in a
        // world: the item takes its icon and the recipe its workbench from the scene's prefabs, so
        // the main menu's database (no ZNetScene yet) is left alone.
        private static void ObjectDB_Postfix(ObjectDB __instance)
        {
            if (ZNetScene.instance == null) return;
            WardInfusionManager.RegisterWardEssenceItem(__instance);
            WardInfusionManager.RegisterWardEssenceRecipe(__instance);
        }

        // The scene's prefabs may start after the object database.
        private static void ZNetScene_Awake_Postfix()
        {
            if (ObjectDB.instance != null) ObjectDB_Postfix(ObjectDB.instance);
        }

        // Wardable pieces get their hover; a piece whose ZDO names a ward owner is warded again
        // when it loads.
        private static void Piece_Awake_Postfix(Piece __instance)
        {
            GameObject go = __instance.gameObject;
            if (!WardInfusionManager.CanBeWarded(go)) return;
            WardHoverable.AddToPiece(go);
            ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null && zdo.GetLong(WardInfusionPlugin.WardOwnerHash) != 0L && go.GetComponent<WardedPiece>() == null)
                go.AddComponent<WardedPiece>();
        }

        // Alt+E infuses the hovered piece, or opens the ward window on a warded one; 1 and 2
        // choose in that window.
        private static void Player_Update_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (alt && Input.GetKeyDown(KeyCode.E))
            {
                GameObject hover = __instance.GetHoverObject();
                if (hover == null) return;
                WardedPiece warded = hover.GetComponentInParent<WardedPiece>();
                if (warded != null && warded.IsWarded()) WardInfusionManager.ShowWardUI(warded);
                else WardInfusionManager.ApplyWardToPiece(__instance, hover);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha1)) WardInfusionManager.HandleWardUIInput(1);
            else if (Input.GetKeyDown(KeyCode.Alpha2)) WardInfusionManager.HandleWardUIInput(2);
        }

        private static bool Interact_Prefix(Component __instance)
        {
            WardedPiece warded = __instance.GetComponentInParent<WardedPiece>();
            if (warded == null || !warded.IsWarded() || !warded.IsWardActive() || warded.IsLocalPlayerPermitted()) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This piece is warded.");
            return false;
        }
    }
}
