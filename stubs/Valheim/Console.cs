// Stand-in for the game (Valheim): Console — the console, a Terminal of its own (global namespace, so it is not System.Console).
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
        m_chatWindow.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeInHierarchy;

    public void Print(string text) => AddString(text);
}
