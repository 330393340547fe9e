/*
 * Builds the altar prefab once by cloning an existing table piece under a hidden holder, and gives
 * it the AltarPiece component. Each ZNetScene.Awake then registers that same static clone in the
 * scene's prefab map, in the localization words and in the Hammer's piece table. When the local
 * player uses a placed altar, the AltarUI window opens at that altar's position.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AuroraSacrificialAltar
{
    /// <summary>
    /// The Sacrificial Altar piece (piece_aurora_sacrificial_altar), built with the Hammer.
    /// Using it opens the altar's window.
    /// </summary>
    public class AltarPiece : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "piece_aurora_sacrificial_altar";
        private const string DisplayName = "Sacrificial Altar";

        private static GameObject _prefab;

        public string GetHoverText() => $"{DisplayName}\n[<color=yellow><b>E</b></color>] Offer trophies";

        public string GetHoverName() => DisplayName;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holds, other humanoids and a missing AltarUI all return false. Only a press by the
            // local player opens the window, and the window keeps this piece's position for the
            // later creature summon.
            if (hold || user != Player.m_localPlayer || AltarUI.Instance == null) return false;
            AltarUI.Instance.Open(transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>Builds the prefab once, then makes sure the scene and the Hammer know it.</summary>
        internal static void Register(ZNetScene zns)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // _prefab is static and its holder survives scene loads, so the clone is built only on
            // the first call. Later calls only register it again.
            if (_prefab == null)
            {
                GameObject template = zns.GetPrefab("piece_blackmarble_table") ?? zns.GetPrefab("piece_table");
                // With neither template present nothing is registered, and the next
                // ZNetScene.Awake tries again.
                if (template == null) { Plugin.Log.LogWarning("No base prefab for the altar piece."); return; }
                // The clone stays active under an inactive holder, so none of its Awake methods run
                // before it is an altar, while the pieces placed from it start active.
                var holder = new GameObject("AltarPrefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _prefab = Object.Instantiate(template, holder.transform);
                _prefab.name = PrefabName;
                var piece = _prefab.GetComponent<Piece>();
                // The "$" keys set here are resolved by the localization entries added below,
                // which are stored without the "$".
                piece.m_name = "$" + PrefabName;
                piece.m_description = "$" + PrefabName + "_desc";
                _prefab.AddComponent<AltarPiece>();
            }

            // Tries each field name in turn. The first one that holds an int-keyed prefab
            // dictionary gets the prefab under the stable hash of its name, and break skips the
            // rest.
            foreach (string name in new[] { "m_namedPrefabs", "m_prefabsByHash" })
            {
                var map = typeof(ZNetScene).GetField(name, flags)?.GetValue(zns) as Dictionary<int, GameObject>;
                if (map == null) continue;
                map[PrefabName.GetStableHashCode()] = _prefab;
                break;
            }

            foreach (string name in new[] { "m_translations", "m_words" })
            {
                var words = typeof(Localization).GetField(name, flags)?.GetValue(Localization.instance) as Dictionary<string, string>;
                if (words == null) continue;
                words[PrefabName] = DisplayName;
                words[PrefabName + "_desc"] = "Offer trophies to Odin for his favor; the offered beasts rise again.";
                break;
            }

            // Any missing link in this chain leaves table null, so the piece is not offered. The
            // Contains check stops repeated scene loads from adding it twice.
            PieceTable table = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (table != null && !table.m_pieces.Contains(_prefab))
            {
                table.m_pieces.Add(_prefab);
                Plugin.Log.LogInfo($"Altar piece '{PrefabName}' registered in the Hammer piece table.");
            }
        }
    }

    [HarmonyPatch]
    public static class AltarPiecePatches
    {
        /// <summary>
        /// Runs after ZNetScene.Awake, so the scene's prefab maps exist by the time Register reads
        /// them.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake(ZNetScene __instance) => AltarPiece.Register(__instance);
    }
}
