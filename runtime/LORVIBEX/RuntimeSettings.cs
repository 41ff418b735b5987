using System;
using System.Collections.Generic;
using LORVIBEX.ServerObjects;
using LORVIBEX.Settings;
using UnityEngine;
using UnityEngine.Networking;

namespace LORVIBEX
{
    /// <summary>
    /// Provides settings that are available at run-time.
    /// </summary>
    public class RuntimeSettings : ScriptableObject
    {
        public const string fileName = "RuntimeSettings";
        
        private static RuntimeSettings instance;
        public static RuntimeSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = Resources.Load<RuntimeSettings>(fileName);
                }
                return instance;
            }
        }

        /// <summary>
        /// Build an IUriProvider using the DeployEnv.URIs and DeployEnv.SslPinning values.
        /// </summary>
        public static IUriProvider GetUriProvider()
        {
            // A new provider is built from the DeployEnv current at call time, so any override
            // must be set before calling.
            return new BuiltinUriProvider(DeployEnv.URIs, DeployEnv.SslPinning);
        }

        /// <summary>
        /// Specifies where the Syncer should be pointing at
        /// </summary>
        public DeployEnv deployEnv;
        /// <summary>
        /// Once the setter has run, the static value wins over the asset for the rest of the
        /// session.
        /// </summary>
        private static bool overrideDeployEnv = false;
        private static DeployEnv _deployEnv;
        public static DeployEnv DeployEnv
        {
            get => overrideDeployEnv ? _deployEnv : Instance.deployEnv;
            set
            {
                overrideDeployEnv = true;
                _deployEnv = value;
            }
        }

        /// <summary>
        /// If true, the LORVIBEX SDK will record traces that correspond to SyncerLogs
        /// </summary>
        public static bool RecordTraces { get; set; } = false;

        /// <summary>
        /// Base address of the REST gateway; the simulated one (MockCloud.SendRestAsync) takes any absolute address.
        /// </summary>
        public static string RestUri { get; set; } = "http://localhost/";

        /// <summary>
        /// The SyncerDebugLevel.
        /// </summary>
        public int syncerDebugLevel;
        /// <summary>
        /// Same override pattern as DeployEnv: the setter shadows the asset field until the domain
        /// reloads.
        /// </summary>
        private static bool overrideSyncerDebugLevel = false;
        private static int _syncerDebugLevel;
        public static int SyncerDebugLevel
        {
            get => overrideSyncerDebugLevel ? _syncerDebugLevel : Instance.syncerDebugLevel;
            set
            {
                overrideSyncerDebugLevel = true;
                _syncerDebugLevel = value;
            }
        }

        /// <summary>
        /// The value of some environment variables.
        /// </summary>
        private static bool override_simulation_envVars = false;
        private static List<Tuple<string, string>> _simulation_envVars;
        public static List<Tuple<string, string>> Simulation_envVars
        {
            // Without an override, each call returns a new empty list, so items added to it are
            // lost.
            get => override_simulation_envVars ? _simulation_envVars : new List<Tuple<string, string>>();
            set
            {
                override_simulation_envVars = true;
                _simulation_envVars = value;
            }
        }
    }
}
