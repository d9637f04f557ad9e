/*
 * Appends timestamped lines to one log file in the user's temp folder, with any exception text on
 * the following lines.
 */
using System;
using System.IO;

namespace InstInterface
{
    /// <summary>
    /// Журнал установщика: строки с отметкой времени в файле во временной папке.
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();
        private static readonly string logPath = Path.Combine(Path.GetTempPath(), "CyneRexInstaller.log");

        public static void Write(string message)
        {
            Write(message, null);
        }

        public static void Write(string message, Exception exception)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message
                       + (exception == null ? "" : Environment.NewLine + exception);
            // The lock keeps lines written by different threads in this process from interleaving,
            // such as the queue thread and the UI thread.
            lock (sync)
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
        }

        public static void WriteE(string message)
        {
            Write("ОШИБКА: " + message);
        }
    }
}
