// Part of the plain stand-in for the Unity engine, not Unity: application, logs, prefs, resources, JSON, math, textures, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by the host: the "&lt;name&gt;_Data" folder, with '/' separators as in Unity.</summary>
        public static string dataPath { get; set; }
        public static string version { get; set; }

        /// <summary>Opens nothing: logs "OpenURL: url" and records it in Host.OpenedUrls.</summary>
        public static void OpenURL(string url)
        {
            Host.OpenedUrls.Add(url);
            Debug.Log("OpenURL: " + url);
        }

        /// <summary>
        /// Only sets Host.QuitRequested for the host's loops to read; Unity's Quit ends the running
        /// player.
        /// </summary>
        public static void Quit() => Host.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("[Log] " + message);
        public static void LogError(object message) => Write("[Error] " + message);

        public static void LogException(Exception exception)
        {
            Write("[Exception] " + exception.GetType().Name + ": " + exception.Message);
            Console.WriteLine(exception.StackTrace);
        }

        private static void Write(string line)
        {
            lock (Host.Logs) Host.Logs.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>Kept in a JSON file (Host.PlayerPrefsPath), written at each change.</summary>
    public static class PlayerPrefs
    {
        internal static Dictionary<string, string> prefs;
        private static string file;

        private static Dictionary<string, string> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                file = Host.PlayerPrefsPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d", "PlayerPrefs.json");
                return prefs = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            }
        }

        public static string GetString(string key, string defaultValue) => Prefs.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            // Each SetString rewrites the whole file at once, whereas Unity keeps changes in
            // memory until PlayerPrefs.Save is called or the application quits.
            File.WriteAllText(file, JsonSerializer.Serialize(prefs));
        }
    }

    /// <summary>Loads "&lt;path&gt;.json" from Host.ResourcesFolder into a ScriptableObject of the type asked.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (loaded.TryGetValue(path, out Object cached) && cached && systemTypeInstance.IsInstanceOfType(cached)) return cached;
            string file = Path.Combine(Host.ResourcesFolder ?? "", path + ".json");
            if (!File.Exists(file)) return null;
            var asset = (ScriptableObject)Activator.CreateInstance(systemTypeInstance, true);
            asset.name = Path.GetFileName(path);
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            Host.Call(asset, "Awake");
            Host.Call(asset, "OnEnable");
            return loaded[path] = asset;
        }
    }

    /// <summary>The fields Unity serializes: public ones and [SerializeField] ones, of serializable types.</summary>
    internal static class Ser
    {
        private static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] Fields(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out FieldInfo[] fields)) return fields;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
                return cache[type] = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(f => ((f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly) || f.IsDefined(typeof(SerializeField))) && Ok(f.FieldType)).ToArray();
            }
        }

        internal static bool Ok(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t)
            || (t.IsArray && t.GetArrayRank() == 1 && Ok(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Ok(t.GetGenericArguments()[0]))
            || (t.IsValueType && !t.IsGenericType)
            || (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true);

        internal static bool Json(Type t) => !typeof(Object).IsAssignableFrom(t) && !typeof(UnityEventBase).IsAssignableFrom(t);
    }

    /// <summary>Unity's JSON rules: public and [SerializeField] fields, enums as numbers, null strings as "".</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions stringOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            Write(sb, obj, obj.GetType());
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            object o = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, o);
            return o;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            using JsonDocument doc = JsonDocument.Parse(json);
            // A root that is not a JSON object leaves the target unchanged here, whereas Unity's
            // JsonUtility throws an ArgumentException for it.
            Fill(objectToOverwrite, doc.RootElement);
        }

        private static void Fill(object target, JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (FieldInfo f in Ser.Fields(target.GetType()))
            {
                if (!Ser.Json(f.FieldType) || !e.TryGetProperty(f.Name, out JsonElement v)) continue;
                try { f.SetValue(target, Read(v, f.FieldType, f.GetValue(target))); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is OverflowException) { }
            }
        }

        private static object Read(JsonElement v, Type t, object current)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? current : null;
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t.IsEnum) return Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t.IsArray || t.IsGenericType)
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = v.EnumerateArray().Select(x => Read(x, et, null)).ToList();
                if (!t.IsArray)
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object item in items) list.Add(item);
                    return list;
                }
                var array = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            object o = current ?? Activator.CreateInstance(t, true);
            Fill(o, v);
            return o;
        }

        private static void Write(StringBuilder sb, object v, Type t)
        {
            switch (v)
            {
                case null when t == typeof(string):
                    sb.Append("\"\"");
                    break;
                case null when t.IsArray || t.IsGenericType:
                    sb.Append("[]");
                    break;
                case null:
                    Write(sb, Activator.CreateInstance(t, true), t);
                    break;
                case string s:
                    sb.Append(JsonSerializer.Serialize(s, stringOptions));
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case Enum:
                    sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                    break;
                case IFormattable f when t.IsPrimitive:
                    sb.Append(f.ToString(v is float || v is double ? "R" : null, CultureInfo.InvariantCulture));
                    break;
                case IList l:
                    Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    sb.Append('[');
                    for (int i = 0; i < l.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(sb, l[i], et);
                    }
                    sb.Append(']');
                    break;
                default:
                    sb.Append('{');
                    bool first = true;
                    foreach (FieldInfo field in Ser.Fields(v.GetType()).Where(x => Ser.Json(x.FieldType)))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append('"').Append(field.Name).Append("\":");
                        Write(sb, field.GetValue(v), field.FieldType);
                    }
                    sb.Append('}');
                    break;
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
    }

    public struct Vector4
    {
        public static Vector4 zero => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Keeps only the texture, and rect, pivot, pixelsPerUnit and the other arguments are
        /// ignored, whereas Unity builds the sprite's geometry from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>PNG only: the size comes from the IHDR chunk; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Png)) return false;
            // Only the width and height are read from the header and no pixels are kept; Unity's
            // LoadImage also accepts JPEG data and fills the texture with the decoded pixels.
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }
    public class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only so that the scripts' using directive resolves; nothing here is called.</summary>
    public static class SceneManager
    {
    }
}
