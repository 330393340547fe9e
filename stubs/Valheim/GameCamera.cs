// Stand-in for the game (Valheim): the player camera and its mouse capture.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void LateUpdate() { UpdateMouseCapture(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        // Only these two windows free the cursor here; the game checks more.
        bool free = Menu.IsVisible() || InventoryGui.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
