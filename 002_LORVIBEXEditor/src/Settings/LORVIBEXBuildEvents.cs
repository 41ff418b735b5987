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
    }

    public class LORVIBEXBuildEventParams
    {
        public DeployEnvSettings.BACKEND_TYPE BackendType { get; set; }
        public StackIdentifier StackId { get; set; }
        public IUriProvider UriProvider { get; set; }
    }
}
