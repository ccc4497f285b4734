using System;
using System.Diagnostics;

namespace RemoteBio
{
    /// <summary>
    /// Writes entries to the Windows event log under the service's name.
    /// </summary>
    internal static class Logger
    {
        private const string Source = "BioUSB";

        /// <param name="message">The entry's text.</param>
        /// <param name="type">The entry's type.</param>
        /// <param name="console">Also writes the text to the console.</param>
        public static void AddLog(string message, EventLogEntryType type, bool console)
        {
            if (console)
            {
                Console.WriteLine(message);
            }
            EventLog.WriteEntry(Source, message, type);
        }

        public static void AddLog(Exception exception, EventLogEntryType type, bool console)
        {
            AddLog(exception.ToString(), type, console);
        }
    }
}
