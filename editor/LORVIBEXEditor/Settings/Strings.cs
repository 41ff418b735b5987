/*
 * Constant labels, tooltips and icon names for the settings page, plus the PlayerPrefs keys under
 * which the player settings are stored. Both classes are internal, so only this assembly can use
 * them.
 */
namespace LORVIBEXEditor.Settings
{
    /// <summary>
    /// Labels and icon names of the settings page.
    /// </summary>
    internal static class Strings
    {
        public const string empty = "";
        public const string backslash = "\\";
        public const string slash = "/";

        public const string cppiInFirstLogin = "CPPI at first login";
        public const string dontDestroyOnLoad = "Don't destroy on load";

        public const string envVarCreateTooltip = "Add a variable";
        public const string envVarRemoveTooltip = "Remove this variable";
        public const string plusTexture = "Toolbar Plus";
        public const string minusTexture = "Toolbar Minus";

        /// <summary>
        /// These are icon names to load, not displayed text; they are the same values that
        /// LORVIBEXStrings defines separately.
        /// </summary>
        public const string warningTexture = "console.warnicon";
        public const string errorTexture = "console.erroricon";
        public const string checkTexture = "TestPassed";
        public const string failedToGetStackInfo = "Failed to get the stack's info.";
        public const string localVersionDiffersFromCloudVersion = "The local server objects differ from the stack's.";
        public const string localVersionEqualsCloudVersion = "The stack runs the local server objects.";
    }

    /// <summary>
    /// The PlayerPrefs keys that LORVIBEXPlayerSettings reads.
    /// </summary>
    internal static class PlayerPrefsKeys
    {
        /// <summary>
        /// All keys share the "LORVIBEX:" prefix, which keeps them apart from other PlayerPrefs
        /// entries. Renaming a key leaves values saved under the old name unread.
        /// </summary>
        public const string PrefsSaveProgressKey = "LORVIBEX:saveProgress";
        public const string PrefsNewAccountKey = "LORVIBEX:newAccount";
        public const string PrefsAccountNameKey = "LORVIBEX:accountName";
    }
}
