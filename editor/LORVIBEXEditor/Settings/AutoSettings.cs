/*
 * Copies editor user settings to the runtime side: debug flags go into PlayerPrefs, and a computed
 * DeployEnv plus debug and environment values go into static RuntimeSettings fields. The static
 * constructor subscribes to play mode changes, so entering play mode refreshes everything.
 * CreateDeployEnv loads versions from the server objects folder, sets the simulation flags and
 * asks TryGetServiceUris for backend addresses. For the AWS Fargate backend that lookup goes
 * through TryGetStackServiceUris, which reads a stack's URI and can build certificate pinning from
 * the stack folder.
 */
using System;
using System.Collections.Generic;
using LORVIBEX;
using LORVIBEXEditor.Build;
using UnityEngine;
using UnityEditor;
using LORVIBEXEditor.Settings;
using LORVIBEXEditor.AwsTypes;
using System.IO;
using LORVIBEX.Networking;

namespace LORVIBEXEditor.Settings
{

    /// <summary>
    /// This class is to be executed on editor load or play mode switch and update the corresponding runtimeSettings
    /// </summary>
    [InitializeOnLoad]
    internal static class AutoSettings
    {
        static AutoSettings()
        {
            // Each domain reload runs the constructor again and adds this handler again.
            EditorApplication.playModeStateChanged += OnPlayModeStateChanged;
            // Covers a constructor run that happens while play mode is already being entered, so
            // runtime settings are set even when this subscription did not see ExitingEditMode.
            if (EditorApplication.isPlayingOrWillChangePlaymode)
            {
                UpdateRuntimeSettings();
            }
        }

        private static void OnPlayModeStateChanged(UnityEditor.PlayModeStateChange e)
        {
            // Only the edit-to-play transition refreshes prefs, runtime settings and hints; exiting
            // play mode leaves the saved values untouched. The runtime settings are also computed
            // here for play mode entered without a domain reload, where the constructor does not run.
            if (e == PlayModeStateChange.ExitingEditMode)
            {
                UpdatePlayerPrefs();
                // autocomplete hint update
                LORVIBEXEditor.UI.AutoComplete.ReloadHints();
                UpdateRuntimeSettings();
            }
        }

        /// <summary>
        /// To be called whenever saving the userSettings
        /// </summary>
        public static void UpdatePlayerPrefs()
        {
            // PlayerPrefs has no bool type, so flags are stored as 1 or 0.
            PlayerPrefs.SetInt(PlayerPrefsKeys.PrefsSaveProgressKey, LORVIBEXSettings.userSettings.debugSettings.saveProgress ? 1 : 0);
            PlayerPrefs.SetInt(PlayerPrefsKeys.PrefsNewAccountKey, LORVIBEXSettings.userSettings.debugSettings.newAccount ? 1 : 0);
            PlayerPrefs.SetString(PlayerPrefsKeys.PrefsAccountNameKey, LORVIBEXSettings.userSettings.debugSettings.accountName);
        }

        /// <summary>
        /// Autocomputes a new RuntimeSettings instance, to be called when expection a change on backend options or on playmode start
        /// </summary>
        public static void UpdateRuntimeSettings()
        {
            LORVIBEX.RuntimeSettings.DeployEnv = CreateDeployEnv();
            // The debug level enum is stored by its integer value.
            LORVIBEX.RuntimeSettings.SyncerDebugLevel = (int)LORVIBEXSettings.userSettings.debugSettings.syncedentities_debug_level;
            LORVIBEX.RuntimeSettings.RecordTraces = LORVIBEXSettings.userSettings.debugSettings.recordTraces;
            LORVIBEX.RuntimeSettings.Simulation_envVars = LORVIBEXSettings.userSettings.envVars;
        }

        public static DeployEnv CreateDeployEnv()
        {
            var backendType = LORVIBEXSettings.userSettings.deployEnv.backendType;
            // Versions come from the server objects folder under the Assets path. SslPinning
            // starts from the user setting and may be replaced below by stack pinning.
            var deployEnv = new DeployEnv()
            {
                Versions =
                    LORVIBEXEditor.Build.ServerObjectsBuild.LoadVersions(Path.Combine(Application.dataPath,
                        LORVIBEXProjectSettings.Instance.serverObjectsFolder)),
                SslPinning = LORVIBEXSettings.userSettings.deployEnv.SslPinning
            };
            // Only the SIMULATED backend sets IsSimulated and a determinism flag; other backends
            // keep the DeployEnv defaults.
            if (backendType == DeployEnvSettings.BACKEND_TYPE.SIMULATED)
            {
                deployEnv.IsSimulated = true;
                // The play mode flag is used while the editor is playing or about to play; any
                // other call, such as one outside play mode, uses the build flag.
                if (EditorApplication.isPlayingOrWillChangePlaymode)
                {
                    deployEnv.VerifyDeterminismInSimulation = LORVIBEXProjectSettings.Instance.VerifyDeterminismInPlayMode;
                }
                else
                {
                    deployEnv.VerifyDeterminismInSimulation = LORVIBEXProjectSettings.Instance.VerifyDeterminismInBuild;
                }
            }

            // Without URIs (for example the SIMULATED backend) the URIs are left unset. Stack
            // pinning replaces the user SslPinning only when it is not null.
            if (TryGetServiceUris(out string[] urls, out LorvibexSslPinning sslPinning))
            {
                deployEnv.URIs = urls;
                if (sslPinning != null)
                {
                    deployEnv.SslPinning = sslPinning;
                }
            }
            
            return deployEnv;
        }

        /// <summary>
        /// Returns true only when an array was produced; SIMULATED and unmatched types give false.
        /// For AWS_FARGATE an unusable stack throws instead of returning false, and the exception
        /// reaches CreateDeployEnv and UpdateRuntimeSettings.
        /// </summary>
        public static bool TryGetServiceUris(out string[] service_uris, out LorvibexSslPinning pinning)
        {
            var backendType = LORVIBEXSettings.userSettings.deployEnv.backendType;
            service_uris = null;
            pinning = null;
            if (backendType == DeployEnvSettings.BACKEND_TYPE.LOCAL_SERVER)
            {
                var uris = new List<string>();
                // Ports are consecutive from the base port; a base of 7000 with Count 3 gives
                // localhost:7000, 7001 and 7002. A Count of 0 gives an empty array, which still
                // counts as success.
                for (int i = 0; i < LORVIBEXSettings.userSettings.localServerSettings.Count; i++)
                {
                    uris.Add($"http://localhost:{LORVIBEXSettings.userSettings.localServerSettings.BaseLorvibexPort + i}");
                }

                service_uris = uris.ToArray();
            }
            else if (backendType == DeployEnvSettings.BACKEND_TYPE.LOCAL_DOCKER)
            {
                var uris = new List<string>();
                for (int i = 0; i < LORVIBEXSettings.userSettings.localDockerSettings.Count; i++)
                {
                    uris.Add($"http://localhost:{LORVIBEXSettings.userSettings.localDockerSettings.BaseLorvibexPort + i}");
                }

                service_uris = uris.ToArray();
            }
            else if (backendType == DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL)
            {
                // A single entry; a null CustomURI still yields a one-element array and true.
                service_uris = new[] { LORVIBEXSettings.userSettings.deployEnv.CustomURI };
            }
            else if (backendType == DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE)
            {
                var selectedStack = LORVIBEXSettings.userSettings.serverSettings.selectedStack;
                if (!TryGetStackServiceUris(selectedStack, out service_uris, out pinning))
                {
                    throw new Exception("Unable to setup a fargate environment, selected stack is invalid");
                }
            }

            return service_uris != null;
        }

        /// <summary>
        /// The stack converts to a string key. A missing key or invalid settings returns false with
        /// both outputs null.
        /// </summary>
        public static bool TryGetStackServiceUris(StackIdentifier stack, out string[] service_uris, out LorvibexSslPinning pinning)
        {
            service_uris = null;
            pinning = null;
            if (!LORVIBEXSettings.userSettings.serverSettings.stackSettings.ContainsKey((string)stack))
            {
                return false;
            }

            var stackSettings = LORVIBEXSettings.userSettings.serverSettings.stackSettings[(string)stack];
            if (stackSettings.IsValid)
            {
                service_uris = new[] { stackSettings.GetUri() };
                // Stacks without DNS are pinned to the public key, as a hex string, of the
                // certificate file in the stack folder, and AllowUntrusted is set.
                if (!stackSettings.UseDNS)
                {
                    string certFilePath = Path.Combine(stackSettings.identifier.StackFolderPath, Constants.CERT_FILE_NAME);
                    if (File.Exists(certFilePath))
                    {
                        string pubKeyHex = new System.Security.Cryptography.X509Certificates.X509Certificate(File.ReadAllBytes(certFilePath)).GetPublicKeyString();
                        pinning = new LorvibexSslPinning();
                        pinning.PublicKeysHex.Add(pubKeyHex);
                        pinning.AllowUntrusted = true;
                    }
                    else
                    {
                        // Still returns true with the URI but with null pinning, so
                        // CreateDeployEnv keeps the user SslPinning.
                        Debug.LogWarning($"Configured to use a stack with no DNS and lacking certificate at {certFilePath}, check setup and verify.");
                    }
                }

                return true;
            }

            return false;
        }
    }
}
