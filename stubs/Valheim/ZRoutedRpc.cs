// Stand-in for the game (Valheim): routed RPCs, dispatched in this process (Everybody, the local uid or the server); what goes to remote peers is recorded and printed. A client sends everything to its server peer.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;
    private readonly Dictionary<int, StandInRpcMethod> m_functions = new Dictionary<int, StandInRpcMethod>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly bool m_server;
    private long m_id;
    internal readonly List<KeyValuePair<long, string>> m_sentToPeers = new List<KeyValuePair<long, string>>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetUID(long uid) { m_id = uid; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer) { if (!m_peers.Contains(peer)) m_peers.Add(peer); }

    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    private void Add(string name, Delegate f) { m_functions[name.GetStableHashCode()] = new StandInRpcMethod(f); }
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        InvokeRoutedRPC(server != null ? server.m_uid : m_id, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID != m_id)
            foreach (ZNetPeer peer in m_peers)
                if (m_server ? targetPeerID == Everybody || peer.m_uid == targetPeerID : peer == ZNet.instance?.GetServerPeer())
                    Sent(peer, methodName);
        if (targetPeerID == Everybody || targetPeerID == m_id) HandleLocal(m_id, methodName, parameters);
    }

    private void Sent(ZNetPeer peer, string methodName)
    {
        // Only the peer's uid and the method name are kept, and the parameters go nowhere, unlike
        // the game, which packs them into a package and sends it to the peer.
        m_sentToPeers.Add(new KeyValuePair<long, string>(peer.m_uid, methodName));
        System.Console.WriteLine("[to " + peer.m_playerName + "] " + methodName);
    }

    // An RPC a remote peer sent: the server hands one to Everybody on to the other peers, then it is handled here.
    internal void HandleFromPeer(long sender, long targetPeerID, string methodName, object[] parameters)
    {
        if (m_server && targetPeerID == Everybody)
            foreach (ZNetPeer peer in m_peers)
                if (peer.m_uid != sender) Sent(peer, methodName);
        HandleLocal(sender, methodName, parameters);
    }

    internal void HandleLocal(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out StandInRpcMethod m)) m.Invoke(sender, parameters);
    }
}
