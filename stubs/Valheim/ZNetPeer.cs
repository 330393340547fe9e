// Stand-in for the game (Valheim): a connected remote peer.
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos = Vector3.zero;

    public ZNetPeer(ISocket socket) { m_socket = socket; }
}
