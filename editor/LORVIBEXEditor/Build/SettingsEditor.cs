/*
 * Replaces the inspector of RuntimeSettings assets with a bold title and a button that opens the
 * LORVIBEX project settings page; no property fields are drawn between the Update and
 * ApplyModifiedProperties calls.
 */
using UnityEditor;
using UnityEngine;
using LORVIBEXEditor.UI;
using LORVIBEXEditor.Build;
using LORVIBEX;

namespace LORVIBEXEditor.Build
{
    [CustomEditor(typeof(RuntimeSettings))]
    public class SettingsEditor : Editor
    {

        public override void OnInspectorGUI()
        {
            serializedObject.Update();

            GUILayout.Label("LORVIBEX Settings", EditorStyles.boldLabel);

            if (GUILayout.Button("Open LORVIBEX Project Settings Window"))
            {
                SettingsService.OpenProjectSettings("Project/LORVIBEXProjectSettings");
            }

            serializedObject.ApplyModifiedProperties();
        }
    }
}
