// Stand-in for the game (Valheim): the stable string hash extension used for prefab, ZDO key and RPC hashes.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            if (str != null) foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}
