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

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}
