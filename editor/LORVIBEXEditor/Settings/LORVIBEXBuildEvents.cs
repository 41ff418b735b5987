using LORVIBEX;
using LORVIBEXEditor.AwsTypes;
using System;

namespace LORVIBEXEditor.Settings
{
    /// <summary>
    /// Hook raised after a stack is cleared; subscribers receive the backend type, stack id and URI
    /// provider.
    /// </summary>
    public static class LORVIBEXBuildEvents
    {
        public static Action<LORVIBEXBuildEventParams> PostStackCleared { get; set; }
        public const string LocalTemporaryBuildDataTempFolder = "Temp/LORVIBEXBuildData";
        // The server environment variable that carried the API version before it became a default variable.
        public const string OLD_API_VERSION_ENV_VAR_NAME = "LORVIBEX_API_VERSION";
    }

    public class LORVIBEXBuildEventParams
    {
        public DeployEnvSettings.BACKEND_TYPE BackendType { get; set; }
        public StackIdentifier StackId { get; set; }
        public IUriProvider UriProvider { get; set; }
    }
}
