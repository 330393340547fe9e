/*
 * Hooks game startup and piece removal so the blueprint hammer exists in the item and network
 * registries and can turn a placed blueprint build back into its blueprint item. When the local
 * player removes a piece with the hammer, RemovePiece_Prefix finds the aimed piece and rejects any
 * that has no "ABP_" entry in BlueprintManager.Blueprints. For a match it empties the piece's
 * resources, raises SuppressDrops and stores the blueprint and a spawn point in static fields. The
 * postfixes then lower the flag and, only if removal returned true, spawn the blueprint item. The
 * static fields link the prefix to the postfixes of the same call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AuroraBlueprints
{
    [HarmonyPatch]
    public static class BlueprintHammerPatches
    {
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake_Postfix(ObjectDB __instance)
        {
            BlueprintHammerItem.RegisterInObjectDB(__instance);
            // Running on both Awake and CopyOtherDB registers the hammer in a database that was
            // filled by copying as well as in one built from scratch.
            BlueprintHammerItem.RegisterLocalization();
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void ObjectDB_CopyOtherDB_Postfix(ObjectDB __instance)
        {
            BlueprintHammerItem.RegisterInObjectDB(__instance);
            BlueprintHammerItem.RegisterLocalization();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            BlueprintHammerItem.RegisterInZNetScene(__instance);
            if (ObjectDB.instance != null)
                BlueprintHammerItem.RegisterInObjectDB(ObjectDB.instance);
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(BlueprintHammerItem.RecipeRetryRoutine());
        }

        /// <summary>
        /// Original requirements of emptied pieces, keyed by Unity instance ID; RemovePiece_Postfix
        /// clears the whole map once it holds more than 16 entries.
        /// </summary>
        private static readonly Dictionary<int, Piece.Requirement[]> _pendingRestore = new Dictionary<int, Piece.Requirement[]>();

        // Blueprint to hand back once the normal removal reports success.
        private static BlueprintInfo _pendingSpawnInfo;
        private static Vector3 _pendingSpawnPos;

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPrefix]
        public static bool RemovePiece_Prefix(Player __instance, ref bool __result)
        {
            // Cleared first so a blueprint left from an earlier call that exited early can never
            // be spawned by this one.
            _pendingSpawnInfo = null;
            if (__instance != Player.m_localPlayer) return true;
            if (!BlueprintHammerItem.IsLocalWielding()) return true;

            // Find aimed piece via PieceRayTest
            Piece aimedPiece = null;
            try
            {
                var mi = typeof(Player).GetMethod("PieceRayTest",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (mi != null)
                {
                    // Invoke writes out parameters back into this array, so after a hit the third
                    // slot holds the aimed piece; any reflection failure is swallowed and leaves
                    // it null.
                    object[] args = { Vector3.zero, Vector3.zero, null, null, null, false };
                    bool hit = (bool)mi.Invoke(__instance, args);
                    if (hit) aimedPiece = args[2] as Piece;
                }
            }
            catch { }

            if (aimedPiece == null) return true;

            string pieceName = aimedPiece.gameObject.name;
            // Unity appends "(Clone)" to instances, so "stone_wall(Clone)" becomes key
            // "ABP_stone_wall"; a name that starts with "(Clone)" is left whole.
            int cloneIdx = pieceName.IndexOf("(Clone)");
            if (cloneIdx > 0) pieceName = pieceName.Substring(0, cloneIdx).Trim();
            string bpName = "ABP_" + pieceName;

            if (!BlueprintManager.Blueprints.ContainsKey(bpName))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "That is not a blueprint build", 0, null);
                // Skipping the original with a false result keeps the piece in place, and the
                // spawn postfix then sees false and spawns nothing.
                __result = false;
                return false;
            }

            BlueprintInfo info = BlueprintManager.Blueprints[bpName];
            // The item appears 0.75 units above the removed piece's position.
            Vector3 spawnPos = aimedPiece.transform.position + Vector3.up * 0.75f;

            _pendingSpawnInfo = info;
            _pendingSpawnPos = spawnPos;

            // Clear Requirements so the vanilla RemovePiece flow doesn't drop resources
            Piece bpPiece = aimedPiece;
            Piece.Requirement[] saved = bpPiece.m_resources;
            // An empty array leaves the vanilla removal nothing to drop, so only the blueprint
            // item comes back.
            bpPiece.m_resources = new Piece.Requirement[0];

            BlueprintHammerItem.SuppressDrops = true;
            try { _pendingRestore[bpPiece.GetInstanceID()] = saved; }
            catch { }

            return true;
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPostfix]
        public static void RemovePiece_Postfix()
        {
            // Harmony runs postfixes even when the prefix skipped the original, so the flag is
            // lowered on every path.
            BlueprintHammerItem.SuppressDrops = false;
            if (_pendingRestore.Count > 16) _pendingRestore.Clear();
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPostfix]
        private static void RemovePiece_SpawnPostfix(bool __result)
        {
            BlueprintInfo info = _pendingSpawnInfo;
            // Taken and cleared together so one removal spawns at most one blueprint.
            _pendingSpawnInfo = null;
            if (info == null || !__result) return;

            try { SpawnSpecificBlueprint(info, _pendingSpawnPos); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("BlueprintHammer: spawn blueprint failed: " + ex.Message);
            }
        }

        public static void SpawnSpecificBlueprint(BlueprintInfo info, Vector3 pos)
        {
            if (info == null || info.BlueprintPrefab == null) return;
            GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
            // Spawns nothing unless ObjectDB has a "Hammer" prefab.
            if (hammerPrefab == null) return;

            // The blueprint prefab is spawned, so the network object carries its identity, then
            // given the blueprint's shared data and drop prefab.
            GameObject spawned = Object.Instantiate(info.BlueprintPrefab, pos,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            // Drops the "(Clone)" suffix Unity adds, so the object carries the prefab's exact
            // name.
            spawned.name = info.BlueprintPrefab.name;

            var di = spawned.GetComponent<ItemDrop>();
            if (di != null)
            {
                var src = info.BlueprintPrefab.GetComponent<ItemDrop>();
                if (src?.m_itemData?.m_shared != null)
                    di.m_itemData.m_shared = src.m_itemData.m_shared;
                di.m_itemData.m_stack = 1;
                di.m_itemData.m_dropPrefab = info.BlueprintPrefab;
            }
        }
    }
}
