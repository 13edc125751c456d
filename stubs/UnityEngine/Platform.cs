// Stand-in for the Unity engine: screen, quality, system, application paths, time, logging and screenshots.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => width + " x " + height;
    }

    // A fixed 1280x720 screen; SetResolution only records the full-screen mode.
    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution => new Resolution { width = 1280, height = 720 };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1, antiAliasing;
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>
        /// Always 2048 here; Unity reports the graphics card's memory in megabytes.
        /// </summary>
        public static int graphicsMemorySize => 2048;
    }

    public enum SystemLanguage { English = 10, French = 14, Unknown = 42 }

    public static class Application
    {
        static string data, cache, app;

        // RALNOLIN_DATA, RALNOLIN_CACHE and RALNOLIN_APP, by default folders under ~/.ralnolin (or ./.ralnolin without a home).
        static string Dir(ref string slot, string variable, string fallback)
        {
            if (slot != null) return slot;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string root = Path.Combine(string.IsNullOrEmpty(home) ? Directory.GetCurrentDirectory() : home, ".ralnolin");
            string v = Environment.GetEnvironmentVariable(variable);
            slot = Path.GetFullPath(string.IsNullOrEmpty(v) ? Path.Combine(root, fallback) : v);
            Directory.CreateDirectory(slot);
            return slot;
        }

        public static string persistentDataPath => Dir(ref data, "RALNOLIN_DATA", "data");
        public static string temporaryCachePath => Dir(ref cache, "RALNOLIN_CACHE", "cache");
        public static string dataPath => Dir(ref app, "RALNOLIN_APP", Path.Combine("app", "RalnoLin_Data"));

        public static bool runInBackground;
        public static int targetFrameRate = -1;

        // From LC_ALL, LC_MESSAGES or LANG (fr_FR.UTF-8 gives French).
        public static SystemLanguage systemLanguage
        {
            get
            {
                string lang = Environment.GetEnvironmentVariable("LC_ALL");
                if (string.IsNullOrEmpty(lang)) lang = Environment.GetEnvironmentVariable("LC_MESSAGES");
                if (string.IsNullOrEmpty(lang)) lang = Environment.GetEnvironmentVariable("LANG");
                lang = (lang ?? "").ToLowerInvariant();
                return lang.StartsWith("fr") ? SystemLanguage.French : lang.StartsWith("en") ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }

        // The loop ends after the current frame.
        public static void Quit() { PlayerHost.quitRequested = true; }

        /// <summary>
        /// Only prints the URL; Unity opens it, usually in the default browser.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame = -1;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1f;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        // deltaTime is the real frame time, at most 1/3 s, times timeScale.
        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            float real = lastFrame < 0 ? 1f / fps : (float)(now - lastFrame);
            lastFrame = now;
            unscaledDeltaTime = real;
            deltaTime = Math.Min(real, 1f / 3f) * timeScale;
            unscaledTime += real;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn: writes the `screen` listing of the last Repaint pass instead of an image.
        public static void CaptureScreenshot(string filename)
        {
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(filename, GUI.Listing() + "\n");
            }
            catch (Exception e) { Debug.LogError("CaptureScreenshot: " + e.Message); }
        }
    }
}
