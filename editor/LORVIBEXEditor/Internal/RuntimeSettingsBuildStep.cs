/*
 * Rewrites the RuntimeSettings asset before each player build with the current deploy environment
 * and synced-entities debug level. With callbackOrder 1 it runs after ServerObjectsBuild's
 * preprocess step.
 */
using UnityEngine;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using LORVIBEX;
using LORVIBEXEditor;
using LORVIBEXEditor.Build;

namespace LORVIBEXEditor.Internal
{
    [InitializeOnLoad]
    internal class RuntimeSettingsBuildStep : IPreprocessBuildWithReport
    {
        static RuntimeSettingsBuildStep()
        {
        }

        public int callbackOrder
        {
            get { return 1; }
        }

        public void OnPreprocessBuild(BuildReport report)
        {
            CreateRuntimeSettings();
        }

        public static void CreateRuntimeSettings()
        {
            string settingsAssetPath = "Assets/Resources/RuntimeSettings.asset";
            // Reuses the path of the first existing RuntimeSettings asset; if there is none, the
            // asset goes under Assets/Resources.
            var guids = AssetDatabase.FindAssets("RuntimeSettings t:RuntimeSettings");
            if (guids != null && guids.Length > 0)
                settingsAssetPath = AssetDatabase.GUIDToAssetPath(guids[0]);

            RuntimeSettings rs = ScriptableObject.CreateInstance<RuntimeSettings>();
            rs.deployEnv = LORVIBEXEditor.Settings.AutoSettings.CreateDeployEnv();
            rs.syncerDebugLevel = (int)LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.debugSettings.syncedentities_debug_level;
            // CreateAsset replaces any asset already at that path, and the forced synchronous
            // import makes the new settings current before the build continues.
            AssetDatabase.CreateAsset(rs, settingsAssetPath);
            AssetDatabase.ImportAsset(settingsAssetPath, ImportAssetOptions.ForceUpdate | ImportAssetOptions.ForceSynchronousImport);
        }
    }
}
