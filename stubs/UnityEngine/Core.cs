// Stand-in for the Unity engine: Time, Debug, Application, Screen, Cursor, PlayerPrefs, JsonUtility, Resources and settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Real time since startup advances by the game step here, not by wall-clock time as in
        /// Unity.
        /// </summary>
        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
            realtimeSinceStartup += step;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        public static bool isMobilePlatform => false;
        public static bool isEditor => false;
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-stand-in");
        internal static bool quitRequested;

        public static void Quit() { quitRequested = true; }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        /// <summary>
        /// The new size applies at once here, while Unity switches resolution only when the current
        /// frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum ShadowQuality
    {
        Disable,
        HardOnly,
        All
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    /// <summary>Kept in a JSON file under persistentDataPath; Save writes it.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonNode> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, JsonNode> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = new Dictionary<string, JsonNode>();
                    if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject stored)
                    {
                        foreach (var pair in stored) values[pair.Key] = pair.Value?.DeepClone();
                    }
                }
                return values;
            }
        }

        internal static void Reload() { values = null; }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out JsonNode v) && v is JsonValue j && j.TryGetValue(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out JsonNode v) && v is JsonValue j && j.TryGetValue(out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out JsonNode v) && v is JsonValue j && j.TryGetValue(out string s) ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = JsonValue.Create(value);
        public static void SetFloat(string key, float value) => Values[key] = JsonValue.Create(value);
        public static void SetString(string key, string value) => Values[key] = JsonValue.Create(value ?? "");

        /// <summary>
        /// Only this writes the file; unlike Unity, nothing saves the prefs automatically when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            JsonObject stored = new JsonObject();
            foreach (var pair in Values) stored[pair.Key] = pair.Value?.DeepClone();
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, stored.ToJsonString());
        }
    }

    /// <summary>Public and [SerializeField] fields, nested serializable classes, arrays and lists.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => obj == null ? "" : Write(obj, obj.GetType()).ToJsonString();

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>
        /// A ScriptableObject type is created and filled here, unlike Unity's FromJson, which
        /// rejects types derived from UnityEngine.Object.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object target = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (JsonNode.Parse(json) is not JsonObject node) throw new ArgumentException("JSON parse error: not an object.");
            Fill(node, objectToOverwrite);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t.Assembly != typeof(JsonUtility).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)))) yield return f;
                }
            }
        }

        private static void Fill(JsonObject node, object target)
        {
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                if (node.TryGetPropertyValue(field.Name, out JsonNode value)) field.SetValue(target, Read(value, field.FieldType));
            }
        }

        private static object Read(JsonNode node, Type type)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
            if (type.IsEnum) return Enum.ToObject(type, node.GetValue<int>());
            if (type.IsPrimitive) return node.Deserialize(type);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JsonNode item in node.AsArray()) list.Add(Read(item, element));
                if (!type.IsArray) return list;
                Array array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            object nested = Activator.CreateInstance(type, true);
            Fill(node.AsObject(), nested);
            return nested;
        }

        private static JsonNode Write(object value, Type type)
        {
            if (value == null) return type == typeof(string) ? JsonValue.Create("") : null;
            if (type == typeof(string) || type.IsPrimitive) return JsonSerializer.SerializeToNode(value, type);
            if (type.IsEnum) return JsonValue.Create(Convert.ToInt32(value));
            if (value is IList list)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                JsonArray array = new JsonArray();
                foreach (object item in list) array.Add(Write(item, element));
                return array;
            }
            JsonObject node = new JsonObject();
            foreach (FieldInfo field in Fields(type)) node[field.Name] = Write(field.GetValue(value), field.FieldType);
            return node;
        }
    }

    /// <summary>Resources/&lt;path&gt;.json beside the game's assembly fills a ScriptableObject; anything else is null.</summary>
    public static class Resources
    {
        /// <summary>
        /// Only ScriptableObject types load, from a JSON file, while Unity loads any asset type
        /// stored under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(ScriptableObject).IsAssignableFrom(typeof(T))) return null;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            T asset = (T)JsonUtility.FromJson(File.ReadAllText(file), typeof(T));
            asset.name = Path.GetFileName(path);
            return asset;
        }
    }
}
