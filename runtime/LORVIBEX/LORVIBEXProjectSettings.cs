using LORVIBEX.Settings;
using UnityEngine;

namespace LORVIBEX
{
    /// <summary>
    /// Values are read from PlayerPrefs on every access, so changes take effect without a restart.
    /// </summary>
    public class LORVIBEXPlayerSettings
    {
        /// <summary>
        /// If true, save the scene when player leaves and restore state when the player returns.
        /// </summary>
        public static bool saveProgress => PlayerPrefs.GetInt("LORVIBEX:saveProgress", 1) != 0;

        /// <summary>
        /// If true, a new account is created on every player restart.
        /// </summary>
        public static bool newAccount => PlayerPrefs.GetInt("LORVIBEX:newAccount", 1) != 0;

        /// <summary>
        /// Get the name of the players account.
        /// </summary>
        public static string accountName => PlayerPrefs.GetString("LORVIBEX:accountName", "_");
    }

    public class LORVIBEXProjectSettings : ScriptableObject
    {
        public const string fileName = "LORVIBEXSettings";

        private static LORVIBEXProjectSettings instance;

        public static LORVIBEXProjectSettings Instance
        {
            get
            {
                // Resources.Load returns null when the asset is absent, so a missing asset is
                // looked up again on every access.
                if (instance == null)
                {
                    // The asset must sit in a Resources folder.
                    instance = Resources.Load<LORVIBEXProjectSettings>(fileName);
                }
                return instance;
            }
        }

        /// <summary>
        /// String path of the folder that holds the server objects.
        /// </summary>
        public string serverObjectsFolder = "Libs/Scripts/Server/";

        /// <summary>
        /// Turn on the server library compilation messages.
        /// </summary>
        public bool showServerLibCompilationMessages = false;

        /// <summary>
        /// Toggle for running the determinism check in builds.
        /// </summary>
        public bool VerifyDeterminismInBuild = false;
        
        /// <summary>
        /// Toggle for running the determinism check in Play Mode.
        /// </summary>
        public bool VerifyDeterminismInPlayMode = true;
        
        /// <summary>
        /// Use the client-only version of the LORVIBEX library.
        /// </summary>
        public bool ClientOnly = false;

        // Edited on the editor's settings page (LORVIBEXSettingsProvider); the runtime does not read them yet.
        public bool loginEnabled;
        public bool cppiEnabled;
        public bool traceFileName;
        public bool dontDestroyOnLoad;
    }
}
