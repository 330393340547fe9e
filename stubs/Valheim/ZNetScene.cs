// Stand-in for the game (Valheim): the scene's network prefabs (by name and hash) and live instances.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs = new List<GameObject>(Prefabs.GetAll());
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        Jotunn.StandInHooks.DatabaseAwake();
    }

    // The objects of the ZDOs loaded with the world are created once the scene has its prefabs.
    private void Start()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.m_loaded) if (zdo.IsValid() && FindInstance(zdo) == null) CreateObject(zdo);
        ZDOMan.instance.m_loaded.Clear();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    internal void StandInAddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null ? FindInstance(zdo)?.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go != null) Object.Destroy(go);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        go.SetActive(true);
        ZNetView.s_initZDO = null;
        return go;
    }

    internal GameObject StandInCreate(ZDO zdo) => CreateObject(zdo);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // Both lists are ignored in this stub, and only entries whose view is already gone are
        // dropped, whereas the game destroys the instances whose ZDOs are in neither list.
        List<ZDO> dead = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances) if (kv.Value == null) dead.Add(kv.Key);
        foreach (ZDO z in dead) m_instances.Remove(z);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point) => true;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool InLoadingScreen() => false;

    private void Update()
    {
        RemoveObjects(new List<ZDO>(), new List<ZDO>());
    }
}
