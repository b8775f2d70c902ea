// Stand-in for Unity's UnityEngine.Application, PlayerPrefs and NetworkReachability (UnityEngine.CoreModule). Paths and flags are settable by the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        static string _dataPath, _persistentDataPath;
        static bool? _batch;
        /// <summary>
        /// These are settable here and start from fixed values; in Unity productName, companyName
        /// and version are read-only and come from the Player Settings.
        /// </summary>
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string version { get; set; } = "1.0";
        // As in a standalone build: <program folder>/<product>_Data, so its parent is the program's folder.
        public static string dataPath { get => _dataPath ?? Path.Combine(AppContext.BaseDirectory.TrimEnd('/', '\\'), productName + "_Data"); set => _dataPath = value; }
        public static string persistentDataPath
        {
            get { var p = _persistentDataPath ?? Path.Combine(Path.GetTempPath(), "unity-standin", companyName, productName); Directory.CreateDirectory(p); return p; }
            set => _persistentDataPath = value;
        }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static bool isBatchMode { get => _batch ?? Environment.GetCommandLineArgs().Any(a => a == "-batchmode" || a == "-nographics"); set => _batch = value; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// This is settable here and stays at its value until set; Unity's internetReachability is
        /// read-only and reports the device's current connection.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool isQuitting { get; internal set; }

        public static event Action quitting;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string c, string s, LogType t) { try { logMessageReceived?.Invoke(c, s, t); } catch { } }
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void ResetEvents() { quitting = null; }

        // A scene can be loaded when the host registered it (SceneManagement.SceneBuilders).
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneBuilders.IsRegistered(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneBuilders.Count;
        /// <summary>
        /// This does nothing here, whereas Unity opens the URL with the system's default handler,
        /// such as the web browser.
        /// </summary>
        public static void OpenURL(string url) { }
        // Runs OnApplicationQuit and Application.quitting (PlayerLoopStandIn.Quit); the host decides whether the process ends (QuitRequested).
        public static void Quit() => PlayerLoopStandIn.Quit();
        /// <summary>
        /// The exit code is ignored here; in a Unity player the process ends with that code.
        /// </summary>
        public static void Quit(int exitCode) => PlayerLoopStandIn.Quit();
    }

    // Kept in <persistentDataPath>/PlayerPrefs.json as key -> "i:<int>" | "f:<float>" | "s:<string>".
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values()
        {
            var f = FilePath;
            if (values != null && loadedFrom == f) return values;
            loadedFrom = f;
            values = new Dictionary<string, string>();
            try { if (File.Exists(f)) values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)) ?? values; } catch (Exception) { }
            return values;
        }
        static void Set(string key, string v) { lock (gate) Values()[key] = v; }
        static string Get(string key, char kind) { lock (gate) return Values().TryGetValue(key, out var v) && v.Length >= 2 && v[0] == kind ? v.Substring(2) : null; }

        public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s:" + (value ?? ""));
        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(Get(key, 'i'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => float.TryParse(Get(key, 'f'), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;
        public static bool HasKey(string key) { lock (gate) return Values().ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values().Remove(key); }
        public static void DeleteAll() { lock (gate) Values().Clear(); }
        public static void Save()
        {
            lock (gate) File.WriteAllText(FilePath, JsonSerializer.Serialize(Values(), new JsonSerializerOptions { WriteIndented = true }));
        }
        internal static void SaveIfLoaded() { if (values != null) try { Save(); } catch (Exception e) { Debug.LogException(e); } }
        // Forget what is in memory (the next access reads the file again); used by PlayerLoopStandIn.Reset.
        internal static void Unload() { lock (gate) { values = null; loadedFrom = null; } }
    }
}
