// Stand-in for the game (Valheim): dungeon interior generator (the stand-in world generates no rooms).
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake() { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Generate() { }
}
