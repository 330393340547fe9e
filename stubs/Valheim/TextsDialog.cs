// Stand-in for the game (Valheim): TextsDialog — the compendium: a list of pages, printed by topic when opened.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    private List<TextInfo> m_texts = new List<TextInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        UpdateTextsList();
        foreach (TextInfo t in m_texts) System.Console.WriteLine("[Compendium] " + Terminal.Plain(t.m_topic));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTextsList() { m_texts.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClose() { gameObject.SetActive(false); }
}
