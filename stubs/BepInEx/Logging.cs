// Stand-in for BepInEx: BepInEx.Logging — log sources that print "[Level:Source] text" to standard output.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);

        /// <summary>
        /// Writes straight to standard output; in BepInEx a log source raises a log event, and
        /// registered listeners write it out.
        /// </summary>
        private void Write(string level, object data) => System.Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
