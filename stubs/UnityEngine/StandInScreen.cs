// Stand-in for Unity: the screen harness — not part of Unity; what the host and tests call to read and press what is on screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class StandInScreen
    {
        // IMGUI, per frame: the texts drawn while a frame is read, the one press and the one typing armed for the frame.
        private static List<string> s_drawn;
        private static List<string> s_fields;
        private static string s_pressText;
        private static int s_pressLeft;
        private static bool s_pressTaken;
        private static string s_typed;
        private static bool s_typedTaken;
        private static int s_fieldCount;
        // Keyboard focus: an IMGUI text field (its place in the frame's drawing order) or a uGUI InputField.
        private static int s_fieldFocus = -1;
        private static InputField s_focused;
        private static bool s_replace; // a newly focused field's text is replaced by the first typing
        // The uGUI element the pointer is over.
        private static GameObject s_hovered;

        private static readonly Regex s_tags = new Regex("</?[A-Za-z][A-Za-z-]*(?:[= ][^>]*)?>");

        // ---- read ----

        // What is on screen, one text a line: every active uGUI Text / TextMeshPro text ([button], {field}),
        // what IMGUI draws in the next frame, and the chat window's lines as they stand (tags kept).
        public static List<string> Read()
        {
            var drawn = s_drawn = new List<string>();
            try { StandInLoop.Step(); }
            finally { s_drawn = null; }
            var lines = new List<string>();
            foreach (var go in Object.LiveOf(typeof(GameObject), false).Cast<GameObject>().ToArray())
                if (go.transform.parent == null) ReadTree(go, lines, false);
            lines.AddRange(drawn);
            if (Chat.instance != null) foreach (var l in Chat.instance.m_chatBuffer) lines.Add("[Chat] " + l);
            return lines;
        }

        private static void ReadTree(GameObject go, List<string> lines, bool inButton)
        {
            if (!go.activeInHierarchy) return;
            var field = go.GetComponent<InputField>();
            if (field != null && field.enabled) { lines.Add("{" + OneLine(field.text) + "}"); return; }
            inButton |= go.GetComponent<Button>() != null;
            foreach (var c in go.m_components.ToArray())
            {
                string t = c is Text ut && ut.enabled ? Shown(ut.text, ut.supportRichText)
                    : c is TMP_Text tt && tt.enabled ? Shown(tt.text, tt.richText) : null;
                if (!string.IsNullOrEmpty(t)) lines.Add(inButton ? "[" + t + "]" : t);
            }
            for (int i = 0; i < go.transform.childCount; i++) ReadTree(go.transform.GetChild(i).gameObject, lines, inButton);
        }

        private static string Shown(string text, bool rich) => OneLine(rich ? Plain(text) : text);

        private static string OneLine(string text) => string.Join(" | ", (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

        private static string Plain(string text) => s_tags.Replace(text ?? "", "").Trim();

        // ---- IMGUI hooks (IMGUI.cs) ----

        internal static void BeginGUIFrame() { s_fieldCount = 0; }

        // What no control took in this frame is dropped.
        internal static void EndGUIFrame() { s_pressText = null; s_typed = null; GUI.s_pressed.Clear(); }

        internal static void Drawn(string text)
        {
            if (s_drawn == null) return;
            string t = Shown(text, true);
            if (t.Length > 0) s_drawn.Add(t);
        }

        internal static bool Button(string text)
        {
            string t = Shown(text, true);
            if (s_drawn != null && t.Length > 0) s_drawn.Add("[" + t + "]");
            if (s_pressText == null || !Plain(text).Contains(s_pressText) || --s_pressLeft > 0) return false;
            s_pressText = null;
            if (!GUI.enabled) return false;
            s_pressTaken = true;
            s_fieldFocus = -1;
            return true;
        }

        internal static string TextField(string text)
        {
            int index = s_fieldCount++;
            s_fields?.Add(text ?? "");
            s_drawn?.Add("{" + OneLine(text) + "}");
            if (s_typed == null) return text;
            if (s_fieldFocus < 0) { s_fieldFocus = index; s_replace = true; } // nothing focused: the first field drawn takes the typing
            if (index != s_fieldFocus) return text;
            text = (s_replace ? "" : text) + s_typed;
            s_replace = false;
            s_typed = null;
            s_typedTaken = true;
            return text;
        }

        // ---- press ----

        // The n-th on-screen button whose text (tags stripped, trimmed) contains the text, or whose object name is it:
        // active uGUI Buttons and click handlers in the order they were created, then the IMGUI buttons drawn in the
        // next frame. With no such button, the n-th text field (uGUI, then IMGUI) whose text contains it takes the focus.
        public static bool Click(string text, int n = 1)
        {
            var ui = Matching(Object.LiveOf(typeof(Component), false)
                .Where(c => c is Button || c is IPointerClickHandler).Cast<Component>(), text);
            if (n <= ui.Count) return PointerClick(ui[n - 1], 0);

            s_pressText = text;
            s_pressLeft = n - ui.Count;
            s_pressTaken = false;
            var fields = s_fields = new List<string>();
            try { StandInLoop.Step(); }
            finally { s_fields = null; }
            if (s_pressTaken) { Focus(null); return true; }
            int buttons = n - ui.Count - s_pressLeft;
            if (ui.Count + buttons > 0) return false;

            var uiFields = Matching(Object.LiveOf(typeof(InputField), false).Cast<Component>(), text);
            if (n <= uiFields.Count) { Focus((InputField)uiFields[n - 1]); return true; }
            var imgui = Enumerable.Range(0, fields.Count).Where(i => Plain(fields[i]).Contains(text)).ToList();
            if (n - uiFields.Count > imgui.Count) return false;
            Focus(null);
            s_fieldFocus = imgui[n - uiFields.Count - 1];
            s_replace = true;
            return true;
        }

        // Components on active objects whose texts contain the text or whose name is it, in the order given,
        // one per object, leaving out an object that holds another match (the innermost element is meant).
        private static List<Component> Matching(IEnumerable<Component> candidates, string text)
        {
            var found = new List<Component>();
            foreach (var c in candidates)
                if (c is Behaviour b && b.enabled && !found.Any(f => f.gameObject == c.gameObject) && Matches(c.gameObject, text))
                    found.Add(c);
            return found.Where(f => !found.Any(o => o != f && IsUnder(o.transform, f.transform))).ToList();
        }

        private static bool Matches(GameObject go, string text)
        {
            if (go.name == text) return true;
            if (go.GetComponent<InputField>() is InputField field && Plain(field.text).Contains(text)) return true;
            foreach (var t in go.GetComponentsInChildren<Text>()) if (t.enabled && Plain(t.text).Contains(text)) return true;
            foreach (var t in go.GetComponentsInChildren<TMP_Text>()) if (t.enabled && Plain(t.text).Contains(text)) return true;
            return false;
        }

        private static bool IsUnder(Transform t, Transform ancestor)
        {
            for (var p = t.parent; p != null; p = p.parent) if (p == ancestor) return true;
            return false;
        }

        // A click of that mouse button on the element: its click handlers, and a left click presses its Button.
        private static bool PointerClick(Component target, int button)
        {
            var go = target.gameObject;
            var btn = go.GetComponent<Button>();
            if (btn != null && button == 0 && !(btn.interactable && btn.enabled)) return false;
            Focus(null);
            var data = new PointerEventData { button = (PointerEventData.InputButton)button };
            foreach (var h in go.m_components.OfType<IPointerClickHandler>().ToArray()) h.OnPointerClick(data);
            if (btn != null && button == 0) btn.onClick.Invoke();
            return true;
        }

        // ---- focus and typing ----

        internal static void Focus(InputField field)
        {
            s_focused = field;
            s_fieldFocus = -1;
            s_replace = field != null;
        }

        internal static bool IsFocused(InputField field) => field != null && s_focused == field;

        // Types into the focused text field; with none focused, the first IMGUI text field drawn in the next frame takes it.
        public static bool Type(string text)
        {
            if (s_focused != null)
            {
                s_focused.text = (s_replace ? "" : s_focused.text) + text;
                s_replace = false;
                return true;
            }
            s_typed = text;
            s_typedTaken = false;
            StandInLoop.Step();
            return s_typedTaken;
        }

        // ---- pointer ----

        // Points at the n-th uGUI element with pointer-enter handlers whose texts contain the text or whose name is it:
        // the element left before gets its pointer exit, the new one (and its parents) the pointer enter.
        public static bool Hover(string text, int n = 1)
        {
            var found = Matching(Object.LiveOf(typeof(Component), false).Where(c => c is IPointerEnterHandler).Cast<Component>(), text);
            if (n > found.Count) return false;
            var go = found[n - 1].gameObject;
            var corners = new Vector3[4];
            if (go.transform is RectTransform rt) { rt.GetWorldCorners(corners); Input.StandInMouseMove((corners[0] + corners[2]) / 2f); }
            PointAt(go);
            return true;
        }

        private static void PointAt(GameObject go)
        {
            var entered = new List<GameObject>();
            for (var t = go != null ? go.transform : null; t != null; t = t.parent) entered.Add(t.gameObject);
            var data = new PointerEventData();
            if (s_hovered != null)
                for (var t = s_hovered.transform; t != null; t = t.parent)
                    if (!entered.Contains(t.gameObject))
                        foreach (var h in t.gameObject.m_components.OfType<IPointerExitHandler>().ToArray()) h.OnPointerExit(data);
            var before = new List<GameObject>();
            for (var t = s_hovered != null ? s_hovered.transform : null; t != null; t = t.parent) before.Add(t.gameObject);
            s_hovered = go;
            foreach (var g in entered)
                if (!before.Contains(g))
                    foreach (var h in g.m_components.OfType<IPointerEnterHandler>().ToArray()) h.OnPointerEnter(data);
        }

        // Moves the mouse (screen pixels, origin bottom-left); the pointer leaves the element it was over when outside it.
        public static void MoveMouse(Vector2 position)
        {
            Input.StandInMouseMove(position);
            if (s_hovered != null && !(s_hovered.transform is RectTransform rt && RectTransformUtility.RectangleContainsScreenPoint(rt, position)))
                PointAt(null);
        }

        // Clicks that mouse button where the mouse is: the button for one frame, and a click on the uGUI element
        // the pointer is over (the nearest with a click handler or a Button, it or a parent).
        public static void MouseClick(int button)
        {
            Input.StandInMouseClick(button);
            for (var t = s_hovered != null ? s_hovered.transform : null; t != null; t = t.parent)
                if (t.gameObject.m_components.Any(c => c is IPointerClickHandler || c is Button)) { PointerClick(t, button); break; }
        }
    }
}
