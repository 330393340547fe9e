// Stand-in for the game (Valheim): PrivateArea — a ward: inside its radius only its builder may act.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ignores flash and wardCheck; unlike the game, every ward here counts as switched on and has no
/// permitted list.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 32f;
    public GameObject m_enabledEffect;
    private Piece m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }

    private void OnDestroy() { m_allAreas.Remove(this); }

    private bool IsPermitted(long playerID) => m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.IsPermitted(id)) return false;
        }
        return true;
    }
}
