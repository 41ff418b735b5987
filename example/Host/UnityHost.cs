using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXHost
{
    /// <summary>
    /// What Unity does for the editor code, as the starts need it.
    /// </summary>
    public static class UnityHost
    {
        /// <summary>The Unity project: the folder that holds Assets/.</summary>
        public static string ProjectPath;

        static ErrorWriter errors;

        /// <summary>Errors logged (Debug.LogError/LogException write to stderr) since OpenProject.</summary>
        public static int ErrorCount => errors == null ? 0 : errors.Count;

        /// <summary>
        /// Opens the project as the editor does: the current directory is the project, Application.dataPath its
        /// Assets folder (batch mode, edit mode), the LORVIBEX package is in Assets/LORVIBEX, the user's tool paths
        /// are set, and the assets are imported (the project settings in Assets/Resources/LORVIBEXSettings.asset). Unity's
        /// main-thread context is installed on this thread: the continuations of the editor's and the game's async code run
        /// one at a time in the frames the host steps (Frame, PumpUntil, PlayerLoop.Step).
        /// </summary>
        public static void OpenProject()
        {
            ProjectPath = Path.GetFullPath(ProjectPath ?? FindProject());
            Directory.SetCurrentDirectory(ProjectPath);
            Application.dataPath = Path.Combine(ProjectPath, "Assets").Replace('\\', '/');
            Application.isBatchMode = true;
            Application.isPlaying = false;
            PlayerLoop.InstallSynchronizationContext();
            InstallPackage();
            SetToolPaths();
            AssetDatabase.Refresh();
            errors = new ErrorWriter(Console.Error);
            Console.SetError(TextWriter.Synchronized(errors));
        }

        static string FindProject()
        {
            if (Directory.Exists("Assets"))
            {
                return Directory.GetCurrentDirectory();
            }
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                if (Directory.Exists(Path.Combine(d.FullName, "Assets")) && Directory.Exists(Path.Combine(d.FullName, "Host")))
                {
                    return d.FullName;
                }
            }
            if (Directory.Exists(Path.Combine("example", "Assets")))
            {
                return "example";
            }
            throw new DirectoryNotFoundException("No Unity project found; pass -projectPath DIR");
        }

        /// <summary>
        /// The package's assets as an import puts them into Assets/LORVIBEX: its build resources (beside Host.exe in
        /// LORVIBEXPackage/) and the shared core the server objects build against (the runtime, as
        /// libLORVIBEXSharedCore.bytes, with MsgPack.dll beside it).
        /// </summary>
        static void InstallPackage()
        {
            string package = Path.Combine(Application.dataPath, "LORVIBEX");
            string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LORVIBEXPackage");
            foreach (var file in Directory.GetFiles(resources, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(package, file.Substring(resources.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            File.Copy(typeof(LORVIBEX.ServerObjects.Registry).Assembly.Location, Path.Combine(package, "libLORVIBEXSharedCore.bytes"), true);
            File.Copy(typeof(MsgPack.Serialization.SerializationContext).Assembly.Location, Path.Combine(package, "MsgPack.dll"), true);
        }

        /// <summary>
        /// The user's tool paths (LORVIBEX settings, kept in EditorPrefs): dotnet and aws as found on PATH.
        /// </summary>
        static void SetToolPaths()
        {
            foreach (var tool in new[] { new[] { "DOTNET_TOOL_PATH_AWS", "dotnet" }, new[] { "LORVIBEX_TOOL_PATH_AWS", "aws" } })
            {
                var found = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                    .Select(dir => Path.Combine(dir, tool[1]))
                    .FirstOrDefault(File.Exists);
                if (found != null && !EditorPrefs.HasKey(tool[0]))
                {
                    EditorPrefs.SetString(tool[0], found);
                }
            }
        }

        /// <summary>
        /// Runs the static constructors of the [InitializeOnLoad] classes of the editor code, as Unity does after
        /// loading the editor's assemblies.
        /// </summary>
        public static void RunInitializeOnLoad()
        {
            foreach (var type in EditorTypes().Where(t => t.GetCustomAttribute<InitializeOnLoadAttribute>() != null))
            {
                try
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
                catch (TypeInitializationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>
        /// Invokes the [MenuItem] with that path (as a click on it does); a Task it returns is stepped (editor frames)
        /// until it is done.
        /// </summary>
        public static void InvokeMenuItem(string path)
        {
            var method = EditorTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttributes<MenuItemAttribute>().Any(a => a.menuItem == path && !a.validate));
            if (method == null)
            {
                throw new ArgumentException("No menu item " + path);
            }
            object result;
            try
            {
                result = method.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return;
            }
            if (result is Task task)
            {
                PumpUntil(() => task.IsCompleted, Timeout.Infinite);
                task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// One editor frame: the continuations posted to the main-thread context, the delayCall queue (if the editor has
        /// one), then EditorApplication.update.
        /// </summary>
        public static void Frame()
        {
            UnitySynchronizationContext.RunPending();
            var delayCall = typeof(EditorApplication).GetField("delayCall", BindingFlags.Public | BindingFlags.Static);
            var calls = delayCall?.GetValue(null) as Delegate;
            if (calls != null)
            {
                delayCall.SetValue(null, null);
                calls.DynamicInvoke();
            }
            EditorApplication.update?.Invoke();
        }

        /// <summary>
        /// Steps editor frames until done() holds (true) or the time (Timeout.Infinite: none) is up (false).
        /// </summary>
        public static bool PumpUntil(Func<bool> done, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done())
            {
                if (timeoutMs != Timeout.Infinite && DateTime.UtcNow > end)
                {
                    return false;
                }
                Frame();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// The types of the editor code (assemblies that reference UnityEditor), in a fixed order.
        /// </summary>
        static Type[] EditorTypes()
        {
            GC.KeepAlive(typeof(LORVIBEXEditor.Build.ServerObjectsBuild)); // loads the editor assembly
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEditor"))
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal)
                .SelectMany(a => a.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
                .ToArray();
        }

        /// <summary>Passes stderr through and counts the lines written to it.</summary>
        class ErrorWriter : TextWriter
        {
            readonly TextWriter inner;
            public int Count;
            public ErrorWriter(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { inner.Write(value); }
            public override void Write(string value) { Interlocked.Increment(ref Count); inner.Write(value); }
            public override void WriteLine(string value) { Interlocked.Increment(ref Count); inner.WriteLine(value); }
        }
    }
}
