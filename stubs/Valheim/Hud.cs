// Stand-in for the game (Valheim): Hud — the in-game HUD: health panel, biome banner and the build menu's piece selection.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_healthPanel;
    private GameObject m_pieceSelectionWindow;
    private GameObject m_biome;
    private TextMeshProUGUI m_biomeName;
    private GameObject m_pieceCategoryRoot;
    private GameObject[] m_pieceCategoryTabs = new GameObject[0];
    private Piece.PieceCategory m_lastPieceCategory = (Piece.PieceCategory)(-1);

    /// <summary>
    /// Awake builds bare, empty children in code; the game's Hud finds them already built in its
    /// prefab.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_healthPanel = Child("HealthPanel", transform).GetComponent<RectTransform>();
        m_biome = Child("Biome", transform);
        m_biomeName = Child("BiomeName", m_biome.transform).AddComponent<TextMeshProUGUI>();
        m_biome.SetActive(false);
        m_pieceSelectionWindow = Child("PieceSelection", transform);
        m_pieceCategoryRoot = Child("Categories", m_pieceSelectionWindow.transform);
        m_pieceSelectionWindow.SetActive(false);
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_buildPieces == null || !IsPieceSelectionVisible()) return;
        if (player.m_buildPieces.GetSelectedCategory() != m_lastPieceCategory) UpdatePieceList(player, player.m_buildPieces.GetSelectedCategory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
        Player player = Player.m_localPlayer;
        if (m_pieceSelectionWindow.activeSelf && player != null && player.m_buildPieces != null)
            UpdatePieceList(player, player.m_buildPieces.GetSelectedCategory());
    }

    // One tab per category that has pieces (modded categories after the game's five).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceList(Player player, Piece.PieceCategory category)
    {
        // Here only empty category tab objects are grown, at most 32; no piece buttons or icons
        // are made, unlike the game, which fills the selection grid with them.
        m_lastPieceCategory = category;
        int max = (int)Piece.PieceCategory.Furniture;
        foreach (GameObject go in player.m_buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_category != Piece.PieceCategory.All && (int)piece.m_category > max) max = (int)piece.m_category;
        }
        while (m_pieceCategoryTabs.Length < max + 1 && m_pieceCategoryTabs.Length < 32)
        {
            var tabs = new GameObject[m_pieceCategoryTabs.Length + 1];
            m_pieceCategoryTabs.CopyTo(tabs, 0);
            tabs[tabs.Length - 1] = Child("Tab" + (tabs.Length - 1), m_pieceCategoryRoot.transform);
            m_pieceCategoryTabs = tabs;
        }
    }
}
