// Stand-in for the Unity editor: the asset database over the project folder that Application.dataPath names.
// An asset path is "Assets/..." (or another folder of the project), relative to the parent of dataPath. A GUID is the
// one a file's .meta names, else one derived from the path. ScriptableObjects are stored as JSON (their type and
// serialized fields); a TextAsset is the file's text; other objects created here live in memory and are written as
// a stub file. Assets created or loaded under a "Resources" folder are registered with UnityEngine.Resources
// (Refresh loads them all). Import and Refresh call the AssetPostprocessors' OnPostprocessAllAssets with the assets
// created or imported since the last call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [Flags]
    public enum ImportAssetOptions
    {
        Default = 0,
        ForceUpdate = 1,
        ForceSynchronousImport = 8,
        ImportRecursive = 256,
        DontDownloadFromCacheServer = 8192,
        ForceUncompressedImport = 16384,
    }

    /// <summary>Its static OnPostprocessAllAssets(imported, deleted, moved, movedFrom) is called after imports.</summary>
    public class AssetPostprocessor { }

    /// <summary>A C# script asset.</summary>
    public class MonoScript : TextAsset
    {
        Type m_Class;
        public MonoScript(string text) : base(text) { }
        public Type GetClass() => m_Class;

        public static MonoScript FromMonoBehaviour(MonoBehaviour behaviour) =>
            new MonoScript("") { m_Class = behaviour?.GetType(), name = behaviour?.GetType().Name ?? "" };
    }

    public class SceneAsset : Object { }

    public static class AssetDatabase
    {
        static readonly string[] s_TextAssetExtensions = { ".txt", ".bytes", ".json", ".xml", ".csv", ".yaml", ".html", ".htm", ".fnt" };

        class Entry
        {
            public Object asset;
            public DateTime writeTime;
        }

        static readonly object s_Lock = new object();
        static readonly Dictionary<string, Entry> s_Loaded = new Dictionary<string, Entry>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> s_GuidToPath = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly HashSet<Object> s_Dirty = new HashSet<Object>();
        static readonly List<string> s_PendingImports = new List<string>();

        /// <summary>The project folder: the parent of Application.dataPath.</summary>
        public static string ProjectPath => Path.GetDirectoryName(Path.GetFullPath(Application.dataPath));

        static string FullPath(string assetPath) => Path.Combine(ProjectPath, assetPath.Replace('\\', '/'));

        static string ToAssetPath(string fullPath)
        {
            var root = ProjectPath.Replace('\\', '/').TrimEnd('/') + "/";
            var p = fullPath.Replace('\\', '/');
            return p.StartsWith(root) ? p.Substring(root.Length) : p;
        }

        static string Normalize(string assetPath) => (assetPath ?? "").Replace('\\', '/');

        // ---- GUIDs ----

        public static string AssetPathToGUID(string path)
        {
            path = Normalize(path);
            var full = FullPath(path);
            if (!File.Exists(full) && !Directory.Exists(full)) return "";
            string guid = null;
            var meta = full + ".meta";
            if (File.Exists(meta))
            {
                var m = Regex.Match(File.ReadAllText(meta), @"(?m)^guid:\s*([0-9a-fA-F]+)");
                if (m.Success) guid = m.Groups[1].Value.ToLowerInvariant();
            }
            if (guid == null)
                using (var md5 = MD5.Create())
                    guid = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(path)).Select(b => b.ToString("x2")));
            lock (s_Lock) s_GuidToPath[guid] = path;
            return guid;
        }

        public static string GUIDToAssetPath(string guid)
        {
            lock (s_Lock)
                if (guid != null && s_GuidToPath.TryGetValue(guid, out var path) && Exists(path)) return path;
            foreach (var path in GetAllAssetPaths())
                if (AssetPathToGUID(path) == guid) return path;
            return "";
        }

        static bool Exists(string assetPath) => File.Exists(FullPath(assetPath)) || Directory.Exists(FullPath(assetPath));

        public static bool TryGetGUIDAndLocalFileIdentifier(Object obj, out string guid, out long localId)
        {
            guid = null;
            localId = 0;
            var path = GetAssetPath(obj);
            if (string.IsNullOrEmpty(path)) return false;
            guid = AssetPathToGUID(path);
            localId = obj is MonoScript ? 11500000 : 11400000;
            return !string.IsNullOrEmpty(guid);
        }

        public static string GetAssetPath(Object obj)
        {
            if (obj == null) return "";
            lock (s_Lock)
                foreach (var pair in s_Loaded)
                    if (ReferenceEquals(pair.Value.asset, obj)) return pair.Key;
            return "";
        }

        // ---- Searching ----

        /// <summary>The files under Assets (and Packages, if there is such a folder), directory links followed, no
        /// .meta files, in ordinal order.</summary>
        public static string[] GetAllAssetPaths()
        {
            var result = new List<string>();
            foreach (var top in new[] { "Assets", "Packages" })
            {
                var dir = FullPath(top);
                if (Directory.Exists(dir))
                    result.AddRange(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                        .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                        .Select(ToAssetPath));
            }
            result.Sort(StringComparer.Ordinal);
            return result.ToArray();
        }

        /// <summary>Unity's search filter: words match the file name without extension (substring, any case);
        /// "t:Type" keeps assets of that type (or a type deriving from it).</summary>
        public static string[] FindAssets(string filter)
        {
            var words = new List<string>();
            var types = new List<string>();
            foreach (var token in (filter ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.StartsWith("t:", StringComparison.OrdinalIgnoreCase)) types.Add(token.Substring(2));
                else words.Add(token);
            }
            var result = new List<string>();
            foreach (var path in GetAllAssetPaths())
            {
                var name = Path.GetFileNameWithoutExtension(path);
                if (!words.All(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                if (types.Count > 0)
                {
                    var type = GetMainAssetTypeAtPath(path);
                    if (type == null || !types.Any(t => IsOfType(type, t))) continue;
                }
                result.Add(AssetPathToGUID(path));
            }
            return result.ToArray();
        }

        static bool IsOfType(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static Type GetMainAssetTypeAtPath(string assetPath)
        {
            assetPath = Normalize(assetPath);
            lock (s_Lock)
                if (s_Loaded.TryGetValue(assetPath, out var entry) && entry.asset != null) return entry.asset.GetType();
            var full = FullPath(assetPath);
            if (!File.Exists(full)) return null;
            var ext = Path.GetExtension(assetPath).ToLowerInvariant();
            if (ext == ".cs") return typeof(MonoScript);
            if (ext == ".unity") return typeof(SceneAsset);
            if (s_TextAssetExtensions.Contains(ext)) return typeof(TextAsset);
            if (ext == ".asset") return StoredType(full);
            return null;
        }

        /// <summary>The type a JSON asset file names, null when it names none that is loaded.</summary>
        static Type StoredType(string fullPath)
        {
            try
            {
                var typeName = (string)JObject.Parse(File.ReadAllText(fullPath))["type"];
                return typeName == null ? null : FindType(typeName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = assembly.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        // ---- Loading ----

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => LoadAssetAtPath(assetPath, typeof(T)) as T;

        public static Object LoadAssetAtPath(string assetPath, Type type)
        {
            var asset = Load(Normalize(assetPath));
            return asset != null && type.IsInstanceOfType(asset) ? asset : null;
        }

        public static Object[] LoadAllAssetsAtPath(string assetPath)
        {
            var asset = Load(Normalize(assetPath));
            return asset == null ? new Object[0] : new[] { asset };
        }

        /// <summary>The object for a path: the one already loaded while its file is unchanged, else read from disk
        /// (null when the file cannot be read as an asset).</summary>
        static Object Load(string assetPath)
        {
            var full = FullPath(assetPath);
            lock (s_Lock)
            {
                var exists = File.Exists(full);
                if (s_Loaded.TryGetValue(assetPath, out var entry))
                {
                    if (entry.asset != null && (!exists || File.GetLastWriteTimeUtc(full) == entry.writeTime)) return entry.asset;
                    if (!exists) return null;
                }
                if (!exists) return null;
                var asset = Read(assetPath, full);
                if (asset == null) return null;
                asset.name = Path.GetFileNameWithoutExtension(assetPath);
                Remember(assetPath, asset);
                return asset;
            }
        }

        static Object Read(string assetPath, string full)
        {
            var type = GetMainAssetTypeAtPath(assetPath);
            if (type == null) return null;
            if (type == typeof(MonoScript)) return new MonoScript(File.ReadAllText(full));
            if (type == typeof(TextAsset)) return new TextAsset(File.ReadAllText(full));
            if (type == typeof(SceneAsset)) return new SceneAsset();
            if (!typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            try
            {
                var data = JObject.Parse(File.ReadAllText(full))["data"];
                var so = ScriptableObject.CreateInstance(type);
                if (data != null) JsonUtility.FromJsonOverwrite(data.ToString(), so);
                return so;
            }
            catch (Exception)
            {
                // Unity gives null for an asset that no longer deserializes.
                return null;
            }
        }

        static void Remember(string assetPath, Object asset)
        {
            var full = FullPath(assetPath);
            s_Loaded[assetPath] = new Entry { asset = asset, writeTime = File.Exists(full) ? File.GetLastWriteTimeUtc(full) : default };
            var m = Regex.Match(assetPath, @"(?:^|/)Resources/(.+)\.[^./]+$");
            if (m.Success) Resources.Register(m.Groups[1].Value, asset);
        }

        // ---- Writing ----

        public static void CreateAsset(Object asset, string path)
        {
            path = Normalize(path);
            var full = FullPath(path);
            if (!Directory.Exists(Path.GetDirectoryName(full)))
                throw new DirectoryNotFoundException("CreateAsset: the folder of " + path + " does not exist");
            lock (s_Lock)
            {
                // An asset that stands at the path is deleted first, as Unity does: its object is destroyed.
                if (s_Loaded.TryGetValue(path, out var replaced) && replaced.asset != asset) Object.DestroyImmediate(replaced.asset);
                asset.name = Path.GetFileNameWithoutExtension(path);
                Write(asset, full);
                Remember(path, asset);
                s_PendingImports.Add(path);
            }
            AssetPathToGUID(path);
        }

        static void Write(Object asset, string full)
        {
            var root = new JObject { ["type"] = asset.GetType().FullName, ["name"] = asset.name };
            if (asset is ScriptableObject) root["data"] = JObject.Parse(JsonUtility.ToJson(asset));
            else if (asset is AnimationsModel model) root["data"] = model.ToJson();
            File.WriteAllText(full, root.ToString());
        }

        internal interface AnimationsModel
        {
            JToken ToJson();
        }

        internal static void SetDirty(Object target)
        {
            if (target == null) return;
            lock (s_Lock) s_Dirty.Add(target);
        }

        /// <summary>Writes every changed asset that has a path back to its file.</summary>
        public static void SaveAssets()
        {
            lock (s_Lock)
            {
                foreach (var asset in s_Dirty.ToList())
                {
                    var path = GetAssetPath(asset);
                    if (string.IsNullOrEmpty(path) || !(asset is ScriptableObject || asset is AnimationsModel)) continue;
                    var full = FullPath(path);
                    Write(asset, full);
                    s_Loaded[path].writeTime = File.GetLastWriteTimeUtc(full);
                }
                s_Dirty.Clear();
            }
        }

        public static void ImportAsset(string path) => ImportAsset(path, ImportAssetOptions.Default);
        public static void ImportAsset(string path, ImportAssetOptions options)
        {
            lock (s_Lock) s_PendingImports.Add(Normalize(path));
            RunPostprocessors();
        }

        /// <summary>Forgets assets whose file is gone, loads the assets under Resources folders (so that
        /// Resources.Load finds them) and runs the postprocessors.</summary>
        public static void Refresh() => Refresh(ImportAssetOptions.Default);
        public static void Refresh(ImportAssetOptions options)
        {
            lock (s_Lock)
                foreach (var path in s_Loaded.Keys.ToList())
                    if (!File.Exists(FullPath(path)) && !(s_Loaded[path].asset is AnimationsModel))
                        s_Loaded.Remove(path);
            foreach (var path in GetAllAssetPaths().Where(p => Regex.IsMatch(p, @"(?:^|/)Resources/")))
                Load(path);
            RunPostprocessors();
        }

        /// <summary>Calls each AssetPostprocessor's static OnPostprocessAllAssets with the assets created or imported
        /// since the last call.</summary>
        internal static void RunPostprocessors()
        {
            string[] imported;
            lock (s_Lock)
            {
                if (s_PendingImports.Count == 0) return;
                imported = s_PendingImports.Distinct().ToArray();
                s_PendingImports.Clear();
            }
            var none = new string[0];
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(AssetPostprocessor).IsAssignableFrom(t) && t != typeof(AssetPostprocessor)))
                    type.GetMethod("OnPostprocessAllAssets", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(null, new object[] { imported, none, none, none });
            }
        }
    }

    public static class ProjectWindowUtil
    {
        /// <summary>The folder new assets go to (Unity: the folder selected in the project window).</summary>
        public static string TargetFolder { get; set; } = "Assets";

        /// <summary>Creates the asset under TargetFolder with the given file name (made unique) and imports it.</summary>
        public static void CreateAsset(Object asset, string pathName)
        {
            var path = UniquePath(TargetFolder + "/" + pathName);
            AssetDatabase.CreateAsset(asset, path);
            AssetDatabase.RunPostprocessors();
        }

        /// <summary>The file name the user types when a new script is named (null: the default name is kept).</summary>
        public static string NewFileName { get; set; }

        /// <summary>Writes the template under TargetFolder with the name the user gives it (NewFileName, else the default),
        /// #SCRIPTNAME# replaced with the file's name, and imports it.</summary>
        public static void CreateScriptAssetFromTemplateFile(string templatePath, string defaultNewFileName)
        {
            var path = UniquePath(TargetFolder + "/" + (NewFileName ?? defaultNewFileName));
            var scriptName = Path.GetFileNameWithoutExtension(path).Replace(" ", "");
            File.WriteAllText(Path.Combine(AssetDatabase.ProjectPath, path), File.ReadAllText(templatePath).Replace("#SCRIPTNAME#", scriptName));
            AssetDatabase.ImportAsset(path);
        }

        static string UniquePath(string path)
        {
            var dir = Path.GetDirectoryName(path).Replace('\\', '/');
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int n = 1; File.Exists(Path.Combine(AssetDatabase.ProjectPath, path)); n++)
                path = dir + "/" + name + " " + n + ext;
            return path;
        }
    }
}
