using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>
/// The "just unlocked" shockwave. With an image (the node's halo) the halo swells to twice its
/// size, bright, and settles back; without one the node itself pulses. The component removes
/// itself when done, leaving size, scale and colour as they were.
/// </summary>
public class UnlockFlash : MonoBehaviour
{
    private const float Duration = 0.7f;

    private RectTransform _rt;
    private Image _img;
    private float _size;
    private Color _baseCol;
    private float _t;

    public void Init(RectTransform rt, Image img, float size)
    {
        _rt = rt; _img = img; _size = size; _t = 0f;
        if (_img != null) _baseCol = _img.color;
    }

    private void Update()
    {
        if (_rt == null) { Destroy(this); return; }
        _t += Time.unscaledDeltaTime;
        float k = Mathf.Clamp01(_t / Duration);
        float wave = Mathf.Sin(k * Mathf.PI);    // 0 → 1 → 0
        if (_img != null)
        {
            float s = _size * (1f + wave);
            _rt.sizeDelta = new Vector2(s, s);
            _img.color = Color.Lerp(_baseCol, new Color(1f, 1f, 0.85f, 1f), wave);
        }
        else
        {
            float s = 1f + 0.25f * wave;
            _rt.localScale = new Vector3(s, s, 1f);
        }
        if (k < 1f) return;
        if (_img != null) { _rt.sizeDelta = new Vector2(_size, _size); _img.color = _baseCol; }
        else _rt.localScale = Vector3.one;
        Destroy(this);
    }
}
