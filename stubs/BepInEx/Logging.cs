// Stands in for BepInEx.Logging: log levels and ManualLogSource. Instead of BepInEx's console and
// LogOutput.log listeners, every line goes to LogSink, which the host shows and tests read.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => LogSink.Write("[" + level + ":" + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class LogSink
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Written;
        // Standard output belongs to the host: lines are echoed to standard error only on request.
        public static bool Echo = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BEPINEX_LOG_ECHO"));

        internal static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            if (Echo) Console.Error.WriteLine(line);
            Written?.Invoke(line);
        }

        public static void Reset()
        {
            lock (Lines) Lines.Clear();
            Written = null;
        }
    }
}
