// Stand-in for Jotunn: GUIManager — the custom GUI canvas, the Valheim fonts and colour, and builders of uGUI GameObjects.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>
    /// Builds plain uGUI objects with fixed colours and sizes and keeps one overlay canvas;
    /// BlockInput here only records the flag in StandInHooks for tests to read.
    /// </summary>
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        private static GameObject _front;
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                {
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                    _front.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                    Object.DontDestroyOnLoad(_front);
                }
                return _front;
            }
        }

        public static void BlockInput(bool block) => StandInHooks.InputBlocked = block;

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>
        /// The draggable argument is ignored here, where Jotunn adds a drag handler to the panel
        /// when it is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);
            go.GetComponent<Image>().color = new Color(0.43f, 0.31f, 0.2f, 1f);
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Place(new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            var label = Fill(new GameObject("Text", typeof(RectTransform), typeof(Text)), go.transform).GetComponent<Text>();
            label.text = text; label.font = AveriaSerifBold; label.fontSize = 16;
            label.color = ValheimOrange; label.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>
        /// addContentSizeFitter is ignored here, while Jotunn adds a ContentSizeFitter to the text
        /// when it is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
            var t = go.GetComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType,
            string placeholderText, int fontSize, float width, float height)
        {
            var go = Place(new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField)), parent, anchorMin, anchorMax, position, width, height);
            var field = go.GetComponent<InputField>();
            field.contentType = contentType; field.targetGraphic = go.GetComponent<Image>();
            var placeholder = Fill(new GameObject("Placeholder", typeof(RectTransform), typeof(Text)), go.transform).GetComponent<Text>();
            placeholder.text = placeholderText; placeholder.font = AveriaSerif; placeholder.fontSize = fontSize;
            var typed = Fill(new GameObject("Text", typeof(RectTransform), typeof(Text)), go.transform).GetComponent<Text>();
            typed.font = AveriaSerif; typed.fontSize = fontSize;
            return go;
        }

        private static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.anchoredPosition = position; rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        private static GameObject Fill(GameObject go, Transform parent)
        {
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
            return go;
        }
    }
}
