using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEX.UI;
using LORVIBEXEditor.AwsTypes;
using LORVIBEXEditor.Settings;
using UnityEditor;
using UnityEditor.Build;
using UnityEngine;

namespace LORVIBEXHost
{
    /// <summary>
    /// The starts of the editor tools, each started where Unity starts it (a menu item, a play-mode change, a build
    /// step, an inspector or drawer), printing its result.
    /// </summary>
    public static class ToolsStart
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static readonly Assembly EditorCode = typeof(LORVIBEXSettings).Assembly;

        static object Call(Type type, object target, string method, params object[] args) => type.GetMethod(method, Any).Invoke(target, args);
        static object Get(Type type, object target, string field) => type.GetField(field, Any).GetValue(target);

        /// <summary>
        /// The backend the user picks on the settings page: `simulated`, `custom URI`, `local COUNT PORT`,
        /// `docker COUNT PORT`, `stack NAME REGION ADDRESS [CERTFILE]` (a stack reached without DNS, its certificate
        /// copied where the stack manager keeps it).
        /// </summary>
        static void PickBackend(string[] args)
        {
            var user = LORVIBEXSettings.userSettings;
            // Leaving play mode stops the simulated cloud, which saves its objects when "Save progress" is on; the
            // file it saves to is a hidden string, so the user's box is unticked here.
            user.debugSettings.saveProgress = false;
            string kind = args.Length > 0 ? args[0] : "simulated";
            switch (kind)
            {
                case "simulated":
                    user.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.SIMULATED;
                    break;
                case "custom":
                    user.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL;
                    user.deployEnv.CustomURI = args[1];
                    break;
                case "local":
                case "docker":
                    var local = kind == "local" ? user.localServerSettings : user.localDockerSettings;
                    user.deployEnv.backendType = kind == "local" ? DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER : DeployEnvSettings.BACKEND_TYPE.LOCAL_DOCKER;
                    local.Count = int.Parse(args[1]);
                    local.BaseLorvibexPort = int.Parse(args[2]);
                    break;
                case "stack":
                    var stack = new StackIdentifier(args[1], args[2]);
                    user.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE;
                    user.serverSettings.selectedStack = stack;
                    user.serverSettings.stackSettings[stack] = new LorvibexServerStackSettings { identifier = stack, UseDNS = false, PublicIp = args[3] };
                    if (args.Length > 4)
                    {
                        Directory.CreateDirectory(stack.StackFolderPath);
                        File.Copy(args[4], Path.Combine(stack.StackFolderPath, Constants.CERT_FILE_NAME), true);
                    }
                    break;
                default:
                    throw new ArgumentException("backend: simulated | custom URI | local COUNT PORT | docker COUNT PORT | stack NAME REGION ADDRESS [CERTFILE]");
            }
        }

        static void PrintDeployEnv(string what, DeployEnv env, int debugLevel)
        {
            var pinning = env.SslPinning;
            Console.WriteLine($"{what}: simulated {env.IsSimulated}, URIs [{string.Join(", ", env.URIs ?? new string[0])}], " +
                              $"pinned keys {pinning?.PublicKeysHex.Count ?? 0}, allow untrusted {pinning?.AllowUntrusted ?? false}, " +
                              $"verify determinism {env.VerifyDeterminismInSimulation}, versions library {env.Versions?.Library}, debug level {debugLevel}");
        }

        static int RunningClouds() => ((IEnumerable<MockCloud>)Get(typeof(MockCloud), null, "allMockClouds")).Count();

        /// <summary>
        /// `playmode BACKEND...`: the user picks a backend (see PickBackend) and presses Play. Leaving edit mode hands
        /// the debug settings to the player's PlayerPrefs; after the reload into play mode the runtime settings are
        /// computed; a simulated cloud runs during play and is stopped when play mode ends.
        /// </summary>
        [Start("playmode")]
        public static int PlayMode(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            PickBackend(args);
            EditorApplication.EnterPlaymode();
            // Entering play mode reloads the scripts; AutoSettings' load-time code then computes the runtime settings.
            Call(EditorCode.GetType("LORVIBEXEditor.Settings.AutoSettings"), null, "UpdateRuntimeSettings");
            Console.WriteLine($"player settings (PlayerPrefs): saveProgress {LORVIBEXPlayerSettings.saveProgress}, newAccount {LORVIBEXPlayerSettings.newAccount}, accountName '{LORVIBEXPlayerSettings.accountName}'");
            PrintDeployEnv("runtime settings", RuntimeSettings.DeployEnv, RuntimeSettings.SyncerDebugLevel);
            MockCloud.CreateDefault(new RealTimeService(), RuntimeSettings.DeployEnv.Versions, false);
            Console.WriteLine($"simulated clouds running in play mode: {RunningClouds()}");
            EditorApplication.ExitPlaymode();
            Console.WriteLine($"simulated clouds running after play mode: {RunningClouds()}");
            return RunningClouds() == 0 ? 0 : 1;
        }

        /// <summary>
        /// `buildstep BACKEND...`: the user picks a backend and builds the player: Unity calls the editor's
        /// IPreprocessBuildWithReport steps in callbackOrder; the player then loads the runtime settings asset.
        /// </summary>
        [Start("buildstep")]
        public static int BuildStep(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            PickBackend(args);
            var steps = EditorCode.GetTypes()
                .Where(t => typeof(IPreprocessBuildWithReport).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IPreprocessBuildWithReport)Activator.CreateInstance(t, true))
                .OrderBy(s => s.callbackOrder);
            foreach (var step in steps)
            {
                step.OnPreprocessBuild(new UnityEditor.Build.Reporting.BuildReport());
                Console.WriteLine($"build step {step.GetType().Name} done");
            }
            foreach (var guid in AssetDatabase.FindAssets("t:RuntimeSettings"))
            {
                Console.WriteLine($"asset {AssetDatabase.GUIDToAssetPath(guid)}");
            }
            var loaded = Resources.Load<RuntimeSettings>(RuntimeSettings.fileName);
            if (loaded == null)
            {
                Console.WriteLine($"the player finds no Resources/{RuntimeSettings.fileName}");
                return 1;
            }
            PrintDeployEnv($"the player loads Resources/{RuntimeSettings.fileName}", loaded.deployEnv, loaded.syncerDebugLevel);
            return UnityHost.ErrorCount == 0 ? 0 : 1;
        }

        /// <summary>
        /// `connection`: in play mode against the simulated cloud, a game script creates a syncer; the user opens
        /// "LORVIBEX/Connection Window", picks the syncer it lists, clicks "Disrupt Syncer" (the next request fails
        /// once; the session sends it again), sends a message, and clicks "Fix Connection".
        /// </summary>
        [Start("connection")]
        public static int Connection(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            PickBackend(new[] { "simulated" });
            EditorApplication.EnterPlaymode();
            Call(EditorCode.GetType("LORVIBEXEditor.Settings.AutoSettings"), null, "UpdateRuntimeSettings");
            var syncer = Syncer.CreateSyncer();
            Step(syncer.WaitForVersion());
            Console.WriteLine($"syncer {syncer.state}");

            UnityHost.InvokeMenuItem("LORVIBEX/Connection Window");
            var window = EditorWindow.focusedWindow;
            var listed = Syncer.GetAvailableSyncers();
            Console.WriteLine($"{window.GetType().Name} lists: {string.Join(", ", listed)}");
            GUILayout.Clicks.Add(listed.First());
            Call(window.GetType(), window, "OnGUI");
            Console.WriteLine($"picked {listed.First()}");

            var player = Step(syncer.Sync(new SOID<Player>("connection")));
            GUILayout.Clicks.Add("Disrupt Syncer");
            Call(window.GetType(), window, "OnGUI");
            Console.WriteLine("Disrupt Syncer; SendWait(AddPoints 1) (the session's warning for the failed send follows; its text is hidden strings):");
            Console.WriteLine($"SendWait: {Outcome(syncer.SendWait(player, new AddPoints { amount = 1 }), 15000)}, points {player.points}, {syncer.state}");
            GUILayout.Clicks.Add("Fix Connection");
            Call(window.GetType(), window, "OnGUI");
            Console.WriteLine($"Fix Connection; SendWait(AddPoints 1): {Outcome(syncer.SendWait(player, new AddPoints { amount = 1 }), 15000)}, points {player.points}, {syncer.state}");
            Step(syncer.Disconnect());
            EditorApplication.ExitPlaymode();
            return 0;
        }

        static void StepFrames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                PlayerLoop.Step(1f / 60);
                Thread.Sleep(1);
            }
        }

        static bool StepUntil(Func<bool> done, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done() && DateTime.UtcNow < end)
            {
                StepFrames(1);
            }
            return done();
        }

        static T Step<T>(Task<T> task)
        {
            StepUntil(() => task.IsCompleted, 30000);
            return task.GetAwaiter().GetResult();
        }

        static void Step(Task task)
        {
            StepUntil(() => task.IsCompleted, 30000);
            task.GetAwaiter().GetResult();
        }

        static string Outcome(Task task, int timeoutMs)
        {
            if (!StepUntil(() => task.IsCompleted, timeoutMs))
            {
                return "no answer";
            }
            return task.IsFaulted ? task.Exception.GetBaseException().GetType().Name + ": " + task.Exception.GetBaseException().Message : "done";
        }

        /// <summary>
        /// `trace`: the user clicks "LORVIBEX/Trace Diagram Tool"; the browser opens the tool's page.
        /// </summary>
        [Start("trace")]
        public static int Trace(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            UnityHost.InvokeMenuItem("LORVIBEX/Trace Diagram Tool");
            Console.WriteLine("opened in the browser: " + string.Join(", ", Application.openedURLs));
            return Application.openedURLs.Count == 1 ? 0 : 1;
        }

        /// <summary>
        /// `transition`: the user clicks "Assets/Create/Game Plumbing Framework/SelectChildVB Transition" in the
        /// project window (folder Assets); after the import and the next editor frame the controller is set up.
        /// </summary>
        [Start("transition")]
        public static int Transition(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            var before = new HashSet<string>(AssetDatabase.GetAllAssetPaths());
            UnityHost.InvokeMenuItem("Assets/Create/Game Plumbing Framework/SelectChildVB Transition");
            UnityHost.Frame();
            foreach (var path in AssetDatabase.GetAllAssetPaths().Concat(Directory.GetFiles(".").Select(f => f.Substring(2))).Where(p => !before.Contains(p)))
            {
                var asset = AssetDatabase.LoadAssetAtPath<UnityEngine.Object>(path);
                Console.WriteLine($"created {path}: {asset?.GetType().Name ?? "(a file outside the asset folders)"}");
                if (asset is UnityEditor.Animations.AnimatorController controller)
                {
                    Console.WriteLine($"  parameters: {string.Join(", ", controller.parameters.Select(p => p.name + " " + p.type))}");
                    Console.WriteLine($"  states (default first): {string.Join(", ", controller.modelStates.Select(s => s.name))}");
                    foreach (var t in controller.modelTransitions)
                    {
                        Console.WriteLine($"  transition {t.from} -> {t.to} when {string.Join(" and ", t.conditions.Select(c => c.Key + " is " + c.Value))}, duration {t.duration}, exit time {t.hasExitTime}");
                    }
                }
            }
            return UnityHost.ErrorCount == 0 ? 0 : 1;
        }

        /// <summary>
        /// `transfer FROM TO`: the scripts of project FROM are mapped to those of project TO by name: the map of each
        /// project is gathered in it and saved (FROM/Temp/TransferInfo.xml, TO/Temp/TransferInfo.xml); in TO the map
        /// of FROM is read and the script references in TO's YAML assets (.unity, .prefab, .asset, .controller) that
        /// still name FROM's scripts are rewritten.
        /// </summary>
        [Start("transfer")]
        public static int Transfer(string[] args)
        {
            var maps = new List<TransferScripts.ProjectTransferInfo>();
            args = args.Select(Path.GetFullPath).ToArray();
            foreach (var project in args)
            {
                UnityHost.ProjectPath = project;
                OpenPlainProject();
                var info = TransferScripts.GatherAssetTransferInfo();
                var file = Path.Combine("Temp", "TransferInfo.xml");
                Directory.CreateDirectory("Temp");
                TransferScripts.SaveTransferInfoFile(file, info);
                Console.WriteLine($"{project}: {info.namesToGuids.Count} scripts mapped, saved in {file}");
                maps.Add(info);
            }
            var from = TransferScripts.ReadTransferInfoFile(Path.Combine(args[0], "Temp", "TransferInfo.xml"));
            foreach (var file in Directory.GetFiles("Assets", "*", SearchOption.AllDirectories)
                         .Where(f => new[] { ".unity", ".prefab", ".asset", ".controller" }.Contains(Path.GetExtension(f))).OrderBy(f => f, StringComparer.Ordinal))
            {
                var before = File.ReadAllText(file);
                TransferScripts.ConvertFile(file, from, maps[1]);
                Console.WriteLine($"{file}: {(before == File.ReadAllText(file) ? "unchanged" : "references rewritten")}");
            }
            return 0;
        }

        /// <summary>
        /// `inspect [PREFIX]`: a scene with a PropProvider, a PropMapper under it and an ExampleTextVB under that, selected
        /// in the inspector in turn: the inspectors (PropProviderEditor, PropMapperEditor) and the drawers (DataPathDrawer,
        /// PropMapDrawer) find their serialized properties and draw; the autocomplete's hint store (filled by the editor's
        /// load-time hint loaders) offers the suggestions for PREFIX typed in the text's data path field, and the user
        /// clicks the first one.
        /// </summary>
        [Start("inspect")]
        public static int Inspect(string[] args)
        {
            UnityHost.OpenProject();
            GC.KeepAlive(typeof(Player)); // the game's assemblies are loaded in the editor
            UnityHost.RunInitializeOnLoad();
            string prefix = args.Length > 0 ? args[0] : "Sync.";
            // Built in edit mode: nothing in it wakes up (the objects are inactive until play).
            var root = new GameObject("panel");
            root.SetActive(false);
            var provider = root.AddComponent<PropProvider>();
            var row = new GameObject("row");
            row.transform.SetParent(root.transform);
            var mapper = row.AddComponent<PropMapper>();
            mapper.simple = ""; // Unity's serializer never leaves a serialized string null
            mapper.propmap = new[] { new PropProvider.PropMap { id = "score", target = "Sync.Player" } };
            var label = new GameObject("label");
            label.transform.SetParent(row.transform);
            var text = label.AddComponent<ExampleTextVB>();

            foreach (var target in new UnityEngine.Object[] { provider, mapper })
            {
                var inspector = UnityEditor.Editor.CreateEditor(target);
                var found = inspector.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(SerializedProperty))
                    .Select(f => f.Name + (f.GetValue(inspector) is SerializedProperty p ? " = " + p.propertyPath : " not found"));
                Console.WriteLine($"{inspector.GetType().Name}: {string.Join(", ", found)}");
                if (inspector is LORVIBEXEditor.UI.PropProviderEditor)
                {
                    Console.WriteLine("  (its property names are hidden strings: lorvibex.pvt.master_raw.gk.hl.ed/eI/ee/ei, PropProviderEditor.cs:16-19)");
                }
                try
                {
                    inspector.OnInspectorGUI();
                    Console.WriteLine($"{inspector.GetType().Name}: drawn");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{inspector.GetType().Name}: {e.GetType().Name} while drawing");
                }
            }

            var element = new SerializedObject(mapper).FindProperty(nameof(PropMapper.propmap)).GetArrayElementAtIndex(0);
            new LORVIBEXEditor.UI.PropMapDrawer().OnGUI(new Rect(0, 0, 400, EditorGUIUtility.singleLineHeight), element, GUIContent.none);
            Console.WriteLine($"PropMapDrawer: drew {element.propertyPath} (id '{element.FindPropertyRelative("id").stringValue}' -> target '{element.FindPropertyRelative("target").stringValue}')");

            Call(EditorCode.GetType("LORVIBEXEditor.UI.AutoComplete"), null, "ReloadHints");
            var options = LORVIBEXEditor.UI.AutoComplete.GetOptions(prefix, null, text, out _);
            Console.WriteLine($"suggestions for '{prefix}': {string.Join(", ", options.Select(o => o.Path))}");

            // The user clicks into the text's data path field, types the prefix, then clicks the first suggestion.
            var so = new SerializedObject(text);
            text.variable = prefix;
            var property = so.FindProperty(nameof(ExampleTextVB.variable));
            var drawer = new LORVIBEXEditor.UI.DataPathDrawer();
            var position = new Rect(0, 400, 400, EditorGUIUtility.singleLineHeight);
            Event.current = new Event { type = EventType.Layout };
            drawer.OnGUI(position, property, new GUIContent(property.displayName));
            var contexts = (System.Collections.IDictionary)Get(typeof(LORVIBEXEditor.UI.AutoCompleteGUI), null, "Contexts");
            var context = contexts.Values.Cast<LORVIBEXEditor.UI.AutoCompleteGUI.Context>().Single(c => c.Tag.StartsWith(property.propertyPath));
            GUI.FocusControl(context.Tag);
            float itemHeight = EditorGUIUtility.singleLineHeight + EditorGUIUtility.standardVerticalSpacing;
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(EditorGUIUtility.labelWidth + 10, position.y - options.Count * itemHeight + itemHeight / 2) };
            drawer.OnGUI(position, property, new GUIContent(property.displayName));
            Event.current = new Event { type = EventType.Layout };
            Console.WriteLine($"DataPathDrawer: after clicking the first suggestion the text's data path is '{text.variable}'");
            return 0;
        }

        /// <summary>Opens a Unity project that is not the example (no package import, no tool paths).</summary>
        static void OpenPlainProject()
        {
            UnityHost.ProjectPath = Path.GetFullPath(UnityHost.ProjectPath);
            Directory.SetCurrentDirectory(UnityHost.ProjectPath);
            Application.dataPath = Path.Combine(UnityHost.ProjectPath, "Assets").Replace('\\', '/');
            AssetDatabase.Refresh();
        }
    }
}
