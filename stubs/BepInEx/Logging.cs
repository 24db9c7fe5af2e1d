// Stand-in for BepInEx 5 (BepInEx.Logging): ManualLogSource, writing "[Info   :Source] text" lines to standard output.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        private void Log(string level, object data)
        {
            // Writes straight to standard output, where BepInEx instead passes the entry to its
            // log listeners.
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
            Console.Out.Flush();
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
