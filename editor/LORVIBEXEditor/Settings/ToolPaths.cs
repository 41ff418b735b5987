/*
 * Caches the AWS CLI and dotnet executable paths, loaded when the editor loads. Each path comes
 * from an EditorPrefs key if one is saved, otherwise from a fixed default: the macOS editor gets
 * one default, and every other platform gets a Windows path. Setters write or delete the
 * preference and then reload the cache, so the getters always return the effective path. The Saved
 * getters show only what was explicitly stored.
 */
using System.IO;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.Settings
{
    /// <summary>
    /// InitializeOnLoad runs the static constructor when the editor loads and after each script
    /// reload, so the cache is filled before any caller reads it.
    /// </summary>
    [InitializeOnLoad]
    public static class ToolPaths
    {
        const string cprefsAwsPath = "LORVIBEX_TOOL_PATH_AWS";
        const string cprefsDotnetPath = "DOTNET_TOOL_PATH_AWS";

        static string pathAws;
        static string pathDotnet;

        static ToolPaths()
        {
            pathAws = GetAwsPathFromEditorPrefs();
            pathDotnet = GetDotnetPathFromEditorPrefs();
        }
        
        static string GetAwsPathFromEditorPrefs()
        {
            if (!EditorPrefs.HasKey(cprefsAwsPath))
            {
                // A missing key means nothing was saved or the saved value was cleared, and then
                // the platform default is used.
                return Application.platform == RuntimePlatform.OSXEditor ? "/usr/local/bin/aws" : "C:\\Program Files\\Amazon\\AWSCLI\\aws.exe";
            }
            return EditorPrefs.GetString(cprefsAwsPath);
        }

        static string GetDotnetPathFromEditorPrefs()
        {
            if (!EditorPrefs.HasKey(cprefsDotnetPath))
            {
                return Application.platform == RuntimePlatform.OSXEditor ? "/usr/local/share/dotnet/dotnet" : "C:\\Program Files\\dotnet\\dotnet.exe";
            }

            return EditorPrefs.GetString(cprefsDotnetPath);
        }

        /// <summary>
        /// Gets AWS path
        /// </summary>
        /// <returns>Returns the AWS path</returns>
        public static string GetAwsPath()
        {
            return pathAws;
        }

        /// <summary>
        /// Gets DOTNET path
        /// </summary>
        /// <returns>Returns the DOTNET path</returns>
        public static string GetDotnetPath()
        {
            return pathDotnet;
        }

        /// <summary>
        /// Appends the dotnet executable's folder to the process PATH, using the platform
        /// separator. For example, "/usr/local/share/dotnet/dotnet" adds "/usr/local/share/dotnet".
        /// When GetDirectoryName yields null, PATH is returned unchanged.
        /// </summary>
        public static string GetPathWithDotnet()
        {
            var path = Path.GetDirectoryName(GetDotnetPath());
            var initialPath = System.Environment.GetEnvironmentVariable("PATH");
            if (path != null)
            {
                return initialPath + Path.PathSeparator + path;
            }
            return initialPath;
        }

        /// <summary>
        /// Sets AWS path
        /// </summary>
        /// <param name="path">The path to the AWS tool</param>
        public static void SetAwsPath(string path)
        {
            // The comparison is with the effective cached path. Because the settings page passes
            // the saved value, an empty field with no saved key also lands here. It deletes
            // nothing and reloads the same default.
            if (path != pathAws)
            {
                SetValueAsString(cprefsAwsPath, path);
                // Reloading from preferences, rather than assigning the argument, makes a blank
                // value resolve to the platform default.
                pathAws = GetAwsPathFromEditorPrefs();
            }
        }

        /// <summary>
        /// Sets DOTNET path
        /// </summary>
        /// <param name="path">The path to the DOTNET tool</param>
        public static void SetDotnetPath(string path)
        {
            if (path != pathDotnet)
            {
                SetValueAsString(cprefsDotnetPath, path);
                pathDotnet = GetDotnetPathFromEditorPrefs();
            }
        }

        /// <summary>
        /// Gets Saved AWS path
        /// </summary>
        /// <returns>Returns The saved AWS path</returns>
        public static string GetSavedAwsPath()
        {
            return EditorPrefs.HasKey(cprefsAwsPath) ? EditorPrefs.GetString(cprefsAwsPath) : Strings.empty;
        }

        /// <summary>
        /// Gets Saved DOTNET path
        /// </summary>
        /// <returns>Returns The saved DOTNET path</returns>
        public static string GetSavedDotnetPath()
        {
            return EditorPrefs.HasKey(cprefsDotnetPath) ? EditorPrefs.GetString(cprefsDotnetPath) : Strings.empty;
        }

        /// <summary>
        /// A null, empty or whitespace value removes the key instead of storing it, which is how a
        /// path is reset to its default.
        /// </summary>
        static void SetValueAsString(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                EditorPrefs.SetString(key, value);
            }
            else
            {
                if (EditorPrefs.HasKey(key))
                {
                    EditorPrefs.DeleteKey(key);
                }
            }
        }
    }
}
