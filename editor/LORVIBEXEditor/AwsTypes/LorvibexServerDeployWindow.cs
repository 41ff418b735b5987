/*
 * Draws a Unity editor window that edits one server stack's settings and starts its deployment.
 * Static fields hold the selected stack identifier and a working copy of its settings. SetStack
 * fills that copy from the user's saved settings, and ResetToDefaultSettings gives a fresh set
 * when no stack is chosen. Each OnGUI pass reads and writes the copy through the region, name,
 * DNS, certificate, performance, auth-server and environment-variable controls. It also compares
 * the stack's stored serialization info with the current build, and on a Deploy click it checks
 * the name, fills in the domain and passes the settings to LorvibexServerDeployStack.Deploy. While
 * that runs, an EditorApplication.update handler repaints the window until deploying stops, and
 * the CPU and memory helpers keep both popups on pairs the memoryOptions table allows.
 */
using LORVIBEX;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using LORVIBEX.Upgrading;
using LORVIBEXEditor.Build;
using LORVIBEXEditor.Properties;
using LORVIBEXEditor.Settings;
using LORVIBEXEditor.Tools;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.AwsTypes
{
    /// <summary>
    /// Most state is static, so every instance of this window shares it, and it outlives a closed
    /// window for as long as the static fields keep their values.
    /// </summary>
    public class LorvibexServerDeployWindow : EditorWindow
    {
        // Memory options from https://docs.aws.amazon.com/AmazonECS/latest/userguide/AWS_Fargate.html
        class MemoryVsCpu
        {
            /// <summary>
            /// Memory size of one option and the inclusive range of vCPU counts allowed with it.
            /// The helpers below compare against this range after converting both ends to units of
            /// 1024 per vCPU.
            /// </summary>
            public int Megabytes;
            public float CpuMin, CpuMax;

            public MemoryVsCpu() { }
            public MemoryVsCpu(int m, float cpuMin, float cpuMax)
            {
                Megabytes = m;
                CpuMin = cpuMin;
                CpuMax = cpuMax;
            }
            /// <summary>
            /// Builds the popup label. Sizes of 1024 MB or more are shown in whole gigabytes by
            /// integer division, so 30720 shows as 30 and 512 stays in MB. A single CPU value is
            /// shown alone; a range goes through CPU_RANGE_FORMAT.
            /// </summary>
            public override string ToString()
            {
                string mem = Megabytes.ToString() + LORVIBEXStrings.END_MB;
                if (Megabytes >= 1024)
                {
                    mem = (Megabytes / 1024).ToString() + LORVIBEXStrings.END_GB;
                }
                string cpu = (CpuMin == CpuMax) ? CpuMin.ToString() : string.Format(LORVIBEXStrings.CPU_RANGE_FORMAT, CpuMin, CpuMax);
                return mem + LORVIBEXStrings.MAP_ARROW + cpu + LORVIBEXStrings.VCPU;
            }
        }
        /// <summary>
        /// Ordered by ascending Megabytes, and an entry's index is its memory popup choice.
        /// MemoryMBsToChoice relies on this order to find the first option at least as large as a
        /// stored value.
        /// </summary>
        private static MemoryVsCpu[] memoryOptions = new MemoryVsCpu[]
        {
            new MemoryVsCpu(512, 0.25f, 0.25f),
            new MemoryVsCpu(1024, 0.25f, 0.5f),
            new MemoryVsCpu(2048, 0.25f, 1),
            new MemoryVsCpu(4096, 0.5f, 2),
            new MemoryVsCpu(5120, 1, 2),
            new MemoryVsCpu(6144, 1, 2),
            new MemoryVsCpu(7168, 1, 2),
            new MemoryVsCpu(8192, 1, 4),
            new MemoryVsCpu(16384, 2, 4),
            new MemoryVsCpu(30720, 4, 4)
        };

        /// <summary>
        /// Ascending vCPU counts, and an entry's index is its CPU popup choice. At 1024 units per
        /// vCPU, 0.25 is 256 units and 4 is 4096.
        /// </summary>
        private static float[] cpuOptions = new float[] { 0.25f, 0.5f, 1, 2, 4 };

        Vector2 scrollPos;
        private static bool isAdvanced = false;
        /// <summary>
        /// null means a new stack is being entered: OnGUI then shows editable region and name
        /// fields instead of labels.
        /// </summary>
        private static StackIdentifier selectedStack = null;
        /// <summary>
        /// Working settings edited in place by OnGUI. SetStack replaces them with the result of
        /// Copy() on the saved entry; ResetToDefaultSettings and the New button replace them with
        /// fresh settings.
        /// </summary>
        private static LorvibexServerStackSettings stackSettings = new LorvibexServerStackSettings();
        /// <summary>
        /// Open state of the auth-server foldout. SetStack opens it when the stored allowed list
        /// has a different count than the available list. While it is open, OnGUI rebuilds the
        /// allowed list from the toggles on every pass.
        /// </summary>
        private static bool limitAuthServers = false;
        private static bool showEnvironmentVariables = true;
        private static List<string> availableAuthServers = new List<string>();
        /// <summary>
        /// prevIdentifier and prevStorageVersion record what the serialization info was last loaded
        /// for. OnGUI reloads only when either of them changes.
        /// </summary>
        private StackIdentifier prevIdentifier;
        private string prevStorageVersion = string.Empty;
        private SoSerializationInfo currentSoSerialization = new SoSerializationInfo();
        /// <summary>
        /// Name of the domain picked in the DNS popup. It keys the certificate scans and becomes
        /// the end of stackSettings.Domain on deploy.
        /// </summary>
        private static string domainName = string.Empty;
        /// <summary>
        /// Static, so the wait for the server-objects build starts from the first Update of any
        /// window, and only once while this field stays true.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Cleared by SetStack and right after each Deploy call.
        /// </summary>
        private static bool force = false;    // To force a stack deployment even when version is incompatible

        /// <summary>
        /// Runs once before the type is first used. If DeployWindowSelectedStack holds a valid
        /// identifier, that stack is loaded through SetStack; otherwise the default settings get
        /// every available auth server.
        /// </summary>
        static LorvibexServerDeployWindow()
        {
            // Must run before SetStack, which compares the stack's allowed list against this
            // list's count.
            availableAuthServers = Registry.GetAllAuthServerIds();

            if (DeployWindowSelectedStack.StackId != null && DeployWindowSelectedStack.StackId.isValid)
            {
                LorvibexServerDeployWindow.SetStack(DeployWindowSelectedStack.StackId);
            }
            else
            {
                stackSettings.AuthServerConfigs.allowedAuthServerIds = availableAuthServers;
            }
        }

        /// <summary>
        /// GetWindow opens the window, or focuses one that is already open, and the title is set on
        /// the returned instance.
        /// </summary>
        public static void ShowWindow()
        {
            EditorWindow.GetWindow(typeof(LorvibexServerDeployWindow)).titleContent = new GUIContent(LORVIBEXStrings.DEPLOYMENTS_TITLE);
        }

        /// <summary>
        /// Defaults are filled only when no stack is selected. A stack already chosen by the static
        /// constructor or SetStack keeps its loaded settings when a new window instance is created.
        /// </summary>
        public LorvibexServerDeployWindow()
        {
            if (selectedStack == null || selectedStack.Empty)
            {
                ResetToDefaultSettings();
            }
        }

        /// <summary>
        /// Stores an empty identifier in DeployWindowSelectedStack when the window closes. The
        /// static fields of this class keep their values.
        /// </summary>
        private void OnDestroy()
        {
            DeployWindowSelectedStack.SetStack(new StackIdentifier());
        }

        /// <summary>
        /// Fresh settings allow every available auth server, clear storage on deploy and send
        /// exceptions to the client.
        /// </summary>
        private static void ResetToDefaultSettings()
        {
            stackSettings = new LorvibexServerStackSettings();
            stackSettings.AuthServerConfigs.allowedAuthServerIds = availableAuthServers;
            stackSettings.ClearStorageOnDeploy = true;
            stackSettings.SendExceptionsToClient = true;
        }

        /// <summary>
        /// Resets the foldout and force flags first. When the saved settings contain the
        /// identifier, the working settings become a copy of that entry, and the auth-server
        /// foldout opens if the copy allows a different number of servers, for example 2 of 3. A
        /// null identifier with a stack already selected resets to defaults. A non-null identifier
        /// with no saved entry keeps the current working settings. The selection is then mirrored
        /// to DeployWindowSelectedStack.
        /// </summary>
        public static void SetStack(StackIdentifier identifier)
        {
            limitAuthServers = false;
            force = false;

            // Checking for null first keeps a null key out of the saved-settings lookup.
            if (identifier != null && LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(identifier))
            {
                stackSettings = LORVIBEXSettings.userSettings.serverSettings.stackSettings[identifier].Copy();
                if (stackSettings.AuthServerConfigs.allowedAuthServerIds.Count != availableAuthServers.Count)
                {
                    limitAuthServers = true;
                }
            }
            else if(selectedStack != null)
            {
                if (identifier == null)
                {
                    ResetToDefaultSettings();
                }
            }
            selectedStack = identifier;
            // The environment-variable foldout opens only when the loaded settings hold at least
            // one variable.
            showEnvironmentVariables = stackSettings.SoEnv.Count != 0;

            DeployWindowSelectedStack.SetStack(selectedStack);
        }

        /// <summary>
        /// The static flag makes every later Update call, from this window or another, skip
        /// starting the wait again.
        /// </summary>
        void Update()
        {
            if(!initialized)
            {
                initialized = true;
                RefreshWhenSoSerializationCompletes();
            }
        }

        /// <summary>
        /// Runs on each layout, repaint and input event. Every control both shows and writes
        /// stackSettings, so edits land in the working copy at once. A Deploy click is acted on
        /// only after the scroll view and vertical group are closed.
        /// </summary>
        void OnGUI()
        {
            EditorGUILayout.BeginVertical();
            scrollPos = EditorGUILayout.BeginScrollView(scrollPos);
            EditorGUILayout.BeginHorizontal(GUILayout.MaxWidth(this.position.width));
            GUILayout.Label(LORVIBEXStrings.DEPLOYMENTS_TITLE, EditorStyles.boldLabel);
            // Clearing the selection makes region and name editable again, and the settings start
            // over from defaults.
            if (GUILayout.Button(LORVIBEXStrings.SELECTED_SERVER_NEW, GUILayout.Width(130)))
            {
                selectedStack = null;
                ResetToDefaultSettings();
            }
            if (GUILayout.Button(LORVIBEXStrings.SETTINGS_TITLE, GUILayout.Width(100)))
            {
                LorvibexServerSettingsWindow.ShowWindow();
            }
            EditorGUILayout.EndHorizontal();
            if (selectedStack != null)
            {
                EditorGUILayout.LabelField(LORVIBEXStrings.SELECTED_SERVER_REGION + selectedStack.region, GUILayout.MinWidth(300));
                EditorGUILayout.LabelField(LORVIBEXStrings.SELECTED_SERVER_NAME + selectedStack.name, GUILayout.MinWidth(300));
            }
            else
            {
                // IndexOf gives -1 when the stored region is not in the list, as with a new
                // stack's empty region. The popup then shows no selection, and the check below
                // keeps -1 from indexing the list.
                List<string> regionsList = new List<string>(AWSConfigs.REGION_LIST);
                int regionChoice = regionsList.IndexOf(stackSettings.identifier.region);
                int newRegionChoice = EditorGUILayout.Popup(LORVIBEXStrings.SELECTED_SERVER_REGION, regionChoice, regionsList.ToArray());
                if (newRegionChoice >= 0)
                {
                    stackSettings.identifier.region = regionsList[newRegionChoice];
                }
                stackSettings.identifier.name = EditorGUILayout.TextField(LORVIBEXStrings.SELECTED_SERVER_NAME, stackSettings.identifier.name, GUILayout.MinWidth(300));
            }
            stackSettings.UseDNS = EditorGUILayout.Toggle(LORVIBEXStrings.USE_CUSTOM_DNS, stackSettings.UseDNS);
            // Domain and certificate controls are greyed out while custom DNS is off. GUI.enabled
            // is set back to true after the certificate controls.
            GUI.enabled = stackSettings.UseDNS;
            Texture2D refreshIcon = EditorGUIUtility.FindTexture(LORVIBEXStrings.REFRESH_ICON);
            // Until LorvibexServerDomains reports its domains ready, only a status label is shown.
            if (LorvibexServerDomains.DomainsReady)
            {
                EditorGUILayout.BeginHorizontal();
                // Falls back to index 0, and the popup's result is written back on every pass. So
                // while at least one domain exists, a stack whose HostedZoneId matches none of
                // them is set to the first domain's ID.
                int domainChoice = 0;
                List<string> domainNames = new List<string>();
                for (int i = 0; i < LorvibexServerDomains.Domains.Count; i++)
                {
                    HostedZoneInfo domain = LorvibexServerDomains.Domains[i];
                    domainNames.Add(domain.Name);
                    // Zone IDs are compared with the prefix removed, so a fetched ID and a saved
                    // ID can match even when only one carries the prefix.
                    if (IsHostedZoneIDEqual(stackSettings.HostedZoneId, domain.Id))
                    {
                        domainChoice = i;
                    }
                }
                int newDomainChoice = EditorGUILayout.Popup(LORVIBEXStrings.CUSTOM_DNS_DOMAIN, domainChoice, domainNames.ToArray());
                if(domainNames.Count > 0 && newDomainChoice > -1)
                {
                    stackSettings.HostedZoneId = LorvibexServerDomains.Domains[newDomainChoice].Id;
                    // domainName changes only here, and only while the domain list is ready and
                    // not empty.
                    domainName = domainNames[newDomainChoice];
                }
                if (GUILayout.Button(refreshIcon, GUILayout.Width(45)))
                {
                    LorvibexServerDomains.RefreshDomains();
                }
                EditorGUILayout.EndHorizontal();
            }
            else
            {
                EditorGUILayout.LabelField(LORVIBEXStrings.CUSTOM_DNS_DOMAIN_FETCH);
            }

            // A scan starts only when the domain or region differs from the last scanned pair held
            // by LorvibexServerDomains, not on every pass. This check runs whether or not custom
            // DNS is on.
            if (domainName != LorvibexServerDomains.LastCertDomainScan || stackSettings.identifier.region != LorvibexServerDomains.LastCertRegionScan)
            {
                LorvibexServerDomains.RefreshCert(domainName, stackSettings.identifier.region);
            }

            // The stack name is shown as the subdomain while none is stored. The field writes back
            // only when its text differs from what was shown, so an untouched field leaves
            // Subdomain empty and it keeps following the name.
            string subdomainToShow = stackSettings.identifier.name;
            if (!string.IsNullOrWhiteSpace(stackSettings.Subdomain))
            {
                subdomainToShow = stackSettings.Subdomain;
            }
            string newSubdomain = EditorGUILayout.TextField(LORVIBEXStrings.CUSTOM_DNS_SUBDOMAIN, subdomainToShow, GUILayout.MinWidth(300));
            if(newSubdomain != subdomainToShow)
            {
                stackSettings.Subdomain = newSubdomain;
            }

            if (LorvibexServerDomains.CertsReady)
            {
                EditorGUILayout.BeginHorizontal();
                // Like the domain popup, this falls back to the first certificate, and the popup
                // result is written back on every pass while any certificate exists.
                int certChoice = 0;
                List<string> certNames = new List<string>();
                for (int i = 0; i < LorvibexServerDomains.Certs.Count; i++)
                {
                    CertificateSummaryListInfo certInfo = LorvibexServerDomains.Certs[i];
                    certNames.Add(certInfo.DomainName);
                    // Certificates are matched by exact ARN string comparison.
                    if(stackSettings.Cert == certInfo.CertificateArn)
                    {
                        certChoice = i;
                    }
                }
                int newCertChoice = EditorGUILayout.Popup(LORVIBEXStrings.CUSTOM_DNS_DOMAIN_CERTIFICATE, certChoice, certNames.ToArray());
                if (certNames.Count > 0 && newCertChoice > -1)
                {
                    stackSettings.Cert = LorvibexServerDomains.Certs[newCertChoice].CertificateArn;
                }
                if (GUILayout.Button(refreshIcon, GUILayout.Width(45)))
                {
                    // Rescans certificates for the same domain and region on request.
                    LorvibexServerDomains.RefreshCert(domainName, stackSettings.identifier.region);
                }
                EditorGUILayout.EndHorizontal();
            }
            else
            {
                EditorGUILayout.LabelField(LORVIBEXStrings.CUSTOM_DNS_DOMAIN_NEEDS_CERT);
            }
            GUI.enabled = true;
            isAdvanced = EditorGUILayout.Foldout(isAdvanced, LORVIBEXStrings.DEPLOYMENTS_ADVANCED);
            if (isAdvanced)
            {
                // The stackSettings argument is the same object as the static field.
                DrawPerformanceChoices(stackSettings);
                stackSettings.clearable = EditorGUILayout.Toggle(LORVIBEXStrings.SERVER_CLEARABLE, stackSettings.clearable);
                stackSettings.EnableREST = EditorGUILayout.Toggle(LORVIBEXStrings.SERVER_ENABLE_REST, stackSettings.EnableREST);
                stackSettings.EnableQuic = EditorGUILayout.Toggle(LORVIBEXStrings.SERVER_ENABLE_QUIC, stackSettings.EnableQuic);
                // A toggle group with nothing inside serves as a checkbox, so EndToggleGroup
                // follows right away.
                stackSettings.ClearStorageOnDeploy = EditorGUILayout.BeginToggleGroup(LORVIBEXStrings.SERVER_CLEAR_STORAGE, stackSettings.ClearStorageOnDeploy);
                EditorGUILayout.EndToggleGroup();
                stackSettings.SendExceptionsToClient = EditorGUILayout.BeginToggleGroup(LORVIBEXStrings.SERVER_SEND_EXCEPTIONS_TO_CLIENT, stackSettings.SendExceptionsToClient);
                EditorGUILayout.EndToggleGroup();
                // Both list entries come from the enum's own ToString, so the TryParse below with
                // ignoreCase false parses them back exactly.
                List<string> logLevels = new List<string>();
                logLevels.Add(LogLevel.NORMAL.ToString());
                logLevels.Add(LogLevel.DEBUG.ToString());
                int logLevelChoice = logLevels.IndexOf(stackSettings.ServerLogLevel.ToString());
                int newLogLevelChoice = EditorGUILayout.Popup(LORVIBEXStrings.DEPLOYMENT_LOG_LEVEL, logLevelChoice, logLevels.ToArray());
                // Only NORMAL and DEBUG are offered. Any other stored level gives -1 and is replaced
                // with NORMAL.
                if (newLogLevelChoice < 0)
                {
                    newLogLevelChoice = 0;
                }
                Enum.TryParse(logLevels[newLogLevelChoice], false, out stackSettings.ServerLogLevel);
            }

            // Each pass replaces the allowed list with a new list built from the toggles, in
            // availableAuthServers order. IDs that are stored but no longer available are dropped
            // while the foldout is open. With the foldout closed, the stored list stays as it is.
            limitAuthServers = EditorGUILayout.Foldout(limitAuthServers, LORVIBEXStrings.LIMIT_AUTH_SERVERS);
            if (limitAuthServers)
            {
                bool[] allowedAuthServers = new bool[availableAuthServers.Count];
                List<string> updatedAllAuthServerList = new List<string>();

                for (int i = 0; i < allowedAuthServers.Length; ++i)
                {
                    allowedAuthServers[i] = EditorGUILayout.Toggle(availableAuthServers[i], stackSettings.AuthServerConfigs.allowedAuthServerIds.Contains(availableAuthServers[i]));
                    if (allowedAuthServers[i])
                    {
                        updatedAllAuthServerList.Add(availableAuthServers[i]);
                    }
                }

                stackSettings.AuthServerConfigs.allowedAuthServerIds = updatedAllAuthServerList;
            }

            showEnvironmentVariables = EditorGUILayout.Foldout(showEnvironmentVariables, LORVIBEXStrings.SERVER_ENV_VARIABLES);
            if (showEnvironmentVariables)
            {
                string removeTooltip = LORVIBEXStrings.SERVER_ENV_REMOVE_ROW;
                GUIContent removeIcon = EditorGUIUtility.IconContent(LORVIBEXStrings.SERVER_ENV_REMOVE_ICON, removeTooltip);
                removeIcon.tooltip = removeTooltip;
                for (int i = 0; i < stackSettings.SoEnv.Count; ++i)
                {
                    EditorGUILayout.BeginHorizontal();
                    // Tuple items are read-only, so each row is stored back as a new Tuple built
                    // from the two fields on every pass.
                    string newName = GUILayout.TextField(stackSettings.SoEnv[i].Item1);
                    string newValue = GUILayout.TextField(stackSettings.SoEnv[i].Item2);
                    Tuple<string, string> envVar = new Tuple<string, string>(newName, newValue);
                    stackSettings.SoEnv[i] = envVar;
                    if (GUILayout.Button(removeIcon, GUI.skin.button, GUILayout.Width(EditorGUIUtility.singleLineHeight * 1.5f)))
                    {
                        // After RemoveAt, the index steps back so the row that moved into slot i
                        // is drawn next. The current row's horizontal group is still closed below,
                        // so the layout stays balanced.
                        stackSettings.SoEnv.RemoveAt(i);
                        --i;
                    }
                    EditorGUILayout.EndHorizontal();
                }
                string addTooltip = LORVIBEXStrings.SERVER_ENV_ADD_ROW;
                GUIContent addIcon = EditorGUIUtility.IconContent(LORVIBEXStrings.SERVER_ENV_ADD_ICON, addTooltip);
                addIcon.tooltip = addTooltip;
                if (GUILayout.Button(addIcon, GUI.skin.button, GUILayout.Width(EditorGUIUtility.singleLineHeight * 1.5f)))
                {
                    // A new row starts with an empty name and an empty value.
                    stackSettings.SoEnv.Add(new Tuple<string, string>(string.Empty, string.Empty));
                }
                // An empty label adds space under the add button.
                EditorGUILayout.LabelField(string.Empty);
            }

            // final UI stuff
            bool deployClicked = false;
            bool cancelDeployClicked = false;

            // Stays empty when the stack has no saved entry. Any change to the saved storage
            // version triggers the reload below.
            var savedStorageVersion = "";
            if(LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey(stackSettings.identifier))
            {
                savedStorageVersion = LORVIBEXSettings.userSettings.serverSettings.stackSettings[stackSettings.identifier].Versions.Storage;
            }

            // Serialization info is loaded only for a valid identifier, and only when the
            // identifier or the saved storage version has changed since the last load, so
            // SerializationManager.Load is not called on every pass.
            if (stackSettings.identifier != null && stackSettings.identifier.isValid)
            {
                if (!stackSettings.identifier.Equals(prevIdentifier) || prevStorageVersion != savedStorageVersion)
                {
                    currentSoSerialization = SerializationManager.Load(stackSettings.identifier);
                    // A separate copy is kept because the name and region fields edit
                    // stackSettings.identifier in place; holding the same object would leave
                    // nothing to compare against.
                    prevIdentifier = new StackIdentifier() { name = stackSettings.identifier.name, region = stackSettings.identifier.region };
                    prevStorageVersion = savedStorageVersion;
                }
            }
            else
            {
                // An invalid identifier is compared as an empty serialization info against the
                // current build.
                currentSoSerialization = new SoSerializationInfo();
            }
            // Compare runtime build to server
            SerializationComparisonResult compareResult = CompareSoSerialization.Compare(currentSoSerialization, ServerObjectsBuild.CurrentSoSerialization);

            // Deploy controls appear only in INITIAL or COMPLETE. Any other state means a
            // deployment is in progress and shows the abort button instead.
            switch (LorvibexServerDeployStack.State)
            {
                case LorvibexServerDeployStack.DeployState.INITIAL:
                case LorvibexServerDeployStack.DeployState.COMPLETE:
                    {
                        EditorGUILayout.BeginHorizontal(GUILayout.MaxWidth(this.position.width));
                        // Deploy stays disabled until both region and name are non-empty. Whether
                        // the name is valid is checked only after the click.
                        GUI.enabled = (!string.IsNullOrEmpty(stackSettings.identifier.region) && !string.IsNullOrEmpty(stackSettings.identifier.name));
                        // The button gets an icon only when the comparison found a problem and
                        // storage will not be cleared on deploy: an error icon for errors, a
                        // warning icon otherwise. Clicking it still deploys.
                        if (compareResult.HasProblem && !stackSettings.ClearStorageOnDeploy)
                        {
                            GUIContent deployContent = EditorGUIUtility.IconContent(LORVIBEXStrings.WARNING_ICON);
                            if (compareResult.HasError)
                            {
                                deployContent = EditorGUIUtility.IconContent(LORVIBEXStrings.ERROR_ICON);
                            }
                            deployContent.text = LORVIBEXStrings.DEPLOYMENTS_DEPLOY;
                            deployContent.tooltip = LORVIBEXStrings.DEPLOYMENTS_DEPLOY_REMEDY;
                            deployClicked = GUILayout.Button(deployContent, GUILayout.MaxWidth(150));
                        }
                        else
                        {
                            deployClicked = GUILayout.Button(LORVIBEXStrings.DEPLOYMENTS_DEPLOY, GUILayout.MaxWidth(150));
                        }
                        GUI.enabled = true;
                        EditorGUILayout.LabelField(string.Empty, GUILayout.MaxWidth(10), GUILayout.MinWidth(10));
                        // The force choice stays set until SetStack runs or a deploy consumes it.
                        force = EditorGUILayout.ToggleLeft(new GUIContent(LORVIBEXStrings.DEPLOYMENTS_FORCE, LORVIBEXStrings.DEPLOYMENTS_FORCE_TOOLTIP), force, GUILayout.MaxWidth(50));
                        EditorGUILayout.LabelField(string.Empty, GUILayout.MinWidth(0));
                        if (GUILayout.Button(LORVIBEXStrings.DEPLOYMENTS_REPORT, GUILayout.MaxWidth(250)))
                        {
                            // The comparison report goes to the Unity console log.
                            Debug.Log(SoSerializationReport.GetReport(compareResult));
                        }
                        EditorGUILayout.EndHorizontal();
                        break;
                    }
                default:
                    EditorGUILayout.LabelField(LORVIBEXStrings.OTHER_RUNNING_TASK);
                    cancelDeployClicked = GUILayout.Button(LORVIBEXStrings.DEPLOYMENTS_ABORT, GUILayout.MaxWidth(300));
                    break;
            }
            if (cancelDeployClicked)
            {
                // After an abort request, the status line shows ABORT_SENT for as long as both
                // Deploying and Aborted hold.
                LorvibexServerDeployStack.Abort();
            }
            if (LorvibexServerDeployStack.Deploying)
            {
                string status = string.Empty;
                if (LorvibexServerDeployStack.Aborted)
                {
                    status = LORVIBEXStrings.ABORT_SENT;
                }
                EditorGUILayout.LabelField(LORVIBEXStrings.CURRENT_DEPLOY + status + LorvibexServerDeployStack.State.ToString());
            }
            else
            {
                EditorGUILayout.LabelField(LORVIBEXStrings.DEPLOYMENT_LOG);
            }
            // int.MaxValue is passed as GetLog's limit.
            string deployLog = LorvibexServerDeployStack.GetLog(int.MaxValue);
            EditorGUILayout.TextArea(deployLog, GUILayout.MinHeight(200));
            EditorGUILayout.EndScrollView();
            EditorGUILayout.EndVertical();

            // This is handled after the scroll view and vertical group are ended, so the early
            // return on a bad name leaves no layout group open.
            if (deployClicked)
            {
                // If the name is not valid as it stands, the suggested name is logged and nothing
                // is deployed; the user must change the name first.
                string validName = SuggestValidStackName();
                if(stackSettings.identifier.name != validName)
                {
                    Debug.LogError(LORVIBEXStrings.ERROR_SERVER_NAME + validName + LORVIBEXStrings.ERROR_SERVER_NAME_INFO);
                    return;
                }

                string subdomainToUse = stackSettings.Subdomain;
                if (string.IsNullOrWhiteSpace(subdomainToUse))
                {
                    subdomainToUse = stackSettings.identifier.name;
                }
                // The resolved subdomain is stored back, so the settings passed to Deploy carry
                // the name-based fallback explicitly.
                stackSettings.Subdomain = subdomainToUse;
                // The full domain is the subdomain and the selected hosted domain joined with
                // LORVIBEXStrings.DOT. An empty subdomain falls back to the stack name.
                stackSettings.Domain = subdomainToUse + LORVIBEXStrings.DOT + domainName;

                // begin!
                selectedStack = stackSettings.identifier;
                // force applies to this call only, because it is cleared on the next line.
                LorvibexServerDeployStack.Deploy(stackSettings, force);
                force = false;

                // Set ourselves to animate while the stack is building
                EditorApplication.update += OnEditorUpdate;
                // Both handlers are added on every Deploy click. OnEditorUpdate removes itself
                // once Deploying is false, and OnDeployComplete removes itself after its repaint.
                LorvibexServerDeployStack.OnDeployComplete += OnDeployComplete;
            }
        }

        /// <summary>
        /// Returns the name unchanged only when a single regex match covers the whole name.
        /// Otherwise it returns the name with invalid characters stripped, and an empty name gets
        /// LORVIBEXStrings.DEFAULT_SERVER_NAME, which the caller never treats as a match.
        /// </summary>
        static string SuggestValidStackName()
        {
            if (string.IsNullOrEmpty(stackSettings.identifier.name))
            {
                return LORVIBEXStrings.DEFAULT_SERVER_NAME;
            }

            // The name passes only when exactly one match of the valid-name pattern spans the
            // whole string. A name the pattern matches only in part gives a shorter match or
            // several matches, and so fails.
            MatchCollection matches = Regex.Matches(stackSettings.identifier.name, LORVIBEXStrings.VALID_SERVER_NAME_REGEX);
            if (matches.Count == 1 && matches[0].Value == stackSettings.identifier.name)
            {
                return stackSettings.identifier.name;
            }

            // The stripped result can be empty or still differ from the name, and the caller then
            // refuses to deploy.
            return Regex.Replace(stackSettings.identifier.name, LORVIBEXStrings.INVALID_SERVER_NAME_REGEX, LORVIBEXStrings.EMPTY_STRING);
        }

        /// <summary>
        /// Stored CPU units and memory MB are turned into popup indices, both popups are drawn, and
        /// the two results are then reconciled. If memory changed, CPU is clamped into that
        /// memory's range; otherwise memory moves to fit the CPU. Example: 512 MB (index 0, 0.25
        /// vCPU only) with CPU changed to 2 (2048 units) searches upward and lands on index 3, 4096
        /// MB (0.5 to 2).
        /// </summary>
        void DrawPerformanceChoices(LorvibexServerStackSettings stackSettings)
        {
            int cpuChoice = CpuUnitsToChoice(stackSettings.CpuUnits);
            int newCpuChoice = EditorGUILayout.Popup(LORVIBEXStrings.CPU_PERFORMANCE, cpuChoice, GetCpuChoices(), GUILayout.MinWidth(300));

            int memoryChoice = MemoryMBsToChoice(stackSettings.Memory);
            int newMemoryChoice = EditorGUILayout.Popup(LORVIBEXStrings.MEMORY, memoryChoice, GetMemoryChoices(), GUILayout.MinWidth(300));

            int chosenCpu = newCpuChoice;
            int chosenMemory = newMemoryChoice;

            // Example: CPU 4 (index 4) with memory changed to 2048 MB (0.25 to 1) clamps CPU to
            // index 2, which is 1 vCPU.
            if (memoryChoice != newMemoryChoice)
            {
                // select a valid cpu choice based on the new memory choice
                chosenCpu = GetValidCpuChoiceFromMemory(newCpuChoice, newMemoryChoice);
            }
            else {
                // select a valid memory choice based on the cpu choice
                chosenMemory = GetValidMemoryChoiceFromCpu(newCpuChoice, newMemoryChoice);
            }

            stackSettings.CpuUnits = CpuChoiceToUnits(chosenCpu);
            stackSettings.Memory = MemoryChoiceToMBs(chosenMemory);
        }

        /// <summary>
        /// Repaints on each editor tick while deploying so the log and state stay current, and
        /// detaches once deploying stops.
        /// </summary>
        void OnEditorUpdate()
        {
            if (!LorvibexServerDeployStack.Deploying)
            {
                EditorApplication.update -= OnEditorUpdate;
            }
            else
            {
                Repaint();
            }
        }

        /// <summary>
        /// Repaints once so the final state shows, then unsubscribes so it handles a single
        /// completion.
        /// </summary>
        void OnDeployComplete(LorvibexServerStackSettings completed)
        {
            Repaint();
            LorvibexServerDeployStack.OnDeployComplete -= OnDeployComplete;
        }

        #region CPU and Memory utility methods

        /// <summary>
        /// Labels come from float ToString, for example 0.25 and 4.
        /// </summary>
        string[] GetCpuChoices()
        {
            string[] choices = new string[cpuOptions.Length];
            for (int i = 0; i < choices.Length; ++i)
            {
                choices[i] = cpuOptions[i].ToString();
            }
            return choices;
        }

        /// <summary>
        /// 1024 units per vCPU, rounded to the nearest integer: 0.25 gives 256.
        /// </summary>
        int CpuFloatToUnits(float cpu)
        {
            return Mathf.RoundToInt(cpu * 1024);
        }

        int CpuChoiceToUnits(int choice)
        {
            return CpuFloatToUnits(cpuOptions[choice]);
        }

        /// <summary>
        /// Returns the first option whose units are at least the given value, rounding up between
        /// options. For example, 700 units gives index 2 (1 vCPU, 1024 units). Zero or less gives
        /// 0, and anything above 4096 gives the last index.
        /// </summary>
        int CpuUnitsToChoice(int units)
        {
            for(int i = 0; i < cpuOptions.Length; ++i)
            {
                if(CpuChoiceToUnits(i) >= units)
                {
                    return i;
                }
            }
            return cpuOptions.Length - 1;
        }

        string[] GetMemoryChoices()
        {
            string[] choices = new string[memoryOptions.Length];
            for (int i = 0; i < choices.Length; ++i)
            {
                choices[i] = memoryOptions[i].ToString();
            }
            return choices;
        }

        int MemoryChoiceToMBs(int choice)
        {
            return memoryOptions[choice].Megabytes;
        }

        /// <summary>
        /// Same round-up search as CpuUnitsToChoice. For example, 3000 MB gives index 3 (4096 MB),
        /// and anything above 30720 gives the last index.
        /// </summary>
        int MemoryMBsToChoice(int megabytes)
        {
            for (int i = 0; i < memoryOptions.Length; ++i)
            {
                if (MemoryChoiceToMBs(i) >= megabytes)
                {
                    return i;
                }
            }
            return memoryOptions.Length - 1;
        }

        //
        // For memory and CPU: currently checks only user's new selection
        //

        // Get a valid CPU choice (from CPU options) based on the memory selection currently made
        int GetValidCpuChoiceFromMemory(int cpuChoice, int memoryChoice)
        {
            MemoryVsCpu newMemoryOption = memoryOptions[memoryChoice];
            // Both range ends become CPU indices through the round-up search. A choice below the
            // minimum is raised to it and one above the maximum is lowered. Example: 8192 MB (1 to
            // 4) with CPU 0.5 (index 1) has minimum index 2, so 2 is returned.
            int minCpuChoice = CpuUnitsToChoice(CpuFloatToUnits(newMemoryOption.CpuMin));
            if (cpuChoice <= minCpuChoice)
            {
                return minCpuChoice;
            }

            int maxCpuChoice = CpuUnitsToChoice(CpuFloatToUnits(newMemoryOption.CpuMax));
            if (cpuChoice >= maxCpuChoice)
            {
                return maxCpuChoice;
            }

            return cpuChoice;
        }

        // Get a valid memory choice (from memory options) based on the CPU selection currently made
        int GetValidMemoryChoiceFromCpu(int cpuChoice, int memoryChoice)
        {
            // CPU and both range ends are compared in integer units, so float bounds such as 0.25
            // compare exactly.
            int cpu = CpuChoiceToUnits(cpuChoice);
            MemoryVsCpu currMemoryOption = memoryOptions[memoryChoice];
            int currMemoryCpuMin = CpuFloatToUnits(currMemoryOption.CpuMin);
            int currMemoryCpuMax = CpuFloatToUnits(currMemoryOption.CpuMax);

            // If current memory choice looks good with CPU choice, don't change
            if (cpu >= currMemoryCpuMin && cpu <= currMemoryCpuMax)
            {
                return memoryChoice;
            }

            // Otherwise search for a valid memory option by lowering current memory selection
            // or raising it (depending on whether it is too low or too high for what was selected)
            if (cpu < currMemoryCpuMin)
            {
                // CPU is below this memory's minimum, so the search moves down to the nearest
                // smaller option whose range contains it. Example: 30720 MB (4 only) with CPU 1
                // skips 16384 (2 to 4) and returns index 7, 8192 MB (1 to 4).
                for (int i = memoryChoice - 1; i >= 0; --i)
                {
                    MemoryVsCpu newMemoryOption = memoryOptions[i];
                    int cpuMin = CpuFloatToUnits(newMemoryOption.CpuMin);
                    int cpuMax = CpuFloatToUnits(newMemoryOption.CpuMax);

                    if (cpu >= cpuMin && cpu <= cpuMax)
                    {
                        return i;
                    }
                }

                // No good candidate: use the lowest memory option
                return 0;
            }

            // CPU is above this memory's maximum, so the search moves up to the nearest larger
            // option whose range contains it.
            for (int i = memoryChoice + 1; i < memoryOptions.Length; ++i)
            {
                MemoryVsCpu newMemoryOption = memoryOptions[i];
                int cpuMin = CpuFloatToUnits(newMemoryOption.CpuMin);
                int cpuMax = CpuFloatToUnits(newMemoryOption.CpuMax);

                if (cpu >= cpuMin && cpu <= cpuMax)
                {
                    return i;
                }
            }

            // No good candidate: use the highest memory option
            return memoryOptions.Length - 1;
        }
        #endregion

        /// <summary>
        /// async void lets Update start this without waiting. If the build's completion task is
        /// still pending, it awaits that task, then clears prevStorageVersion and repaints. When a
        /// saved storage version exists, the next OnGUI pass then reloads the serialization info.
        /// If the task has already completed, nothing happens.
        /// </summary>
        async void RefreshWhenSoSerializationCompletes()
        {
            if(!ServerObjectsBuild.Complete.Task.IsCompleted)
            {
                await ServerObjectsBuild.Complete.Task;
                prevStorageVersion = string.Empty;
                Repaint();
            }
        }

        /// <summary>
        /// Compares two zone IDs, taking into account that one or both may contain
        /// the leading text "/hostedzone/" due to differences in client library
        /// reported values, and server persisted values.
        /// 
        /// Returns true when the zone IDs refer to the same logical zone.
        /// </summary>
        /// <param name="zoneId1"></param>
        /// <param name="zoneId2"></param>
        static bool IsHostedZoneIDEqual(string zoneId1, string zoneId2)
        {
            // An empty or null ID never matches, so a stack with no HostedZoneId does not match
            // any domain and the popup falls back to index 0.
            if(string.IsNullOrEmpty(zoneId1) || string.IsNullOrEmpty(zoneId2))
            {
                return false;
            }

            string prefix = LORVIBEXStrings.ZONEID_PREFIX;
            string z1 = zoneId1;
            // The prefix is removed only at the start, so the prefix followed by Z1 and a plain Z1
            // both reduce to Z1 and compare equal.
            if (z1.StartsWith(prefix))
            {
                z1 = z1.Substring(prefix.Length, z1.Length - prefix.Length);
            }
            string z2 = zoneId2;
            if (z2.StartsWith(prefix))
            {
                z2 = z2.Substring(prefix.Length, z2.Length - prefix.Length);
            }

            return z1 == z2;
        }
    }
}
