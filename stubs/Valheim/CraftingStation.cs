// Stand-in for the game (Valheim): CraftingStation — a workbench, forge and the like, found by name within build range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() { m_allStations.Add(this); }

    private void OnDestroy() { m_allStations.Remove(this); }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
            if (s != null && s.gameObject.activeInHierarchy && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return true;
        return false;
    }
}
