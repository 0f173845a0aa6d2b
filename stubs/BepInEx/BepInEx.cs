// Plain stand-in for the BepInEx mod loader, a host program not served here: only the members
// the patcher calls. The loader sets the paths at game start; here the start and the tests do.
using System;

namespace BepInEx
{
    public static class Paths
    {
        public static string ManagedPath { get; set; } = "";
        public static string PluginPath { get; set; } = "";
        public static string BepInExAssemblyDirectory { get; set; } = "";
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// Writes each line to standard output with its level and source name.
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
