/*
 * The program's log. Entries are kept in memory as they are logged, each with its time, and
 * WriteLog adds them to AutoUpdate.log in the program's folder (Main calls it once at the end of
 * every run; an earlier call writes what was logged so far). The file is only added to, so the
 * passes that one run starts (the elevated install, the updater) write after it in the same file.
 * DeleteLog removes the old file, which a plain start does so each start begins a new log; the
 * entries of the current run are kept and written by WriteLog.
 */
using System;
using System.IO;
using System.Text;

namespace BRAROZO.Updates.Client
{
    public static class Log
    {
        private const string _logFileName = "AutoUpdate.log";

        /// <summary>
        /// The entries logged since the last WriteLog; the download runs on its own thread and
        /// logs too, so every use locks it.
        /// </summary>
        private static readonly StringBuilder _entries = new StringBuilder();

        /// <summary>
        /// Logs an event.
        /// </summary>
        public static void LogEvent(string text)
        {
            LogEvent(text, false);
        }

        /// <summary>
        /// Logs an event; newSection puts a blank line before it, for an entry that starts a new
        /// step of the run.
        /// </summary>
        public static void LogEvent(string text, bool newSection)
        {
            AddEntry("", text, newSection);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        public static void LogError(string text)
        {
            AddEntry("ERROR ", text, false);
        }

        /// <summary>
        /// Logs a detail that only helps to trace a problem.
        /// </summary>
        public static void LogDebug(string text)
        {
            AddEntry("DEBUG ", text, false);
        }

        /// <summary>
        /// Deletes the log file; the entries not yet written are kept.
        /// </summary>
        public static void DeleteLog()
        {
            try
            {
                if (File.Exists(LogFile))
                {
                    File.Delete(LogFile);
                }
            }
            catch (Exception ex)
            {
                LogError("Error deleting log " + LogFile + ", Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the entries logged since the last call to the log file. Errors are thrown to the
        /// caller.
        /// </summary>
        public static void WriteLog()
        {
            lock (_entries)
            {
                File.AppendAllText(LogFile, _entries.ToString());
                _entries.Length = 0;
            }
        }

        private static string LogFile
        {
            get { return Functions.GetCurrentFolder(true) + _logFileName; }
        }

        private static void AddEntry(string type, string text, bool newSection)
        {
            lock (_entries)
            {
                if (newSection)
                {
                    _entries.AppendLine();
                }
                _entries.AppendLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + type + text);
            }
        }
    }
}
