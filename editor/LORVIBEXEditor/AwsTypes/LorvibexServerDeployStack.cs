/*
 * Deploys the server to AWS from the Unity editor. It builds the server objects and stages
 * configuration files and a CloudFormation template in a temp folder. It then runs the AWS CLI
 * deploy, refills the stack's management S3 bucket and scales the service to one task. One static
 * Status object holds the current run's state, log, spawned CLI commands and completion task,
 * which State, Deploying, GetLog and Abort read or act on. DeployInternal validates settings,
 * builds and stages files, then hands off to CompleteDeploy for the AWS steps.
 * ExportServerInternal uses the same staging path but writes a command file and Dockerfile and
 * moves the folder instead of deploying.
 */
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.Upgrading;
using LORVIBEXEditor.Analytics;
using LORVIBEXEditor.Build;
using LORVIBEXEditor.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.AwsTypes
{
    /// <summary>
    /// Every member is static, so only one deploy is tracked at a time; starting another replaces
    /// the current Status.
    /// </summary>
    public class LorvibexServerDeployStack
    {
        private const string ManagementFolderName = "Management";
        /// <summary>
        /// Relative path, resolved against the process working directory; ExportSettings deletes
        /// this whole folder on each run, so nothing else kept here survives a deploy or export.
        /// </summary>
        public const string tempFolder = "Temp/LORVIBEXServer";
        private const string DeployLogFileName = "deploy.log";
        private const string DeployCommandFileName = "deploycommand.txt";
        private const string DeployTemplateFileName = "DeployTemplate.json";
        private const string DockerfileTemplateName = "LorvibexDockerfile.dockerfile";
        public const string EDITOR_DEPLOY = "EditorDeploy";
        /// <summary>
        /// Used for the {{DOCKER_IMAGE}} placeholder in both the deploy template and the
        /// Dockerfile, unless DockerImageOverride.DockerImage is non-blank.
        /// </summary>
        public const string PRODUCTION_DOCKER_IMAGE_URL = "public.ecr.aws/example/lorvibex-server-base:latest";

        public static string backupPathToSamProject;

        /// <summary>
        /// CompleteDeploy creates this file only after ExportSettings has wiped and recreated
        /// tempFolder, so the previous run's log is already gone by then.
        /// </summary>
        private static string DeployLogPath
        {
            get {
                return Path.Combine(tempFolder, DeployLogFileName);
            }
        }

        /// <summary>
        /// Only ExportServerInternal writes this file, holding the string from AwsCliCommand.Export
        /// for the deploy command.
        /// </summary>
        private static string DeployCommandArgsFile
        {
            get {
                return Path.Combine(tempFolder, DeployCommandFileName);
            }
        }

        /// <summary>
        /// Staging folder whose contents are copied to the management bucket: the four JSON files
        /// from WriteConfigurationFilesToFolder plus the files from the CfDeployTemplate asset
        /// folder.
        /// </summary>
        private static string ManagementFolderPath
        {
            get {
                return Path.Combine(tempFolder, ManagementFolderName);
            }
        }

        /// <summary>
        /// CompleteDeploy passes this full path to the CloudFormation CLI command, while the export
        /// passes only the bare file name.
        /// </summary>
        private static string DeployTemplatePath
        {
            get {
                return Path.Combine(tempFolder, DeployTemplateFileName);
            }
        }

        /// <summary>
        /// The output is always named "Dockerfile", whatever the template asset is called; only the
        /// export path writes it.
        /// </summary>
        private static string DockerfilePath
        {
            get {
                return Path.Combine(tempFolder, "Dockerfile");
            }
        }

        /// <summary>
        /// The current value is readable through State; CompleteDeploy's finally block sets
        /// COMPLETE however that method exits.
        /// </summary>
        public enum DeployState
        {
            INITIAL,
            COMPILING,
            GETTING_PROFILE,
            GETTING_STACK_INFO,
            EXPORTING_SETTINGS,
            COPYING_LIB,
            CLOUD_FORMATION_DEPLOY,
            WAITING_FOR_TASK,
            REFRESHING,
            COMPLETE,
        }

        /// <summary>
        /// Per-run record of one deploy; the locks on the log builder and file writer and the
        /// volatile flags guard appends and reads that may come from more than one thread.
        /// </summary>
        private class Status
        {
            private StringBuilder _logbuilder = new StringBuilder();
            private string _cachedLog = "";
            public LorvibexServerStackSettings settings;
            private List<CliCommand> _commands = new List<CliCommand>();
            public string account;
            /// <summary>
            /// Completed by SetResult in CompleteDeploy's finally block, or by TrySetResult in
            /// DeployInternal's finally block when CompleteDeploy never ran; Deploying stays true
            /// until then.
            /// </summary>
            public TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
            private volatile DeployState _deployState = DeployState.INITIAL;

            public DeployState state
            {
                get {
                    return _deployState;
                }
                // Raising the static OnChange here means listeners hear about every state change,
                // even when no log line is written.
                set {
                    _deployState = value;
                    OnChange?.Invoke();
                }
            }

            /// <summary>
            /// Holds only the CloudFormation deploy command, whereas _commands collects every
            /// command passed to addCommand so abort can kill them all.
            /// </summary>
            public CliCommand command;

            /// <summary>
            /// Set when the deploy CLI command fails or a later AWS step fails; in batch mode
            /// DeployInternal turns a set flag into an "Aborted." exception.
            /// </summary>
            public volatile bool buildFailed = false;

            public volatile bool aborted;

            public Exception exception;
            public StreamWriter logFileWriter;

            /// <summary>
            /// True only when the run neither failed a step, nor was aborted, nor recorded an
            /// exception.
            /// </summary>
            public bool success
            {
                get {
                    return !buildFailed && !aborted && exception == null;
                }
            }

            /// <summary>
            /// The builder only ever grows, so a length mismatch means new text was appended;
            /// otherwise the cached string is returned without another ToString call.
            /// </summary>
            public string getLog()
            {
                lock(_logbuilder) {
                    if(_logbuilder.Length != _cachedLog.Length) {
                        _cachedLog = _logbuilder.ToString();
                    }
                    return _cachedLog;
                }
            }

            /// <summary>
            /// Appends to memory and to the log file under separate locks; the file write is
            /// skipped before CompleteDeploy opens the file and after closeLogFile sets the writer
            /// to null.
            /// </summary>
            public void addToLog(string log)
            {
                lock(_logbuilder) {
                    _logbuilder.AppendLine(log);
                }
                if (logFileWriter != null) {
                    lock (logFileWriter) {
                        logFileWriter.WriteLine(log);
                    }
                }
            }

            public void addCommand(CliCommand cmd)
            {
                _commands.Add(cmd);
            }

            /// <summary>
            /// The flag is set before the kills, but CompleteDeploy reads it only after the account
            /// lookup and after the first stack refresh; past those points only the killed commands
            /// can end the run early.
            /// </summary>
            public void abort()
            {
                aborted = true;
                foreach(var cmd in _commands) {
                    cmd.Kill();
                }
            }

            /// <summary>
            /// Nulling the writer inside the lock makes later addToLog calls write only to the
            /// in-memory log.
            /// </summary>
            public void closeLogFile()
            {
                if(logFileWriter != null) {
                    lock(logFileWriter) {
                        logFileWriter.Close();
                        logFileWriter.Dispose();
                        logFileWriter = null;
                    }
                }
            }
        }

        /// <summary>
        /// The run that State, Deploying, GetLog and the log helpers read; null until the first
        /// deploy passes validation, and replaced by each later one.
        /// </summary>
        private static Status _status;

        /// <summary>
        /// Captured once at type initialisation; when true, exceptions are rethrown to the caller
        /// and standard log lines are also echoed to the console.
        /// </summary>
        public static bool isBatchMode = Application.isBatchMode;


        /// <summary>
        /// Raised first thing in DeployInternal and ExportServerInternal, before settings are
        /// validated or anything is built, so it fires even for runs that then fail validation.
        /// </summary>
        public static event Action<LorvibexServerStackSettings> Predeploy;
        /// <summary>
        /// Raised from CompleteDeploy's finally block, so it fires on success, failure or abort,
        /// but not for runs that fail before reaching CompleteDeploy.
        /// </summary>
        public static event Action<LorvibexServerStackSettings> OnDeployComplete;
        /// <summary>
        /// Raised on every Status state change and on every line passed to the log helpers.
        /// </summary>
        public static event Action OnChange;

        public static DeployState State
        {
            get {
                if(_status == null) {
                    return DeployState.INITIAL;
                }
                return _status.state;
            }
        }

        /// <summary>
        /// True from the moment a Status becomes current until its task is completed.
        /// </summary>
        public static bool Deploying
        {
            get {
                return _status != null && !_status.task.Task.IsCompleted;
            }
        }
        /// <summary>
        /// True only while an aborted run is still winding down; once its task completes this
        /// returns false again.
        /// </summary>
        public static bool Aborted
        {
            get {
                return _status != null && _status.aborted && !_status.task.Task.IsCompleted;
            }
        }

        /// <summary>
        /// Returns the last count log lines joined with CRLF, or an empty string before any deploy.
        /// </summary>
        public static string GetLog(int count)
        {
            if(_status == null) {
                return "";
            }
            var lines = LastLines(_status.getLog(), count);
            return string.Join("\r\n", lines);
        }
        /// <summary>
        /// Matches lines from the end of the text backwards and inserts each at index 0, so the
        /// result keeps the original order; it stops at count lines or when matches run out, and a
        /// count of zero or less gives an empty list.
        /// </summary>
        private static List<string> LastLines ( string text, int count )
         {
             var lines = new List<string>();
             for(var m = Regex.Match(text, "^.*\r?$", RegexOptions.RightToLeft | RegexOptions.Multiline);
                  m.Success && lines.Count < count;
                  m = m.NextMatch())
             {
                 lines.Insert(0, m.Value);
             }
             return lines;
         }

        #region Deploy

        /// <summary>
        /// Checks that the server name and region are set.
        /// Logs an error and returns false if one of them is missing.
        /// </summary>
        private static bool HasRequiredStackValues(LorvibexServerStackSettings stackSettings)
        {
            if (string.IsNullOrWhiteSpace(stackSettings.identifier.name))
            {
                UnityEngine.Debug.LogError("Server name cannot be empty.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(stackSettings.identifier.region))
            {
                UnityEngine.Debug.LogError("Server region cannot be empty.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as DeployInternal but decorated with a task.
        /// </summary>
        /// <param name="stackSettings"></param> The server's deployment settings.
        /// <param name="force"></param> Whether to proceed despite a safe SO serialization check failing.
        /// <returns></returns>
        public static async Task Deploy(LorvibexServerStackSettings stackSettings, bool force = false)
        {
            // Both buildServerOnly and skipDotNetBuild are passed as false, so this always runs
            // the full build.
            await DeployInternal(stackSettings, force, false, false);
        }

        public static async Task ExportServer(LorvibexServerStackSettings stackSettings, string path)
        {
            // The export never creates a Status, so State, Deploying and GetLog are unaffected,
            // and its exceptions always reach the caller.
            await ExportServerInternal(stackSettings, path);
        }

        /// <summary>
        /// AssetDatabase.FindAssets searches by name, so the extension is stripped for the search
        /// and then each hit is filtered on its exact file name; for example "DeployTemplate.json"
        /// is searched as "DeployTemplate", and a hit such as "DeployTemplateOld.json" is dropped.
        /// </summary>
        public static string FindFilePath(string filename)
        {
            var guids = AssetDatabase.FindAssets( Path.GetFileNameWithoutExtension(filename) );
            var paths = new List<string>();
            foreach(var guid in guids) {
                var path = AssetDatabase.GUIDToAssetPath(guid);
                if( Path.GetFileName(path) == filename) {
                    paths.Add(path);
                }
            }
            if(paths.Count == 0) {
                UnityEngine.Debug.LogError("Could not find " + filename + ".");
                return null;
            } else if(paths.Count > 1) {
                UnityEngine.Debug.LogError("Found multiple " + filename + ". Will use the first one.");
            }
            // When several assets match, the first in AssetDatabase order wins; when none match
            // the result is null, and the callers then pass that null to File.ReadAllText, which
            // throws.
            return paths[0];
        }

        /// <summary>
        /// The function responsible for deploying the LORVIBEX server to AWS.
        /// </summary>
        /// <param name="stackSettings"></param> The server's deployment settings.
        /// <param name="force"></param> Whether to proceed despite a safe SO serialization check failing.
        /// <returns></returns>
        public static async Task DeployInternal(LorvibexServerStackSettings stackSettings, bool force, bool buildServerOnly, bool skipDotNetBuild, string exportPath = null)
        {
            LorvibexServerDeployStack.Status status = null;
            try {
                // Runs before validation, so handlers see the settings even when the checks below
                // then reject them.
                Predeploy?.Invoke(stackSettings);

                if (!HasRequiredStackValues(stackSettings))
                {
                    throw new ArgumentException("You need to resolve the errors in settings before attempting deployment.");
                }

                // Becoming current before the build means State and GetLog report this run from
                // here on; the local copy lets the finally block complete this run's task.
                status = new Status { settings = stackSettings };
                status.state = DeployState.COMPILING;
                _status = status;

                // If the build fails, the exception is caught below and CompleteDeploy never runs.
                // In that case the finally block below completes status.task, so Deploying ends.
                bool built = await ServerObjectsBuild.Build(skipDotNetBuild);
                if (!built)
                {
                    var msg = "Server objects build failed. Please generate the log, attach it to a JIRA ticket and email support.";
                    status.addToLog(msg);
                    status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }
                status.state = DeployState.EXPORTING_SETTINGS;
                // Runs after the build because WriteConfigurationFilesToFolder reads the server
                // object list that the build exports.
                ExportSettings(status.settings);

                // CompleteDeploy works on _status rather than the local status; the two point to
                // the same object here.
                await CompleteDeploy(force);

                // Wait for final status update if calling as console command
                // Needs to be after CompleteDeploy, because CompleteDeploy completes the task.
                await status.task.Task;
                // In interactive mode a failed CloudFormation deploy ends without an exception,
                // leaving only the log and the buildFailed flag.
                if(status.buildFailed && isBatchMode) {
                    throw new Exception("Aborted.");
                }
            } catch(Exception e) {
                // Swallow the exception in interactive mode.
                UnityEngine.Debug.LogException(e);
                // Exceptions rethrown by CompleteDeploy in batch mode arrive here too and are
                // passed on again.
                if (isBatchMode)
                {
                    throw;
                }
            } finally {
                if (_status != null) {
                    _status.state = DeployState.COMPLETE;
                }
                // TrySetResult, because CompleteDeploy's finally may already have completed the
                // task and SetResult would throw on a second completion.
                status?.task.TrySetResult(true);
            }


        }

        public static void Abort()
        {
            _status?.abort();
        }

        /// <summary>
        /// Rebuilds the staging area from scratch: deletes tempFolder recursively, recreates it
        /// with the Management subfolder, writes the configuration JSON and copies the template
        /// files.
        /// </summary>
        private static void ExportSettings(LorvibexServerStackSettings stackSettings)
        {
            if (Directory.Exists(tempFolder))
            {
                Directory.Delete(tempFolder, true);
            }

            Directory.CreateDirectory(tempFolder);
            Directory.CreateDirectory(ManagementFolderPath);
            WriteConfigurationFilesToFolder(ManagementFolderPath, stackSettings);
            CopyCfDeployTemplate();
        }

        private static async Task ExportServerInternal(LorvibexServerStackSettings stackSettings, string exportPath)
        {
            Predeploy?.Invoke(stackSettings);
            // skipDotNetBuild is always false here, so an export always runs the full build.
            bool built = await ServerObjectsBuild.Build(false);
            if (!built)
            {
                throw new Exception("Server objects build failed. Please generate the log, attach it to a JIRA ticket and email support.");
            }

            ExportSettings(stackSettings);
            // Only the bare template file name is used, so the stored command resolves the
            // template relative to the exported folder after the move below.
            var commandArgs = CreateDeployCommand(stackSettings, DeployTemplateFileName).Export();
            File.WriteAllText(DeployCommandArgsFile, commandArgs);
            // Desired count 1 is written straight into the exported template, since the export has
            // no later step that raises the count the way CompleteDeploy does.
            WriteDeployTemplate(stackSettings, 1);
            CopyDockerfile();
            // Directory.Move throws if exportPath already exists; after the move tempFolder no
            // longer exists until the next ExportSettings.
            Directory.Move(tempFolder, exportPath);
        }

        /// <summary>
        /// Does the AWS part of a deploy on _status: it reads the account, refreshes stack info and
        /// checks storage compatibility, then runs the CloudFormation deploy. Afterwards it refills
        /// the management bucket, optionally clears storage, scales to one task and waits for the
        /// task to start. Each failing step sets buildFailed or throws, and the finally block
        /// always completes the run.
        /// </summary>
        private static async Task CompleteDeploy(bool force)
        {
            try {
                var identifier = _status.settings.identifier;
                var regionString = identifier.region;
                var cleanStorage = _status.settings.ClearStorageOnDeploy;

                // File.CreateText overwrites any existing file; until this line addToLog writes
                // only to memory.
                _status.logFileWriter = File.CreateText(DeployLogPath);

                _status.state = DeployState.GETTING_PROFILE;
                await GetAwsAccount();
                // GetAwsAccount leaves account null when the sts call fails, which ends the deploy
                // here.
                if(string.IsNullOrEmpty(_status.account))
                {
                    var msg = "Failed to read your AWS account. Do you have a valid AWS profile configured?";
                    _status.addToLog(msg);
                    _status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }

                if (_status.aborted)
                {
                    _status.state = DeployState.COMPLETE;
                    return;
                }

                _status.state = DeployState.GETTING_STACK_INFO;

                // Refreshes settings and certificates before the stackSettings lookup below, so
                // the active and removed flags reflect the stack as it is now.
                await LorvibexServerStacksManager.RefreshStack(identifier, false, refreshSettings:true,refreshCerts:true);
                if (_status.aborted)
                {
                    _status.state = DeployState.COMPLETE;
                    return;
                }

                bool hadActiveStack = false;
                // Only a stack that is already known and active gets the storage compatibility
                // check and has its tasks stopped. A first deploy skips both and leaves hadActiveStack
                // false.
                if (LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(identifier))
                {
                    var currentSettings = LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.serverSettings.stackSettings[identifier];
                    if (currentSettings.Active)
                    {
                        hadActiveStack = true;
                        var oldSoSerialization = SerializationManager.Load(_status.settings.identifier);
                        var comparisonResult = CompareSoSerialization.Compare(oldSoSerialization, ServerObjectsBuild.CurrentSoSerialization);
                        // Either force or ClearStorageOnDeploy skips the block; for example, with
                        // force false and clearing off, any problem in the comparison stops the
                        // deploy before CloudFormation runs.
                        if (!force && !cleanStorage && comparisonResult.HasProblem)
                        {
                            var abbrv = SoSerializationReport.GetAbbreviatedReport(comparisonResult);

                            string message = "DEPLOY: CRITICAL STORAGE INCOMPATIBILITY DETECTED." + abbrv;
                            _status.addToLog(message);
                            _status.state = DeployState.COMPLETE;
                            throw new Exception(message);
                        }


                        // Running tasks are stopped before the template is applied; a stack marked
                        // removed has nothing to stop.
                        if (!currentSettings.Removed)
                        {
                            await LorvibexServerStackOperations.StopAllTasks(currentSettings.ClusterId, currentSettings.ServiceId, "LORVIBEX SERVERS MUST BE IMMEDIATELY TERMINATED FOR STORAGE FORMAT UPGRADE.", regionString, LogToStatusMessage);
                        }
                    }
                }

                _status.state = DeployState.CLOUD_FORMATION_DEPLOY;
                // Sends an analytics event keyed by the account and the current state name; the
                // same call is made again after the final refresh.
                GAHelper.SendEvent(_status.account, "deploy", _status.state.ToString(), "", 0);
                // The template gets desired count 0, and the count is raised to 1 only after the
                // management bucket has been cleared and refilled, so the new task starts after
                // the new configuration files are in place.
                WriteDeployTemplate(_status.settings, 0);

                var command = CreateDeployCommand(_status.settings, DeployTemplatePath);
                _status.command = command;
                _status.addToLog(command.ToString());
                _status.addCommand(command);
                // Streams the CLI output into the run log as it arrives, so GetLog shows progress
                // while RunWait is pending.
                command.onOutputLine += LogToStatusMessage;
                command.onErrorLine += LogErrorToStatusMessage;

                await command.RunWait();
                // A failed CloudFormation command returns instead of throwing, so
                // _status.exception stays null and only buildFailed records the failure.
                if (!command.Success)
                {
                    _status.buildFailed = true;
                    _status.state = DeployState.COMPLETE;
                    return;
                }

                _status.state = DeployState.REFRESHING;
                // This refresh skips settings and certificates; it only has to confirm that the
                // stack now appears in stackSettings.
                await LorvibexServerStacksManager.RefreshStack(identifier, false, refreshSettings:false, refreshCerts:false);
                if(!LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(identifier))
                {
                    var msg = string.Format("Missing stack {0} after deployment.", identifier);
                    _status.buildFailed = true;
                    _status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }

                var settings = LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.serverSettings.stackSettings[identifier];

                // The backup runs only when a backup bucket name is configured.
                if (!string.IsNullOrEmpty(_status.settings.BackupBucket))
                {
                    await LorvibexServerStackOperations.BackupStack(
                        settings, _status.settings.BackupBucket, _status.settings.BackupPrefix,
                        DeployTemplatePath, DeployTemplateFileName, LogToStatusMessage);
                }

                // The bucket is emptied before the upload, so files left from an earlier deploy
                // that are absent from ManagementFolderPath do not linger.
                var succeeded = await LorvibexServerStackOperations.ClearBucket(settings.ManagementS3Bucket, regionString, LogToStatusMessage);
                if (!succeeded)
                {
                    var msg = string.Format("Failed to clear s3 bucket {0} in server {1}'s management stack.", settings.ManagementS3Bucket, identifier);
                    _status.buildFailed = true;
                    _status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }

                succeeded = await LorvibexServerStackOperations.CopyFolderToBucket(ManagementFolderPath, settings.ManagementS3Bucket, regionString, LogToStatusMessage);
                if (!succeeded)
                {
                    var msg = string.Format("Failed to upload new server configuration files to s3 bucket {0} in server {1}'s management stack.", settings.ManagementS3Bucket, identifier);
                    _status.buildFailed = true;
                    _status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }

                // Failures in this block are only logged; the deploy goes on to scale the service
                // even if the flag upload or the storage clear fails.
                if (cleanStorage)
                {
                    Directory.CreateDirectory(tempFolder);
                    // The flag file is written only when it does not yet exist, so an existing
                    // file is uploaded as it stands.
                    if (!File.Exists(LorvibexServerStacksManager.ClearFileFlagPath))
                    {
                        File.WriteAllText(LorvibexServerStacksManager.ClearFileFlagPath, "Please delete this file and place in it bucket " + LorvibexServerStacksManager.ClearFilePrefix + " to clear file system.  This feature only works in non-production bucket.");
                    }
                    succeeded = await LorvibexServerStackOperations.CopyFileToBucket(LorvibexServerStacksManager.ClearFileFlagPath, settings.ManagementS3Bucket, LorvibexServerStacksManager.ClearFilePrefix, settings.identifier.region,null);
                    if(!succeeded)
                    {
                        UnityEngine.Debug.LogError("Failed to set storage cleanup flag file in management bucket: " + settings.StorageS3Bucket);
                    }
                    succeeded = await LorvibexServerStackOperations.ClearBucket(settings.StorageS3Bucket, settings.identifier.region, null);
                    if (!succeeded)
                    {
                        UnityEngine.Debug.LogError("Failed to clear production storage bucket: " + settings.StorageS3Bucket);
                    }
                }

                // Scaling to one task is what actually starts the server with the configuration
                // just uploaded.
                succeeded = await LorvibexServerStackOperations.SetDesiredCount(settings.ClusterId, settings.ServiceId, 1, regionString, LogToStatusMessage);
                if(!succeeded)
                {
                    var msg = string.Format("Failed to update desired task count for server {0}.", identifier);
                    _status.buildFailed = true;
                    _status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }

                _status.state = DeployState.WAITING_FOR_TASK;
                LogToStatusMessage("Waiting for new task to start...");
                // Waits up to five minutes; a null result means no running task appeared in that
                // window and the deploy is failed.
                var taskOrNull = await LorvibexServerStackOperations.WaitForRunningTask(settings.ClusterId, regionString, TimeSpan.FromMinutes(5), null);
                if(taskOrNull != null)
                {
                    LogToStatusMessage("New task spawned.");
                } else {
                    LogToStatusMessage("Timeout while waiting for new task to spawn.");
                    var msg = "No Task";
                    _status.buildFailed = true;
                    _status.state = DeployState.COMPLETE;
                    throw new Exception(msg);
                }

                _status.state = DeployState.REFRESHING;
                // The final refresh passes true as its second argument, unlike the two earlier
                // refreshes, and reloads settings and certificates.
                await LorvibexServerStacksManager.RefreshStack(identifier, true, refreshSettings:true, refreshCerts:true);

                GAHelper.SendEvent(_status.account, "deploy", _status.state.ToString(), "", 0);

                LogToStatusMessage("Done.");
                // PostStackCleared fires only if storage was wiped or there was no earlier active
                // stack. It is also skipped when TryGetStackServiceUris returns false.
                if(cleanStorage || !hadActiveStack)
                {
                    if (Settings.AutoSettings.TryGetStackServiceUris(identifier, out var urlBases, out var sslPinning))
                    {
                        LORVIBEX.Settings.BuiltinUriProvider provider = new LORVIBEX.Settings.BuiltinUriProvider(urlBases, sslPinning);
                        LORVIBEXEditor.Settings.LORVIBEXBuildEventParams buildEventParams = new LORVIBEXEditor.Settings.LORVIBEXBuildEventParams
                        {
                            BackendType = LORVIBEX.DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE,
                            UriProvider = provider,
                            StackId = identifier
                        };
                        LORVIBEXEditor.Settings.LORVIBEXBuildEvents.PostStackCleared?.Invoke(buildEventParams);
                    }
                }
            } catch(Exception e) {
                // A stored exception makes Status.success false even in interactive mode, where
                // the exception is not rethrown.
                _status.exception = e;
                UnityEngine.Debug.LogException(e);
                if (isBatchMode)
                {
                    throw;
                }
            } finally {
                // Runs on normal completion, early returns and exceptions alike, so the run always
                // ends COMPLETE with the log file closed and the task completed.
                _status.state = DeployState.COMPLETE;
                _status.closeLogFile();
                _status.task.SetResult(true);
                OnDeployComplete?.Invoke(_status.settings);
            }
        }

        /// <summary>
        /// Copies only the top-level files of the asset folder, overwriting same-named files;
        /// subfolders are not copied.
        /// </summary>
        private static void CopyCfDeployTemplate()
        {
            foreach (var file in Directory.GetFiles("Assets/LORVIBEX/CfDeployTemplate"))
            {
                var destination = Path.Combine(ManagementFolderPath, Path.GetFileName(file));
                File.Copy(file, destination, true);
            }
        }

        /// <summary>
        /// Fills the template asset by plain string replacement of "{{NAME}}" placeholders and
        /// writes the result to DeployTemplatePath, overwriting any earlier copy.
        /// </summary>
        private static void WriteDeployTemplate(LorvibexServerStackSettings stackSettings, int desiredCount)
        {
            string template = File.ReadAllText(FindFilePath(DeployTemplateFileName));
            template = template.Replace("{{CPU_UNITS}}", stackSettings.CpuUnits.ToString());
            template = template.Replace("{{MEMORY}}", stackSettings.Memory.ToString());
            template = template.Replace("{{DESIRED_COUNT}}", desiredCount.ToString());
            string dockerImage = PRODUCTION_DOCKER_IMAGE_URL;
            if (!string.IsNullOrWhiteSpace(DockerImageOverride.DockerImage))
            {
                dockerImage = DockerImageOverride.DockerImage;
            }
            template = template.Replace("{{DOCKER_IMAGE}}", dockerImage);
            template = template.Replace("{{DOMAIN}}", stackSettings.Domain);
            template = template.Replace("{{CERT}}", stackSettings.Cert);
            template = template.Replace("{{HOSTED_ZONE_ID}}", stackSettings.HostedZoneId);
            template = template.Replace("{{SUBDOMAIN}}", stackSettings.Subdomain);
            // bool.ToString yields "True" or "False" with a capital letter, unlike HAS_SECRETS
            // below, which uses lowercase literals.
            template = template.Replace("{{USE_DNS}}", stackSettings.UseDNS.ToString());
            template = template.Replace("{{ENABLE_REST}}", stackSettings.EnableREST.ToString());
            template = template.Replace("{{ENABLE_QUIC}}", stackSettings.EnableQuic.ToString());
            template = template.Replace("{{CLEAR_STORAGE_ON_DEPLOY}}", stackSettings.ClearStorageOnDeploy.ToString());
            template = template.Replace("{{SEND_EXCEPTIONS_TO_CLIENT}}", stackSettings.SendExceptionsToClient.ToString());
            template = template.Replace("{{SERVER_LOG_LEVEL}}", stackSettings.ServerLogLevel.ToString());
            template = template.Replace("{{CCU_LIMIT_KEY}}", stackSettings.CcuLimitKey);
            // With secrets ["A","B"], SECRETS becomes "A,B" and HAS_SECRETS "true"; with none,
            // SECRETS becomes "-" and HAS_SECRETS "false".
            if (stackSettings.Secrets.Count > 0)
            {
                string secrets = string.Join(",", stackSettings.Secrets);
                template = template.Replace("{{SECRETS}}", secrets);
                template = template.Replace("{{HAS_SECRETS}}", "true");
            }
            else
            {
                template = template.Replace("{{SECRETS}}", "-");
                template = template.Replace("{{HAS_SECRETS}}", "false");
            }
            // Backslashes are doubled before quotes are escaped, as for SO_ENV below.
            string authServerConfigsStr = Newtonsoft.Json.JsonConvert.SerializeObject(stackSettings.AuthServerConfigs).Replace("\\", "\\\\").Replace("\"", "\\\"");
            template = template.Replace("{{AUTH_SERVER_CONFIGS}}", authServerConfigsStr);
            // These are the same version data that WriteConfigurationFilesToFolder writes to the
            // versions file.
            string serObjectsStr = Newtonsoft.Json.JsonConvert.SerializeObject(ServerObjectsBuild.LoadVersions(Path.Combine(Application.dataPath, LORVIBEXProjectSettings.Instance.serverObjectsFolder))).Replace("\"", "\\\"");
            template = template.Replace("{{SERVER_OBJECTS}}", serObjectsStr);
            // Uses the merged map from GetSoEnvs, so the template's environment also carries the
            // default variables and the deploy timestamp.
            string serverEnvStr = Newtonsoft.Json.JsonConvert.SerializeObject(GetSoEnvs(stackSettings.SoEnv)).Replace("\\", "\\\\").Replace("\"", "\\\"");
            template = template.Replace("{{SO_ENV}}", serverEnvStr);
            File.WriteAllText(DeployTemplatePath, template);
        }

        /// <summary>
        /// Only the base image placeholder is substituted; the result goes into the staging folder
        /// as "Dockerfile".
        /// </summary>
        private static void CopyDockerfile()
        {
            string dockerfile = File.ReadAllText(FindFilePath(DockerfileTemplateName));
            string dockerImage = PRODUCTION_DOCKER_IMAGE_URL;
            if (!string.IsNullOrWhiteSpace(DockerImageOverride.DockerImage))
            {
                dockerImage = DockerImageOverride.DockerImage;
            }
            dockerfile = dockerfile.Replace("{{DOCKER_IMAGE}}", dockerImage);
            File.WriteAllText(DockerfilePath, dockerfile);
        }

        /// <summary>
        /// The AWS profile comes from user settings and the region from the stack identifier;
        /// CAPABILITY_NAMED_IAM is the CloudFormation acknowledgement needed when a template
        /// creates IAM resources with custom names.
        /// </summary>
        private static AwsCliCommand CreateDeployCommand(LorvibexServerStackSettings stackSettings, string templateFile)
        {
            string stackName = stackSettings.identifier.name;
            string region = stackSettings.identifier.region;
            return new AwsCliCommand("cloudformation deploy --stack-name " + stackName + " --template-file " + templateFile + " --capabilities CAPABILITY_NAMED_IAM --tags " + Constant.LORVIBEX_TAG + "=" + Constant.LORVIBEX_TAG_VALUE + " " + LORVIBEXAwsComponent.FARGATE_TAG + "=" + LORVIBEXAwsComponent.FARGATE_TAG_VALUE_ENABLED, LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.aws.profile, region);
        }

        /// <summary>
        /// Runs "sts get-caller-identity" with the configured profile and no region, and stores the
        /// Account field of its JSON output in _status.account.
        /// </summary>
        private static async Task GetAwsAccount()
        {
            string command = "sts get-caller-identity";
            var awsCli = new AwsCliCommand(command, LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.aws.profile, null);
            _status.addToLog(awsCli.ToString());
            _status.addCommand(awsCli);
            awsCli.onOutputLine += LogToStatusMessage;
            awsCli.onErrorLine += LogErrorToStatusMessage;
            await awsCli.RunWait();
            if (awsCli.Success)
            {
                var info = Newtonsoft.Json.JsonConvert.DeserializeObject<AWSProfileInfo>(awsCli.Output);
                _status.account = info.Account;
            } else {
                // On failure account stays null; CompleteDeploy checks for that right after this
                // call.
                UnityEngine.Debug.LogError(awsCli.Error);
            }
        }

        /// <summary>
        /// Copies the files of sourcePath into destinationPath, recursing into subfolders only when
        /// copySubDirs is true; it throws DirectoryNotFoundException if the source is missing.
        /// </summary>
        internal static void CopyFolder(string sourcePath, string destinationPath, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourcePath);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourcePath);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            Directory.CreateDirectory(destinationPath);

            foreach (FileInfo file in dir.GetFiles())
            {
                string temppath = Path.Combine(destinationPath, file.Name);
                // Overwrite is false, so an existing file at the destination makes CopyTo throw
                // and stops the copy partway.
                file.CopyTo(temppath, false);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destinationPath, subdir.Name);
                    CopyFolder(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        #endregion

        #region Log Update

        /// <summary>
        /// Used for standard CLI output and progress messages; it needs a current _status, so it
        /// only works once a deploy has started.
        /// </summary>
        private static void LogToStatusMessage(string log)
        {
            if(isBatchMode)
            {
                Console.WriteLine(log);
            }
            _status.addToLog(log);
            OnChange?.Invoke();
        }

        /// <summary>
        /// Unlike LogToStatusMessage, error lines are never echoed to the console in batch mode;
        /// they only go to the run log.
        /// </summary>
        private static void LogErrorToStatusMessage(string log)
        {
            _status.addToLog(log);
            OnChange?.Invoke();
        }

        #endregion




        /// <summary>
        /// Writes four JSON files into folder: server object versions, auth server configs,
        /// environment variables and the plain description of server objects. With null settings it
        /// falls back to every registered auth server ID and no stack-specific variables. It reads
        /// the server object list exported under ServerObjectsBuild.ExportedSettingsFolder, which
        /// the deploy path produces by building first.
        /// </summary>
        public static void WriteConfigurationFilesToFolder(string folder, LorvibexServerStackSettings stackSettings = null)
        {
            // write settings to temp folder
            var serObjects = ServerObjectsBuild.LoadVersions(Path.Combine(Application.dataPath, LORVIBEXProjectSettings.Instance.serverObjectsFolder));
            string serObjectsStr = Newtonsoft.Json.JsonConvert.SerializeObject(serObjects);

            // auth servers
            AuthServerConfigs authServerConfigs = new AuthServerConfigs { allowedAuthServerIds = Registry.GetAllAuthServerIds() };
            // Stack settings replace the default auth config entirely rather than merging with the
            // registered IDs.
            if (stackSettings != null)
            {
                authServerConfigs = stackSettings.AuthServerConfigs;
            }
            string authServerConfigsStr = Newtonsoft.Json.JsonConvert.SerializeObject(authServerConfigs);


            // describe server objects
            var plainServerObjects = LORVIBEX.Upgrading.DescribeSoSerialization.DescribeServerObjects(
                Path.Combine(ServerObjectsBuild.ExportedSettingsFolder, ServerObjectsBuild.ServerObjectListFileName));
            string plainServerObjectsStr = Newtonsoft.Json.JsonConvert.SerializeObject(plainServerObjects);

            var envVars = new List<Tuple<string, string>>();
            // An empty list by default so GetSoEnvs can iterate it when no stack settings are
            // given.
            if (stackSettings != null)
            {
                envVars = stackSettings.SoEnv;
            }

            var serverEnvStr = Newtonsoft.Json.JsonConvert.SerializeObject(GetSoEnvs(envVars));

            // Directory.CreateDirectory alone would also accept an existing folder; either way the
            // four files below overwrite any earlier copies.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(Path.Combine(folder, ServerObjectsBuild.versionsExportName), serObjectsStr);
            File.WriteAllText(Path.Combine(folder, ServerObjectsBuild.authServerConfigsExportName), authServerConfigsStr);
            File.WriteAllText(Path.Combine(folder, ServerObjectsBuild.SettingsFileName), serverEnvStr);
            File.WriteAllText(Path.Combine(folder, ServerObjectsBuild.soExportName), plainServerObjectsStr);
        }

        /// <summary>
        /// Merges variables by key where later sources win: user settings first, then stack
        /// variables, then ServerEnv.DefaultVars, then the deploy timestamp. For example, user X=1
        /// and stack X=2 give X=2, but if DefaultVars also defines X, its value replaces both.
        /// </summary>
        protected static Dictionary<string, string> GetSoEnvs(List<Tuple<string, string>> stackSOEnvs)
        {
            var res = new Dictionary<string, string>();
            foreach (var v in LORVIBEXEditor.Settings.LORVIBEXSettings.userSettings.envVars)
            {
                res[v.Item1] = v.Item2;
            }
            foreach (var v in stackSOEnvs)
            {
                res[v.Item1] = v.Item2;
            }
            foreach (var kv in ServerEnv.DefaultVars)
            {
                res[kv.Key] = kv.Value;
            }
            // Set last, so no user, stack or default variable can replace the deploy timestamp.
            res[ServerObjectsBuild.DeployTimestampEnvVar] = ServerObjectsBuild.DeployTimestampValue;
            return res;
        }

    }
}
