// Stand-in for Unity: Time, Debug, SystemInfo, Application, Screen and the serialisation/component attributes.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only when Advance is called; Debug writes to the console and ignores the context
    /// object.
    /// </summary>
    public static class Time
    {
        private static double s_time, s_unscaledTime;
        public static float time => (float)s_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Equals unscaledTime here, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            double step = (double)(decimal)dt; // 0.02f adds up to whole seconds
            s_unscaledTime += step;
            deltaTime = dt * timeScale;
            s_time += step * timeScale;
        }
    }

    public static class Debug
    {
        private static readonly object s_lock = new object();

        private static void Write(string level, object message)
        {
            lock (s_lock) System.Console.WriteLine("[" + level + ":Unity] " + (message ?? "Null"));
        }

        public static void Log(object message) => Write("Info", message);
        public static void Log(object message, Object context) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        internal static void LogException(Exception exception) => Write("Error", exception);
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "RenriVanStandIn");
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}
