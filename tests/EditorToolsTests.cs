using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEX.UI;
using LORVIBEXEditor.AwsTypes;
using LORVIBEXEditor.Settings;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>
    /// The editor tools, each started where Unity starts it: a menu item, a play-mode change, a build step,
    /// an inspector or drawer. Each test opens a fresh copy of the example's project (its settings and server objects)
    /// and has the editor's [InitializeOnLoad] code loaded, as Unity does on opening it.
    /// </summary>
    public class EditorToolsTests : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static readonly Assembly EditorCode = typeof(LORVIBEXSettings).Assembly;
        readonly ExampleProject example = new ExampleProject("tools");
        string project => example.Folder;

        public EditorToolsTests()
        {
            LORVIBEXSettings.userSettings.debugSettings.saveProgress = false;
            GC.KeepAlive(typeof(Player)); // the game's assemblies are loaded in the editor
            foreach (var type in EditorCode.GetTypes().Where(t => t.GetCustomAttribute<InitializeOnLoadAttribute>() != null))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        public void Dispose()
        {
            GUILayout.Clicks.Clear();
            example.Dispose();
        }

        /// <summary>A click on the menu item with that path.</summary>
        static void Menu(string path)
        {
            EditorCode.GetTypes().SelectMany(t => t.GetMethods(Any))
                .Single(m => m.GetCustomAttributes<MenuItemAttribute>().Any(a => a.menuItem == path && !a.validate))
                .Invoke(null, null);
        }

        static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Any).Invoke(target, args);
        static Type EditorType(string name) => EditorCode.GetType(name, true);
        static DeployEnv CreateDeployEnv() => (DeployEnv)EditorType("LORVIBEXEditor.Settings.AutoSettings").GetMethod("CreateDeployEnv").Invoke(null, null);

        static void Play(Func<Task> session) => SimulationTests.Play(session);

        // Job 1: the menu item and both inspectors' buttons open the settings page; what the user types there is kept
        // where the code keeps it: tool paths in EditorPrefs, user settings in their files, the rest in the project asset.
        [Fact]
        public void SettingsPageKeepsTheUsersEdits()
        {
            var page = (SettingsProvider)EditorType("LORVIBEXEditor.Settings.LORVIBEXSettingsProvider").GetMethod("CreateSimpleUISettingsProvider").Invoke(null, null);
            Menu("LORVIBEX/Project Settings");
            Assert.Equal(page.settingsPath, SettingsService.OpenedSettingsPath);
            foreach (var inspected in new[] { Tuple.Create((UnityEngine.Object)LORVIBEXSettings.projectSettings, "Open LORVIBEX Project Settings"),
                                              Tuple.Create((UnityEngine.Object)ScriptableObject.CreateInstance<RuntimeSettings>(), "Open LORVIBEX Project Settings Window") })
            {
                SettingsService.OpenProjectSettings(null);
                GUILayout.Clicks.Add(inspected.Item2);
                UnityEditor.Editor.CreateEditor(inspected.Item1).OnInspectorGUI();
                Assert.Equal(page.settingsPath, SettingsService.OpenedSettingsPath);
            }

            var typed = new Dictionary<string, object> { ["BACKEND_TYPE"] = DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER, ["Number of Nodes"] = 2, ["Account Name"] = "tester", ["Login"] = true, ["AWS CLI path"] = "/opt/aws/bin/aws" };
            var awsPath = ToolPaths.GetSavedAwsPath();
            try
            {
                page.OnActivate("", null);
                EditorGUILayout.UserInput = (label, value) => typed.TryGetValue(label ?? value.GetType().Name, out var v) ? v : value;
                page.OnGUI("");
                EditorGUILayout.UserInput = null;

                Assert.Equal("/opt/aws/bin/aws", EditorPrefs.GetString("LORVIBEX_TOOL_PATH_AWS"));
                Assert.Equal("/opt/aws/bin/aws", ToolPaths.GetAwsPath());
                Assert.True(LORVIBEXSettings.projectSettings.loginEnabled);
                LORVIBEXSettings.userSettings = null; // read again from the files
                Assert.Equal(DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER, LORVIBEXSettings.userSettings.deployEnv.backendType);
                Assert.Equal(2, LORVIBEXSettings.userSettings.localServerSettings.Count);
                Assert.Equal("tester", LORVIBEXSettings.userSettings.debugSettings.accountName);
            }
            finally
            {
                EditorGUILayout.UserInput = null;
                LORVIBEXSettings.projectSettings.loginEnabled = false;
                ToolPaths.SetAwsPath(awsPath);
            }
        }

        // Job 1: a project without its settings asset gets one where the player loads it (Resources/LORVIBEXSettings).
        [Fact]
        public void WithoutASettingsAssetOneIsCreatedWhereThePlayerLoadsIt()
        {
            File.Delete(Path.Combine(project, "Assets", "Resources", "LORVIBEXSettings.asset"));
            AssetDatabase.Refresh();
            var created = (LORVIBEXProjectSettings)typeof(LORVIBEXSettings).GetMethod("GetOrCreateSettings", Any).Invoke(null, null);
            Assert.Equal("Assets/Resources/" + LORVIBEXProjectSettings.fileName + ".asset", AssetDatabase.GetAssetPath(created));
        }

        // Job 2: pressing Play hands the debug settings to the player's PlayerPrefs and, after the reload into play
        // mode, the chosen backend to RuntimeSettings; leaving play mode stops the simulated clouds.
        [Fact]
        public void PlayModeHandsTheSettingsToThePlayerAndStopsTheClouds()
        {
            var user = LORVIBEXSettings.userSettings;
            user.debugSettings.accountName = "tester";
            user.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER;
            user.localServerSettings.Count = 2;
            user.localServerSettings.BaseLorvibexPort = 7000;

            // Play mode starts on a fresh domain: clouds other tests left running are set aside meanwhile.
            var clouds = (HashSet<MockCloud>)typeof(MockCloud).GetField("allMockClouds", Any).GetValue(null);
            var others = clouds.ToList();
            clouds.Clear();
            try
            {
                EditorApplication.EnterPlaymode();
                EditorType("LORVIBEXEditor.Settings.AutoSettings").GetMethod("UpdateRuntimeSettings").Invoke(null, null);
                Assert.Equal("tester", LORVIBEXPlayerSettings.accountName);
                Assert.False(LORVIBEXPlayerSettings.saveProgress);
                Assert.False(RuntimeSettings.DeployEnv.IsSimulated);
                Assert.Equal(new[] { "http://localhost:7000", "http://localhost:7001" }, RuntimeSettings.DeployEnv.URIs);

                var cloud = new MockCloud(new MockCloud.MockCloudConfigs { timeService = new RealTimeService(), versions = RuntimeSettings.DeployEnv.Versions });
                Assert.Contains(cloud, clouds);
                EditorApplication.ExitPlaymode();
                Assert.Empty(clouds);

                // Play mode entered again without a domain reload takes the backend as it is now.
                user.localServerSettings.BaseLorvibexPort = 7100;
                EditorApplication.EnterPlaymode();
                Assert.Equal(new[] { "http://localhost:7100", "http://localhost:7101" }, RuntimeSettings.DeployEnv.URIs);
            }
            finally
            {
                EditorApplication.ExitPlaymode();
                clouds.UnionWith(others);
            }
        }

        // Job 2: a simulated backend in play mode takes the play-mode determinism switch; a stack reached without DNS
        // pins its certificate's key and allows the untrusted chain.
        [Fact]
        public void SimulatedAndStackBackendsGiveTheirDeployEnvironments()
        {
            var user = LORVIBEXSettings.userSettings;
            EditorApplication.isPlayingOrWillChangePlaymode = true; // on the way into play mode
            var env = CreateDeployEnv();
            EditorApplication.isPlayingOrWillChangePlaymode = false;
            Assert.True(env.IsSimulated);
            Assert.Null(env.URIs);
            Assert.Equal(LORVIBEXProjectSettings.Instance.VerifyDeterminismInPlayMode, env.VerifyDeterminismInSimulation);

            var stack = new StackIdentifier("game", "eu-west-3");
            user.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE;
            user.serverSettings.selectedStack = stack;
            user.serverSettings.stackSettings[stack] = new LorvibexServerStackSettings { identifier = stack, UseDNS = false, PublicIp = "stack.example.test" };
            var cert = TestFiles.SelfSignedCertificate("CN=tools-test");
            Directory.CreateDirectory(stack.StackFolderPath);
            File.WriteAllBytes(Path.Combine(stack.StackFolderPath, Constants.CERT_FILE_NAME), cert.RawData);
            env = CreateDeployEnv();
            Assert.False(env.IsSimulated);
            Assert.Equal(new[] { user.serverSettings.stackSettings[stack].GetUri() }, env.URIs);
            Assert.Equal(new[] { cert.GetPublicKeyString() }, env.SslPinning.PublicKeysHex);
            Assert.True(env.SslPinning.AllowUntrusted);
        }

        // Job 2: the build step writes the runtime settings asset where the player loads it (Resources/RuntimeSettings).
        [Fact]
        public void TheBuildStepWritesTheAssetThePlayerLoads()
        {
            LORVIBEXSettings.userSettings.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL;
            LORVIBEXSettings.userSettings.deployEnv.CustomURI = "https://game.example.test/";
            var step = (UnityEditor.Build.IPreprocessBuildWithReport)Activator.CreateInstance(EditorType("LORVIBEXEditor.Internal.RuntimeSettingsBuildStep"), true);
            step.OnPreprocessBuild(new UnityEditor.Build.Reporting.BuildReport());

            Assert.True(File.Exists(Path.Combine(project, "Assets", "Resources", "RuntimeSettings.asset")));
            var loaded = Resources.Load<RuntimeSettings>(RuntimeSettings.fileName);
            Assert.Equal(new[] { "https://game.example.test/" }, loaded.deployEnv.URIs);
        }

        // Job 3: the Connection window lists the running syncers; "Disrupt Syncer" makes the picked syncer's next request
        // fail once (the session sends it again), "Fix Connection" restores the session's state.
        [Fact]
        public void ConnectionWindowDisruptsAndFixesThePickedSyncer()
        {
            Play(async () =>
            {
                RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true, Versions = new ServerObjectsVersion { Library = "tools", Storage = "server" } };
                RuntimeSettings.SyncerDebugLevel = 0;
                var cloud = new MockCloud(new MockCloud.MockCloudConfigs { timeService = new RealTimeService(), versions = RuntimeSettings.DeployEnv.Versions, newAccount = true });
                var syncer = Syncer.CreateTestSyncer(new DataStore("tools-connection"), new RealTimeService(), cloud, RuntimeSettings.DeployEnv.Versions, false);
                await syncer.WaitForVersion();
                var player = await syncer.Sync(new SOID<Player>("connection"));

                Menu("LORVIBEX/Connection Window");
                var window = EditorWindow.focusedWindow;
                Assert.Contains("tools-connection", Syncer.GetAvailableSyncers());
                GUILayout.Clicks.Add("tools-connection");
                Call(window, "OnGUI");
                GUILayout.Clicks.Add("Disrupt Syncer");
                Call(window, "OnGUI");
                var log = new StringWriter();
                var console = Console.Out;
                Console.SetOut(log);
                try { await syncer.SendWait(player, new AddPoints { amount = 1 }); }
                finally { Console.SetOut(console); }
                // The session's warning for the failed send: its text and the simulated fault's are hidden strings.
                Assert.Contains(App.Text.StringTable.GetString297() + App.Text.StringTable.GetString295(), log.ToString());

                GUILayout.Clicks.Add("Fix Connection");
                Call(window, "OnGUI");
                window.Close();
                await syncer.SendWait(player, new AddPoints { amount = 1 });
                Assert.Equal(2, player.points);
                Assert.Equal(Syncer.State.CONNECTED, syncer.state);
                await syncer.Disconnect();
                cloud.Cleanup();
            });
        }

        // Job 4: the inspectors and drawers find their serialized properties; the hint store the editor's loaders fill
        // offers the synced objects' paths; a click on a suggestion in a data path field writes it into the component.
        [Fact]
        public void InspectorsFindTheirPropertiesAndAutocompleteFillsTheField()
        {
            var root = new GameObject("panel");
            root.SetActive(false); // edit mode: nothing wakes up
            root.AddComponent<PropProvider>();
            var mapper = root.AddComponent<PropMapper>();
            mapper.simple = "";
            mapper.propmap = new[] { new PropProvider.PropMap { id = "score", target = "" } };
            var text = root.AddComponent<ExampleTextVB>();
            try
            {
                var mapperEditor = UnityEditor.Editor.CreateEditor(mapper);
                foreach (var field in new[] { "complexity", "simple", "propmap" })
                    Assert.NotNull(mapperEditor.GetType().GetField(field, Any).GetValue(mapperEditor));
                mapperEditor.OnInspectorGUI();

                var element = new SerializedObject(mapper).FindProperty("propmap").GetArrayElementAtIndex(0);
                GUI.FocusControl(null);
                new LORVIBEXEditor.UI.PropMapDrawer().OnGUI(new Rect(0, 0, 400, 18), element, GUIContent.none);
                Assert.Equal("", mapper.propmap[0].target);

                LORVIBEXEditor.UI.AutoComplete.ReloadHints();
                var options = LORVIBEXEditor.UI.AutoComplete.GetOptions("Sync.", null, text, out _).Select(o => o.Path).ToList();
                Assert.Contains("Player{}/PLAYER", options);

                text.variable = "Sync.";
                var property = new SerializedObject(text).FindProperty("variable");
                var drawer = new LORVIBEXEditor.UI.DataPathDrawer();
                var position = new Rect(0, 400, 400, EditorGUIUtility.singleLineHeight);
                Event.current = new Event { type = EventType.Layout };
                drawer.OnGUI(position, property, GUIContent.none);
                var contexts = (System.Collections.IDictionary)typeof(LORVIBEXEditor.UI.AutoCompleteGUI).GetField("Contexts", Any).GetValue(null);
                GUI.FocusControl(contexts.Values.Cast<LORVIBEXEditor.UI.AutoCompleteGUI.Context>().Single(c => c.Tag.StartsWith("variable.pathString")).Tag);
                float item = EditorGUIUtility.singleLineHeight + EditorGUIUtility.standardVerticalSpacing;
                var player = options.IndexOf("Player{}/PLAYER");
                Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(EditorGUIUtility.labelWidth + 10, position.y - options.Count * item + (player + 0.5f) * item) };
                drawer.OnGUI(position, property, GUIContent.none);
                Assert.Equal("Sync.Player{}/PLAYER", text.variable.pathString);
            }
            finally
            {
                Event.current = new Event { type = EventType.Layout };
                GUI.FocusControl(null);
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        // Job 5: the two "Create" menu items write their templates under the names the user gives; the scripts compile
        // against the runtime, the editor code and NUnit, as Unity compiles a project's scripts.
        [Fact]
        public void ScriptTemplatesCompile()
        {
            Directory.CreateDirectory(Path.Combine(project, "Assets", "Game"));
            ProjectWindowUtil.TargetFolder = "Assets/Game";
            try
            {
                ProjectWindowUtil.NewFileName = "Shop.cs";
                Menu("Assets/Create/Game Plumbing Framework/ServerObject");
                ProjectWindowUtil.NewFileName = "ShopTest.cs";
                Menu("Assets/Create/Game Plumbing Framework/ServerObject Test");
            }
            finally
            {
                ProjectWindowUtil.NewFileName = null;
                ProjectWindowUtil.TargetFolder = "Assets";
            }
            var scripts = new[] { "Shop.cs", "ShopTest.cs" }.Select(f => Path.Combine(project, "Assets", "Game", f)).ToArray();
            Assert.Contains("public class Shop : ServerObject", File.ReadAllText(scripts[0]));

            var parameters = new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = Path.Combine(project, "Scripts.dll") };
            foreach (var type in new[] { typeof(object), typeof(Syncer), typeof(LORVIBEXSettings), typeof(UnityEngine.Object), typeof(UnityEditor.Editor), typeof(NUnit.Framework.Assert) })
                parameters.ReferencedAssemblies.Add(type.Assembly.Location);
            foreach (var facade in new[] { "netstandard.dll", "System.Runtime.dll" })
                parameters.ReferencedAssemblies.Add(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Facades", facade));
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromFile(parameters, scripts);
            Assert.Empty(result.Errors.Cast<System.CodeDom.Compiler.CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
        }

        // Job 6: "SelectChildVB Transition" creates a controller whose bool parameter switches between two states with
        // a clip each (the names are hidden strings; their tokens stand in).
        [Fact]
        public void SelectChildTransitionBuildsTheController()
        {
            Menu("Assets/Create/Game Plumbing Framework/SelectChildVB Transition");
            EditorApplication.update?.Invoke(); // the next editor frame sets the imported controller up
            var controller = AssetDatabase.GetAllAssetPaths().Select(AssetDatabase.LoadAssetAtPath<UnityEditor.Animations.AnimatorController>).Single(c => c != null);
            var parameter = controller.parameters.Single();
            Assert.Equal(AnimatorControllerParameterType.Bool, parameter.type);
            Assert.Equal(2, controller.modelStates.Count);
            Assert.Equal(new[] { false, true }, controller.modelTransitions.Select(t => t.conditions.Single(c => c.Key == parameter.name).Value));
            Assert.Equal(controller.modelStates.Select(s => s.name), controller.modelTransitions.Select(t => t.from));
            Assert.Equal(2, Directory.GetFiles(project, "*", SearchOption.AllDirectories).Count(f => File.ReadAllText(f).Contains("\"UnityEngine.AnimationClip\"")));
        }

        // Job 7: "Trace Diagram Tool" opens the tool's page in the browser.
        [Fact]
        public void TraceDiagramOpensItsPage()
        {
            int before = Application.openedURLs.Count;
            Menu("LORVIBEX/Trace Diagram Tool");
            Assert.StartsWith("https://", Application.openedURLs.Skip(before).Single());
        }

        // Job 7: scripts are mapped by name between two projects; the saved map of the first, read back, rewrites the
        // script references of the second's YAML assets; references to unknown scripts stay.
        [Fact]
        public void TransferScriptsRewritesReferencesBetweenProjects()
        {
            const string fromGuid = "0123456789abcdef0123456789abcdef", toGuid = "fedcba9876543210fedcba9876543210", other = "00000000000000000000000000000001";
            File.WriteAllText(Path.Combine(project, "Assets", "Mover.cs"), "public class Mover : UnityEngine.MonoBehaviour {}\n");
            File.WriteAllText(Path.Combine(project, "Assets", "Mover.cs.meta"), "fileFormatVersion: 2\nguid: " + fromGuid + "\n");
            AssetDatabase.Refresh();
            var map = Path.Combine(project, "from.xml");
            TransferScripts.SaveTransferInfoFile(map, TransferScripts.GatherAssetTransferInfo());

            var second = Path.Combine(project, "second");
            Directory.CreateDirectory(Path.Combine(second, "Assets", "Game"));
            File.Copy(Path.Combine(project, "Assets", "Mover.cs"), Path.Combine(second, "Assets", "Game", "Mover.cs"));
            File.WriteAllText(Path.Combine(second, "Assets", "Game", "Mover.cs.meta"), "fileFormatVersion: 2\nguid: " + toGuid + "\n");
            var prefab = Path.Combine(second, "Assets", "Game", "Hero.prefab");
            File.WriteAllText(prefab, $"  m_Script: {{fileID: 11500000, guid: {fromGuid}, type: 3}}\n  m_Other: {{fileID: 5, guid: {other}, type: 2}}\n");
            Application.dataPath = Path.Combine(second, "Assets");
            AssetDatabase.Refresh();
            TransferScripts.ConvertFile(prefab, TransferScripts.ReadTransferInfoFile(map), TransferScripts.GatherAssetTransferInfo());

            Assert.Equal(new[] { $"  m_Script: {{fileID: 11500000, guid: {toGuid}, type: 3}}", $"  m_Other: {{fileID: 5, guid: {other}, type: 2}}" }, File.ReadAllLines(prefab));
        }
    }
}
