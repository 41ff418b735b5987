/*
 * Builds the server-object library from the project's server-object sources with an external
 * dotnet build. A build starts after script reloads, from the menu item, or when a caller awaits
 * Build or WaitForBuild. The async BuildSO finds the shared core lib and the csproj template on
 * the main thread, locks the types, and hands an SOBuildInfo to a new worker thread. The worker
 * generates the anchor, serializer, registry and message-list sources, writes the project file,
 * runs dotnet and copies the produced DLL to the output folder. SOBuildInfo's lock and its abort
 * and failed flags let Abort and the checks between steps stop the work early. Around player
 * builds, generated code is written into the project beforehand and deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEXEditor.Internal;
using LORVIBEXEditor.Settings;
using LORVIBEX.ServerObjects;
using LORVIBEX.Upgrading;
using UnityEngine;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEditor.Callbacks;
using Debug = UnityEngine.Debug;
using EditorLORVIBEXSettings = LORVIBEXEditor.Settings.LORVIBEXSettings;

namespace LORVIBEXEditor.Build
{
    [InitializeOnLoad]
    public partial class ServerObjectsBuild : IPreprocessBuildWithReport
    {
        /// <summary>
        /// Signature for preSOBuild handlers, which receive the build state on the worker thread
        /// before any source generation starts.
        /// </summary>
        public delegate void SOBuildStep(SOBuildInfo soBuildInfo);

        /// <summary>
        /// Set at the end of each completed build; LoadVersions returns it instead of reading from
        /// disk, and it stays null until a build completes.
        /// </summary>
        private static ServerObjectsVersion cachedServerObjectsVersion;

        public const string DOTNET_VERSION = "net8.0";
        /// <summary>
        /// Deleted and recreated by every build; dotnet runs here and the DLL is read from its
        /// net8.0/&lt;deployEnv&gt; subfolder.
        /// </summary>
        public const string workingDirectory = "Temp/LORVIBEXCustomerLib";
        public const string outputDirectory = "Temp/LORVIBEXServerLibs";
        /// <summary>
        /// When non-null, BuildSO uses this path for the shared core lib instead of searching the
        /// asset database.
        /// </summary>
        public static string overrideLibLORVIBEXSharedCorePath = null;
        public const string outputPath = "out";
        public const string lorvibexCoreLib = "libLORVIBEXSharedCore";
        public const string messagePackRegisterSerializersFileName = "MessagePackRegisterSerializers.cs";
        public const string messagePackSerializersNamespace = "LORVIBEXMsgPkDeserializers";
        public const string anchorFilename = "ServerObjectAssemblyAnchor.cs";
        public const string generateSOInfoFilename = "GeneratedServerObjectInfo.cs";
        public const string messageListFilename = "MessageList.cs";
        public const string projectFileName = "LORVIBEXServerObjects.csproj";
        /// <summary>
        /// Folder the worker fills with generated sources; the project's generated compile items
        /// point here unless skipDotNetBuild is set.
        /// </summary>
        public static readonly string generatedServerCodePath = generatedServerObjectsPath;
        /// <summary>
        /// When not blank, each completed build deletes this directory and refills it with a copy
        /// of the whole output directory.
        /// </summary>
        public static string copyOutputDirectory;
        /// <summary>
        /// Together with didReloadScripts, this gates CompileServerObjects until both the reload
        /// callback and the first editor update outside play mode have happened; whichever of the
        /// two comes second triggers the build.
        /// </summary>
        private static bool performAssetsImportedWork = false;
        private static bool didReloadScripts = false;

        /// <summary>
        /// Runs at editor load because of InitializeOnLoad. Abort is hooked to assembly reload so a
        /// running dotnet process is killed before the domain goes away.
        /// </summary>
        static ServerObjectsBuild()
        {
            Registry.Initialize(null, null);
            AssemblyReloadEvents.beforeAssemblyReload += OnBeforeAssemblyReload;
            EditorApplication.update += AfterDomainReload;
        }

        // That method runs on the main thread (editor import thread)
        [DidReloadScripts(3)]
        private static void OnScriptsReloaded()
        {
            didReloadScripts = true;
            if (performAssetsImportedWork)
            {
                CompileServerObjects();
            }
        }

        private static void AfterDomainReload()
        {
            // While play mode is starting the handler stays subscribed and checks again on the
            // next update.
            if (!EditorApplication.isPlayingOrWillChangePlaymode)
            {
                // Unsubscribing makes this handler do its work only once per domain load.
                EditorApplication.update -= AfterDomainReload;
                performAssetsImportedWork = true;
                if (didReloadScripts)
                {
                    CompileServerObjects();
                }
            }
        }

        public static event SOBuildStep preSOBuild;
        private static volatile SOBuildInfo currentSoBuildInfo = null;

        private static void CompileServerObjects()
        {
            // No automatic build while the editor is heading into play mode, nor in batch mode.
            if ((!EditorApplication.isPlaying && EditorApplication.isPlayingOrWillChangePlaymode) ||
                Application.isBatchMode)
                return;
            BuildServerObjectsCoreLib();
        }

        // Returns true if successful
        public static async Task<bool> Build(bool skipDotNetBuild)
        {
            return await BuildSO(skipDotNetBuild);
        }

        [MenuItem("LORVIBEX/Build Server Objects Core Lib")]
        public static void BuildServerObjectsCoreLib()
        {
            // In the editor the task is not awaited and the build continues in the background; in
            // batch mode this call blocks until the worker finishes.
            Task<bool> coreLibTask = BuildSO(false); // We do a dotnet build
            if (Application.isBatchMode)
            {
                coreLibTask.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Under the build's lock, an unfinished build is marked aborted and its running dotnet
        /// process is killed. The worker sees End at its next check and stops. This does nothing
        /// when no build is current or the current one has already ended.
        /// </summary>
        public static void Abort()
        {
            if (currentSoBuildInfo != null)
            {
                lock (currentSoBuildInfo.myLock)
                {
                    if (!currentSoBuildInfo.End)
                    {
                        currentSoBuildInfo.abort = true;
                        if (currentSoBuildInfo.process != null && !currentSoBuildInfo.process.HasExited)
                        {
                            currentSoBuildInfo.process.Kill();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True while a current build has neither aborted nor failed; currentSoBuildInfo is cleared
        /// once its build has completed.
        /// </summary>
        public static bool IsBuilding
        {
            get
            {
                if (currentSoBuildInfo != null)
                {
                    lock (currentSoBuildInfo.myLock)
                    {
                        if (!currentSoBuildInfo.End)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Starts a build only when none has completed yet and none is running; otherwise it awaits
        /// Complete.
        /// </summary>
        public static async Task WaitForBuild()
        {
            if (!Complete.Task.IsCompleted && !IsBuilding)
            {
                await ServerObjectsBuild.BuildSO(false);
            }
            else
            {
                await Complete.Task;
            }
        }

        /// <summary>
        /// Each call first aborts any running build, so only the newest one can finish. Client-only
        /// projects return true at once without building.
        /// </summary>
        private static async Task<bool> BuildSO(bool skipDotNetBuild)
        {
            Abort();
            if (EditorLORVIBEXSettings.projectSettings.ClientOnly)
                return true;

            RegistryExtend.serverObjectsFolder = EditorLORVIBEXSettings.projectSettings.serverObjectsFolder;
            if (EditorLORVIBEXSettings.projectSettings.showServerLibCompilationMessages)
            {
                Debug.Log("serverObjectsFolder = " + EditorLORVIBEXSettings.projectSettings.serverObjectsFolder);
            }

            string absoluteLibAssetPath;
            if (overrideLibLORVIBEXSharedCorePath == null)
            {
                string[] findResults = AssetDatabase.FindAssets("libLORVIBEXSharedCore t:TextAsset");
                // Several results log an error and the first is used; none ends the build as failed.
                if (findResults.Length != 1)
                {
                    Debug.LogError("There should be one unique TextAsset named libLORVIBEXSharedCore in the project");
                    if (findResults.Length == 0)
                        return false;
                }
                absoluteLibAssetPath = Path.GetFullPath(AssetDatabase.GUIDToAssetPath(findResults[0]));
            }
            else
            {
                absoluteLibAssetPath = Path.GetFullPath(overrideLibLORVIBEXSharedCorePath);
            }

            // Same rule as for the core lib: several matches log an error and the first is used,
            // while no match fails the build.
            var findResultsCsProj = AssetDatabase.FindAssets("LORVIBEXServerObjects t:TextAsset");
            if (findResultsCsProj.Length != 1)
            {
                Debug.LogError("There should be a unique csproj -- Unable to find \"LORVIBEXServerObjects.csproj\":\t" +
                               findResultsCsProj.Length);
                if (findResultsCsProj.Length == 0)
                    return false;
            }
            string relativeProjAssetPath = AssetDatabase.GUIDToAssetPath(findResultsCsProj[0]);

            // Takes the types on the main thread, before the worker thread starts.
            SoProcessor.LockTypes();

            var soBuildInfo = new SOBuildInfo()
            {
                relativeProjAssetPath = relativeProjAssetPath,
                absoluteLibAssetPath = absoluteLibAssetPath,
                sourcePattern = Application.dataPath + "/" + EditorLORVIBEXSettings.projectSettings.serverObjectsFolder +
                                "/*.cs",
                sourceFolder = Application.dataPath + "/" + EditorLORVIBEXSettings.projectSettings.serverObjectsFolder,
                skipDotNetBuild = skipDotNetBuild
            };
            currentSoBuildInfo = soBuildInfo;
            // The worker's entry point completes onComplete in a finally block, so the await below
            // always resumes, even if the worker throws.
            new Thread(BuildSO).Start(currentSoBuildInfo);
            // With ConfigureAwait(false) the rest of this method may run on a thread-pool thread
            // rather than the main thread.
            bool success = await soBuildInfo.onComplete.Task.ConfigureAwait(false);
            // A newer call may already have replaced currentSoBuildInfo; only this build's own
            // entry is cleared, so the newer build stays tracked.
            if (currentSoBuildInfo == soBuildInfo)
            {
                currentSoBuildInfo = null;
            }
            return success;
        }

        /// <summary>
        /// Starts as an empty instance and is replaced by the build's serialization info when a
        /// build completes.
        /// </summary>
        public static SoSerializationInfo CurrentSoSerialization { get; private set; } = new SoSerializationInfo();

        /// <summary>
        /// The first completed build sets this to true, and nothing resets it, so later
        /// WaitForBuild callers return at once.
        /// </summary>
        public static TaskCompletionSource<bool> Complete { get; private set; } = new TaskCompletionSource<bool>();

        /// <summary>
        /// State shared by the main thread, the worker and Abort. Because abort and failed are
        /// volatile, End can be checked between steps without the lock. The worker's locked steps
        /// and Abort both take myLock, so Abort waits for a locked step to finish.
        /// </summary>
        public class SOBuildInfo
        {
            public object myLock = new object();
            public volatile bool abort = false;
            public volatile bool failed = false;
            public Process process;
            public Dictionary<Type, string> types;
            public SoSerializationInfo soSerializationInfo;
            public string relativeProjAssetPath = null;
            public string absoluteLibAssetPath = null;
            public string sourcePattern = null;
            public string sourceFolder = null;
            public StringBuilder errorMessage;
            public StringBuilder consoleMessage;
            public bool skipDotNetBuild;
            public TaskCompletionSource<bool> onComplete = new TaskCompletionSource<bool>();
            /// <summary>
            /// Checked before every build step; once true it never turns false again.
            /// </summary>
            public bool End => abort || failed;
        }

        /// <summary>
        /// Links one redirected process stream to the builder that collects its lines; AppendLine
        /// locks on the builder itself.
        /// </summary>
        public class ProcessStreamReaderInfo
        {
            public StreamReader reader;
            public StringBuilder output;

            public void AppendLine(string line)
            {
                lock (output)
                {
                    output.AppendLine(line);
                }
            }
        }

        /// <summary>
        /// The finally block reports success unless failed is set, so an aborted build also reports
        /// true.
        /// </summary>
        private static void BuildSO(object data)
        {
            var soBuildInfo = data as SOBuildInfo;
            try
            {
                BuildSO(soBuildInfo);
            }
            finally
            {
                soBuildInfo.onComplete.SetResult(!soBuildInfo.failed);
            }
        }

        /// <summary>
        /// Copies every file of sourceDir into destDir, and also recurses into subfolders when
        /// copySubDirs is true. CopyTo is called without overwrite, so a file already present at
        /// the destination throws.
        /// </summary>
        static void DirectoryCopy(string sourceDir, string destDir, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDir);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"Source directory does not exist or could not be found: {sourceDir}");
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.       
            Directory.CreateDirectory(destDir);

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string tempPath = Path.Combine(destDir, file.Name);
                file.CopyTo(tempPath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string tempPath = Path.Combine(destDir, subdir.Name);
                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Runs the build steps on the worker thread and checks End between them, so an abort stops
        /// the build at the next check.
        /// </summary>
        private static void BuildSO(SOBuildInfo soBuildInfo)
        {
            if (soBuildInfo.End)
            {
                return;
            }
            // Set Up callbacks
            preSOBuild?.Invoke(soBuildInfo);

            // End is checked right after this call, so preparation can stop the build.
            SoProcessor.PrepareBuild(soBuildInfo);
            if (soBuildInfo.End)
            {
                return;
            }

            // Returned by the serializer generator; it names the dotnet output subfolder holding
            // the DLL and becomes the version's Storage value.
            var deployEnv = "";
            lock (soBuildInfo.myLock)
            {
                // Wiping the working directory keeps the previous build's files out of this one.
                if (Directory.Exists(workingDirectory))
                {
                    Directory.Delete(workingDirectory, true);
                }

                Directory.CreateDirectory(workingDirectory);

                Directory.CreateDirectory(generatedServerCodePath);
                GenerateAnchors.Generate(generatedServerCodePath);
                deployEnv = GenerateSerializers.Generate(generatedServerCodePath, soBuildInfo.types);
            }

            if (soBuildInfo.End)
            {
                return;
            }

            lock (soBuildInfo.myLock)
            {
                GenerateRegistryInfo.Generate(generatedServerCodePath, soBuildInfo.types);
                string messageListFileName = Path.Combine(generatedServerCodePath, messageListFilename);
                GenerateMessageList.GenerateOrderedNameList(MessageContextExtensions.orderedMessageTypeList,
                    messageListFileName);
            }

            if (soBuildInfo.End)
            {
                return;
            }

            // Becomes the version's Library value once the build completes.
            string customerLibVersion;
            lock (soBuildInfo.myLock)
            {
                customerLibVersion = ServerObjectBuildUtil.GetCustomerLibVersion(soBuildInfo.sourceFolder);
            }
            WriteServerObjectsProject(soBuildInfo);

            // With skipDotNetBuild the build stops once the project is written: no DLL is copied,
            // the version cache stays as it was, and Complete is not set.
            if (soBuildInfo.skipDotNetBuild)
                return;

            // Returns null for a build that has already ended; StartProcess then returns at its
            // End check without touching the process.
            var process = GetProcess(soBuildInfo);

            string processName = $"Building server obj lib for {deployEnv}";

            StartProcess(soBuildInfo, process, processName);
            // Null-conditional because GetProcess returns null for an ended build.
            process?.Dispose();

            if (soBuildInfo.End)
            {
                return;
            }

            lock (soBuildInfo.myLock)
            {
                Directory.CreateDirectory(outputDirectory);

                string soLibName = LORVIBEXSharedCorePath.SO_LIB_ASSEMBLY_NAME;
                // For example
                // Temp/LORVIBEXCustomerLib/net8.0/<deployEnv>/<SO_LIB_ASSEMBLY_NAME>.dll.
                string assemblyBuildPath = Path.Combine(workingDirectory, DOTNET_VERSION, deployEnv, soLibName + ".dll");
                string outDestinationPath = Path.Combine(outputDirectory, soLibName + ".dll");
                // If dotnet produced no DLL, the old output file stays and the build still
                // completes.
                if (File.Exists(assemblyBuildPath))
                {
                    if (File.Exists(outDestinationPath))
                    {
                        File.Delete(outDestinationPath);
                    }

                    File.Copy(assemblyBuildPath, outDestinationPath);
                }

                if (EditorLORVIBEXSettings.projectSettings.showServerLibCompilationMessages)
                {
                    Debug.Log(
                        $"{deployEnv} message for {outDestinationPath}:\n{soBuildInfo.consoleMessage}");
                }
                if (!string.IsNullOrWhiteSpace(copyOutputDirectory))
                {
                    if (Directory.Exists(copyOutputDirectory))
                    {
                        Directory.Delete(copyOutputDirectory, true);
                    }
                    Directory.CreateDirectory(copyOutputDirectory);
                    DirectoryCopy(outputDirectory, copyOutputDirectory, true);
                }

                ServerObjectsVersion version = new ServerObjectsVersion()
                {
                    Library = customerLibVersion,
                    Storage = deployEnv
                };
                cachedServerObjectsVersion = version;
                CurrentSoSerialization = soBuildInfo.soSerializationInfo;
                // Only the first completed build sets Complete, which cannot be set twice.
                if (!Complete.Task.IsCompleted)
                {
                    Complete.SetResult(true);
                }
            }
        }

        /// <summary>
        /// Reads the csproj template and replaces each path token with the chosen paths. The result
        /// is written to SoModelChecker.ProjectPath.
        /// </summary>
        private static void WriteServerObjectsProject(SOBuildInfo soBuildInfo)
        {
            string targetDir = SoModelChecker.OutputSubfolder;
            string sourcePattern = soBuildInfo.sourcePattern;
            string sharedCoreLibPath = soBuildInfo.absoluteLibAssetPath;
            // Without skipDotNetBuild the generated sources are compiled from
            // generatedServerCodePath; with it, paths are redirected to the SoModelChecker folders
            // and the source and shared core lib are copied there.
            string generatedSourcesPattern = Path.GetFullPath(generatedServerCodePath) + "/*.cs";
            if (soBuildInfo.skipDotNetBuild)
            {
                sourcePattern = SoModelChecker.ServerObjectsSrcPattern;
                sharedCoreLibPath = SoModelChecker.SharedCoreLibFileName;
                Directory.CreateDirectory(SoModelChecker.ServerObjectsSrcPath);
                Directory.CreateDirectory(SoModelChecker.GeneratedWithoutUnitySourcesPath);
                DirectoryCopy(soBuildInfo.sourceFolder, SoModelChecker.ServerObjectsSrcPath, true);
                // File.Copy without overwrite throws if the shared core lib already exists at the
                // destination.
                File.Copy(soBuildInfo.absoluteLibAssetPath, SoModelChecker.WorkingDirectoryPrefix + sharedCoreLibPath);
                generatedSourcesPattern = SoModelChecker.GeneratedWithoutUnityServerObjectsPattern;
            }

            var projFileContent = File.ReadAllText(soBuildInfo.relativeProjAssetPath)
                .Replace(SoModelChecker.RelativeProjRelativeAssetsDirToken, SoModelChecker.RelativeProjRelativeAssetsDir);
            projFileContent = projFileContent.Replace(SoModelChecker.RelativeProjTargetDirToken, targetDir);
            projFileContent = projFileContent.Replace(SoModelChecker.RelativeProjCompileItemPathToken, sourcePattern);
            projFileContent = projFileContent.Replace(SoModelChecker.RelativeUnitySOCompilationItemPathToken, generatedSourcesPattern);
            projFileContent = projFileContent.Replace(SoModelChecker.RelativeProjSharedCoreLibPathToken, sharedCoreLibPath);
            File.WriteAllText(SoModelChecker.ProjectPath, projFileContent);
        }

        /// <summary>
        /// Under the lock, returns null for an ended build. Otherwise it returns an unstarted,
        /// windowless dotnet build process with both output streams redirected, set to run in
        /// workingDirectory.
        /// </summary>
        private static Process GetProcess(SOBuildInfo soBuildInfo)
        {
            Process process;
            lock (soBuildInfo.myLock)
            {
                if (soBuildInfo.End)
                {
                    return null;
                }

                process = new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = ToolPaths.GetDotnetPath(),
                        Arguments = $"build {projectFileName}",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = workingDirectory,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
            }

            return process;
        }

        /// <summary>
        /// The process and its reader threads are started under the lock, so Abort sees either no
        /// process or a started one it can kill.
        /// </summary>
        public static void StartProcess(SOBuildInfo soBuildInfo, Process process, string taskName)
        {
            Thread consoleOut, errorOut;
            lock (soBuildInfo.myLock)
            {
                if (soBuildInfo.End)
                {
                    return;
                }

                soBuildInfo.process = process;
                process.Start();
            
                soBuildInfo.consoleMessage = new StringBuilder();
                soBuildInfo.errorMessage = new StringBuilder();
            
                var consoleReaderInfo = new ProcessStreamReaderInfo()
                {
                    reader = process.StandardOutput,
                    output = soBuildInfo.consoleMessage
                };
                // Stdout and stderr each get their own reader thread, so neither pipe can fill up
                // and stall dotnet while the other is read.
                consoleOut = new Thread(ReadStreamToStringBuilder);
                consoleOut.Start(consoleReaderInfo);

                var errorReaderInfo = new ProcessStreamReaderInfo()
                {
                    reader = process.StandardError,
                    output = soBuildInfo.errorMessage
                };
                errorOut = new Thread(ReadStreamToStringBuilder);
                errorOut.Start(errorReaderInfo);
            }

            // Waiting happens outside the lock, so Abort can take the lock and kill the process
            // meanwhile.
            process.WaitForExit();
            // The readers end once dotnet's output is drained, so the builders are complete.
            consoleOut.Join();
            errorOut.Join();

            string consoleMessage;
            string errorMessage;
            var failed = false;
            var returnCode = 0;

            lock (soBuildInfo.myLock)
            {
                // Clearing the process under the lock stops Abort from killing a finished process.
                soBuildInfo.process = null;
                returnCode = process.ExitCode;
                
                // An aborted build, or one already failed, returns without logging.
                if (soBuildInfo.End)
                {
                    return;
                }

                consoleMessage = soBuildInfo.consoleMessage.ToString();
                errorMessage = soBuildInfo.errorMessage.ToString();
                // A build is a failure on a non-zero exit code or when stdout holds the MSBuild
                // error token, even if the exit code is zero.
                failed = consoleMessage.Contains(SoModelChecker.MsBuildErrorToken);
                // The non-short-circuit | evaluates both sides but gives the same result as ||.
                if (returnCode != 0 | failed)
                {
                    soBuildInfo.failed = true;
                }
            }

            // Stderr output is logged as a warning even when the build succeeds.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Debug.LogWarning("stderr: " + errorMessage + " while performing: " + taskName);
            }

            if (returnCode != 0 | failed)
            {
                Debug.LogError($"Unable to perform {taskName} due to:\n{consoleMessage}");
                return;
            }
        }

        /// <summary>
        /// Reads lines until ReadLine returns null at end of stream, then disposes the reader
        /// through the using block.
        /// </summary>
        public static void ReadStreamToStringBuilder(object data)
        {
            var readerInfo = (ProcessStreamReaderInfo)data;
            using (readerInfo.reader)
            {
                for (;;)
                {
                    string line = readerInfo.reader.ReadLine();
                    if (line == null)
                    {
                        return;
                    }

                    readerInfo.AppendLine(line);
                }
            }
        }

        /// <summary>
        /// Writes serializers for all registered server-object types into the generated project
        /// folder, then refreshes so Unity imports them.
        /// </summary>
        public static void GenerateSerializersManually()
        {
            string generatedCodePath = ServerObjectBuildUtil.GeneratedCodeProjectPath;
            var types = SoProcessor.GetRegisteredServerObjectTypes();
            GenerateSerializers.Generate(generatedCodePath, types);
            AssetDatabase.Refresh();
        }

        private static void GenerateSerializersInProject(string generatedCodePath)
        {
            var types = SoProcessor.GetRegisteredServerObjectTypes();
            GenerateSerializers.Generate(generatedCodePath, types);
            AssetDatabase.Refresh();
        }

        public static void GenerateAnchorFileManually()
        {
            GenerateAnchors.Generate(ServerObjectBuildUtil.GeneratedCodeProjectPath);
            AssetDatabase.Refresh();
        }

        public static void GeneratePredefinitionsInProject()
        {
            GeneratePredefinitions.Generate(SoProcessor.GetRegisteredServerObjectTypes());
        }

        /// <summary>
        /// Unity runs lower orders first, so this step runs before RuntimeSettingsBuildStep's order
        /// 1.
        /// </summary>
        public int callbackOrder => 0;

        /// <summary>
        /// Generates predefinitions, serializers and the built-in message type list into the
        /// project before a player build. The refresh lets them compile into the player;
        /// OnPostprocessBuild deletes them again.
        /// </summary>
        public void OnPreprocessBuild(BuildReport report)
        {
            GeneratePredefinitionsInProject();
            GenerateSerializersInProject(ServerObjectBuildUtil.GeneratedCodeProjectPath);
            string messageListFileName = Path.Combine(ServerObjectBuildUtil.GeneratedCodeProjectPath, messageListFilename);
            GenerateMessageList.GenerateOrderedTypeList(MessageContextExtensions.builtInMessageTypes, messageListFileName);
            AssetDatabase.Refresh();
        }

        /// <summary>
        /// Returns the version from the last completed build in this domain, or loads it from
        /// soFolder when there is none.
        /// </summary>
        public static ServerObjectsVersion LoadVersions(string soFolder)
        {
            if (cachedServerObjectsVersion!=null)
                return cachedServerObjectsVersion;
            return ServerObjectBuildUtil.LoadVersions(soFolder);
        }

        private static void OnBeforeAssemblyReload()
        {
            Abort();
        }

        /// <summary>
        /// After the player build, the generated code folder and its .meta file are deleted and the
        /// asset database is refreshed so Unity drops them.
        /// </summary>
        [PostProcessBuild(9900)]
        public static void OnPostprocessBuild(BuildTarget target, string pathToBuiltProject)
        {
            if (Directory.Exists(ServerObjectBuildUtil.GeneratedCodeProjectPath))
            {
                Directory.Delete(ServerObjectBuildUtil.GeneratedCodeProjectPath, true);
            }

            if (File.Exists(ServerObjectBuildUtil.GeneratedCodeProjectPath + ".meta"))
            {
                File.Delete(ServerObjectBuildUtil.GeneratedCodeProjectPath + ".meta");
            }
            
            AssetDatabase.Refresh();
        }
    }
}
