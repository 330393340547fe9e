// Stand-in for the game (Valheim): TextViewer — the full-screen text (the intro); showing it prints the topic and text.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public enum Style { Intro }

    public static TextViewer instance;
    private GameObject m_introRoot;

    private void Awake()
    {
        instance = this;
        m_introRoot = new GameObject("Intro", typeof(RectTransform));
        m_introRoot.transform.SetParent(transform, false);
        m_introRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(Style style, string topic, string textId, bool autoHide)
    {
        m_introRoot.SetActive(style == Style.Intro);
        Localization loc = Localization.instance;
        System.Console.WriteLine("[Text] " + Terminal.Plain(loc.Localize(topic)));
        System.Console.WriteLine("[Text] " + Terminal.Plain(loc.Localize(textId)));
    }
}
