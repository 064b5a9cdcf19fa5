// Stands in for Unity's engine services: Time, Screen, Display, Application, Debug, Random.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// No time scale here: scaled and unscaled time always advance by the same dt, while Unity
        /// scales deltaTime by Time.timeScale.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt;
            time += deltaTime;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; frameCount = 0; }
    }

    // Settable here so tests and the host can try other screen sizes (read-only in Unity).
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Fixed here; Unity reports the device's dpi.
        /// </summary>
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode => FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays => new[] { main };
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }

    public static class ScalableBufferManager
    {
        public static float widthScaleFactor => 1f;
        public static float heightScaleFactor => 1f;
    }

    // Seeded afresh by StubEngine.Reset so runs repeat.
    public static class Random
    {
        static System.Random _r = new System.Random(1);
        internal static void Reset() => _r = new System.Random(1);
        /// <summary>
        /// Never reaches 1 here, as NextDouble excludes it; Unity's value can be 1.
        /// </summary>
        public static float value => (float)_r.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? _r.Next(min, max) : min;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string s, string st, LogType t) => logMessageReceived?.Invoke(s, st, t);
    }

    // Unity's console: exceptions thrown in message methods go to standard error and Application.logMessageReceived.
    public static class Debug
    {
        public static void LogException(Exception e)
        {
            Console.Error.WriteLine("[Unity Exception] " + e);
            Application.Raise(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
        }
    }
}
