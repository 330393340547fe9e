/*
 * Holds one blueprint's source piece prefab, with its original name, requirements, station and
 * category, plus display name and item prefab.
 */
using UnityEngine;

namespace AuroraBlueprints
{
    public class BlueprintInfo
    {
        public GameObject PiecePrefab;
        public string OriginalPieceName;
        public string DisplayName;
        public Piece.Requirement[] OriginalRequirements;
        public CraftingStation OriginalCraftingStation;
        public Piece.PieceCategory OriginalCategory;
        public GameObject BlueprintPrefab;
    }
}
