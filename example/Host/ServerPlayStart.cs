using System;
using System.Threading;
using LORVIBEX;
using LORVIBEXEditor.Settings;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXHost
{
    /// <summary>
    /// The `play-server` start: play mode against a real game server (simulation off), as a game would run it.
    /// </summary>
    public static class ServerPlayStart
    {
        /// <summary>
        /// `play-server URI [SECONDS]`: the user's backend is a custom URL (the setting CustomURI = URI, e.g.
        /// ws://127.0.0.1:7000/), play mode hands the runtime its settings, the game's script calls
        /// Syncer.CreateSyncer(), and frames are stepped for SECONDS (default 3); then the syncer's state is printed.
        /// Errors on the way (the connect path) are logged to stderr where they happen.
        /// </summary>
        [Start("play-server")]
        public static int Play(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            var deployEnv = LORVIBEXSettings.userSettings.deployEnv;
            deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL;
            deployEnv.CustomURI = args[0];
            EditorApplication.EnterPlaymode();
            // Entering play mode reloads the scripts; AutoSettings' load-time code then computes the runtime settings.
            typeof(LORVIBEXSettings).Assembly.GetType("LORVIBEXEditor.Settings.AutoSettings")
                .GetMethod("UpdateRuntimeSettings", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, null);
            var env = RuntimeSettings.DeployEnv;
            Console.WriteLine($"settings: simulated {env.IsSimulated}, URIs {string.Join(", ", env.URIs)}, pinned keys {env.SslPinning.PublicKeysHex.Count}");
            Console.WriteLine($"endpoint chosen: {RuntimeSettings.GetUriProvider().GetConnectionInfo().Result.Uri}");

            var syncer = Syncer.CreateSyncer();
            var end = DateTime.UtcNow.AddSeconds(args.Length > 1 ? double.Parse(args[1]) : 3);
            while (DateTime.UtcNow < end)
            {
                PlayerLoop.Step(1f / 60);
                Thread.Sleep(15);
            }
            Console.WriteLine($"syncer state after {Time.frameCount} frames: {syncer.state}");
            EditorApplication.ExitPlaymode();
            return 0;
        }
    }
}
