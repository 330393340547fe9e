using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>
/// The shared skill-node hover popup of the Septagon tab. <see cref="SetData"/> fills it and sizes
/// it to its description; <see cref="Show"/> activates it beside the mouse, flipped and clamped so
/// it stays inside <see cref="PanelRect"/>; <see cref="Hide"/> hides it again.
/// </summary>
public class SkillTooltip : MonoBehaviour
{
    public RectTransform Rt;
    public CanvasGroup Cg;
    public RectTransform PanelRect;
    public Text NameText, CostText, DescText;
    public Image IconImage;
    public float DescTop = 70f;        // top of the description, measured down from the card's top
    public float TipWidth = 348f;

    private const float Offset = 18f;      // gap between the cursor and the card
    private const float BottomPad = 14f;
    private const float MinDescH = 78f;    // the description box's own height

    private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);

    public bool Visible => gameObject.activeSelf && Cg != null && Cg.alpha > 0f;

    public void SetData(string name, string cost, string desc, Sprite icon)
    {
        if (NameText != null) NameText.text = name ?? "";
        if (CostText != null) CostText.text = cost ?? "";
        if (DescText != null) DescText.text = desc ?? "";
        if (IconImage != null) { IconImage.sprite = icon; IconImage.enabled = icon != null; }
        if (Rt != null)
        {
            // The description may wrap past its box, so the card grows to hold it.
            int size = DescText != null && DescText.fontSize > 0 ? DescText.fontSize : 14;
            float descH = Mathf.Max(MinDescH, EstimateTextHeight(desc, size, TipWidth - 28f));
            Rt.sizeDelta = new Vector2(TipWidth, DescTop + descH + BottomPad);
        }
    }

    public void Show()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        if (Cg != null) Cg.alpha = 1f;
        Reposition();
    }

    public void Hide()
    {
        if (Cg != null) Cg.alpha = 0f;
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }

    private void LateUpdate()
    {
        if (Visible) Reposition();
    }

    /// <summary>Puts the card's top-left corner beside the cursor, inside the panel.</summary>
    private void Reposition()
    {
        if (Rt == null || PanelRect == null) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(PanelRect, Input.mousePosition, null, out Vector2 local)) return;
        float w = Rt.sizeDelta.x, h = Rt.sizeDelta.y;
        float halfW = PanelRect.rect.width * 0.5f, halfH = PanelRect.rect.height * 0.5f;
        float x = local.x + Offset, y = local.y - Offset;
        // Too close to the right edge: the card flips to the cursor's left.
        if (x + w > halfW) x = local.x - Offset - w;
        x = Mathf.Clamp(x, -halfW, Mathf.Max(-halfW, halfW - w));
        y = Mathf.Clamp(y, Mathf.Min(halfH, -halfH + h), halfH);
        Rt.anchoredPosition = new Vector2(x, y);
    }

    /// <summary>Rough height of wrapped text: rich-text tags are left out and a glyph is taken as half the font size wide.</summary>
    internal static float EstimateTextHeight(string text, int fontSize, float width)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        int perLine = Mathf.Max(1, Mathf.FloorToInt(width / (fontSize * 0.5f)));
        int lines = 0;
        foreach (var para in Tags.Replace(text, "").Split('\n'))
            lines += Mathf.Max(1, Mathf.CeilToInt(para.Length / (float)perLine));
        return lines * fontSize * 1.2f;
    }
}
