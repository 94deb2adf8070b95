// Stand-in for BepInEx's ManualLogSource and LogLevel, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { None, Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for tests.</summary>
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>
        /// This prints and records the line directly, whereas BepInEx's ManualLogSource only raises
        /// LogEvent for its listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            System.Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
