// Stand-in for the game (Valheim): Minimap — the map: mode (small/large), centre, explored area and pins.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// The code reads some private game fields both directly (it is built against publicized game assemblies)
// and by non-public reflection, e.g. Minimap.m_mode: such members are internal here and visible to the plug-in.
[assembly: InternalsVisibleTo("RenriVan")]

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    private const float m_exploreRadius = 100f;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    internal MapMode m_mode = MapMode.Small;
    private Vector3 m_mapCenter;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();
    private bool m_exploredAll;
    private float m_exploreTimer;

    private void Awake()
    {
        instance = this;
        // The large map fills the screen: its panel sits at the screen's centre, the map image stretched over it.
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform, false);
        m_largeRoot.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        ((RectTransform)m_largeRoot.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        var img = new GameObject("map", typeof(RectTransform));
        img.transform.SetParent(m_largeRoot.transform, false);
        ((RectTransform)img.transform).anchorMin = Vector2.zero;
        ((RectTransform)img.transform).anchorMax = Vector2.one;
        ((RectTransform)img.transform).sizeDelta = Vector2.zero;
        m_mapImageLarge = img.AddComponent<RawImage>();
        m_largeRoot.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        // The map key opens the large map and closes it again.
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        Player player = Player.m_localPlayer;
        if (player != null) UpdateExplore(Time.deltaTime, player);
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    private void CenterMap(Vector3 centerPoint) { m_mapCenter = centerPoint; }

    // World metres to 0..1 map coordinates, the world origin in the middle.
    private void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = (p.x / m_pixelSize + m_textureSize / 2f) / m_textureSize;
        my = (p.z / m_pixelSize + m_textureSize / 2f) / m_textureSize;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < 2f) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    private void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize), cy = Mathf.FloorToInt(p.z / m_pixelSize);
        for (int y = -r; y <= r; y++)
            for (int x = -r; x <= r; x++)
                if (x * x + y * y <= r * r) m_explored.Add(new Vector2i(cx + x, cy + y));
    }

    public void ExploreAll() { m_exploredAll = true; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}
