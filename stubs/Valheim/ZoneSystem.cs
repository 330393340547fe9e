// Stand-in for the game (Valheim): zones, locations and global keys of the stand-in world (flat ground 10 above the water).
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public int m_quantity;
        public float m_maxTerrainDelta = 2f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    private void Awake()
    {
        instance = this;
        SetupLocations();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetupLocations()
    {
        foreach (string name in Prefabs.LocationNames()) m_locations.Add(new ZoneLocation { m_prefabName = name, m_quantity = 1 });
    }

    internal void StandInAddLocation(string prefabName, Vector3 position)
    {
        ZoneLocation location = m_locations.Find(l => l.m_prefabName == prefabName);
        if (location == null) m_locations.Add(location = new ZoneLocation { m_prefabName = prefabName, m_quantity = 1 });
        Vector2i zone = new Vector2i(Mathf.FloorToInt((position.x + 32f) / 64f), Mathf.FloorToInt((position.z + 32f) / 64f));
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = position };
        GameObject prefab = Prefabs.GetLocation(prefabName);
        if (prefab != null) Instantiate(prefab, position, Quaternion.identity);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // Every point gets the water level plus 10, and the result is always true, unlike the
        // game, which measures the terrain at the point and can return false.
        height = m_waterLevel + 10f;
        return true;
    }
}
