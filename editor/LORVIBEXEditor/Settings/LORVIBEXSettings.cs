using System.IO;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.Settings
{
    public class LORVIBEXSettings
    {
        public const string settingsMenuPath = "Project/Game Plumbing Framework";
        public enum DEBUG_OPTIONS
        {
            OFF = 0,
            NORMAL,
            DEBUG
        }

        private static LORVIBEX.LORVIBEXProjectSettings _projectSettings;
        /// <summary>
        /// Lazily loaded and cached for the editor session; there is no setter, so a reload needs a
        /// domain reload.
        /// </summary>
        public static LORVIBEX.LORVIBEXProjectSettings projectSettings
        {
            get
            {
                if (_projectSettings == null)
                {
                    _projectSettings = GetOrCreateSettings();
                }
                return _projectSettings;
            }
        }

        private static LORVIBEXUserSettings _userSettings;
        /// <summary>
        /// The setter lets the cached user settings be replaced, for example in tests, without
        /// touching the asset.
        /// </summary>
        public static LORVIBEXUserSettings userSettings
        {
            get
            {
                if (_userSettings == null)
                {
                    _userSettings = LORVIBEXUserSettings.ReadUserSettings();
                }
                return _userSettings;
            }
            set
            {
                _userSettings = value;
            }
        }

        /// <summary>
        /// Loads the first LORVIBEXProjectSettings asset found. If it exists on disk but fails to
        /// deserialize, it is rebuilt and the old file restored. If none is found, a new asset is
        /// created.
        /// </summary>
        internal static LORVIBEX.LORVIBEXProjectSettings GetOrCreateSettings()
        {
            LORVIBEX.LORVIBEXProjectSettings settings = null;
            string settingsFile = "Assets/Resources/" + LORVIBEX.LORVIBEXProjectSettings.fileName + ".asset";
            var guids = AssetDatabase.FindAssets("t:LORVIBEXProjectSettings");
            if ((guids != null) && (guids.Length != 0))
            {
                // With several settings assets present, only the first GUID returned is used.
                settingsFile = AssetDatabase.GUIDToAssetPath(guids[0]);
                settings = AssetDatabase.LoadAssetAtPath<LORVIBEX.LORVIBEXProjectSettings>(settingsFile);
                if ((settings == null) && File.Exists(settingsFile))
                {
                    // The LoadAssetAtPath returns null if the file cannot be deserialized.
                    // That usually happens when properties have been changed (for instance if a new MVP has been installed that changed the settings)
                    // THe current approach is to re-create all the setting. This might not be desirable in the future and we will then need to
                    // take a different approach (renaming deprecated properties, or other ways to update the file before loading it)

                    var deprecatedSettingsFile = settingsFile + ".deprecated";
                    if (File.Exists(deprecatedSettingsFile))
                    {
                        File.Delete(deprecatedSettingsFile);
                    }
                    File.Move(settingsFile, deprecatedSettingsFile);
                    settings = ScriptableObject.CreateInstance<LORVIBEX.LORVIBEXProjectSettings>();
                    AssetDatabase.CreateAsset(settings, settingsFile);
                    AssetDatabase.SaveAssets();

                    // The game plumbing settings file has recordered most of the time, so we will lose
                    // the GUIDs of the various deploy environment settings. We then want to restore the existing file.
                    File.Delete(settingsFile);
                    File.Move(deprecatedSettingsFile, settingsFile);
                    AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate | ImportAssetOptions.ForceSynchronousImport);
                    AssetDatabase.ImportAsset(settingsFile, ImportAssetOptions.ForceUpdate | ImportAssetOptions.ForceSynchronousImport);
                    settings = AssetDatabase.LoadAssetAtPath<LORVIBEX.LORVIBEXProjectSettings>(settingsFile);
                    if (settings == null)
                    {
                        Debug.LogError($"Unable to handle the backup of game plumbing settings. The original settings have been lost.");
                        // Deleting the unreadable file lets the block below create fresh defaults
                        // at the same path.
                        File.Delete(settingsFile);
                    }
                }
            }
            if (settings == null)
            {
                settings = ScriptableObject.CreateInstance<LORVIBEX.LORVIBEXProjectSettings>();
                try
                {
                    // When no asset was found, settingsFile is still the Resources path the runtime
                    // loads it from. Failures here are logged and swallowed, and the settings
                    // returned exist only in memory.
                    var settingsDir = Path.GetDirectoryName(settingsFile);
                    if (!Directory.Exists(settingsDir))
                    {
                        Directory.CreateDirectory(settingsDir);
                    }
                    AssetDatabase.CreateAsset(settings, settingsFile);
                    AssetDatabase.SaveAssets();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return settings;
        }
    }
}
