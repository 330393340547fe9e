// Stand-in for the game (Valheim): PieceTable — a build tool's list of piece prefabs and what of it is available.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private Piece.PieceCategory m_selectedCategory = Piece.PieceCategory.Misc;
    private readonly List<List<Piece>> m_availablePieces = new List<List<Piece>>();

    // Sorts the known pieces into one list per category (All goes into every one).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        for (int i = 0; i <= (int)Piece.PieceCategory.Furniture; i++) m_availablePieces.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            bool known = noPlacementCost || knownRecipies == null || knownRecipies.Contains(piece.m_name) || knownRecipies.Contains(go.name);
            if (!known) continue;
            if (hideUnavailable && player != null && !noPlacementCost && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
            if (piece.m_category == Piece.PieceCategory.All) { foreach (var list in m_availablePieces) list.Add(piece); continue; }
            int idx = (int)piece.m_category;
            while (m_availablePieces.Count <= idx) m_availablePieces.Add(new List<Piece>());
            m_availablePieces[idx].Add(piece);
        }
    }

    public void SetCategory(int index) { m_selectedCategory = (Piece.PieceCategory)index; }

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;

    /// <summary>
    /// The game returns the piece chosen in the category's grid; this stub returns its first
    /// available piece, else the first matching prefab.
    /// </summary>
    public Piece GetSelectedPiece()
    {
        int idx = (int)m_selectedCategory;
        if (idx >= 0 && idx < m_availablePieces.Count && m_availablePieces[idx].Count > 0) return m_availablePieces[idx][0];
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (piece.m_category == m_selectedCategory || piece.m_category == Piece.PieceCategory.All)) return piece;
        }
        return null;
    }
}
