// Stand-in for the game (Valheim): the game's input layer over UnityEngine.Input.
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();

    public static void ResetButtonStatus(string name) { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxisRaw("Mouse ScrollWheel");
}
