// Stand-in for Unity's TextMeshPro: TMPro (TMP_Text, TextMeshProUGUI, TMP_FontAsset and the enums used) — keeps its properties, draws nothing.
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        [UnityEngine.SerializeField] private string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        // Reached by reflection as a property (GetProperty("richText")).
        public bool richText { get; set; } = true;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public float outlineWidth;
        public UnityEngine.Color32 outlineColor = new UnityEngine.Color32(0, 0, 0, 255);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
