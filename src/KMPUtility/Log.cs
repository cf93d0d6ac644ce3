/*
 * Appends one line per message, made of the local time to the millisecond, a level and the text,
 * to KMPJobsLibrary.log in the application's base directory. A process-wide lock keeps lines
 * written by different threads from interleaving.
 */
using System;
using System.IO;

namespace KMPUtility
{
    public static class Log
    {
        private static readonly string logFile = AppDomain.CurrentDomain.BaseDirectory + "KMPJobsLibrary.log";
        private static readonly object fileLock = new object();

        public static void DebugLogMessage(string message)
        {
            Write("DEBUG", message);
        }

        public static void InfoLogMessage(string message)
        {
            Write("INFO", message);
        }

        private static void Write(string level, string message)
        {
            lock (fileLock)
            {
                // A failed append throws to whoever logged.
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
