// Stand-in for the Unity engine: Application. persistentDataPath is the folder named by GAME_DATA_DIR
// (default ./userdata); streamingAssetsPath is StreamingAssets/ at the repository's root.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, WindowsEditor = 7, OSXPlayer = 1 }
    public enum SystemLanguage { English = 10, Portuguese = 28, Spanish = 34, French = 14, German = 15, Unknown = 43 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        static string s_root;
        /// The repository's root: GAME_ROOT, else the first folder upwards holding Game.csproj.
        public static string RootPath
        {
            get
            {
                if (s_root != null) return s_root;
                var env = Environment.GetEnvironmentVariable("GAME_ROOT");
                if (!string.IsNullOrEmpty(env)) return s_root = Path.GetFullPath(env);
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                        if (File.Exists(Path.Combine(d.FullName, "Game.csproj"))) return s_root = d.FullName;
                return s_root = Directory.GetCurrentDirectory();
            }
        }

        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                var path = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "userdata" : dir);
                Directory.CreateDirectory(path);
                return path.Replace('\\', '/');
            }
        }
        public static string streamingAssetsPath => Path.Combine(RootPath, "StreamingAssets").Replace('\\', '/');
        /// The player's own data folder, inside its install folder. The stand-in player is installed in the
        /// data folder, so what the game writes beside itself (the QA metrics zip) lands there, not in the repository.
        public static string dataPath => Path.Combine(persistentDataPath, productName + "_Data").Replace('\\', '/');
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "game-cache").Replace('\\', '/');
        /// <summary>
        /// isEditor, isFocused and isBatchMode are fixed here, unlike Unity, which reports how the
        /// player is actually running.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; }
        public static string productName => "Game";
        /// <summary>
        /// companyName is always empty and version always "1.0" here. Unity reads both from the
        /// player settings.
        /// </summary>
        public static string companyName => "";
        public static string version => "1.0";
        public static string unityVersion => "6000.0";
        public static string identifier => "game";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;

        /// Set by Quit; the start ends with this code.
        public static int? QuitCode { get; private set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (QuitCode != null) return;
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            QuitCode = exitCode;
            quitting?.Invoke();
        }
        internal static void ResetQuit() => QuitCode = null;
        /// <summary>
        /// Only logs the URL. Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"OpenURL {url}");
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.CanLoad(levelName);
        /// <summary>
        /// Any non-negative index counts as loadable here. Unity checks it against the scenes in
        /// the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0;

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }
    }
}
