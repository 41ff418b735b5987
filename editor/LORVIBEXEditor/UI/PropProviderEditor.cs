/*
 * Custom inspector for PropProvider that works across several selected objects. OnEnable looks up
 * four serialized properties once. Each inspector pass shows the script reference read-only, then
 * the complexity enum, then either an autocomplete path field or the propmap depending on that
 * enum, and finally the replacements. The serialized object is synced before and after drawing.
 */
using LORVIBEX.UI;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.UI {
    [CustomEditor(typeof(PropProvider))]
    [CanEditMultipleObjects]
    public class PropProviderEditor : Editor {

        SerializedProperty complexity;
        SerializedProperty path;
        SerializedProperty propmap;
        SerializedProperty replacements;

        void OnEnable() {
            this.complexity = this.serializedObject.FindProperty(lorvibex.pvt.master_raw.gk.hl.ed());
            this.path = this.serializedObject.FindProperty(lorvibex.pvt.master_raw.gk.hl.eI());
            this.propmap = this.serializedObject.FindProperty(lorvibex.pvt.master_raw.gk.hl.ee());
            this.replacements = this.serializedObject.FindProperty(lorvibex.pvt.master_raw.gk.hl.ei());
        }

        public override void OnInspectorGUI() {
            // Turning GUI off around the script field makes it display-only.
            GUI.enabled = false;
            EditorGUILayout.ObjectField(lorvibex.pvt.master_raw.gk.hl.eF(), MonoScript.FromMonoBehaviour((PropProvider) this.target), typeof(PropProvider), false);
            GUI.enabled = true;
            this.serializedObject.Update();
            EditorGUILayout.PropertyField(this.complexity);
            // Only enum index 0 shows the path field; any other option shows propmap instead.
            if (this.complexity.enumValueIndex == 0) this.DrawPathField();
            else EditorGUILayout.PropertyField(this.propmap);
            EditorGUILayout.PropertyField(this.replacements);
            this.serializedObject.ApplyModifiedProperties();
        }

        void DrawPathField() {
            // Reads replacements from the inspected target rather than from the serialized
            // property, so with several objects selected only that one's entries become symbols;
            // when it has none, the symbol list is empty.
            DataPath[] replacementPaths = ((PropProvider) this.target).replacements;
            int replacementCount = replacementPaths == null ? 0 : replacementPaths.Length;
            var symbols = new string[replacementCount];
            for (var i = 0; i < replacementCount; i++) symbols[i] = lorvibex.pvt.master_raw.gk.hl.eJ() + i + lorvibex.pvt.master_raw.gk.hl.dA();
            var content = new GUIContent(this.path.displayName);
            var position = GUILayoutUtility.GetRect(content, EditorStyles.textField);
            EditorGUI.BeginProperty(position, content, this.path);
            EditorGUI.LabelField(position, lorvibex.pvt.master_raw.gk.hl.ef());
            // The 52-pixel offset keeps the autocomplete field clear of the label drawn in the
            // same rect.
            AutoCompleteGUI.AutoCompleteField(new Rect(position.x + 52f, position.y, position.width - 52f, position.height), this.path, symbols, Application.isPlaying);
            EditorGUI.EndProperty();
        }
    }
}
