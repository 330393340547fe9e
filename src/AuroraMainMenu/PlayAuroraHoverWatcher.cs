/*
 * Each frame, switches a TextMeshPro label between its stored original text and colour and a fixed
 * hover caption in a red-orange colour. The choice depends on whether the mouse is over the hit
 * rectangle.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace AuroraMainMenu
{
    public class PlayAuroraHoverWatcher : MonoBehaviour
    {
        private static readonly Color HoverColor = new Color(0.95f, 0.22f, 0.10f, 1f);
        public TextMeshProUGUI Tmp;
        public RectTransform HitRect;
        /// <summary>
        /// Both originals must be assigned by whoever adds the component, because unset fields give
        /// null text and a fully transparent colour when not hovered.
        /// </summary>
        public string OriginalText;
        public Color OriginalColor;
        private const string HoverText = "ENTER HEL'S LEDGER";

        private void LateUpdate()
        {
            if (Tmp == null) return;
            // Without a separate hit area, the label's own rectangle is used.
            RectTransform hit = HitRect != null ? HitRect : Tmp.rectTransform;
            if (hit == null) return;

            Canvas canvas = Tmp.canvas;
            // Screen-space overlay canvases need a null camera for the hit test; other render
            // modes use the canvas's world camera.
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera : null;

            bool hover = RectTransformUtility.RectangleContainsScreenPoint(hit, Input.mousePosition, cam);

            string wantText = hover ? HoverText : OriginalText;
            Color wantCol = hover ? HoverColor : OriginalColor;

            // Assigning only on change avoids setting the text and colour again on every frame.
            if (Tmp.text != wantText) Tmp.text = wantText;
            if (Tmp.color != wantCol) Tmp.color = wantCol;
        }
    }
}
