// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: LogLevel and ManualLogSource, printing BepInEx's console lines and LogOutput.log. Not BepInEx's code.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16
    }

    public class ManualLogSource
    {
        // BepInEx's own messages (chainloader, configuration).
        internal static readonly ManualLogSource BepInEx = new ManualLogSource("BepInEx");

        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (WriteLock)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log file that can't be written leaves the console line alone, as BepInEx's disk listener does.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogMessage(object data)
        {
            Log(LogLevel.Message, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
