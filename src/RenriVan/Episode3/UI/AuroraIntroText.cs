/*
 * Replaces the game's intro title and text with fixed lore strings and tints the intro images red.
 * A Harmony prefix on TextViewer.ShowText rewrites the topic and text arguments before the
 * original call runs, but only for the Intro style. A postfix then reads the private m_introRoot
 * object by reflection and recolours its images.
 */
using HarmonyLib;

namespace RenriVan.Episode3.UI;

/// <summary>
/// The lore text shown in the game's intro sequence. We override vanilla's intro for
/// <b>Episode III</b> — the tenth world, Hel's Ledger.
/// </summary>
[HarmonyPatch(typeof(TextViewer), nameof(TextViewer.ShowText),
    new[] { typeof(TextViewer.Style), typeof(string), typeof(string), typeof(bool) })]
public static class AuroraIntroText {
    internal const string Topic = "Aurora · Episode III";

    internal const string Body =
        "Long ago the Allfather bound his fallen foes within the tenth world, then cut its boughs " +
        "from Yggdrasil and let it drift — a realm of exile, beyond the sight of the gods.\n\n" +
        "But the dead did not rest. Through the long dark they gathered, bartered and built, and " +
        "from their hunger rose the Trade Unions — each one swearing the very land into ledger and " +
        "debt. Hel herself now keeps the accounts of this forsaken world.\n\n" +
        "The Valkyries have carried you to its shores to claim your share. Choose your union, " +
        "raise your capital, and carve your name into Hel's Ledger…";

    static void Prefix(TextViewer.Style style, ref string topic, ref string textId) {
        // Every other style passes through with its arguments unchanged.
        if (style != TextViewer.Style.Intro) return;
        topic = Topic;
        textId = Body;
    }

    // Turn vanilla's intro images dark red to match the Hel's Ledger sky.
    static void Postfix(TextViewer __instance, TextViewer.Style style) {
        if (style != TextViewer.Style.Intro || __instance == null) return;
        // Any exception is swallowed, so a failed tint still leaves the intro showing.
        try {
            // If the field is missing or is not a GameObject, root is null and nothing is tinted.
            var root = AccessTools.Field(typeof(TextViewer), "m_introRoot")?.GetValue(__instance) as UnityEngine.GameObject;
            if (root == null) return;
            var images = root.GetComponentsInChildren<UnityEngine.UI.Image>(true);
            for (int i = 0; i < images.Length; i++) {
                var img = images[i];
                if (img == null) continue;
                var c = img.color;
                // Only images whose blue is at least their red and that are not almost transparent
                // are tinted, and alpha is kept; for example, (0.2, 0.3, 0.8, 1) becomes (0.62,
                // 0.09, 0.07, 1), while (0.9, 0.5, 0.4, 1) stays as it is.
                if (c.b >= c.r && c.a > 0.01f) img.color = new UnityEngine.Color(0.62f, 0.09f, 0.07f, c.a);
            }
        } catch { /* best-effort */ }
    }
}
