using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIBEX.ServerObjects;
using LORVIBEX.SyncerInternal;
using UnityEngine;
using UnityEngine.Networking;

namespace LORVIBEX
{
    /// <summary>
    /// Exposes the platform through which a game interacts with the Syncer.
    /// </summary>
    public sealed class Platform
    {
        public static List<string> ReleventASMs = new List<string> {
            "LORVIBEXServer", "GPFSDK"
        };
        /// <summary>
        /// Created lazily on first access to Instance, with no locking, so first access is expected
        /// from one thread.
        /// </summary>
        private static Platform instance = null;

        public IGPFLogger logger = new UnityLogger();
        private Platform()
        {
        }
        
        /// <summary>
        /// If true, the Game is being run in the editor.
        /// </summary>
        public bool isEditor => Application.isEditor;

        /// <summary>
        /// Singleton for interacting with the Platform.
        /// </summary>
        public static Platform Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Platform();
                }

                return instance;
            }
        }

        /// <summary>
        /// The level of detail displayed in Syncer Logs, as set in the Runtime Settings' SyncerDebugLevel.
        /// </summary>
        public int SyncerDebugLevel => RuntimeSettings.SyncerDebugLevel;

        /// <summary>
        /// Whether traces sent to the server are recorded, as set in the Runtime Settings' RecordTraces.
        /// </summary>
        public bool RecordTraces => RuntimeSettings.RecordTraces;

        /// <summary>
        /// Provides a way for environment variables to be set on the debugging server.
        /// </summary>
        public List<Tuple<string, string>> Simulation_envVars => RuntimeSettings.Simulation_envVars;

        /// <summary>
        /// Returns true if the syncer is using a unity web player to run the game.
        /// </summary>
        public bool isUnityWebPlayer => Application.platform == RuntimePlatform.WebGLPlayer;

        /// <summary>
        /// Returns true if Unity reports that the internet is reachable.
        /// </summary>
        public bool IsInternetReachable => Application.internetReachability != NetworkReachability.NotReachable;

        /// <summary>
        /// Download the given uri as a byte array.
        ///
        /// If the request fails, it will throw an exception with an error message.
        /// </summary>
        /// <param name="uri">The uri to download.</param>
        /// <returns>The task that can be awaited.</returns>
        public async Task<byte[]> Download(Uri uri)
        {
            // DownloadHandlerBuffer keeps the whole response body in memory until it is returned.
            using var req = new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerBuffer(), null);

            req.SetRequestHeader("User-Agent", "LORVIBEX_Sync");

            // Bridges the Unity async operation to a Task, so callers can await the download
            // instead of yielding in a coroutine.
            var c = new TaskCompletionSource<bool>();
            req.SendWebRequest().completed += _ => { c.SetResult(true); };
            await c.Task;

            // Success falls through to return the body; the three error results throw instead.
            switch (req.result)
            {
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.ProtocolError:
                case UnityWebRequest.Result.DataProcessingError:
                    // The format arguments are out of order on purpose: {0} is the result, {1} the
                    // uri, {2} the HTTP status and {3} Unity's error text.
                    throw new System.Net.WebException(String.Format("Web request '{1}' returned {0}, status {2}: {3}", req.result, uri, req.responseCode, req.error));
            }

            return req.downloadHandler.data;
        }
    }
}
