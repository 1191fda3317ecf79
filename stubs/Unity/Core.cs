// Stand-in for UnityEngine's core services: logging, application, time, maths, colours, prefs,
// JSON, resources, keyboard input, microphone and audio. Unity cannot run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Whether log lines are printed to standard output (the host's console).</summary>
        public static bool echo = true;
        static readonly object gate = new object();

        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception e) => Write(e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace);

        static void Write(object message, LogType type, string stack = null)
        {
            string text = message?.ToString() ?? "Null";
            lock (gate)
            {
                if (echo) Console.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
            }
            // As in Unity, the event is raised for messages logged on the main thread.
            if (Thread.CurrentThread == Engine.mainThread)
                Engine.Guard(() => Application.RaiseLog(text, stack ?? Environment.StackTrace, type));
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);
        internal static void ClearLogListeners() => logMessageReceived = null;

        public static string version { get; set; } = "1.0";
        public static int targetFrameRate = -1;
        public static bool isPlaying => true;

        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("UNITY_DATA");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Lectures");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static void Quit() => Engine.Quit();

        /// <summary>The stand-in browser: logs the URL, then after a short pause GETs it, following redirects.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Browser] " + url);
            Task.Run(async () =>
            {
                await Task.Delay(300);
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                string next = url;
                // Unlike Unity, which hands the URL to the system's browser, nothing is shown: at
                // most ten requests are made, response bodies are dropped, and a failed request
                // only logs a warning.
                for (int hop = 0; hop < 10 && next != null; hop++)
                {
                    try
                    {
                        using HttpResponseMessage r = await client.GetAsync(Networking.UnityWebRequest.Route(next));
                        Uri location = r.Headers.Location;
                        next = (int)r.StatusCode / 100 == 3 && location != null ? new Uri(new Uri(next), location).ToString() : null;
                    }
                    catch (Exception e) { Debug.LogWarning("[Browser] " + e.Message); next = null; }
                }
            });
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Time scale is ignored here, so scaled and unscaled delta are the same and Time.time
        /// follows the real clock, whereas in Unity timeScale slows or stops deltaTime and time.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float timeScale = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => Engine.Now;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => rng.Next(min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f);
        public static Color clear => new Color(0, 0, 0, 0);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class ColorUtility
    {
        static int Byte(float v) => (int)Math.Round(Mathf.Clamp(v, 0f, 1f) * 255f);
        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        /// <summary>
        /// Unlike Unity, where width and height are read-only and a new resolution takes effect
        /// only after the frame ends, these are plain fields and SetResolution changes them at
        /// once.
        /// </summary>
        public static int width = 1920, height = 1080;
        public static FullScreenMode fullScreenMode = FullScreenMode.Windowed;
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the monitor's native resolution.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class QualitySettings { public static int vSyncCount = 1; }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class Sprite : Object { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>For the host: what a Resources folder would hold. A GameObject becomes an asset.</summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) Engine.MakeAsset(go);
            assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values = new Dictionary<string, object>();
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Load()
        {
            values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();
        }

        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
        /// <summary>
        /// Each set or delete writes the file at once; Unity keeps changes in memory and writes
        /// them on Save or on quitting.
        /// </summary>
        static void Set(string key, object value) { values[key] = value; Save(); }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is long or int ? Convert.ToInt32(v) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void DeleteKey(string key) { values.Remove(key); Save(); }
        public static void DeleteAll() { values.Clear(); Save(); }
    }

    public static class JsonUtility
    {
        /// <summary>As Unity's: public fields and [SerializeField] fields only, no properties.</summary>
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && f.GetCustomAttribute<NonSerializedAttribute>() == null)
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                JsonProperty p = base.CreateProperty(member, ms);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            Error = (s, e) => e.ErrorContext.Handled = true,
        };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only these keys exist, and their numbers follow their order here rather than Unity's key
        /// codes, so a stored or cast number will not match Unity's.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space, KeypadEnter, UpArrow, DownArrow, LeftArrow, RightArrow,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, A, C, V, X, Z,
    }

    /// <summary>Keyboard and mouse, fed by the console device: keys are down for one frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        internal static void Reset() { down.Clear(); next.Clear(); mousePosition = new Vector3(); }
        internal static void Press(IEnumerable<KeyCode> keys) { foreach (KeyCode k in keys) next.Add(k); }
        internal static void BeginFrame() { down.Clear(); down.UnionWith(next); next.Clear(); }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// GetKey is the same as GetKeyDown, so a key is never held past its one frame; in Unity
        /// GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
    }

    /// <summary>Microphones: the devices come from the setting UNITY_MICROPHONES (names separated by ';').</summary>
    public static class Microphone
    {
        static string[] list = new string[0];
        static readonly Dictionary<string, (AudioClip clip, float start)> recording = new Dictionary<string, (AudioClip, float)>();

        internal static void Reset()
        {
            recording.Clear();
            Set(Environment.GetEnvironmentVariable("UNITY_MICROPHONES") ?? "");
        }

        internal static void Set(string names) => list = names.Split(';').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();

        public static string[] devices => list.ToArray();

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var clip = new AudioClip { name = "Microphone", samples = lengthSec * frequency, channels = 1, frequency = frequency };
            recording[deviceName ?? ""] = (clip, Time.realtimeSinceStartup);
            return clip;
        }

        public static void End(string deviceName) => recording.Remove(deviceName ?? "");

        public static bool IsRecording(string deviceName) => recording.ContainsKey(deviceName ?? "") && list.Contains(deviceName);

        public static int GetPosition(string deviceName)
        {
            if (!recording.TryGetValue(deviceName ?? "", out var r)) return 0;
            long pos = (long)((Time.realtimeSinceStartup - r.start) * r.clip.frequency);
            // The loop argument is ignored and the position keeps wrapping round the clip, while
            // in Unity a recording started without looping stops at the clip's end.
            return (int)(pos % r.clip.samples);
        }
    }

    /// <summary>A silent clip: the stand-in microphone hears nothing.</summary>
    public class AudioClip : Object
    {
        public int samples, channels = 1, frequency = 16000;
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Clear(data, 0, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
    }
}
