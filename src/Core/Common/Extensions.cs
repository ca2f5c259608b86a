/*
 * Writes each log line to standard output with a local timestamp, the level and the runtime type
 * name of the object the extension is called on; LogInfo and LogError differ only in level.
 */
using System;

namespace IXVEVO.Valvara.Core.Common.Extensions
{
    public static class LogExtensions
    {
        public static void LogInfo(this object source, string message)
        {
            Log(source, "INFO", message);
        }

        public static void LogError(this object source, string message)
        {
            Log(source, "ERROR", message);
        }

        private static void Log(object source, string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {source.GetType().Name}: {message}");
        }
    }
}
