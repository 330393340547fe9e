using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.Territory
{
    /// <summary>
    /// Building earns Influence. Every piece the local player places counts toward the next point;
    /// the point comes after a random <c>InfluencePerPiecesMin</c>..<c>Max</c> pieces, and a piece
    /// type placed again and again counts ever less. The piece that earns the point is stamped
    /// (ZDO "aurora_infl_u" union, "aurora_infl_w" amount), so tearing it down takes the point back
    /// and <see cref="UnionInfluence.RebuildFromWorld"/> can re-derive the map from the stamps.
    /// <see cref="LastPlaced"/> is the piece the local player placed last.
    /// </summary>
    [HarmonyPatch]
    public static class Influence_TrackPlacedPiece
    {
        private const string KeyUnion  = "aurora_infl_u";
        private const string KeyAmount = "aurora_infl_w";

        /// <summary>The piece instance the local player placed last.</summary>
        public static Piece LastPlaced;

        private static readonly Dictionary<string, int> _placedByName = new Dictionary<string, int>();
        private static float _progress;
        private static int _need;

        // The game stamps the builder on a piece right after placing it.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        private static void Piece_SetCreator(Piece __instance)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (__instance == null || p == null || __instance.GetCreator() != p.GetPlayerID()) return;
                LastPlaced = __instance;
                OnPlaced(p, __instance);
            }
            catch { }
        }

        private static void OnPlaced(Player p, Piece piece)
        {
            if (Episode3Config.InfluenceEnabled != null && !Episode3Config.InfluenceEnabled.Value) return;
            var union = Unions.UnionMembership.GetUnion(p);
            var def = Unions.UnionRegistry.Get(union);
            if (def == null || !def.HoldsTerritory) return;
            Vector3 pos = piece.transform.position;
            if (UnionInfluence.IsNeutral(pos)) return;

            // Spamming one piece pays ever less: the n-th copy of a piece counts 1 / (1 + (n-1)/10).
            string name = Utils.GetPrefabName(piece.gameObject) ?? "";
            _placedByName.TryGetValue(name, out int n);
            _placedByName[name] = ++n;
            _progress += 1f / (1f + (n - 1) * 0.1f);

            if (_need <= 0) _need = Roll();
            if (_progress < _need) return;
            _progress -= _need;
            _need = Roll();

            float amount = RenriVan.Episode3.Events.LandRush.InfluenceMultiplier;
            var zdo = piece.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                zdo.Set(KeyUnion, (int)union);
                zdo.Set(KeyAmount, amount);
            }
            UnionInfluenceRPC.Instance?.RequestAdd(pos, union, amount);
            InfluencePopup.Show(p, $"+{amount:0.#} Influence");
        }

        /// <summary>Pieces needed for the next point, re-rolled each time.</summary>
        private static int Roll()
        {
            int min = Episode3Config.InfluencePerPiecesMin != null ? Episode3Config.InfluencePerPiecesMin.Value : 3;
            int max = Episode3Config.InfluencePerPiecesMax != null ? Episode3Config.InfluencePerPiecesMax.Value : 6;
            min = Mathf.Max(1, min);
            max = Mathf.Max(min, max);
            return Random.Range(min, max + 1);
        }

        // A stamped piece that is torn down takes its influence back.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        [HarmonyPrefix]
        private static void Piece_DropResources(Piece __instance)
        {
            try
            {
                var nview = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var zdo = nview.GetZDO();
                float amount = zdo.GetFloat(KeyAmount, 0f);
                var union = (Unions.UnionType)zdo.GetInt(KeyUnion, 0);
                if (amount <= 0f || union == Unions.UnionType.None) return;
                // Cleared first so the same piece never refunds twice.
                zdo.Set(KeyAmount, 0f);
                UnionInfluenceRPC.Instance?.RequestAdd(__instance.transform.position, union, -amount);
            }
            catch { }
        }
    }
}
