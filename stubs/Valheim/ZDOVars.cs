// Stand-in for the game (Valheim): hashes of the ZDO keys the plug-in reads.
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}
