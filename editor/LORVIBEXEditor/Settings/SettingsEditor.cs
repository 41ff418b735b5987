/*
 * A custom inspector for the LORVIBEXProjectSettings asset that edits no fields itself: it shows a
 * note and a button that open the Project Settings page registered by the settings provider.
 */
using UnityEditor;
using UnityEngine;
using LORVIBEX;

namespace LORVIBEXEditor.Settings
{
    [CustomEditor(typeof(LORVIBEXProjectSettings))]
    public class SettingsEditor : Editor
    {
        public override void OnInspectorGUI()
        {
            serializedObject.Update();

            GUILayout.Label("These are the settings for the Project, they're kept in the version control system.", EditorStyles.boldLabel);

            if (GUILayout.Button("Open LORVIBEX Project Settings"))
                SettingsService.OpenProjectSettings("Project/LORVIBEXProjectSettings");

            serializedObject.ApplyModifiedProperties();
        }

        /// <summary>
        /// The menu item opens the same page without selecting the asset first.
        /// </summary>
        [MenuItem("LORVIBEX/Project Settings")]
        public static void OpenSettings()
        {
            SettingsService.OpenProjectSettings("Project/LORVIBEXProjectSettings");
        }
    }
}
