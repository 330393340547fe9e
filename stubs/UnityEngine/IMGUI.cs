// Stand-in for Unity: IMGUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event, GUIUtility) drawing nothing; what is drawn goes to the screen harness (StandInScreen).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        internal static readonly List<string> s_pressed = new List<string>();

        // A GUI.Button / GUILayout.Button with this text returns true once in the next frame (then the press is dropped).
        public static void StandInPressButton(string text) { s_pressed.Add(text); }

        // Every button drawn goes through here: the screen harness reads it and may press it.
        internal static bool TakePress(string text) => StandInScreen.Button(text) | (text != null && s_pressed.Remove(text));

        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text) => StandInScreen.Drawn(text);
        public static void Label(Rect position, string text, GUIStyle style) => StandInScreen.Drawn(text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => StandInScreen.Drawn(content?.text);
        public static void Box(Rect position, string text) => StandInScreen.Drawn(text);
        public static void Box(Rect position, string text, GUIStyle style) => StandInScreen.Drawn(text);
        public static bool Button(Rect position, string text) => TakePress(text);
        public static bool Button(Rect position, string text, GUIStyle style) => TakePress(text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => TakePress(content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        /// <summary>
        /// GUI.Window here draws the title and calls func at once, then returns clientRect
        /// unchanged. Unity returns the window's rect after any drag by the user, and here nothing
        /// moves it.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { StandInScreen.Drawn(text); func?.Invoke(id); return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { StandInScreen.Drawn(text); func?.Invoke(id); return clientRect; }
        /// <summary>
        /// Empty in this stub: a window never moves, unlike Unity, where this lets the user drag
        /// the window by the mouse.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusWindow(int windowID) { }
        public static void BringWindowToFront(int windowID) { }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUILayout
    {
        private static readonly GUILayoutOption s_option = new GUILayoutOption();

        /// <summary>
        /// Each of these ignores its argument and returns the same shared option, while Unity
        /// returns an option that holds the given size or flag.
        /// </summary>
        public static GUILayoutOption Width(float width) => s_option;
        public static GUILayoutOption Height(float height) => s_option;
        public static GUILayoutOption ExpandWidth(bool expand) => s_option;
        public static GUILayoutOption ExpandHeight(bool expand) => s_option;

        public static void Label(string text, params GUILayoutOption[] options) => StandInScreen.Drawn(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => StandInScreen.Drawn(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.TakePress(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TakePress(text);
        public static string TextField(string text, params GUILayoutOption[] options) => StandInScreen.TextField(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string typed = StandInScreen.TextField(text);
            return typed != null && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => StandInScreen.TextField(text);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => StandInScreen.Drawn(text);
        public static void EndVertical() { }
        /// <summary>
        /// This returns the position it was given, since nothing scrolls here; Unity returns the
        /// position after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) { StandInScreen.Drawn(text); func?.Invoke(id); return screenRect; }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) { StandInScreen.Drawn(text); func?.Invoke(id); return screenRect; }
    }

    // Layout is not computed: rects come back at the requested size, at the origin.
    public static class GUILayoutUtility
    {
        private static Rect s_last;
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => s_last = new Rect(0f, 0f, width, height);
        /// <summary>
        /// This gives only the rect from the last GetRect call here, while Unity gives the rect of
        /// the last GUILayout control drawn of any kind.
        /// </summary>
        public static Rect GetLastRect() => s_last;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Empty in this stub, so GUI.matrix stays as it was; in Unity this call changes GUI.matrix
        /// to rotate what is drawn next.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class RectOffset
    {
        /// <summary>
        /// The offsets are stored but cannot be read, unlike Unity, whose RectOffset has public
        /// left, right, top and bottom properties.
        /// </summary>
        private int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); onNormal = Copy(other.onNormal);
            padding = other.padding; margin = other.margin; border = other.border;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public static GUIStyle none => new GUIStyle();

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public Font font { get; set; }
    }

    public enum ScaleMode { StretchToFill }

    public enum EventType { KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7 }

    public sealed class Event
    {
        public static Event current { get; private set; }
        /// <summary>
        /// A new Event is always of type Repaint here, while Unity's OnGUI sees Layout, input and
        /// Repaint events in turn.
        /// </summary>
        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = (EventType)12; } // Unity's EventType.Used

        internal static void BeginGUI()
        {
            current = new Event { mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
        }
    }
}
