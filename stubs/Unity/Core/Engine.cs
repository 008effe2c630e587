// Stand-in for Unity's Time, Random, Debug, Application and script attributes.
using System;

namespace UnityEngine
{
    // Advanced by EngineLoop.Step.
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            // There is no timeScale here, so deltaTime and time always move in step with their
            // unscaled forms; Unity scales them by Time.timeScale.
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            frameCount++;
        }

        internal static void Reset() { time = unscaledTime = deltaTime = unscaledDeltaTime = 0f; frameCount = 0; }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        // In [0, 1], both ends included.
        public static float value => (float)(rng.Next() / (double)(int.MaxValue - 1));
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive == maxExclusive ? minInclusive : minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : rng.Next(maxExclusive + 1, minInclusive + 1);
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString(), "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString(), "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString(), "");
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");

        static void Write(LogType type, string text, string stackTrace)
        {
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.Error.WriteLine("[" + type + "] " + text + (stackTrace.Length > 0 ? Environment.NewLine + stackTrace : ""));
            Application.Raise(text, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>
        /// Fixed at true in this stub; in the Unity editor it is false outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        // Every Debug message, so hosts and tests can see errors caught inside the frame loop.
        public static event LogCallback logMessageReceived;
        internal static void Raise(string text, string stackTrace, LogType type) => logMessageReceived?.Invoke(text, stackTrace, type);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
