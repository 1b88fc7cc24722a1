// Stand-in for the mod loader's logging (BepInEx.Logging): a ManualLogSource writes
// "[Level  : Source] text" lines to standard output, the level padded to seven characters.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        // Host side: every line written, by any source (for a run or test that reads the log back).
        public static event Action<string> LineWritten;

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ": " + SourceName + "] " + data;
            Console.Out.WriteLine(line);
            Action<string> handler = LineWritten;
            if (handler != null) handler(line);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }
    }
}
