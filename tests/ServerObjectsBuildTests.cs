/*
 * Tests drive the server-objects build in two ways: by running Host.exe under mono against a
 * temporary copy of the example project, and by calling ServerObjectsBuild directly in-process.
 * Host runs return the exit code together with the combined stdout and stderr, which the
 * assertions pass along as failure messages. The in-process tests change static state (the
 * Complete source, the preSOBuild event and the dotnet path), so they reset or unsubscribe it
 * around the run. The last test checks which object versions and message types the Registry finds
 * in the example.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIBEX.ServerObjects;
using LORVIBEXEditor.Build;
using LORVIBEXEditor.Settings;
using UnityEditor;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>
    /// The editor's job "LORVIBEX/Build Server Objects Core Lib", started as a user starts it: the example's host clicks the
    /// menu item in a copy of the example project, and the job runs the real dotnet build. The host's `buildstep` start
    /// in such a copy shows what a player build leaves for the player.
    /// </summary>
    public class ServerObjectsBuildTests
    {
        const string BuildMenu = "LORVIBEX/Build Server Objects Core Lib";

        /// <summary>
        /// Copies every top-level folder of example/Assets except LORVIBEX into a new folder under
        /// the temp path. The GUID name keeps test runs from sharing a project. These folders are
        /// never deleted.
        /// </summary>
        static string CopyExample()
        {
            var project = Path.Combine(Path.GetTempPath(), "lorvibex-build-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(TestFiles.RepoRoot(), "example", "Assets");
            foreach (var folder in Directory.GetDirectories(source).Where(d => Path.GetFileName(d) != "LORVIBEX"))
                TestFiles.CopyTree(folder, Path.Combine(project, "Assets", Path.GetFileName(folder)));
            return project;
        }

        /// <summary>
        /// Callers that pass no start get the quoted menu command for BuildMenu. Any other start
        /// replaces that command entirely.
        /// </summary>
        static int RunHost(string project, out string output, string start = "menu \"" + BuildMenu + "\"")
        {
            var host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
            var info = new ProcessStartInfo("mono", $"\"{host}\" -projectPath \"{project}\" {start}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read to its end, so neither
                // pipe can fill up and stall the child. Reading error.Result afterwards waits for
                // stderr to finish as well.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void BuildJobGeneratesTheFilesAndBuildsTheServerObjectsDll()
        {
            var project = CopyExample();
            var generated = Path.Combine(project, "Assets", "Libs", "Scripts", "Server", "Generated");
            // Deleting Generated first means the checks below can only pass if the job writes the
            // files again.
            Directory.Delete(generated, true);

            Assert.True(RunHost(project, out var output) == 0, output);
            // The files are joined into one string, so a marker found in any generated file is
            // enough.
            var files = string.Concat(Directory.GetFiles(generated, "*.cs").Select(File.ReadAllText));
            Assert.Contains("orderedMessageTypes", files);
            Assert.Contains("\"SetName\"", files);
            Assert.True(File.Exists(Path.Combine(project, "Temp", "LORVIBEXServerLibs", "customerServerObjects.dll")), output);
        }

        [Fact]
        public void ACompileErrorFailsTheJobWithDotnetsError()
        {
            var project = CopyExample();
            // Assigning a string to an int field is compile error CS0029. The job must report it
            // from dotnet's output and exit with 1.
            File.WriteAllText(Path.Combine(project, "Assets", "Libs", "Scripts", "Server", "Broken.cs"), "class Broken { int x = \"no\"; }");

            Assert.Equal(1, RunHost(project, out var output));
            Assert.Contains("error CS0029", output);
        }

        // A build started while another's dotnet runs cancels that one, which then ends there: nothing counts as built
        // until the newer build completes.
        [Fact]
        public async Task ABuildStartedDuringAnotherIsTheOneThatCompletes()
        {
            using (var example = new ExampleProject("build"))
            {
                var package = Path.Combine(example.Folder, "Assets", "LORVIBEX");
                TestFiles.CopyTree(Path.Combine(TestFiles.RepoRoot(), "editor", "BuildResources"), package);
                File.Copy(typeof(Registry).Assembly.Location, Path.Combine(package, "libLORVIBEXSharedCore.bytes"));
                File.Copy(typeof(MsgPack.Serialization.SerializationContext).Assembly.Location, Path.Combine(package, "MsgPack.dll"));
                AssetDatabase.Refresh();
                // Uses the first PATH directory that holds a file named dotnet. If there is none,
                // First throws and the test fails before any build starts.
                ToolPaths.SetDotnetPath((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(d => Path.Combine(d, "dotnet")).First(File.Exists));
                // Replacing Complete with an unset source means the IsCompleted checks below only
                // see builds from this test.
                typeof(ServerObjectsBuild).GetProperty("Complete").SetValue(null, new TaskCompletionSource<bool>()); // a fresh editor session
                var started = new System.Collections.Generic.List<ServerObjectsBuild.SOBuildInfo>();
                // The lock guards the list, because the polling loop below reads it while builds
                // add to it.
                ServerObjectsBuild.SOBuildStep onStart = info => { lock (started) started.Add(info); };
                ServerObjectsBuild.preSOBuild += onStart;
                try
                {
                    var first = ServerObjectsBuild.Build(false);
                    Task<bool> second = null;
                    // Polls every 50 ms, for at most 60 s, until the first recorded build has
                    // started its process.
                    for (var end = DateTime.UtcNow.AddSeconds(60); second == null; await Task.Delay(50))
                    {
                        Assert.True(DateTime.UtcNow < end, "the first build's dotnet did not start");
                        ServerObjectsBuild.SOBuildInfo info;
                        lock (started) info = started.FirstOrDefault();
                        // Held while the second starts, so the first build goes on only once the second is under way.
                        if (info != null) lock (info.myLock) if (info.process != null) second = ServerObjectsBuild.Build(false);
                    }
                    // The cancelled first build must end within 30 s, and Complete must still be
                    // unset afterwards.
                    Assert.Same(first, await Task.WhenAny(first, Task.Delay(30000)));
                    Assert.False(ServerObjectsBuild.Complete.Task.IsCompleted);
                    // The second build gets up to 120 s. It must succeed, and only then is
                    // Complete set.
                    Assert.Same(second, await Task.WhenAny(second, Task.Delay(120000)));
                    Assert.True(second.Result);
                    Assert.True(ServerObjectsBuild.Complete.Task.IsCompleted);
                }
                finally
                {
                    // Unsubscribing keeps builds from later tests out of this list.
                    ServerObjectsBuild.preSOBuild -= onStart;
                }
            }
        }

        // dotnet's last lines can reach the job after its exit is seen: the job still reads them and finds the error.
        [Fact]
        public void AnErrorPrintedAsDotnetExitsFailsTheBuild()
        {
            var info = new ServerObjectsBuild.SOBuildInfo();
            // The shell backgrounds a subshell that prints the error one second later, so sh
            // itself exits at once and the line arrives after the exit.
            var process = new Process { StartInfo = new ProcessStartInfo("sh", "-c \"(sleep 1; echo 'Broken.cs(1,24): error CS0029: no') &\"")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            } };
            // StartProcess runs to its end before failed is read, so the late line must already
            // have been taken into account.
            ServerObjectsBuild.StartProcess(info, process, "Building server obj lib");
            Assert.True(info.failed, info.consoleMessage.ToString());
        }

        [Fact]
        public void TheBuildStepStartPrintsTheSettingsAssetOfThisBuild()
        {
            var project = CopyExample();
            Assert.True(RunHost(project, out var output, "buildstep custom wss://game.example.com/") == 0, output);
            // Both runs use the same project copy, so the local run follows the custom one. Its
            // output must list localhost on ports 8282 and 8283.
            Assert.True(RunHost(project, out output, "buildstep local 2 8282") == 0, output);
            Assert.Contains("URIs [http://localhost:8282, http://localhost:8283]", output);
        }

        [Fact]
        public void RegistryFindsTheExampleObjectsVersionsAndMessageOrder()
        {
            Registry.Initialize();
            var player = Registry.GetInfo(new IdPrefix("PLAYER"));
            // The PLAYER versions must be exactly 1 and 2, and the latest type must be Player.
            Assert.Equal(new[] { 1, 2 }, player.versions.OrderBy(v => v).ToArray());
            Assert.Equal("Player", player.LatestType.Name);
            // Message types are looked up by the full type name.
            Assert.NotNull(Registry.GetMessageType(typeof(SetName).FullName));
        }
    }
}
