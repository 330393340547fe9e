// Stand-in for the game (Valheim): file helpers — where a save file lives.
public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}
