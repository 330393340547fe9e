// Stand-in for the game (Valheim): the F2 connection panel (player list with ids).
using UnityEngine;

public class ConnectPanel : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update() { }
}
