/*
 * Plain data holders and string constants for the editor's AWS tooling. The field names follow the
 * keys of AWS replies for hosted zones, certificate summaries and caller identity. Constants
 * gathers file names, CLI command text, stack status strings and panel messages.
 * LorvibexServerStacksSettings is serializable and records the selected stack together with
 * per-stack settings.
 */
namespace LORVIBEXEditor.AwsTypes
{
    using System.Collections.Generic;

    public class HostedZoneInfo
    {
        public class ConfigInfo
        {
            public string Comment;
            /// <summary>
            /// Starts false, so a reply that omits the flag reads as a public zone.
            /// </summary>
            public bool PrivateZone = false;
        }

        public string Id;
        public string Name;
        public string CallerReference;
        /// <summary>
        /// Stays 0 when the reply carries no count.
        /// </summary>
        public int ResourceRecordSetCount = 0;

        public ConfigInfo Config;
    }


    public class ListHostedZoneOutput
    {
        public List<HostedZoneInfo> HostedZones;
    }

    public class CertificateSummaryListInfo
    {
        public string CertificateArn;
        public string DomainName;
    }

    public class ListCertificatesOutput
    {
        public List<CertificateSummaryListInfo> CertificateSummaryList;
    }

    public class AWSProfileInfo
    {
        public string UserId;
        public string Account;
        public string Arn;
    }

    public class VerifyKeyInfo
    {
        public string awsid;
        public string key;
    }

    public class VerifyKeyResult
    {
        public string result;
    }


    public class Constants
    {
        public static string CERT_FILE_NAME = "cert.zip";
        public static string LIB_LORVIBEX_SHARED_CORE_DLL = "libLORVIBEX.Shared.Core.dll";
        public const string UNKNOWN_TEXT = "Unknown";
        /// <summary>
        /// Kept apart from the CloudFormation status strings in StackStatus, which IsActive
        /// compares against.
        /// </summary>
        public const string REMOVED_STATE = "REMOVED";
        // Passed to AwsCliCommand as the output format of the describe-stacks calls, whose JSON is parsed.
        public const string JSON_OUTPUT_FORMAT = "json";

        public static class StacksPanel
        {
            /// <summary>
            /// Command text only, with no output flag. The format is supplied separately through
            /// JSON_OUTPUT_FORMAT.
            /// </summary>
            public const string DESCRIBE_STACKS_COMMAND = "cloudformation describe-stacks";
            // Passed unquoted as the --reason of ecs stop-task, so one word each.
            public const string DEACTIVATED_VIA_CLEAR_STACK_STATE = "ClearStack";
            public const string DEACTIVATED_VIA_RESTART_STATE = "RestartStack";
        }

        public static class BucketPanel
        {
            public const string COULD_NOT_FIND_SETTINGS_MSG = "Could not find the settings of the stack.";
            public const string INACTIVE_STACK_MSG = "The stack is not active.";
        }

        public static class StackStatus
        {
            /// <summary>
            /// These three names are shared with CloudFormationStackInfo.IsActive, so renaming one
            /// changes which stacks count as active.
            /// </summary>
            public const string CREATE_COMPLETE = "CREATE_COMPLETE";
            public const string UPDATE_COMPLETE = "UPDATE_COMPLETE";
            public const string UPDATE_ROLLBACK_COMPLETE = "UPDATE_ROLLBACK_COMPLETE";
        }

        public static class BackendOSDefinitions
        {
            // The server-object description a deploy uploads (ServerObjectsBuild.soExportName).
            public const string DEFINITIONS_BASE_FILENAME = "so.json";
        }
    }

    [System.Serializable]
    public class LorvibexServerStacksSettings
    {
        /// <summary>
        /// Starts as an identifier with no name or region, so Empty is true and isValid false until
        /// a stack is chosen.
        /// </summary>
        public StackIdentifier selectedStack = new StackIdentifier();
        /// <summary>
        /// Keyed by string. A StackIdentifier used as a key converts implicitly to its
        /// "region:name" form.
        /// </summary>
        public Dictionary<string, LorvibexServerStackSettings> stackSettings = new Dictionary<string, LorvibexServerStackSettings>();
    }
}
