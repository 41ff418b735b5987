// Stand-in for the Unity editor: the editor's application state and services as the editor tools call them.
// EditorApplication.update is a plain delegate that a host calls once per editor frame; EnterPlaymode/ExitPlaymode
// raise playModeStateChanged in Unity's order. EditorPrefs live in memory. Dialogs and folder panels answer what a
// test sets (DisplayDialogAnswer, OpenFolderPanelAnswer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEditor
{
    public enum PlayModeStateChange
    {
        EnteredEditMode,
        ExitingEditMode,
        EnteredPlayMode,
        ExitingPlayMode,
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        /// <summary>Called once per editor frame by the host.</summary>
        public static CallbackFunction update;

        public static event Action<PlayModeStateChange> playModeStateChanged;

        public static bool isPlaying
        {
            get => Application.isPlaying;
            set => Application.isPlaying = value;
        }

        /// <summary>True in play mode and while switching into it.</summary>
        public static bool isPlayingOrWillChangePlaymode { get; set; }

        public static void EnterPlaymode()
        {
            if (isPlaying) return;
            isPlayingOrWillChangePlaymode = true;
            playModeStateChanged?.Invoke(PlayModeStateChange.ExitingEditMode);
            isPlaying = true;
            playModeStateChanged?.Invoke(PlayModeStateChange.EnteredPlayMode);
        }

        public static void ExitPlaymode()
        {
            if (!isPlaying) return;
            isPlayingOrWillChangePlaymode = false;
            playModeStateChanged?.Invoke(PlayModeStateChange.ExitingPlayMode);
            isPlaying = false;
            playModeStateChanged?.Invoke(PlayModeStateChange.EnteredEditMode);
        }
    }

    public static class AssemblyReloadEvents
    {
        public delegate void AssemblyReloadCallback();
        public static event AssemblyReloadCallback beforeAssemblyReload;
    }

    /// <summary>Kept in memory.</summary>
    public static class EditorPrefs
    {
        static readonly Dictionary<string, string> s_Strings = new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            lock (s_Strings) return s_Strings.ContainsKey(key);
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (s_Strings) return s_Strings.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (s_Strings) s_Strings[key] = value;
        }

        public static void DeleteKey(string key)
        {
            lock (s_Strings) s_Strings.Remove(key);
        }
    }

    public static class EditorUtility
    {
        /// <summary>What DisplayDialog answers (the ok button when true).</summary>
        public static bool DisplayDialogAnswer { get; set; }
        /// <summary>What OpenFolderPanel answers; "" is a cancelled panel.</summary>
        public static string OpenFolderPanelAnswer { get; set; } = "";

        public static bool DisplayDialog(string title, string message, string ok, string cancel) => DisplayDialogAnswer;
        public static string OpenFolderPanel(string title, string folder, string defaultName) => OpenFolderPanelAnswer;
        public static void SetDirty(UnityEngine.Object target) => AssetDatabase.SetDirty(target);
    }

    public enum SettingsScope
    {
        User,
        Project,
    }

    public class SettingsProvider
    {
        public string settingsPath { get; set; }
        public SettingsScope scope { get; }
        public string label { get; set; }
        public IEnumerable<string> keywords { get; set; }

        public SettingsProvider(string path, SettingsScope scopes, IEnumerable<string> keywords = null)
        {
            settingsPath = path;
            scope = scopes;
            label = path.Substring(path.LastIndexOf('/') + 1);
            this.keywords = keywords ?? new string[0];
        }

        public virtual void OnActivate(string searchContext, VisualElement rootElement) { }
        public virtual void OnDeactivate() { }
        public virtual void OnGUI(string searchContext) { }
        public virtual void OnInspectorUpdate() { }

        /// <summary>The texts of the static GUIContent fields and properties of T.</summary>
        public static IEnumerable<string> GetSearchKeywordsFromGUIContentProperties<T>()
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return typeof(T).GetFields(flags).Where(f => f.FieldType == typeof(GUIContent)).Select(f => (GUIContent)f.GetValue(null))
                .Concat(typeof(T).GetProperties(flags).Where(p => p.PropertyType == typeof(GUIContent)).Select(p => (GUIContent)p.GetValue(null)))
                .Where(c => c != null).Select(c => c.text).ToList();
        }
    }

    public static class SettingsService
    {
        /// <summary>The settings page last opened (the window itself is not drawn).</summary>
        public static string OpenedSettingsPath { get; private set; }
        public static EditorWindow OpenProjectSettings(string settingsPath = null)
        {
            OpenedSettingsPath = settingsPath;
            return null;
        }
    }

    public enum BuildTarget
    {
        StandaloneOSX = 2,
        StandaloneWindows = 5,
        iOS = 9,
        Android = 13,
        StandaloneWindows64 = 19,
        WebGL = 20,
        StandaloneLinux64 = 24,
    }
}

namespace UnityEditor.Build
{
    public interface IOrderedCallback
    {
        int callbackOrder { get; }
    }

    public interface IPreprocessBuildWithReport : IOrderedCallback
    {
        void OnPreprocessBuild(UnityEditor.Build.Reporting.BuildReport report);
    }
}

namespace UnityEditor.Build.Reporting
{
    public sealed class BuildReport : UnityEngine.Object { }
}

namespace UnityEditor.SceneManagement
{
    /// <summary>The editor's scene manager (nothing of it is called; its namespace is used).</summary>
    public static class EditorSceneManager { }
}

namespace UnityEditor.Rendering
{
    /// <summary>Nothing of this namespace is called; its name is used.</summary>
    public struct ShaderCompilerData { }
}
