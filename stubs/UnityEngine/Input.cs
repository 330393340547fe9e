// Stand-in for Unity: Input, KeyCode and RectTransformUtility, reading the key/mouse state the host or tests set.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private const int MouseBase = 100000;
        private static readonly HashSet<int> s_held = new HashSet<int>();
        private static readonly HashSet<int> s_down = new HashSet<int>();
        private static readonly HashSet<int> s_up = new HashSet<int>();
        private static readonly HashSet<int> s_pendingDown = new HashSet<int>();
        private static readonly HashSet<int> s_pendingUp = new HashSet<int>();
        private static readonly HashSet<int> s_tap = new HashSet<int>();
        private static readonly HashSet<int> s_releaseNext = new HashSet<int>();
        private static Vector3 s_mouse, s_pendingMouse, s_mouseDelta;

        // Down (and held) in the next frame, up in the frame after.
        public static void StandInPress(KeyCode key) => Press((int)key);
        // Held from the next frame on until released (up in the frame after the release).
        public static void StandInHold(KeyCode key, bool held) => Hold((int)key, held);
        // Mouse buttons 0 (left), 1 (right), 2 (middle), the same way.
        public static void StandInMouseClick(int button) => Press(MouseBase + button);
        public static void StandInMouseHold(int button, bool held) => Hold(MouseBase + button, held);
        // Mouse position in screen pixels (origin bottom-left), from the next frame on.
        public static void StandInMouseMove(Vector2 position) { s_pendingMouse = position; }

        private static void Press(int id) { s_pendingDown.Add(id); s_tap.Add(id); }

        private static void Hold(int id, bool held)
        {
            if (held) { s_pendingDown.Add(id); s_tap.Remove(id); }
            else s_pendingUp.Add(id);
        }

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (var k in s_releaseNext) if (s_held.Remove(k)) s_up.Add(k);
            s_releaseNext.Clear();
            foreach (var k in s_pendingUp) if (s_held.Remove(k)) s_up.Add(k);
            s_pendingUp.Clear();
            foreach (var k in s_pendingDown)
            {
                if (s_held.Add(k)) s_down.Add(k);
                if (s_tap.Remove(k)) s_releaseNext.Add(k);
            }
            s_pendingDown.Clear();
            s_mouseDelta = s_pendingMouse - s_mouse;
            s_mouse = s_pendingMouse;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains((int)key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains((int)key);
        public static bool GetMouseButton(int button) => s_held.Contains(MouseBase + button);
        public static bool GetMouseButtonDown(int button) => s_down.Contains(MouseBase + button);
        public static bool GetMouseButtonUp(int button) => s_up.Contains(MouseBase + button);
        public static bool anyKey => s_held.Count > 0;
        public static Vector3 mousePosition => s_mouse;

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return s_mouseDelta.x;
                case "Mouse Y": return s_mouseDelta.y;
                default: return 0f;
            }
        }

        public static void ResetInputAxes()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_mouseDelta = Vector3.zero;
        }
    }

    // Unity's numeric values for the keys the code names.
    public enum KeyCode
    {
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Alpha1 = 49,
        Alpha2 = 50,
        A = 97,
        C = 99,
        D = 100,
        E = 101,
        G = 103,
        Q = 113,
        S = 115,
        W = 119,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F2 = 283,
        F4 = 285,
        F7 = 288,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
