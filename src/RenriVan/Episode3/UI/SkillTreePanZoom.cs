using UnityEngine;
using UnityEngine.EventSystems;

namespace RenriVan.Episode3.UI;

/// <summary>
/// On the skill-tree viewport: dragging on a blank spot pans <see cref="Content"/>, the mouse
/// wheel zooms it around the point under the cursor. <see cref="Init"/> sets the starting zoom.
/// </summary>
public class SkillTreePanZoom : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    public RectTransform Content;

    private const float MinZoom = 0.2f, MaxZoom = 1.5f;
    private const float WheelStep = 0.12f;   // zoom change per wheel notch, as a fraction
    private float _zoom = 1f;

    public void Init(float zoom)
    {
        _zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
        if (Content == null) return;
        Content.localScale = new Vector3(_zoom, _zoom, 1f);
        Content.anchoredPosition = Vector2.zero;
    }

    public void OnBeginDrag(PointerEventData eventData) { }

    public void OnDrag(PointerEventData eventData)
    {
        if (Content == null || eventData == null) return;
        Content.anchoredPosition = ClampPan(Content.anchoredPosition + eventData.delta);
    }

    private void Update()
    {
        if (Content == null) return;
        float wheel = Input.GetAxisRaw("Mouse ScrollWheel");
        if (Mathf.Approximately(wheel, 0f)) return;
        var view = transform as RectTransform;
        Vector2 mouse = Input.mousePosition;
        if (view != null && !RectTransformUtility.RectangleContainsScreenPoint(view, mouse, null)) return;
        ZoomAt(mouse, _zoom * (1f + Mathf.Sign(wheel) * WheelStep));
    }

    /// <summary>Zooms to <paramref name="zoom"/>, keeping the content point under the screen point where it is.</summary>
    public void ZoomAt(Vector2 screenPoint, float zoom)
    {
        zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
        if (Content == null || Mathf.Approximately(zoom, _zoom)) return;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(Content, screenPoint, null, out Vector2 before);
        _zoom = zoom;
        Content.localScale = new Vector3(_zoom, _zoom, 1f);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(Content, screenPoint, null, out Vector2 after);
        Content.anchoredPosition = ClampPan(Content.anchoredPosition + (after - before) * _zoom);
    }

    // The content's centre may move at most half its scaled size away, so it never leaves the view.
    private Vector2 ClampPan(Vector2 p)
    {
        float hx = Content.sizeDelta.x * _zoom * 0.5f, hy = Content.sizeDelta.y * _zoom * 0.5f;
        return new Vector2(Mathf.Clamp(p.x, -hx, hx), Mathf.Clamp(p.y, -hy, hy));
    }
}
