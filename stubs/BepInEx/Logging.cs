// Stand-in for BepInEx 6 (BepInEx.Core, BepInEx.Logging): log sources that write one line per message to the console.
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

        // "[Level:Source] text"
        void Write(string level, object data) => Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
