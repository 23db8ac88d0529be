// Stand-in for the Unity player's statics: Application (persistentDataPath and version are set by
// the host), Screen (the display), Cursor, QualitySettings, Mathf and Debug (to the console).
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath { get; set; }
        public static string version { get; set; }
        /// <summary>
        /// Always false here; Unity gives true inside the editor.
        /// </summary>
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; }
    }

    public static class Screen
    {
        public static Resolution[] resolutions { get; set; } = Array.Empty<Resolution>();
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; }

        /// <summary>
        /// Applies at once here; Unity switches resolution only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        Windowed,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Mathf
    {
        public static float Log10(float f) => (float)Math.Log10(f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
