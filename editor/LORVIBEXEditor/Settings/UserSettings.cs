/*
 * Holds per-user editor settings and stores them outside the project settings asset. Each public
 * instance field is saved as its own JSON file, named after the field, in a .UserSettings folder
 * under the server objects Unity path. Reading starts from defaults and overlays each file that
 * exists and parses. Copy, equality and change detection all go through Newtonsoft.Json
 * serialization, which the settings page relies on to decide when to write.
 */
using LORVIBEX;
using LORVIBEXEditor.AwsTypes;
using LORVIBEXEditor.Build;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.Settings
{
    [Serializable]
    public class DebugSettings
    {
        public bool recordTraces = false;
        public bool saveProgress = true;
        public bool newAccount = true;
        public string accountName = "user";

        public LORVIBEXSettings.DEBUG_OPTIONS arm_debug_level = LORVIBEXSettings.DEBUG_OPTIONS.NORMAL;
        public LORVIBEXSettings.DEBUG_OPTIONS syncedentities_debug_level = LORVIBEXSettings.DEBUG_OPTIONS.NORMAL;
    }

    [Serializable]
    public class LORVIBEXUserSettings
    {
        /// <summary>
        /// This field is static, so the instance-field reflection below neither reads nor writes
        /// it.
        /// </summary>
        public static string userSettingsFolderPath = Path.Combine(ServerObjectsBuild.ServerObjectsUnityPath, ".UserSettings");

        public DebugSettings debugSettings = new DebugSettings();
        public DeployEnvSettings deployEnv = new DeployEnvSettings();
        public AwsUserSettings aws = new AwsUserSettings();
        public LorvibexServerStacksSettings serverSettings = new LorvibexServerStacksSettings();
        public List<Tuple<string, string>> envVars = new List<Tuple<string, string>>();
        public LocalServerSettings localServerSettings = new LocalServerSettings();
        public LocalServerSettings localDockerSettings = new LocalServerSettings();

        /// <summary>
        /// A missing file, a file that fails to parse or a null result leaves that field at its
        /// default. A parse failure logs a warning and continues with the remaining fields.
        /// </summary>
        internal static LORVIBEXUserSettings ReadUserSettings()
        {
            // Use Reflection to read each public field from its own json file
            var ret = new LORVIBEXUserSettings();
            foreach (var fi in typeof(LORVIBEXUserSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var file = Path.Combine(userSettingsFolderPath, fi.Name);
                if (File.Exists(file))
                {
                    try
                    {
                        var fileVal = JsonConvert.DeserializeObject(File.ReadAllText(file), fi.FieldType);
                        if (fileVal != null)
                        {
                            fi.SetValue(ret, fileVal);
                        }
                    }
                    catch
                    {
                        Debug.LogWarning($"Error loading {fi.Name} user settings file");
                    }
                }
            }

            return ret;
        }

        internal static void WriteUserSettings(LORVIBEXUserSettings settings)
        {
            try
            {
                // A plain file with the folder's name is removed so the directory can be created.
                // Deleting the whole directory first drops files for fields that no longer exist.
                if (File.Exists(userSettingsFolderPath))
                {
                    File.Delete(userSettingsFolderPath);
                }

                if (Directory.Exists(userSettingsFolderPath))
                {
                    Directory.Delete(userSettingsFolderPath, true);
                }

                Directory.CreateDirectory(userSettingsFolderPath);

                // Use Reflection to generate the json string according to the fields that you have in your class
                foreach (var fi in typeof(LORVIBEXUserSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    var str = JsonConvert.SerializeObject(fi.GetValue(settings));
                    File.WriteAllText(Path.Combine(userSettingsFolderPath, fi.Name), str);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogError("Unable to write User Settings to disk");
            }
        }

        /// <summary>
        /// This is a deep copy by JSON round trip, so only what Newtonsoft.Json serializes carries
        /// over, and the copy shares no references with the original.
        /// </summary>
        public LORVIBEXUserSettings Copy()
        {
            return JsonConvert.DeserializeObject<LORVIBEXUserSettings>(JsonConvert.SerializeObject(this));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LORVIBEXUserSettings);
        }

        public bool Equals(LORVIBEXUserSettings p)
        {
            // If parameter is null, return false.
            if (p is null)
            {
                return false;
            }

            // Optimization for a common success case.
            if (ReferenceEquals(this, p))
            {
                return true;
            }

            // If run-time types are not exactly the same, return false.
            if (GetType() != p.GetType())
            {
                return false;
            }

            // Two settings objects are equal when their JSON strings match exactly, which compares
            // every serialized field, nested ones included.
            var stringThis = JsonConvert.SerializeObject(this);
            var stringP = JsonConvert.SerializeObject(p);
            return stringThis == stringP;
        }

        public override int GetHashCode()
        {
            // A constant hash keeps the Equals and GetHashCode contract for any two equal
            // instances, at the cost of all instances colliding in hashed collections.
            return 0;
        }

        /// <summary>
        /// The public parameterless constructor lets Newtonsoft.Json create instances in Copy,
        /// starting from the field defaults.
        /// </summary>
        public LORVIBEXUserSettings() { }
    }
}
