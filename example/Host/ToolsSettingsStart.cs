using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LORVIBEX;
using LORVIBEXEditor.Settings;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXHost
{
    /// <summary>
    /// The starts for the settings page and the script templates.
    /// </summary>
    public static class ToolsSettingsStart
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static readonly Assembly EditorCode = typeof(LORVIBEXSettings).Assembly;

        /// <summary>
        /// `settings [LABEL=VALUE...]`: the user opens the settings page (menu "LORVIBEX/Project Settings", and the
        /// "Open ..." buttons of the project settings' and runtime settings' inspectors), edits the fields named by
        /// their labels (an unlabelled field by its value's type, e.g. BACKEND_TYPE=LOCAL_SERVER), and saves the project.
        /// Default edits: BACKEND_TYPE=LOCAL_SERVER "Number of Nodes=2" "Account Name=tester" Login=true
        /// "AWS CLI path=/opt/aws/bin/aws". Prints where each value is kept, read back from there.
        /// </summary>
        [Start("settings")]
        public static int Settings(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            return EditSettings(args);
        }

        // A method of its own: Mono runs the static initializers of the classes a method uses when it compiles it, and
        // the user-settings folder must be computed after the project is open.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int EditSettings(string[] args)
        {
            if (args.Length == 0)
            {
                args = new[] { "BACKEND_TYPE=LOCAL_SERVER", "Number of Nodes=2", "Account Name=tester", "Login=true", "AWS CLI path=/opt/aws/bin/aws" };
            }
            var edits = args.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);

            UnityHost.InvokeMenuItem("LORVIBEX/Project Settings");
            Console.WriteLine($"menu LORVIBEX/Project Settings opens {SettingsService.OpenedSettingsPath}");
            var inspected = new[]
            {
                Tuple.Create((UnityEngine.Object)LORVIBEXSettings.projectSettings, "Open LORVIBEX Project Settings"),
                Tuple.Create((UnityEngine.Object)ScriptableObject.CreateInstance<RuntimeSettings>(), "Open LORVIBEX Project Settings Window"),
            };
            foreach (var item in inspected)
            {
                var inspector = UnityEditor.Editor.CreateEditor(item.Item1);
                GUILayout.Clicks.Add(item.Item2);
                inspector.OnInspectorGUI();
                Console.WriteLine($"{inspector.GetType().FullName} (inspector of {item.Item1.GetType().Name}), button '{item.Item2}', opens {SettingsService.OpenedSettingsPath}");
            }

            var pages = EditorCode.GetTypes().SelectMany(t => t.GetMethods(Any))
                .Where(m => m.GetCustomAttribute<SettingsProviderAttribute>() != null)
                .Select(m => (SettingsProvider)m.Invoke(null, null)).ToList();
            var page = pages.FirstOrDefault(p => p.settingsPath == SettingsService.OpenedSettingsPath);
            Console.WriteLine($"settings pages: {string.Join(", ", pages.Select(p => p.settingsPath))}; the opened one {(page == null ? "is none of them" : "is " + page.GetType().Name)}");
            if (page == null)
            {
                return 1;
            }

            page.OnActivate("", null);
            EditorGUILayout.UserInput = (label, value) =>
            {
                if (!edits.TryGetValue(label ?? value?.GetType().Name ?? "", out var typed))
                {
                    return value;
                }
                Console.WriteLine($"  typed {label ?? value.GetType().Name} = {typed}");
                return value is Enum ? Enum.Parse(value.GetType(), typed) : Convert.ChangeType(typed, value?.GetType() ?? typeof(string));
            };
            page.OnGUI("");
            EditorGUILayout.UserInput = null;
            AssetDatabase.SaveAssets(); // File > Save Project

            Console.WriteLine($"EditorPrefs: LORVIBEX_TOOL_PATH_AWS = {EditorPrefs.GetString("LORVIBEX_TOOL_PATH_AWS")}, DOTNET_TOOL_PATH_AWS = {EditorPrefs.GetString("DOTNET_TOOL_PATH_AWS")}");
            var folder = LORVIBEXUserSettings.userSettingsFolderPath;
            Console.WriteLine($"user settings files in {folder}: {string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))}");
            LORVIBEXSettings.userSettings = null; // read again from the files
            var user = LORVIBEXSettings.userSettings;
            Console.WriteLine($"read back: backend {user.deployEnv.backendType}, local nodes {user.localServerSettings.Count}, account '{user.debugSettings.accountName}'");
            var asset = AssetDatabase.GetAssetPath(LORVIBEXSettings.projectSettings);
            Console.WriteLine($"project settings asset {asset}: loginEnabled {Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(asset))["data"]["loginEnabled"]}");
            page.OnDeactivate();
            return UnityHost.ErrorCount == 0 ? 0 : 1;
        }

        /// <summary>
        /// `templates FOLDER NAME TESTNAME`: in the project window's folder Assets/FOLDER the user clicks
        /// "Assets/Create/Game Plumbing Framework/ServerObject" and names the new script NAME, then "…/ServerObject Test"
        /// and names it TESTNAME; Unity then compiles them (here: against the runtime and the editor code).
        /// </summary>
        [Start("templates")]
        public static int Templates(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            ProjectWindowUtil.TargetFolder = "Assets/" + args[0].Trim('/');
            Directory.CreateDirectory(ProjectWindowUtil.TargetFolder);
            var created = new List<string>();
            foreach (var item in new[] { Tuple.Create("ServerObject", args[1]), Tuple.Create("ServerObject Test", args[2]) })
            {
                var before = new HashSet<string>(Directory.GetFiles(ProjectWindowUtil.TargetFolder));
                ProjectWindowUtil.NewFileName = item.Item2 + ".cs";
                UnityHost.InvokeMenuItem("Assets/Create/Game Plumbing Framework/" + item.Item1);
                ProjectWindowUtil.NewFileName = null;
                foreach (var file in Directory.GetFiles(ProjectWindowUtil.TargetFolder).Where(f => !before.Contains(f)))
                {
                    Console.WriteLine($"== {file}\n{File.ReadAllText(file)}");
                    created.Add(file);
                }
            }
            var errors = Compile(created);
            Console.WriteLine(errors.Count == 0 ? "the created scripts compile" : "compile errors:\n" + string.Join("\n", errors));
            return errors.Count == 0 && UnityHost.ErrorCount == 0 ? 0 : 1;
        }

        /// <summary>Compiles the scripts as Unity compiles the project's scripts: against the engine, the editor, the
        /// LORVIBEX package (runtime and editor) and NUnit.</summary>
        public static List<string> Compile(IEnumerable<string> files)
        {
            var parameters = new CompilerParameters { GenerateInMemory = false, OutputAssembly = Path.Combine(Path.GetTempPath(), "lorvibex-scripts-" + Guid.NewGuid().ToString("N") + ".dll") };
            foreach (var type in new[] { typeof(object), typeof(Enumerable), typeof(LORVIBEX.Syncer), typeof(LORVIBEXSettings), typeof(UnityEngine.Object), typeof(UnityEditor.Editor), typeof(NUnit.Framework.Assert), typeof(MsgPack.Serialization.SerializationContext) })
            {
                parameters.ReferencedAssemblies.Add(type.Assembly.Location);
            }
            var facades = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Facades");
            parameters.ReferencedAssemblies.Add(Path.Combine(facades, "netstandard.dll"));
            parameters.ReferencedAssemblies.Add(Path.Combine(facades, "System.Runtime.dll"));
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromFile(parameters, files.ToArray());
            File.Delete(parameters.OutputAssembly);
            return result.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()).ToList();
        }
    }
}
