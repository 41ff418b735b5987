using System.IO;
using LORVIBEX.Upgrading;
using LORVIBEXEditor.Settings;
using Newtonsoft.Json;

namespace LORVIBEXEditor.AwsTypes
{
    public static class Defaults
    {
        public const string BlankString = "";
        public const string HttpsPrefix = "https://";
        public const string PathSeparator = "/";
        public const string UriTrailingSlash = "/";
    }

    /// <summary>
    /// Local stack data folder, and the stack tag and output keys that mark a LORVIBEX stack.
    /// </summary>
    public static class Constant
    {
        public const string LOCAL_DATA_FOLDER_PATH = "Library/LORVIBEX";
        public const string LORVIBEX_TAG = "LORVIBEX";
        public const string LORVIBEX_TAG_VALUE = "true";
        public const string FARGATE_ECS_TASK_ARN_OUTPUT_KEY = "FargateEcsTaskArn";
    }

    public static class LORVIBEXComponent
    {
        public const string AWS_COMPONENT_TYPE = "aws";
        public const string AWS_COMPONENT_UNITS_CPU = "CpuUnits";
        public const string AWS_COMPONENT_UNITS_MEMORY = "Memory";
        public const string AWS_COMPONENT_INTERFACE_REST = "RESTEnabled";
        public const string AWS_COMPONENT_INTERFACE_QUIC = "QuicEnabled";
    }

    public static class LORVIBEXAwsComponent
    {
        public const string FARGATE_TAG = "LORVIBEX:compute";
        public const string FARGATE_TAG_VALUE_ENABLED = "fargate";
    }

    /// <summary>
    /// The stack the deploy window shows is the user's selected stack.
    /// </summary>
    public static class DeployWindowSelectedStack
    {
        public static StackIdentifier StackId => LORVIBEXSettings.userSettings.serverSettings.selectedStack;

        public static void SetStack(StackIdentifier id)
        {
            LORVIBEXSettings.userSettings.serverSettings.selectedStack = id ?? new StackIdentifier();
        }
    }

    /// <summary>
    /// The server-object serialization a stack runs, kept in the stack's local folder.
    /// </summary>
    public static class SerializationManager
    {
        private static string FilePath(StackIdentifier id) => Path.Combine(id.StackFolderPath, Constants.BackendOSDefinitions.DEFINITIONS_BASE_FILENAME);

        /// <summary>
        /// An empty description when none is stored.
        /// </summary>
        public static SoSerializationInfo Load(StackIdentifier id)
        {
            var file = FilePath(id);
            if (!File.Exists(file))
            {
                return new SoSerializationInfo();
            }
            return JsonConvert.DeserializeObject<SoSerializationInfo>(File.ReadAllText(file));
        }

        public static void Save(StackIdentifier id, string json)
        {
            Directory.CreateDirectory(id.StackFolderPath);
            File.WriteAllText(FilePath(id), json);
        }
    }

    /// <summary>
    /// A docker image to deploy instead of the production one, when set.
    /// </summary>
    public static class DockerImageOverride
    {
        public static string DockerImage { get; set; }
    }

    public static class ServerApiVersion
    {
        public const string DefaultAPIVersion = "1";
    }
}
