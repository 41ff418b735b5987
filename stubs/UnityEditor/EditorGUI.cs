// Stand-in for the Unity editor: the editor's immediate-mode GUI (EditorGUILayout, EditorGUI, EditorGUIUtility,
// EditorStyles). Nothing is drawn: each call returns its input value (a field returns the value passed in, a
// foldout or toggle its state, a popup its selected index) or the default (a button is never clicked), unless the
// host scripts what the user leaves in a field (EditorGUILayout.UserInput).
using System;
using UnityEngine;

namespace UnityEditor
{
    public enum MessageType
    {
        None,
        Info,
        Warning,
        Error,
    }

    public enum MouseCursor
    {
        Arrow,
        Text,
        Link = 4,
    }

    public enum EditorSkin
    {
        Game,
        Inspector,
        Scene,
    }

    public static class EditorStyles
    {
        public static GUIStyle boldLabel { get; } = new GUIStyle();
        public static GUIStyle label { get; } = new GUIStyle();
        public static GUIStyle textField { get; } = new GUIStyle();
        public static GUIStyle foldoutHeader { get; } = new GUIStyle();
    }

    public static class EditorGUIUtility
    {
        public static float singleLineHeight => 18f;
        public static float standardVerticalSpacing => 2f;
        public static float labelWidth { get; set; } = 150f;

        public static GUIContent IconContent(string name) => new GUIContent("", new Texture2D(1, 1));
        public static GUIContent IconContent(string name, string text) => new GUIContent("", new Texture2D(1, 1)) { tooltip = text };
        public static Texture2D FindTexture(string name) => new Texture2D(1, 1);
        public static GUISkin GetBuiltinSkin(EditorSkin skin) => GUI.skin;
        public static void PingObject(UnityEngine.Object obj) { }
        public static void AddCursorRect(Rect position, MouseCursor mouse) { }
    }

    public static class EditorGUI
    {
        /// <summary>The text editor of the focused text field (Unity keeps it private); none here.</summary>
        internal static TextEditor activeEditor;

        public static int indentLevel { get; set; }

        public static GUIContent BeginProperty(Rect totalPosition, GUIContent label, SerializedProperty property) => label;
        public static void EndProperty() { }

        public static void LabelField(Rect position, string label) { }
        public static void LabelField(Rect position, string label, GUIStyle style) { }
        public static void LabelField(Rect position, GUIContent label, GUIStyle style) { }
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static bool PropertyField(Rect position, SerializedProperty property, GUIContent label) => false;
        public static bool DropdownButton(Rect position, GUIContent content, FocusType focusType, GUIStyle style) => false;
        public static void DrawRect(Rect rect, Color color) { }
    }

    public static class EditorGUILayout
    {
        /// <summary>What the user leaves in a field: called by the value fields with (label, or null for an unlabelled
        /// field; the value passed in) and answering the field's new value. Null: every field keeps its value.</summary>
        public static Func<string, object, object> UserInput { get; set; }

        static T Input<T>(string label, T value) => UserInput == null ? value : (T)UserInput(label, value);

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static bool BeginToggleGroup(string label, bool toggle) => Input(label, toggle);
        public static void EndToggleGroup() { }

        public static void LabelField(string label, params GUILayoutOption[] options) { }
        public static void LabelField(string label, string label2, params GUILayoutOption[] options) { }
        public static void LabelField(GUIContent label, params GUILayoutOption[] options) { }
        public static void HelpBox(string message, MessageType type) { }

        public static string TextField(string label, string text, params GUILayoutOption[] options) => Input(label, text);
        public static string TextArea(string text, params GUILayoutOption[] options) => text;
        public static int IntField(string label, int value, params GUILayoutOption[] options) => Input(label, value);
        public static bool Toggle(string label, bool value, params GUILayoutOption[] options) => Input(label, value);
        public static bool ToggleLeft(GUIContent label, bool value, params GUILayoutOption[] options) => value;
        public static bool Foldout(bool foldout, string content) => foldout;
        public static bool Foldout(bool foldout, string content, GUIStyle style) => foldout;

        public static Enum EnumPopup(Enum selected, params GUILayoutOption[] options) => Input(null, selected);
        public static Enum EnumPopup(string label, Enum selected, params GUILayoutOption[] options) => Input(label, selected);
        public static int Popup(int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options) => selectedIndex;
        public static int Popup(string label, int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options) => selectedIndex;
        public static int Popup(GUIContent label, int selectedIndex, GUIContent[] displayedOptions, params GUILayoutOption[] options) => selectedIndex;

        public static UnityEngine.Object ObjectField(string label, UnityEngine.Object obj, Type objType, bool allowSceneObjects, params GUILayoutOption[] options) => obj;
        public static bool PropertyField(SerializedProperty property, params GUILayoutOption[] options) => false;
    }
}
