/*
 * Custom inspector for PropMapper. It shows the script reference read-only, then the complexity
 * enum. Depending on that enum it draws either one autocomplete field for simple or the standard
 * property field for propmap.
 */
using UnityEngine;
using UnityEditor;
using System;

namespace LORVIBEXEditor.UI
{
using Object = UnityEngine.Object;

[CustomEditor(typeof(LORVIBEX.UI.PropMapper))]
[CanEditMultipleObjects]
public class PropMapperEditor : Editor
{
    SerializedProperty complexity;
    SerializedProperty simple;
    SerializedProperty propmap;

    void OnEnable() {

        complexity = serializedObject.FindProperty("complexity");
        simple = serializedObject.FindProperty("simple");
        propmap = serializedObject.FindProperty("propmap");

    }
    public override void OnInspectorGUI()
    {
        GUI.enabled = false;
        EditorGUILayout.ObjectField("Script",
            MonoScript.FromMonoBehaviour((LORVIBEX.UI.PropMapper)target),
            typeof(LORVIBEX.UI.PropMapper), false);
        GUI.enabled = true;
        // Update comes before drawing and ApplyModifiedProperties after it, so edits from every
        // field, the autocomplete one included, are written back to the selected objects.
        serializedObject.Update();

        EditorGUILayout.PropertyField(complexity);

        // Enum index 0 selects the single-path form; every other value shows propmap.
        if(complexity.enumValueIndex == 0)
        {
            DrawSimpleField();
        }
        else
        {
            EditorGUILayout.PropertyField(propmap);
        }

        serializedObject.ApplyModifiedProperties();
    }

    private void DrawSimpleField()
    {
        GUIContent label = new GUIContent(simple.displayName);
        Rect rect = GUILayoutUtility.GetRect(label, EditorStyles.textField);
        EditorGUI.BeginProperty(rect, label, simple);

        EditorGUI.LabelField(rect, "Map path -> datastore.");
        // 52 pixels are left for the label drawn beneath, and the autocomplete field covers the
        // rest of the row.
        Rect autoCompleteRect = new Rect(rect.x + 52, rect.y, rect.width-52, rect.height);

        AutoCompleteGUI.AutoCompleteField(autoCompleteRect, simple, new string[] { LORVIBEX.UI.PropMapper.DEFAULT_SYMBOL }, EditorApplication.isPlaying);

        EditorGUI.EndProperty();
    }
}
}
