// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, GUIContent,
// GUIStyle, GUISkin, Event, TextEditor) as the editor tools call it. Drawing calls draw nothing and return their input value
// or the default (a button is clicked only when the host names it in GUILayout.Clicks). Event.current is settable by the host (default: a Layout event);
// GUI.FocusControl / GetNameOfFocusedControl keep the focused control's name.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2,
    }

    public class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp;
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            hover = new GUIStyleState { textColor = other.hover.textColor };
            active = new GUIStyleState { textColor = other.active.textColor };
        }
    }

    public class GUISettings
    {
        public Color selectionColor { get; set; } = new Color(0.24f, 0.48f, 0.9f);
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();
        /// <summary>No custom styles: null, as Unity gives for an unknown name.</summary>
        public GUIStyle FindStyle(string styleName) => null;
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        static string s_Focused = "";
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => s_Focused;
        public static void FocusControl(string name) => s_Focused = name ?? "";
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption();

        /// <summary>The buttons the user clicks, by their text: the next Button drawn with such a text answers true,
        /// once (a host adds the text before the GUI call).</summary>
        public static readonly System.Collections.Generic.List<string> Clicks = new System.Collections.Generic.List<string>();
        static bool Clicked(string text) { lock (Clicks) return text != null && Clicks.Remove(text); }

        public static bool Button(string text, params GUILayoutOption[] options) => Clicked(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Clicked(content?.text);
        public static bool Button(Texture image, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Clicked(content?.text);

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }

        public static string TextField(string text, params GUILayoutOption[] options) => text;
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => new Rect(0f, 0f, 0f, 0f);
    }

    /// <summary>The editing state of a text field (nothing is edited here).</summary>
    public class TextEditor
    {
        public string text { get; set; } = "";
        public void SelectNone() { }
        public void MoveTextEnd() { }
    }

    public static class GUIUtility
    {
        static int s_NextId;
        public static int hotControl { get; set; }
        public static int GetControlID(FocusType focus) => ++s_NextId;
    }
}
