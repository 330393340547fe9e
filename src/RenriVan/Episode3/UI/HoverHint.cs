using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>
/// On a "?" help chip: while the pointer is over it, a small dark box with <see cref="Text"/>
/// shows beside the chip, kept inside <see cref="Panel"/>'s rect; it goes when the pointer leaves.
/// </summary>
public class HoverHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string Text;
    public Transform Panel;

    private const float Width = 320f;
    private const int FontSize = 13;
    private GameObject _box;

    public void OnPointerEnter(PointerEventData eventData) => ShowHint();

    public void OnPointerExit(PointerEventData eventData) => HideHint();

    private void OnDisable() => HideHint();

    private void OnDestroy() => HideHint();

    public void ShowHint()
    {
        HideHint();
        var panel = Panel as RectTransform;
        if (panel == null || string.IsNullOrEmpty(Text)) return;

        _box = new GameObject("HoverHint");
        _box.transform.SetParent(panel, false);
        var bg = _box.AddComponent<Image>();
        bg.color = new Color(0.08f, 0.06f, 0.04f, 0.97f);
        bg.raycastTarget = false;   // the box must not steal the hover from the chip
        var rt = (RectTransform)_box.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0f, 1f);
        float h = SkillTooltip.EstimateTextHeight(Text, FontSize, Width - 20f) + 16f;
        rt.sizeDelta = new Vector2(Width, h);

        var t = new GameObject("Text").AddComponent<UnityEngine.UI.Text>();
        t.transform.SetParent(_box.transform, false);
        t.font = GUIManager.Instance?.AveriaSerif ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
        t.fontSize = FontSize; t.color = new Color(0.88f, 0.84f, 0.7f);
        t.alignment = TextAnchor.UpperLeft; t.supportRichText = true;
        t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        t.text = Text;
        var trt = t.rectTransform;
        trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
        trt.offsetMin = new Vector2(10f, 8f); trt.offsetMax = new Vector2(-10f, -8f);

        // Beside the chip, flipped left or up when it would leave the panel.
        // On the overlay canvas a world position is a screen position.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(panel, transform.position, null, out Vector2 chip);
        float halfW = panel.rect.width * 0.5f, halfH = panel.rect.height * 0.5f;
        float x = chip.x + 14f, y = chip.y - 14f;
        if (x + Width > halfW) x = chip.x - 14f - Width;
        if (y - h < -halfH) y = chip.y + 14f + h;
        x = Mathf.Clamp(x, -halfW, Mathf.Max(-halfW, halfW - Width));
        y = Mathf.Clamp(y, Mathf.Min(halfH, -halfH + h), halfH);
        rt.anchoredPosition = new Vector2(x, y);
        _box.transform.SetAsLastSibling();
    }

    public void HideHint()
    {
        if (_box != null) Destroy(_box);
        _box = null;
    }
}
