using UnityEngine;
using UnityEngine.EventSystems;

namespace RenriVan.Episode3.UI;

/// <summary>Eases <see cref="target"/> up to <see cref="peakScale"/> while the pointer is over this object, and back to 1 when it leaves.</summary>
public class HoverScaler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Transform target;
    public float peakScale = 1.05f;

    private const float Speed = 12f;   // per second; about 0.25 s to settle
    private bool _hover;

    public void OnPointerEnter(PointerEventData eventData) => _hover = true;

    public void OnPointerExit(PointerEventData eventData) => _hover = false;

    private void Update()
    {
        if (target == null) return;
        float want = _hover ? peakScale : 1f;
        float s = Mathf.Lerp(target.localScale.x, want, Mathf.Clamp01(Time.unscaledDeltaTime * Speed));
        if (Mathf.Abs(s - want) < 0.0005f) s = want;
        target.localScale = new Vector3(s, s, 1f);
    }

    private void OnDisable()
    {
        _hover = false;
        if (target != null) target.localScale = Vector3.one;
    }
}
