// Stand-in for the Unity engine: Application, Debug, PlayerPrefs, Resources, JsonUtility, Mathf, the small value
// types and assets the project calls, and the namespaces UnityEngine.Assertions, UnityEngine.SceneManagement and
// UnityEngine.UIElements (as used). The host sets Application.dataPath, isPlaying and the other flags.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2,
    }

    public static class Application
    {
        static RuntimePlatform? s_Platform;

        /// <summary>Settable by the host; default: the current directory + "/Assets".</summary>
        public static string dataPath { get; set; } = Directory.GetCurrentDirectory().Replace('\\', '/') + "/Assets";
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity3d-persistent").Replace('\\', '/');
        public static bool isPlaying { get; set; }
        public static bool isEditor { get; set; } = true;
        public static bool isBatchMode { get; set; } = true;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static RuntimePlatform platform
        {
            get
            {
                if (s_Platform.HasValue) return s_Platform.Value;
                // Unless the host has set a value, only the Windows and Linux values come out. On
                // macOS the separator is '/', so an editor run reports LinuxEditor, where Unity
                // would report OSXEditor.
                bool windows = Path.DirectorySeparatorChar == '\\';
                return isEditor ? (windows ? RuntimePlatform.WindowsEditor : RuntimePlatform.LinuxEditor)
                                : (windows ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer);
            }
            set => s_Platform = value;
        }

        /// <summary>Every URL passed to OpenURL, in order (nothing is opened).</summary>
        public static readonly List<string> openedURLs = new List<string>();
        public static void OpenURL(string url)
        {
            lock (openedURLs) openedURLs.Add(url);
        }
    }

    /// <summary>Writes to the console: Log and LogWarning to Console.Out, LogError and LogException to Console.Error.</summary>
    public static class Debug
    {
        static string Text(object message) => message?.ToString() ?? "Null";
        public static void Log(object message) => Console.Out.WriteLine(Text(message));
        public static void LogWarning(object message) => Console.Out.WriteLine(Text(message));
        public static void LogError(object message) => Console.Error.WriteLine(Text(message));
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    /// <summary>Kept in memory.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (s_Values) return s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        }
        public static void SetInt(string key, int value)
        {
            lock (s_Values) s_Values[key] = value;
        }
        public static string GetString(string key, string defaultValue = "")
        {
            lock (s_Values) return s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }
        public static void SetString(string key, string value)
        {
            lock (s_Values) s_Values[key] = value;
        }
        public static void DeleteAll()
        {
            lock (s_Values) s_Values.Clear();
        }
    }

    /// <summary>Assets come from a registry that the host or the editor stand-in fills (Register), keyed by the path
    /// under a Resources folder without extension. Sprites are also found as image files in the Resources folders
    /// under Application.dataPath (one blank placeholder sprite per image, or one per sprite a sheet's .meta names).</summary>
    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> s_Assets = new Dictionary<string, List<Object>>();
        static readonly Dictionary<string, Sprite[]> s_SpriteFiles = new Dictionary<string, Sprite[]>();
        static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg", ".psd", ".tga", ".gif", ".bmp", ".tif", ".tiff" };

        public static void Register(string path, Object asset)
        {
            lock (s_Assets)
            {
                if (!s_Assets.TryGetValue(path, out var list)) s_Assets[path] = list = new List<Object>();
                list.Add(asset);
            }
        }

        public static T Load<T>(string path) where T : Object
        {
            lock (s_Assets)
                if (s_Assets.TryGetValue(path, out var list) && list.OfType<T>().FirstOrDefault(a => a != null) is T found)
                    return found;
            return typeof(T) == typeof(Sprite) ? (T)(Object)SpriteFiles(path, false).FirstOrDefault() : null;
        }

        /// <summary>What stands at path or in the folder path.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var result = new List<T>();
            lock (s_Assets)
                foreach (var pair in s_Assets.OrderBy(p => p.Key, StringComparer.Ordinal))
                    if (pair.Key == path || path == "" || pair.Key.StartsWith(path.TrimEnd('/') + "/"))
                        result.AddRange(pair.Value.OfType<T>().Where(a => a != null));
            if (typeof(T) == typeof(Sprite)) result.AddRange(SpriteFiles(path, true).Cast<T>());
            return result.ToArray();
        }

        static IEnumerable<Sprite> SpriteFiles(string path, bool folder)
        {
            if (!Directory.Exists(Application.dataPath)) yield break;
            foreach (var resources in Directory.EnumerateDirectories(Application.dataPath, "Resources", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
            {
                var target = Path.Combine(resources, path);
                var files = new List<string>();
                if (folder && Directory.Exists(target))
                    files.AddRange(Directory.GetFiles(target).OrderBy(f => f, StringComparer.Ordinal));
                files.AddRange(s_ImageExtensions.Select(e => target + e).Where(File.Exists));
                foreach (var file in files.Where(f => s_ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                    foreach (var sprite in SpritesOf(file))
                        yield return sprite;
            }
        }

        static Sprite[] SpritesOf(string file)
        {
            lock (s_SpriteFiles)
            {
                if (s_SpriteFiles.TryGetValue(file, out var sprites)) return sprites;
                var names = new List<string>();
                var meta = file + ".meta";
                if (File.Exists(meta))
                {
                    var text = File.ReadAllText(meta);
                    var sheet = Regex.Match(text, @"\n    sprites:\s*\n((?:      .*\n|    - .*\n)*)");
                    if (Regex.IsMatch(text, @"spriteMode:\s*2") && sheet.Success)
                        names.AddRange(Regex.Matches(sheet.Groups[1].Value, @"(?m)^      name: (.*?)\r?$").Cast<Match>().Select(m => m.Groups[1].Value));
                }
                if (names.Count == 0) names.Add(Path.GetFileNameWithoutExtension(file));
                return s_SpriteFiles[file] = names.Select(n => new Sprite { m_Name = n }).ToArray();
            }
        }
    }

    /// <summary>Hands on to Newtonsoft.Json with Unity's rules: the serialized fields only (public or
    /// [SerializeField]), no properties; lists are replaced, not appended to.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) =>
            string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject(json, type, s_Settings);
        public static void FromJsonOverwrite(string json, object objectToOverwrite) =>
            JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);

        sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                Serialization.SerializedFields(objectType).Where(f => !typeof(Object).IsAssignableFrom(f.FieldType)).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
    }

    [Serializable]
    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The width and height are dropped and no pixels are stored; a Unity Texture2D holds width
        /// × height pixels.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    /// <summary>Blank: only its name.</summary>
    public sealed class Sprite : Object
    {
        internal Sprite() { }
        /// <summary>
        /// The texture, rect and pivot are ignored, so the result is the same blank sprite whatever
        /// is passed; Unity's Sprite.Create cuts the sprite from that region of the texture with
        /// that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class TextAsset : Object
    {
        readonly string m_Text;
        public TextAsset(string text) { m_Text = text ?? ""; }
        public string text => m_Text;
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) { }
    }

    public static class Assert
    {
        public static void IsTrue(bool condition, string message = null)
        {
            // The check always runs and throws here. Unity's Assert methods are conditional on
            // UNITY_ASSERTIONS, so builds without that symbol drop the calls.
            if (!condition) throw new AssertionException("Value was False", message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}

namespace UnityEngine.UIElements
{
    public class VisualElement { }
}
