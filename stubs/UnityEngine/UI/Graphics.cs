// Stand-in for Unity: UnityEngine.UI graphics (Graphic, Image, RawImage, Text, Outline, RectMask2D) — they keep their properties and draw nothing.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        [SerializeField] private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public float lineSpacing = 1f;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate;
        public bool supportRichText = true;

        // Height the text needs at its size: lines (wrapped to the rect width when wrapping) times the line height.
        public float preferredHeight
        {
            get
            {
                string plain = supportRichText ? Regex.Replace(m_Text, "<[^>]+>", "") : m_Text;
                // Estimated, unlike Unity, which uses the font's metrics: each line is 1.15 ×
                // fontSize × lineSpacing high and each character half fontSize wide. So size 14 in
                // a 70-wide rect wraps 25 characters onto 3 lines, 48.3 high.
                float lineH = fontSize * 1.15f * lineSpacing;
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                float charsPerLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f ? Math.Max(1f, width / (fontSize * 0.5f)) : float.MaxValue;
                int lines = 0;
                foreach (var line in plain.Split('\n'))
                    lines += Math.Max(1, (int)Math.Ceiling(line.Length / charsPerLine));
                return lines * lineH;
            }
        }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class RectMask2D : MonoBehaviour { }
}
