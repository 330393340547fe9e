/*
 * Controls where the vanilla container panel sits. Update detects when the panel opens: if it then
 * overlaps the player panel, ResolveOverlap shifts it to a side and clamps it on screen. While
 * shift is held, a left-drag updates Desired. LateUpdate writes Desired to the panel after the
 * frame's Updates. Desired is cleared when the panel closes, so each opening starts from the
 * vanilla position. Mouse offsets are in screen pixels and are divided by the canvas scale factor
 * before they become anchored units.
 */
using UnityEngine;

namespace RenriVan.Episode3.ExtraInventory
{
    // hold shift + drag the vanilla container panel; when it opens on top of the player panel it is
    // moved beside it and kept on screen.
    public class ContainerPanelDrag : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every instance of this component.
        /// </summary>
        internal static Vector2? Desired;          // container.anchoredPosition clamped to screen
        private bool _dragging;
        private bool _wasOpen;
        private Vector2 _startMouse, _startPanel;

        private void Update()
        {
            var gui = InventoryGui.instance;
            bool isOpen = gui != null && InventoryGui.IsVisible() && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy;
            // Overlap is resolved only on the closed-to-open transition, so a position dragged
            // afterwards is not undone.
            if (isOpen && !_wasOpen) ResolveOverlap(gui);
            _wasOpen = isOpen;

            if (!isOpen) { _dragging = false; Desired = null; return; }
            bool mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Releasing shift ends the drag even while the mouse button is still held.
            if (!mod) { _dragging = false; return; }
            var rt = gui.m_container;
            if (!_dragging && Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition))
            {
                // The drag starts from Desired when it is set, so a second drag continues from
                // where the panel was left.
                _dragging = true; _startMouse = Input.mousePosition; _startPanel = Desired ?? rt.anchoredPosition;
            }
            if (_dragging && Input.GetMouseButton(0))
            {
                // For example, at scale 2 a 100-pixel mouse move shifts the panel by 50 anchored
                // units.
                var delta = ((Vector2)Input.mousePosition - _startMouse) / ScaleFactor(rt);
                Desired = _startPanel + delta;
            }
            if (Input.GetMouseButtonUp(0)) _dragging = false;
        }

        private void LateUpdate()
        {
            if (Desired == null) return;
            var gui = InventoryGui.instance;
            if (gui != null && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
                gui.m_container.anchoredPosition = Desired.Value;
        }

        private static void ResolveOverlap(InventoryGui gui)
        {
            var panel = gui.m_container;
            var player = gui.m_player;
            if (panel == null || player == null) return;
            Rect r = WorldRect(panel), pr = WorldRect(player);
            // A panel that does not overlap keeps its vanilla position, and Desired stays null.
            if (!r.Overlaps(pr)) return;
            float sw = Screen.width, sh = Screen.height, sf = ScaleFactor(panel);
            // Each offset moves the panel so that its edge sits 16 pixels past the matching edge
            // of the player panel.
            var candidates = new System.Collections.Generic.List<Vector2>{
                new Vector2(0, pr.yMax + 16f - r.yMin),   // above
                new Vector2(pr.xMin - 16f - r.xMax, 0),   // left
                new Vector2(pr.xMax + 16f - r.xMin, 0),   // right
                new Vector2(0, pr.yMin - 16f - r.yMax),   // below
            };
            Vector2 best = candidates[0]; float bestArea = float.MaxValue; bool bestInside = false;
            foreach (var c in candidates)
            {
                Rect rr = new Rect(r.x + c.x, r.y + c.y, r.width, r.height);
                bool inside = rr.xMin >= 0 && rr.xMax <= sw && rr.yMin >= 0 && rr.yMax <= sh;
                float ar = OverlapArea(rr, pr);
                // The first on-screen candidate with almost no overlap wins at once. Otherwise
                // on-screen candidates beat off-screen ones, and ties go to the smaller overlap.
                if (inside && ar <= 0.01f) { best = c; break; }
                if (inside && !bestInside || (inside == bestInside && ar < bestArea)) { best = c; bestArea = ar; bestInside = inside; }
            }
            // The chosen offset is in pixels, so it is divided by the scale factor before being
            // added to the anchored position.
            panel.anchoredPosition += best / sf;
            ClampOnScreen(panel, sf);
            Desired = panel.anchoredPosition;
        }

        private static void ClampOnScreen(RectTransform rt, float sf)
        {
            Rect r = WorldRect(rt);
            float dx = 0, dy = 0;
            // For example, a rect starting at x = -40 is pushed right by 40; only one edge per
            // axis is corrected.
            if (r.xMin < 0) dx = -r.xMin; else if (r.xMax > Screen.width) dx = Screen.width - r.xMax;
            if (r.yMin < 0) dy = -r.yMin; else if (r.yMax > Screen.height) dy = Screen.height - r.yMax;
            if (dx != 0 || dy != 0) rt.anchoredPosition += new Vector2(dx, dy) / sf;
        }

        private static Rect WorldRect(RectTransform rt)
        {
            var c = new Vector3[4]; rt.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] is the
            // rect's origin. The result is compared against Screen.width and Screen.height as
            // pixels.
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[1].y - c[0].y);
        }
        private static float OverlapArea(Rect a, Rect b)
        {
            float ox = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float oy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Rects that only touch or are apart have a non-positive extent, and the area is 0.
            return (ox > 0 && oy > 0) ? ox * oy : 0f;
        }
        private static float ScaleFactor(RectTransform rt)
        {
            var canvas = rt.GetComponentInParent<Canvas>();
            // When no Canvas is found, or its scale is not positive, a scale of 1 avoids dividing
            // by zero.
            return canvas != null && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
        }
    }
}
