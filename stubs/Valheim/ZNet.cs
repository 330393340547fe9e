// Stand-in for the game (Valheim): the network — one listen host (server + local client) and named remote peers.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerUserInfo
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public PlayerUserInfo m_userInfo;
        public Vector3 m_position;
    }

    public static ZNet instance;
    internal static bool s_dedicated;
    // A client of a stand-in server, which is the peer named "Server".
    internal static bool s_client;
    internal static string s_worldName = "StandInWorld";
    internal static long s_worldUID = 1234567890L;
    internal static long s_uid = 1000L;
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(s_uid);
        if (System.IO.File.Exists(WorldFile())) m_zdoMan.Load(new ZPackage(System.IO.File.ReadAllBytes(WorldFile())));
        m_routedRpc = new ZRoutedRpc(!s_client);
        m_routedRpc.SetUID(s_uid);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start() { StandInRebuildPlayerList(); SendPlayerList(); }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => s_uid;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsServer() => !s_client;
    public string GetWorldName() => s_worldName;
    public long GetWorldUID() => s_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    // Host names on the server's admin list; the stand-in world starts with none.
    internal readonly HashSet<string> m_adminList = new HashSet<string>();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public ZNetPeer GetServerPeer() => s_client ? m_peers.Find(p => p.m_playerName == "Server") : null;
    public bool LocalPlayerIsAdminOrHost() => !s_client;

    public Vector3 GetReferencePosition()
    {
        Player p = Player.m_localPlayer;
        return p != null ? p.transform.position : Vector3.zero;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<PlayerInfo> GetPlayerList() => m_players;

    public static bool TryGetPlayerByPlatformUserID(Splatform.PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        if (instance != null)
            foreach (PlayerInfo info in instance.m_players)
                if (info.m_userInfo.m_id.m_userID == platformUserID.m_userID) { playerInfo = info; return true; }
        playerInfo = default;
        return false;
    }

    internal void StandInRefreshPlayerList() { StandInRebuildPlayerList(); SendPlayerList(); }

    internal void StandInAddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
        StandInRebuildPlayerList();
        SendPlayerList();
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        GameObject character = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
        if (character != null) ZNetScene.instance.Destroy(character);
        Debug.Log("Disconnected " + peer.m_playerName);
        StandInRebuildPlayerList();
        SendPlayerList();
    }

    // The server's list, rebuilt from the local player and the peers when someone joins or leaves.
    private void StandInRebuildPlayerList()
    {
        m_players.Clear();
        Player local = Player.m_localPlayer;
        if (!s_dedicated && local != null)
            m_players.Add(MakeInfo(local.GetPlayerName(), "local", s_uid, local.GetZDOID(), local.transform.position));
        foreach (ZNetPeer peer in m_peers)
            if (peer != GetServerPeer()) m_players.Add(MakeInfo(peer.m_playerName, peer.m_socket?.GetHostName() ?? "", peer.m_uid, peer.m_characterID, peer.m_refPos));
    }

    // Sends the server's list as it stands; the local client receives it through RPC_PlayerList.
    private void SendPlayerList()
    {
        ZPackage pkg = new ZPackage();
        List<PlayerInfo> list = new List<PlayerInfo>(m_players);
        pkg.Write(list.Count);
        foreach (PlayerInfo info in list)
        {
            pkg.Write(info.m_name); pkg.Write(info.m_host); pkg.Write(info.m_characterID);
            pkg.Write(info.m_userInfo.m_id.m_userID); pkg.Write(info.m_userInfo.m_displayName);
            pkg.Write(info.m_position);
        }
        pkg.SetPos(0);
        RPC_PlayerList(pkg);
    }

    private static PlayerInfo MakeInfo(string name, string host, long uid, ZDOID characterID, Vector3 pos) => new PlayerInfo
    {
        m_name = name, m_host = host, m_characterID = characterID,
        m_userInfo = new PlayerUserInfo { m_id = new Splatform.PlatformUserID((76561190000000000L + uid).ToString()), m_displayName = name },
        m_position = pos
    };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_PlayerList(ZPackage pkg)
    {
        m_players.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            PlayerInfo info = new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID() };
            info.m_userInfo.m_id = new Splatform.PlatformUserID(pkg.ReadString());
            info.m_userInfo.m_displayName = pkg.ReadString();
            info.m_position = pkg.ReadVector3();
            m_players.Add(info);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // The sync argument is ignored in this stub, and the save always runs at once on the
        // calling thread, unlike the game, which can save in the background when sync is false.
        ZPackage pkg = new ZPackage();
        int n = m_zdoMan.Save(pkg);
        System.IO.File.WriteAllBytes(WorldFile(), pkg.GetArray());
        Debug.Log("World saved (" + n + " zdos)");
    }

    // The world file lives in the config folder.
    private static string WorldFile() => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, s_worldName + ".db");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Shutdown() { SaveWorld(true); }
}
