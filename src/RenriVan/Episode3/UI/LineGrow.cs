using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>A connection line that grows from its start out to its full length, flaring bright and settling to its colour; the component removes itself when done.</summary>
public class LineGrow : MonoBehaviour
{
    private const float Duration = 0.5f;

    private RectTransform _rt;
    private Image _img;
    private float _dist;
    private Color _col;
    private float _t;

    public void Init(RectTransform rt, Image img, float dist, Color col)
    {
        _rt = rt; _img = img; _dist = dist; _col = col; _t = 0f;
        Apply(0f);
    }

    private void Update()
    {
        if (_rt == null) { Destroy(this); return; }
        _t += Time.unscaledDeltaTime;
        float k = Mathf.Clamp01(_t / Duration);
        Apply(k);
        if (k >= 1f) Destroy(this);
    }

    private void Apply(float k)
    {
        if (_rt == null) return;
        float ease = 1f - (1f - k) * (1f - k);   // fast start, soft landing
        _rt.sizeDelta = new Vector2(_dist * ease, _rt.sizeDelta.y);
        if (_img != null) _img.color = Color.Lerp(Color.white, _col, k);
    }
}
