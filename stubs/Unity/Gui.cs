// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Nothing is drawn:
// each control is recorded (StandIn.Host reads the record as text) and answers the interaction
// the host queued for it (a click by caption, a toggle, a slider or field named by the label drawn
// just before it). A disabled control never answers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public EventType rawType { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public void Use() => type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public sealed class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public sealed class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; } }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only font size, font style, alignment, word wrap, rich text and the normal state are
        /// copied in this stub, and a null source gives a default style. Unity's copy constructor
        /// copies every setting, including padding, margin and the hover and active states.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchWidth { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        /// <summary>
        /// Width is a flat 8 per character and height a flat 20 in this stub, so sizes derived from
        /// it are only rough. Unity measures the text with the style's font.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * 8f, 20f);
        /// <summary>
        /// The height is always 20 here, whatever the width or wrapping, unlike Unity, which wraps
        /// the text to the given width.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => 20f;
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    /// <summary>One recorded control of the last OnGUI pass.</summary>
    public sealed class GuiControl
    {
        public string Kind, Text, Name; public object Value; public bool Enabled; public Rect Rect;
        public override string ToString() => Kind + (Enabled ? "" : " (disabled)") + ": " + (Name != null && Kind != "Label" ? Name + " = " : "") + Text + (Value != null ? " [" + Value + "]" : "");
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        internal static readonly List<GuiControl> Recorded = new List<GuiControl>();
        internal static readonly List<(string kind, string name, object value)> Pending = new List<(string, string, object)>();
        internal static string lastLabel;
        private static string focused = "", nextName;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static void Record(string kind, string text, Rect rect, object value = null, string name = null)
        {
            if (kind == "Label") lastLabel = text;
            Recorded.Add(new GuiControl { Kind = kind, Text = text ?? "", Value = value, Enabled = enabled, Rect = rect, Name = name });
        }
        /// <summary>The queued interaction for this control, taken once; none while GUI.enabled is off.</summary>
        internal static bool Take(string kind, string name, out object value)
        {
            value = null;
            if (name == null) return false;
            int i = Pending.FindIndex(p => p.kind == kind && (kind == "Button" || kind == "Toggle" ? p.name == name.Trim() : name.StartsWith(p.name, StringComparison.Ordinal)));
            if (i < 0 || !enabled) return false;
            value = Pending[i].value; Pending.RemoveAt(i); changed = true;
            return true;
        }

        public static void Label(Rect r, string text) => Record("Label", text, r);
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", text, r);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("Label", content?.text, r);
        public static void Box(Rect r, string text) => Record("Box", text, r);
        public static void Box(Rect r, string text, GUIStyle style) => Record("Box", text, r);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("Box", content?.text, r);
        /// <summary>
        /// A click is answered from the queued captions, not from the mouse: the rect and the
        /// current event are ignored in this stub. Unity hit-tests the rect against the current
        /// mouse event.
        /// </summary>
        public static bool Button(Rect r, string text) { Record("Button", text, r); return Take("Button", text, out _); }
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, text);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(r, content?.text);
        public static bool Toggle(Rect r, bool value, string text) { Record("Toggle", text, r, value); return Take("Toggle", text, out object v) ? (bool)v : value; }
        public static string TextField(Rect r, string text) { Record("Field", text, r, null, lastLabel); return Take("Field", lastLabel, out object v) ? (string)v : text; }
        public static float HorizontalSlider(Rect r, float value, float min, float max) { Record("Slider", lastLabel, r, value); return Take("Slider", lastLabel, out object v) ? Mathf.Clamp((float)v, min, max) : value; }
        public static void DrawTexture(Rect r, Texture t) => Record("Texture", t?.name, r);
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) => Record("Texture", t?.name, r);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect coords) => Record("Texture", t?.name, r);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect coords, bool alphaBlend) => Record("Texture", t?.name, r);
        /// <summary>
        /// The window body runs at once and the rect comes back unchanged, and DragWindow below
        /// does nothing, so windows never move here as they can in Unity.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction func, string title) { Record("Window", title, r, id); func(id); return r; }
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style) => Window(id, r, func, title);
        public static void DragWindow(Rect r) { }
        public static void DragWindow() { }
        public static void FocusControl(string name) => focused = name ?? "";
        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => focused;
        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
        public static void FocusWindow(int id) { }
        public static void BringWindowToFront(int id) { }
    }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// Points pass through unchanged in this stub, while Unity converts them using the GUI
        /// matrix and the origin of the enclosing window or group.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 p) => p;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
    }

    public static class GUILayout
    {
        private static readonly Rect none = default;
        /// <summary>
        /// Layout options carry no size, and layout controls are recorded with an empty rect, so no
        /// layout is computed in this stub.
        /// </summary>
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption();
        public static GUILayoutOption MaxHeight(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("Label", text, none);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Label", text, none);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Record("Texture", image?.name, none);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("Box", text, none);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Box", text, none);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(none, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(none, text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(none, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(none, value, text);
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options) => GUI.HorizontalSlider(none, value, min, max);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(none, text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { string t = GUI.TextField(none, text); return t != null && t.Length > maxLength ? t.Substring(0, maxLength) : t; }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(none, text);
        public static int SelectionGrid(int selected, string[] texts, int columns, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++) if (GUI.Button(none, texts[i])) selected = i;
            return selected;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => SelectionGrid(selected, texts, texts.Length);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void EndArea() { }
        /// <summary>
        /// The scroll position is returned as given, so scroll views never scroll here, unlike
        /// Unity, which returns the position after wheel or scrollbar input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysHorizontal, bool alwaysVertical, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
    }
}
