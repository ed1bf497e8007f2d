// Stand-in for UnityEngine.Screen, Cursor, SystemInfo and GUIUtility (Unity is not available here):
// the screen's size and mode, the cursor's state and the clipboard as data; no window exists.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public enum CursorMode { Auto, ForceSoftware }

    public static class Screen
    {
        /// <summary>The size the device's screen is taken to have.</summary>
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        public static bool fullScreen { get; set; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        /// <summary>The cursor image in use (null: the system arrow) and its hotspot.</summary>
        internal static Texture2D s_Texture;
        internal static Vector2 s_Hotspot;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            s_Texture = texture;
            s_Hotspot = hotspot;
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard; kept in the process, as no desktop clipboard is reachable here.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
