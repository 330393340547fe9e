// Stand-in for the game (Valheim): the connection of a named remote peer of the stand-in world.
public class StandInSocket : ISocket
{
    private readonly string m_host;
    public StandInSocket(string host) { m_host = host; }
    public string GetHostName() => m_host;
}
