/*
 * Draws a DataPath on one line: the property's display name as a label, then an autocomplete text
 * field bound to its pathString string to the right of the label column.
 */
namespace LORVIBEXEditor.UI
{
using UnityEditor;
using UnityEngine;

[CustomPropertyDrawer(typeof(LORVIBEX.UI.DataPath))]
public class DataPathDrawer : PropertyDrawer
{
    public override float GetPropertyHeight(SerializedProperty property, GUIContent label)
    {
        return EditorGUIUtility.singleLineHeight;
    }

    public override void OnGUI(Rect position, SerializedProperty property, GUIContent label)
    {
        EditorGUI.BeginProperty(position, label, property);

        EditorGUI.LabelField(position, property.displayName);

        Rect autoCompleteRect = position;

        // Moving right by labelWidth and shrinking by the same amount keeps the field's right edge
        // at the end of the row.
        autoCompleteRect.x += EditorGUIUtility.labelWidth;
        autoCompleteRect.width -= EditorGUIUtility.labelWidth;
        AutoCompleteGUI.AutoCompleteField(autoCompleteRect, property.FindPropertyRelative("pathString"));


        EditorGUI.EndProperty();
    }
}
}
