// Stand-in for the game (Valheim): TextInput — the text-entry dialog (sign text, portal tag); never open in the stand-in.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
