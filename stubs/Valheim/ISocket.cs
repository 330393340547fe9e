// Stand-in for the game (Valheim): a peer's connection.
public interface ISocket
{
    string GetHostName();
}
