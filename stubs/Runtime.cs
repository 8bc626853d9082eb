// Stand-in for the engine's runtime services (UnityEngine): Application, Time, Screen, Input,
// Debug, JsonUtility and the enums and constants the scripts name. The host (example/) sets input and paths.
using System;
using System.IO;
using System.Text.Json;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer, Android }

    public enum KeyCode { None, Escape }

    public enum UserAuthorization { WebCam }

    public class AsyncOperation { }

    public static class Application
    {
        internal static bool quitRequested;

        /// <summary>A desktop platform, so the scripts take their no-device branches.</summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static string persistentDataPath { get; set; } = ".";
        public static string dataPath { get; set; } = "Data";
        public static int targetFrameRate { get; set; } = -1;

        public static void OpenURL(string url) { Debug.Log("[OpenURL] " + url); }

        /// <summary>The player loop ends after this frame and OnApplicationQuit.</summary>
        public static void Quit() { quitRequested = true; }

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { return new AsyncOperation(); }

        public static bool HasUserAuthorization(UserAuthorization mode) { return true; }

        /// <summary>Renderer stand-in: writes a blank PNG of the screen's size into the folder above dataPath.</summary>
        public static void CaptureScreenshot(string filename)
        {
            string path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath)), filename);
            using (var fs = File.Create(path))
                new ImageWriter().WritePng(new byte[Screen.width * Screen.height * 3], Screen.width, Screen.height, ColorComponents.RedGreenBlue, fs);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>One frame is one fixed step.</summary>
        public static float deltaTime { get { return fixedDeltaTime; } }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 720;
        public static int height { get; set; } = 1280;
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Input
    {
        static bool _held, _down, _up, _pendingDown, _pendingUp;
        static KeyCode _keyUp, _pendingKeyUp;

        /// <summary>Set by the host; pixels from the bottom-left corner.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>Host side: the next frame sees the button go down (true) or up (false).</summary>
        public static void QueueMouseButton(bool down)
        {
            if (down)
                _pendingDown = true;
            else
                _pendingUp = true;
        }

        /// <summary>Host side: the next frame sees the key released.</summary>
        public static void QueueKeyUp(KeyCode key) { _pendingKeyUp = key; }

        internal static void BeginFrame()
        {
            _down = _pendingDown;
            _up = _pendingUp;
            _held = (_held || _down) && !_up;
            _keyUp = _pendingKeyUp;
            _pendingDown = _pendingUp = false;
            _pendingKeyUp = KeyCode.None;
        }

        internal static void Reset()
        {
            _held = _down = _up = _pendingDown = _pendingUp = false;
            _keyUp = _pendingKeyUp = KeyCode.None;
            mousePosition = Vector3.zero;
        }

        public static bool GetMouseButtonDown(int button) { return button == 0 && _down; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && _up; }
        public static bool GetMouseButton(int button) { return button == 0 && _held; }
        public static bool GetKeyUp(KeyCode key) { return key != KeyCode.None && _keyUp == key; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogFormat(string format, params object[] args) { Console.WriteLine(format, args); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    /// <summary>Public fields only, through System.Text.Json; fields missing from the text keep their initialisers.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };
        static readonly JsonSerializerOptions Indented = new JsonSerializerOptions(Plain) { WriteIndented = true };

        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, Plain); }

        public static string ToJson(object obj, bool prettyPrint = false) { return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Indented : Plain); }
    }
}
