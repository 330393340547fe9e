// Stand-in for the game (Valheim): server join queue (the stand-in world connects nowhere; the request is printed).
using UnityEngine;

public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance = new ZSteamMatchmaking();
    internal string m_queuedServer;

    public void QueueServerJoin(string addr)
    {
        m_queuedServer = addr;
        Debug.Log("Queued server join: " + addr);
    }
}
