// Stand-in for BepInEx's logging: a ManualLogSource writes each line to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Prints directly here; BepInEx instead raises LogEvent for its registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data) =>
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
