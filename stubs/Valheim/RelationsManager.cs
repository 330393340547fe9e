// Stand-in for the game (Valheim): platform relations; every permission is granted in the stand-in world.
using System;

public static class RelationsManager
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void CheckPermissionAsync(Splatform.PlatformUserID user, Action<bool> onResult)
    {
        onResult?.Invoke(true);
    }
}
