/*
 * Draws the LORVIBEX page in Unity's Project Settings and persists two kinds of state.
 * Project-level fields go through a SerializedObject on the project settings asset. Per-user
 * settings are edited on a copy and written to disk only when the copy differs from the stored
 * value. Tool paths are written straight into ToolPaths. A change to the server objects folder
 * only sets a pending flag. The rebuild runs later, when that text field loses focus, Return or a
 * mouse event arrives, the focused window changes, or the page is deactivated, so typing a path
 * does not trigger a rebuild for every keystroke.
 */
using System.Collections.Generic;
using System.IO;
using LORVIBEXEditor.AwsTypes;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEXEditor.Build;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

namespace LORVIBEXEditor.Settings
{
    internal class NamedValue
    {
        public string name;
        public string value;
    }

    internal class LORVIBEXSettingsProvider : SettingsProvider
    {
        /// <summary>
        /// Set when the server objects folder has changed and the core library has not been rebuilt
        /// since; cleared only by RunPendingServerObjectsBuild.
        /// </summary>
        bool serverObjectsBuildPending;
        /// <summary>
        /// Instance ID of the editor window that had focus at the previous OnInspectorUpdate, or -1
        /// when none had focus; it starts at 0.
        /// </summary>
        int lastFocusedWindow;
        bool envVarsFoldout = true;

        public LORVIBEXSettingsProvider(string path, SettingsScope scope = SettingsScope.User)
            : base(path, scope)
        {
        }

        public override void OnActivate(string searchContext, VisualElement rootElement)
        {
        }

        /// <summary>
        /// IMGUI calls this on every layout, repaint and input event, so all copies and lookups
        /// below are rebuilt each time.
        /// </summary>
        public override void OnGUI(string searchContext)
        {
            // Project-level fields are edited through a SerializedObject so changes go through
            // Unity's undo and dirty tracking; they are written back by ApplyModifiedProperties
            // further down.
            var serializedSettings = new SerializedObject(LORVIBEXSettings.projectSettings);
            serializedSettings.Update();

            var serverObjectsFolderProperty = serializedSettings.FindProperty(nameof(LORVIBEXProjectSettings.serverObjectsFolder));
            var loginEnabledProperty = serializedSettings.FindProperty(nameof(LORVIBEXProjectSettings.loginEnabled));
            var cppiEnabledProperty = serializedSettings.FindProperty(nameof(LORVIBEXProjectSettings.cppiEnabled));
            var traceFileNameProperty = serializedSettings.FindProperty(nameof(LORVIBEXProjectSettings.traceFileName));
            var dontDestroyOnLoadProperty = serializedSettings.FindProperty(nameof(LORVIBEXProjectSettings.dontDestroyOnLoad));

            // userSettingsCopy is a frozen snapshot that supplies every displayed value.
            // newUserSettings collects the edits. Because both are JSON round-trip copies of the
            // same data, their serialized forms match until a control returns a different value.
            var userSettingsCopy = LORVIBEXSettings.userSettings.Copy();

            var newUserSettings = userSettingsCopy.Copy();

            // This is drawn before anything else so the folder field sits at the top. Its change
            // result is acted on only at the end, after the other settings are saved.
            var folderChanged = ServerObjectFolderField(serverObjectsFolderProperty);

            GUILayout.Label(Strings.empty);
            GUILayout.Label("Deploy environment", EditorStyles.boldLabel);

            EditorGUILayout.BeginHorizontal();
            GUILayout.Label("Backend type", GUILayout.Width(50));
            // The popup reads the snapshot and writes into the edit copy. The branch below tests
            // the new value, so switching backend shows the new section in the same frame.
            newUserSettings.deployEnv.backendType = (DeployEnvSettings.BACKEND_TYPE)EditorGUILayout.EnumPopup(userSettingsCopy.deployEnv.backendType);
            EditorGUILayout.EndHorizontal();

            if (newUserSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE)
            {
                // Identifiers are gathered from the stack settings dictionary keys' values, in
                // enumeration order, to build the stack popup and to decide whether the stack
                // buttons appear.
                var stackIdentifiers = new List<StackIdentifier>();

                foreach (var stackSetting in newUserSettings.serverSettings.stackSettings)
                {
                    stackIdentifiers.Add(stackSetting.Value.identifier);
                }

                if (GUILayout.Button("Manage stack settings", GUILayout.Width(125)))
                {
                    LorvibexServerSettingsWindow.ShowWindow();
                }

                if (stackIdentifiers.Count == 0)
                {
                    GUILayout.Label("Please open AWS Stack settings and add a setting.");
                }
                else
                {
                    EditorGUILayout.BeginHorizontal();

                    // The popup can return null when the stored selection is not in the list and
                    // nothing is picked. In that case selectedStack keeps its previous value.
                    var selectedStackIdentifier = SelectStackIdentifier(stackIdentifiers, userSettingsCopy.serverSettings.selectedStack);
                    if (selectedStackIdentifier != null)
                    {
                        newUserSettings.serverSettings.selectedStack = selectedStackIdentifier;
                        // The dictionary lookup is guarded because the selected identifier comes
                        // from the same entries, but the dictionary's own key equality decides the
                        // match.
                        if (newUserSettings.serverSettings.stackSettings.ContainsKey(selectedStackIdentifier))
                        {
                            var stackSetting = newUserSettings.serverSettings.stackSettings[selectedStackIdentifier];
                            // Passes the stack's Active flag and its Versions to draw a status
                            // icon beside the popup.
                            LorvibexServerStackTag(stackSetting.Active, stackSetting.Versions);
                        }
                    }

                    EditorGUILayout.EndHorizontal();
                }

                // While a refresh of the selected stack is in progress, the tools row shows a
                // notice.
                var refreshingStack = LorvibexServerStacksManager.RefreshingStacks.Contains(newUserSettings.serverSettings.selectedStack);
                // The function returns at most one pick per frame. Update opens the deploy window
                // targeted at the selected stack. Get info asks the stacks manager to refresh that
                // stack.
                var pickedOption = LorvibexServerTools(stackIdentifiers, refreshingStack);
                if (pickedOption == PickedOption.UpdateServer)
                {
                    LorvibexServerDeployWindow.SetStack(newUserSettings.serverSettings.selectedStack);
                    LorvibexServerDeployWindow.ShowWindow();
                }
                else if (pickedOption == PickedOption.RefreshDescription)
                {
                    LorvibexServerStacksManager.RefreshStack(newUserSettings.serverSettings.selectedStack, true, true, true);
                }
            }
            else if (newUserSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL)
            {
                newUserSettings.deployEnv.CustomURI = EditorGUILayout.TextField("Server URI", userSettingsCopy.deployEnv.CustomURI);
            }
            else if(newUserSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER)
            {
                // Local server fields copy from the snapshot into the edit copy one by one. This
                // way only the active backend's section is touched, while the other sections keep
                // their stored values.
                newUserSettings.localServerSettings.UseRedis = EditorGUILayout.Toggle("Use Redis", userSettingsCopy.localServerSettings.UseRedis);
                newUserSettings.localServerSettings.Count = EditorGUILayout.IntField("Number of Nodes", userSettingsCopy.localServerSettings.Count);
                newUserSettings.localServerSettings.Seeds = EditorGUILayout.IntField("Number of Seeds", userSettingsCopy.localServerSettings.Seeds);
                newUserSettings.localServerSettings.BaseLorvibexPort = EditorGUILayout.IntField("Starting LorvibexNode port", userSettingsCopy.localServerSettings.BaseLorvibexPort);
                newUserSettings.localServerSettings.BaseAkkaClusterPort = EditorGUILayout.IntField("Starting Seed address", userSettingsCopy.localServerSettings.BaseAkkaClusterPort);
                // BeginToggleGroup returns the toggle state and disables the journal size and
                // passivation fields while Adverse Conditions is off. The matching EndToggleGroup
                // must run even so, to keep the layout balanced.
                newUserSettings.localServerSettings.AdverseConditions = EditorGUILayout.BeginToggleGroup("Adverse Conditions", userSettingsCopy.localServerSettings.AdverseConditions);
                newUserSettings.localServerSettings.MaxJournalSize = EditorGUILayout.IntField("Max Journal In Memory Size", userSettingsCopy.localServerSettings.MaxJournalSize);
                newUserSettings.localServerSettings.PassivateTimeout = EditorGUILayout.IntField("Passivation Timeout (ms)", userSettingsCopy.localServerSettings.PassivateTimeout);
                EditorGUILayout.EndToggleGroup();
            }
            else if (newUserSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.LOCAL_DOCKER)
            {
                // The Docker section mirrors the local server one but stores into a separate
                // LocalServerSettings instance, plus a Kill to Restart option.
                newUserSettings.localDockerSettings.KillToRestart = EditorGUILayout.Toggle("Kill to Restart", userSettingsCopy.localDockerSettings.KillToRestart);
                newUserSettings.localDockerSettings.Count = EditorGUILayout.IntField("Number of Nodes", userSettingsCopy.localDockerSettings.Count);
                newUserSettings.localDockerSettings.Seeds = EditorGUILayout.IntField("Number of Seeds", userSettingsCopy.localDockerSettings.Seeds);
                newUserSettings.localDockerSettings.BaseLorvibexPort = EditorGUILayout.IntField("Starting LorvibexNode port", userSettingsCopy.localDockerSettings.BaseLorvibexPort);
                newUserSettings.localDockerSettings.BaseAkkaClusterPort = EditorGUILayout.IntField("Starting Seed address", userSettingsCopy.localDockerSettings.BaseAkkaClusterPort);
                newUserSettings.localDockerSettings.AdverseConditions = EditorGUILayout.BeginToggleGroup("Adverse Conditions", userSettingsCopy.localDockerSettings.AdverseConditions);
                newUserSettings.localDockerSettings.MaxJournalSize = EditorGUILayout.IntField("Max Journal In Memory Size", userSettingsCopy.localDockerSettings.MaxJournalSize);
                newUserSettings.localDockerSettings.PassivateTimeout = EditorGUILayout.IntField("Passivation Timeout (ms)", userSettingsCopy.localDockerSettings.PassivateTimeout);
                EditorGUILayout.EndToggleGroup();
            }

            //
            // Custom configuration environment variables
            //
            GUILayout.Label(Strings.empty);
            // The foldout state lives only in this provider instance, so it resets to open
            // whenever the provider is recreated.
            envVarsFoldout = EditorGUILayout.Foldout(envVarsFoldout, "Custom runtime configuration variables", EditorStyles.foldoutHeader);
            if (envVarsFoldout)
            {
                var minusTooltip = Strings.envVarRemoveTooltip;
                var minusContent = EditorGUIUtility.IconContent(Strings.minusTexture, minusTooltip);
                minusContent.tooltip = minusTooltip;
                // Each row rebuilds its tuple from the two text fields, because Tuple is immutable
                // and cannot be edited in place.
                for (int i = 0; i < newUserSettings.envVars.Count; i++)
                {
                    EditorGUILayout.BeginHorizontal();
                    var varName = GUILayout.TextField(newUserSettings.envVars[i].Item1);
                    var varValue = GUILayout.TextField(newUserSettings.envVars[i].Item2);
                    var newTuple = new System.Tuple<string, string>(varName, varValue);
                    newUserSettings.envVars[i] = newTuple;
                    if (GUILayout.Button(minusContent, GUI.skin.button, GUILayout.Width(EditorGUIUtility.singleLineHeight * 1.5f)))
                    {
                        // After RemoveAt, the next entry shifts into index i, so i is decremented
                        // to visit it on the next iteration. EndHorizontal still runs for the
                        // removed row, so the layout stays balanced.
                        newUserSettings.envVars.RemoveAt(i);
                        i--;
                    }
                    EditorGUILayout.EndHorizontal();
                }

                var addTooltip = Strings.envVarCreateTooltip;
                var addContent = EditorGUIUtility.IconContent(Strings.plusTexture, addTooltip);
                addContent.tooltip = addTooltip;
                if (GUILayout.Button(addContent, GUI.skin.button, GUILayout.Width(EditorGUIUtility.singleLineHeight * 1.5f)))
                {
                    // A new row starts with Strings.empty for both name and value. It is saved
                    // immediately, because the list change makes the copies differ.
                    newUserSettings.envVars.Add(new System.Tuple<string, string>(Strings.empty, Strings.empty));
                }
            }

            GUILayout.Label(Strings.empty);
            GUILayout.Label("Debugging options", EditorStyles.boldLabel);

            newUserSettings.debugSettings.saveProgress = EditorGUILayout.Toggle("Save progress", userSettingsCopy.debugSettings.saveProgress);
            newUserSettings.debugSettings.newAccount = EditorGUILayout.Toggle("New Account", userSettingsCopy.debugSettings.newAccount);
            newUserSettings.debugSettings.accountName = EditorGUILayout.TextField("Account Name", userSettingsCopy.debugSettings.accountName);

            GUILayout.Label(Strings.empty);
            GUILayout.Label("Logging", EditorStyles.boldLabel);

            newUserSettings.debugSettings.syncedentities_debug_level = (LORVIBEXSettings.DEBUG_OPTIONS)EditorGUILayout.EnumPopup("Debug Level (sync'ed entities)", userSettingsCopy.debugSettings.syncedentities_debug_level);
            newUserSettings.debugSettings.recordTraces = EditorGUILayout.Toggle("Record execution traces", userSettingsCopy.debugSettings.recordTraces);

            GUILayout.Label(Strings.empty);
            GUILayout.Label("Authentication", EditorStyles.boldLabel);

            // These four toggles write directly into the serialized project asset rather than into
            // user settings. They take effect at ApplyModifiedProperties.
            loginEnabledProperty.boolValue = EditorGUILayout.Toggle("Login", loginEnabledProperty.boolValue);
            cppiEnabledProperty.boolValue = EditorGUILayout.Toggle(Strings.cppiInFirstLogin, cppiEnabledProperty.boolValue);
            traceFileNameProperty.boolValue = EditorGUILayout.Toggle("Trace file", traceFileNameProperty.boolValue);
            dontDestroyOnLoadProperty.boolValue = EditorGUILayout.Toggle(Strings.dontDestroyOnLoad, dontDestroyOnLoadProperty.boolValue);

            GUILayout.Label(Strings.empty);
            GUILayout.Label("Paths", EditorStyles.boldLabel);

            // The fields show only explicitly saved paths, empty when none is saved. Setting an
            // empty or blank value clears the preference, so ToolPaths falls back to its platform
            // default.
            var newAwsPath = EditorGUILayout.TextField("AWS CLI path", ToolPaths.GetSavedAwsPath());
            var newDotnetPath = EditorGUILayout.TextField("Dotnet CLI path", ToolPaths.GetSavedDotnetPath());
            ToolPaths.SetAwsPath(newAwsPath);
            ToolPaths.SetDotnetPath(newDotnetPath);

            serializedSettings.ApplyModifiedProperties();

            // Equality compares the JSON of both copies, so any edited field triggers a
            // replace-and-write of the whole user settings folder. Unchanged frames write nothing.
            if (!newUserSettings.Equals(userSettingsCopy))
            {
                // apply
                LORVIBEXSettings.userSettings = newUserSettings;
                LORVIBEXUserSettings.WriteUserSettings(LORVIBEXSettings.userSettings);
            }

            // A folder change only arms the build here, so repeated edits collapse into a single
            // pending rebuild.
            if (folderChanged && !serverObjectsBuildPending)
            {
                serverObjectsBuildPending = true;
            }

            if (serverObjectsBuildPending)
            {
                // The build is deferred while the folder text field keeps keyboard focus. It runs
                // once focus moves to another control, Return is pressed, or a mouse event
                // arrives, such as clicking elsewhere.
                if (GUI.GetNameOfFocusedControl() != nameof(LORVIBEXProjectSettings.serverObjectsFolder) || Event.current.keyCode == KeyCode.Return || Event.current.isMouse)
                {
                    RunPendingServerObjectsBuild();
                }
            }
        }

        /// <summary>
        /// IndexOf relies on StackIdentifier's equality. If the stored selection is missing it
        /// yields -1, and the popup shows no selection. Labels read "name on region", for example
        /// "game on us-east-1". A negative popup result returns null, so callers keep the old
        /// selection.
        /// </summary>
        StackIdentifier SelectStackIdentifier(List<StackIdentifier> stackIdentifiers, StackIdentifier selectedStackIdentifier)
        {
            var selectedIndex = stackIdentifiers.IndexOf(selectedStackIdentifier);

            var stackNames = new List<string>();
            foreach (var stackIdentifier in stackIdentifiers)
            {
                stackNames.Add(stackIdentifier.name + " on " + stackIdentifier.region);
            }

            GUILayout.Label("Stack", GUILayout.Width(50));
            var newStackIndex = EditorGUILayout.Popup(selectedIndex, stackNames.ToArray());
            if (newStackIndex >= 0)
            {
                return stackIdentifiers[newStackIndex];
            }

            return null;
        }

        /// <summary>
        /// Loads the local versions from the configured server objects folder under Assets and
        /// compares only their Library value with the stack's. Three states are shown: a warning
        /// when the stack info was not retrieved (the flag is false), an error icon when Library
        /// differs, and a check icon when it matches.
        /// </summary>
        void LorvibexServerStackTag(bool retrievedVersions, ServerObjectsVersion selectedStackVersion)
        {
            var localVersion = ServerObjectsBuild.LoadVersions(Path.Combine(Application.dataPath, LORVIBEXProjectSettings.Instance.serverObjectsFolder));
            if (!retrievedVersions)
            {
                // Show stack failed to retrieve info
                var tooltip = Strings.failedToGetStackInfo;
                var content = EditorGUIUtility.IconContent(Strings.warningTexture, tooltip);
                content.tooltip = tooltip;
                EditorGUILayout.LabelField(content, GUILayout.Width(EditorGUIUtility.singleLineHeight));
            }
            else if (localVersion.Library != selectedStackVersion.Library)
            {
                var tooltip = Strings.empty;
                // Show that the local ServerObjects differ from the ones in the server
                if (localVersion.Library != selectedStackVersion.Library)
                {
                    tooltip = Strings.localVersionDiffersFromCloudVersion;
                }

                var content = EditorGUIUtility.IconContent(Strings.errorTexture, tooltip);
                content.tooltip = tooltip;
                EditorGUILayout.LabelField(content, GUILayout.Width(EditorGUIUtility.singleLineHeight));
            }
            else
            {
                var tooltip = Strings.localVersionEqualsCloudVersion;
                var content = EditorGUIUtility.IconContent(Strings.checkTexture, tooltip);
                content.tooltip = tooltip;
                EditorGUILayout.LabelField(content, GUILayout.Width(EditorGUIUtility.singleLineHeight));
            }
        }

        /// <summary>
        /// Both buttons are drawn only when at least one stack exists, so an empty stack list can
        /// never produce a pick. The refresh notice is still shown independently.
        /// </summary>
        PickedOption LorvibexServerTools(List<StackIdentifier> stackIdentifiers, bool refreshingStack)
        {
            var pickedOption = PickedOption.NoPick;
            EditorGUILayout.BeginHorizontal();
            if (stackIdentifiers.Count > 0 && GUILayout.Button("Update server", GUILayout.Width(100)))
            {
                pickedOption = PickedOption.UpdateServer;
            }

            if (stackIdentifiers.Count > 0 && GUILayout.Button("Get info", GUILayout.Width(100)))
            {
                pickedOption = PickedOption.RefreshDescription;
            }

            if(refreshingStack)
            {
                GUILayout.Label("Calling to AWS to get stack's info...");
            }

            EditorGUILayout.EndHorizontal();

            return pickedOption;
        }

        /// <summary>
        /// Draws the server objects folder as a picker button plus a text field, writes the result
        /// into the serialized property, and returns true when the stored string changed during
        /// this call. Begin/EndProperty wrap the field so Unity's property context menu and
        /// override display apply to it.
        /// </summary>
        bool ServerObjectFolderField(SerializedProperty sp)
        {
            var serverObjectsFolderGUIContent = new GUIContent(sp.displayName);
            EditorGUI.BeginProperty(
                GUILayoutUtility.GetRect(serverObjectsFolderGUIContent, EditorStyles.textField),
                serverObjectsFolderGUIContent,
                sp);

            var previousFolder = sp.stringValue;
            var relativePath = previousFolder;

            // The stored value is relative to the Assets folder, so it is resolved against
            // Application.dataPath for the folder picker.
            var fullPathServerObjects = Path.Combine(Application.dataPath, relativePath);
            if (GUILayout.Button("Pick Folder", GUILayout.Width(100)))
            {
                // Clearing keyboard focus is needed because a focused IMGUI text field keeps its
                // own edit buffer and would not show the newly picked path.
                GUI.FocusControl(null);

                string folder = fullPathServerObjects;
                // If the stored folder does not exist, the picker opens at Assets instead.
                if (!Directory.Exists(folder))
                {
                    folder = Application.dataPath;
                }

                var pickedFolder = EditorUtility.OpenFolderPanel("Server Objects folder", folder, Strings.empty);
                // A cancelled panel returns an empty string. In that case the current folder is
                // kept and passes through the check below unchanged.
                if (!string.IsNullOrEmpty(pickedFolder))
                {
                    fullPathServerObjects = pickedFolder;
                }

                // The trailing separator makes the prefix check accept only folders strictly
                // inside Assets. For example, with dataPath "/proj/Assets",
                // "/proj/Assets/Server/Objects" becomes "Server/Objects", while "/proj/Assets"
                // itself or "/proj/AssetsOld" is rejected, and the old relative path is kept.
                var appRoot = Path.GetFullPath(Application.dataPath) + Path.DirectorySeparatorChar;
                var folderFullPath = Path.GetFullPath(fullPathServerObjects);

                if (!folderFullPath.StartsWith(appRoot))
                {
                    Debug.LogError("Selected folder must be within Assests!");
                }
                else
                {
                    relativePath = folderFullPath.Substring(appRoot.Length, folderFullPath.Length - appRoot.Length);
                    // Separators are normalized from Strings.backslash to Strings.slash so the
                    // stored path is the same on every platform.
                    relativePath = relativePath.Replace(Strings.backslash, Strings.slash);
                }
            }

            // The control name is what OnGUI checks with GetNameOfFocusedControl to hold back the
            // rebuild while this field is being typed in.
            GUI.SetNextControlName(nameof(LORVIBEXProjectSettings.serverObjectsFolder));
            relativePath = EditorGUILayout.TextField("Server Objects folder", relativePath);
            sp.stringValue = relativePath;

            EditorGUI.EndProperty();

            return sp.stringValue != previousFolder;
        }

        /// <summary>
        /// Leaving the settings page flushes any pending rebuild, so a folder edit is never left
        /// unbuilt when the page closes.
        /// </summary>
        public override void OnDeactivate()
        {
            RunPendingServerObjectsBuild();
        }
        
        /// <summary>
        /// Polled by the editor; a change in the focused window, including focus moving to no
        /// window (-1), counts as leaving the folder field, so it flushes the pending build.
        /// </summary>
        public override void OnInspectorUpdate()
        {
            var instanceId = -1;
            if (EditorWindow.focusedWindow != null)
            {
                instanceId = EditorWindow.focusedWindow.GetInstanceID();
            }

            if(instanceId != lastFocusedWindow)
            {
                RunPendingServerObjectsBuild();
            }

            lastFocusedWindow = instanceId;
        }

        /// <summary>
        /// This is the single place that builds the core library and clears the flag. Every trigger
        /// above calls it, and it does nothing when no change is pending.
        /// </summary>
        void RunPendingServerObjectsBuild()
        {
            if (serverObjectsBuildPending)
            {
                ServerObjectsBuild.BuildServerObjectsCoreLib();
                serverObjectsBuildPending = false;
            }
        }

        /// <summary>
        /// The attribute lets Unity discover this factory and register the page at the same path
        /// the inspector button and menu item open. Search keywords are taken from the GUIContent
        /// fields declared in Styles.
        /// </summary>
        [SettingsProvider]
        public static SettingsProvider CreateSimpleUISettingsProvider()
        {
            return new LORVIBEXSettingsProvider("Project/LORVIBEXProjectSettings", SettingsScope.Project)
            {
                keywords = GetSearchKeywordsFromGUIContentProperties<Styles>()
            };
        }

        class Styles
        {
            public static GUIContent cppiInFirstLogin = new GUIContent(Strings.cppiInFirstLogin);
            public static GUIContent dontDestroyOnLoad = new GUIContent(Strings.dontDestroyOnLoad);
        }

        /// <summary>
        /// The result of the stack tools row: NoPick when no button was clicked this frame.
        /// </summary>
        public enum PickedOption
        {
            NoPick = 0,
            RefreshDescription = 1,
            UpdateServer = 2,
        }
    }
}
