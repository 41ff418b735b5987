using System.IO;
using UnityEngine;
using EditorLORVIBEXSettings = LORVIBEXEditor.Settings.LORVIBEXSettings;

namespace LORVIBEXEditor.Build
{
    public partial class ServerObjectsBuild
    {
        /// <summary>
        /// The server-objects folder under Assets, where the user's server objects and the user settings are.
        /// </summary>
        public static string ServerObjectsUnityPath => Path.Combine(Application.dataPath, EditorLORVIBEXSettings.projectSettings.serverObjectsFolder);

        /// <summary>
        /// The generated sources go to a subfolder of the server-objects folder, so Unity compiles them with the
        /// server objects and the server project takes them too.
        /// </summary>
        public static string generatedServerObjectsPath => Path.Combine(ServerObjectsUnityPath, ServerObjectBuildUtil.GeneratedFolderName);

        /// <summary>
        /// Importing a file of this name rebuilds the server objects when the folder setting has changed.
        /// </summary>
        public const string SIGN_FILENAME = "LORVIBEXServerObjects.sign";

        /// <summary>
        /// Where a build exports the list of server-object types that the serialization description reads.
        /// </summary>
        public const string ExportedSettingsFolder = "Temp/LORVIBEXExportedSettings";
        public const string ServerObjectListFileName = "ServerObjectList.txt";

        // The configuration files a deploy uploads to the stack's management bucket.
        public const string versionsExportName = "versions.json";
        public const string authServerConfigsExportName = "authserverconfigs.json";
        public const string SettingsFileName = "soenv.json";
        public const string soExportName = "so.json";

        /// <summary>
        /// Set in the server environment on each deploy, so every deploy changes the task definition.
        /// </summary>
        public const string DeployTimestampEnvVar = "LORVIBEX_DEPLOY_TIMESTAMP";
        public static string DeployTimestampValue => System.DateTime.UtcNow.ToString("o");
    }
}
