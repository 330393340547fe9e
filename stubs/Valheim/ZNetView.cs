// Stand-in for the game (Valheim): a network object's view — its ZDO, ownership and per-object RPCs (dispatched locally).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private string m_prefabName = "";
    private ZDO m_zdo;
    private readonly Dictionary<int, StandInRpcMethod> m_functions = new Dictionary<int, StandInRpcMethod>();
    internal static ZDO s_initZDO;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        if (string.IsNullOrEmpty(m_prefabName)) m_prefabName = Utils.GetPrefabName(gameObject);
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, m_prefabName.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }

    private void Add(string name, Delegate f) { m_functions[name.GetStableHashCode()] = new StandInRpcMethod(f); }
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : ZDOMan.GetSessionID(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        // A call for any other target is dropped in this stub, unlike the game, which routes it
        // over the network to that peer.
        if (targetID != 0L && targetID != self) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out StandInRpcMethod m)) m.Invoke(self, parameters);
    }
}
