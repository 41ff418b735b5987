/*
 * Holds constant text for the deploy window: size and CPU suffixes, titles, option labels, icon
 * names, deploy and validation messages, and the server-name patterns. These are const values, so
 * they are copied into calling code when it compiles, and any code that uses one must be rebuilt
 * to see a change.
 */
namespace LORVIBEXEditor.Properties
{
    /// <summary>
    /// Labels, icon names and patterns of the deploy window.
    /// </summary>
    public static class LORVIBEXStrings
    {
        public const string EMPTY_STRING = "";
        public const string DOT = ".";

        public const string END_MB = " MB";
        public const string END_GB = " GB";
        /// <summary>
        /// Composite format for a range: String.Format(CPU_RANGE_FORMAT, 1, 4) gives "1-4".
        /// </summary>
        public const string CPU_RANGE_FORMAT = "{0}-{1}";
        public const string MAP_ARROW = " -> ";
        public const string VCPU = " vCPU";
        public const string CPU_PERFORMANCE = "CPU (vCPU)";
        public const string MEMORY = "Memory";

        public const string DEPLOYMENTS_TITLE = "Deployments";
        public const string SETTINGS_TITLE = "Stack Manager";
        public const string SELECTED_SERVER_NEW = "New server";
        public const string SELECTED_SERVER_REGION = "Region: ";
        public const string SELECTED_SERVER_NAME = "Server name: ";

        public const string USE_CUSTOM_DNS = "Use custom DNS";
        /// <summary>
        /// Constants whose names end in _ICON are names of icons to load, not text that is shown to
        /// the user.
        /// </summary>
        public const string REFRESH_ICON = "Refresh";
        public const string CUSTOM_DNS_DOMAIN = "Domain";
        public const string CUSTOM_DNS_DOMAIN_FETCH = "Fetching domains...";
        public const string CUSTOM_DNS_SUBDOMAIN = "Subdomain";
        public const string CUSTOM_DNS_DOMAIN_CERTIFICATE = "Certificate";
        public const string CUSTOM_DNS_DOMAIN_NEEDS_CERT = "Fetching certificates: the domain needs a certificate in the region...";
        /// <summary>
        /// Starts and ends with a slash, so appending a bare zone id gives the full form, for
        /// example "/hostedzone/ABC" from "ABC".
        /// </summary>
        public const string ZONEID_PREFIX = "/hostedzone/";

        public const string DEPLOYMENTS_ADVANCED = "Advanced";
        public const string SERVER_CLEARABLE = "Storage can be cleared";
        public const string SERVER_ENABLE_REST = "Enable REST";
        public const string SERVER_ENABLE_QUIC = "Enable QUIC";
        public const string SERVER_CLEAR_STORAGE = "Clear storage on deploy";
        public const string SERVER_SEND_EXCEPTIONS_TO_CLIENT = "Send exceptions to client";
        public const string DEPLOYMENT_LOG_LEVEL = "Server log level";
        public const string LIMIT_AUTH_SERVERS = "Limit auth servers";

        public const string SERVER_ENV_VARIABLES = "Server environment variables";
        public const string SERVER_ENV_REMOVE_ROW = "Remove this variable";
        public const string SERVER_ENV_REMOVE_ICON = "Toolbar Minus";
        public const string SERVER_ENV_ADD_ROW = "Add a variable";
        public const string SERVER_ENV_ADD_ICON = "Toolbar Plus";

        /// <summary>
        /// Settings.Strings repeats these icon names as separate constants, so a change made here
        /// does not reach that class.
        /// </summary>
        public const string WARNING_ICON = "console.warnicon";
        public const string ERROR_ICON = "console.erroricon";
        public const string DEPLOYMENTS_DEPLOY = "Deploy";
        public const string DEPLOYMENTS_DEPLOY_REMEDY = "The stack's stored server objects do not match this build: clear the storage on deploy, or force the deploy.";
        public const string DEPLOYMENTS_FORCE = "Force";
        public const string DEPLOYMENTS_FORCE_TOOLTIP = "Deploy even when the stored server objects do not match this build.";
        public const string DEPLOYMENTS_REPORT = "Log the serialization report";
        public const string DEPLOYMENTS_ABORT = "Abort";
        public const string OTHER_RUNNING_TASK = "A deployment is running.";
        public const string ABORT_SENT = "Aborting... ";
        public const string CURRENT_DEPLOY = "Deploying: ";
        public const string DEPLOYMENT_LOG = "Last deployment log";

        public const string DEFAULT_SERVER_NAME = "LorvibexServer";
        /// <summary>
        /// The pattern is unanchored: Regex.IsMatch with it alone succeeds on "9abc" because "abc"
        /// matches. A test of the whole name needs anchors or a match that covers the full length.
        /// </summary>
        public const string VALID_SERVER_NAME_REGEX = "[a-zA-Z][-a-zA-Z0-9]*";
        /// <summary>
        /// Matches any single character that is not a letter, digit or hyphen. Replacing its
        /// matches with nothing turns "my_server 1" into "myserver1".
        /// </summary>
        public const string INVALID_SERVER_NAME_REGEX = "[^-a-zA-Z0-9]";
        /// <summary>
        /// This text ends with ": " and ERROR_SERVER_NAME_INFO starts with " (", so the two read as
        /// one sentence when a name is placed between them.
        /// </summary>
        public const string ERROR_SERVER_NAME = "The server name is not a valid stack name; a valid one: ";
        public const string ERROR_SERVER_NAME_INFO = " (letters, digits and hyphens, starting with a letter).";
    }
}
