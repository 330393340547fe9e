// Stand-in for the game (Valheim): the in-game pause menu.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    internal static bool s_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsVisible() => s_visible;
}
