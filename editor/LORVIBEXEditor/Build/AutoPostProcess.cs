/*
 * Rebuilds the server objects core library when an imported asset has the sign file name and the
 * project's server objects folder setting no longer matches the value cached here. Because of
 * InitializeOnLoad the static constructor runs on editor load and caches that folder, so the
 * comparison is against the setting as it was at the last domain reload.
 */
using UnityEditor;
using UnityEngine;
using UnityEditor.Build;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.CodeDom;
using UnityEngine.SceneManagement;
using UnityEditor.Rendering;
using UnityEditor.SceneManagement;
using System.Security.Cryptography;
using LORVIBEX;
using LORVIBEXEditor.Settings;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor.Build
{
    [InitializeOnLoad]
    class AutoPostProcess : AssetPostprocessor
    {

        public static string editor_serverObjectsFolder;

        static AutoPostProcess()
        {
            editor_serverObjectsFolder = LORVIBEXSettings.projectSettings.serverObjectsFolder;
        }

        static void OnPostprocessAllAssets(string[] importedAssets, string[] deletedAssets, string[] movedAssets, string[] movedFromAssetPaths)
        {
            foreach (string str in importedAssets)
            {
                if (Path.GetFileName(str) == ServerObjectsBuild.SIGN_FILENAME)
                {
                    // A null cache skips the rebuild, and so does an unchanged folder.
                    if (editor_serverObjectsFolder != null && editor_serverObjectsFolder != LORVIBEXSettings.projectSettings.serverObjectsFolder)
                    {
                        ServerObjectsBuild.BuildServerObjectsCoreLib();
                    }
                }
            }
        }
    }
}
