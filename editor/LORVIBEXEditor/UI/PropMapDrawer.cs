/*
 * Draws one PropMap entry on a single row: a fixed "Prop" label, the id field, an arrow, and an
 * autocomplete field for target. The symbols offered come from the target object's
 * IPropAutoComplete.Symbols when it implements that interface, and otherwise from the mapper's
 * default symbol.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEditor;
using LORVIBEX.UI;
using System;

namespace LORVIBEXEditor.UI
{
using Object = UnityEngine.Object;

[CustomPropertyDrawer(typeof(LORVIBEX.UI.PropProvider.PropMap))]
public class PropMapDrawer : PropertyDrawer
{
    public override float GetPropertyHeight(SerializedProperty property, GUIContent label)
    {
        return EditorGUIUtility.singleLineHeight;
    }
    public override void OnGUI(Rect position, SerializedProperty property, GUIContent label)
    {

        EditorGUI.BeginProperty(position, label, property);

        EditorGUI.LabelField(position, "Prop");

        int oldIndentLevel = EditorGUI.indentLevel;

        EditorGUI.indentLevel = 0;

        Rect nameRect = new Rect(position.x + 51, position.y, 100, position.height);
        var labelRect = new Rect(nameRect.x + nameRect.width, position.y, 15, position.height);
        // The target field takes the remaining width. With position.x 0 and width 400, id spans 51
        // to 151, the arrow 151 to 166, and target starts at 166 with width 234.
        var propRect = new Rect(labelRect.x+labelRect.width, position.y, position.width - (labelRect.x + labelRect.width - position.x), position.height);

        EditorGUI.PropertyField(nameRect, property.FindPropertyRelative("id"), GUIContent.none);

        EditorGUI.LabelField(labelRect, "->");

        ICollection<string> always = new string[] { LORVIBEX.UI.PropMapper.DEFAULT_SYMBOL };
        if(property.serializedObject.targetObject is IPropAutoComplete propAutoComplete)
        {
            always = propAutoComplete.Symbols;
        }

        // In play mode forceValid makes any text that does not end in '.' count as valid.
        AutoCompleteGUI.AutoCompleteField(propRect, property.FindPropertyRelative("target"), always, EditorApplication.isPlaying);

        EditorGUI.indentLevel = oldIndentLevel;

        EditorGUI.EndProperty();
    }
}
}
