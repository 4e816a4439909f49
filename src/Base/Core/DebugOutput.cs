/*
 * Writes diagnostic lines, each stamped with the local time of day (HH:mm:ss.fff) and a category
 * in brackets, to standard error. When LogFile is set, the lines are appended to that file
 * instead. Log, Info and Warning are Out with a fixed category.
 */
using System;
using System.IO;

namespace Velletra.Base.Core
{
    /// <summary>
    /// Diagnostic output: to standard error, or appended to LogFile once it is set.
    /// </summary>
    public static class DebugOutput
    {
        public delegate void MessageEventDelegate(string type, string msg);

        private static readonly object fileLock = new object();

        public static string LogFile { get; set; }

        public static void Log(string msg)
        {
            Out("log", msg);
        }

        public static void Info(string msg)
        {
            Out("info", msg);
        }

        public static void Warning(string msg)
        {
            Out("warning", msg);
        }

        public static void Out(string category, string msg)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} [{category}] {msg}";
            if (LogFile == null)
            {
                Console.Error.WriteLine(line);
                return;
            }
            // The lock keeps appends from threads of this process from overlapping in the file.
            lock (fileLock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
