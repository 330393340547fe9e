// Stand-in for the game (Valheim): the ZDO registry of this process.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;

    // This process takes another session id and keeps owning what it owned.
    internal void StandInSetSessionID(long sessionID)
    {
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetOwner() == s_sessionID) zdo.SetOwner(sessionID);
        s_sessionID = sessionID;
    }

    internal ZDO CreateNewZDO(Vector3 position, int prefabHash) => StandInCreate(position, prefabHash, s_sessionID);

    internal ZDO StandInCreate(Vector3 position, int prefabHash, long creator)
    {
        ZDO zdo = new ZDO(new ZDOID(creator, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(creator);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // The world's objects (not the players) go into the world file: every ZDO whose object stands in the scene.
    // Loading them back keeps their ids.
    internal int Save(ZPackage pkg)
    {
        int player = "Player".GetStableHashCode();
        List<ZDO> saved = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() != player && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null) saved.Add(zdo);
        pkg.Write(saved.Count);
        foreach (ZDO zdo in saved) zdo.Save(pkg);
        return saved.Count;
    }

    internal void Load(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDO zdo = new ZDO();
            zdo.Load(pkg);
            zdo.SetOwner(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
            m_loaded.Add(zdo);
            if (zdo.m_uid.UserID == s_sessionID && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
        }
        Debug.Log("Loaded " + n + " zdos");
    }

    // The loaded ZDOs whose objects the scene has yet to create.
    internal readonly List<ZDO> m_loaded = new List<ZDO>();

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}
