// Stand-in for the game (Valheim): user text filter; the stand-in has no word list, so text passes unchanged.
public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, Splatform.PlatformUserID user, long playerId) => text;
}
