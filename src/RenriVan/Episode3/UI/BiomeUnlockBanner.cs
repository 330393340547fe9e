using UnityEngine;

namespace RenriVan.Episode3.UI;

/// <summary>The centre-screen banner for a newly unlocked biome-loot tier, in the biome's colour.</summary>
public static class BiomeUnlockBanner
{
    public static void Show(string text, Color color)
    {
        if (string.IsNullOrEmpty(text)) return;
        string msg = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}><b>{text}</b></color>";
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false);
        else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
    }
}
