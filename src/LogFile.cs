using System;
using System.IO;

namespace RemoteBio
{
    /// <summary>
    /// Appends time-stamped lines to the service's log file, in the Logs folder that
    /// RemoteBio.OnStart creates.
    /// </summary>
    internal static class LogFile
    {
        private const string FileName = "C:\\ProgramData\\Control iD\\BioUSB\\Logs\\BioUSB.log";

        /// <summary>
        /// Serialises the writes of the websocket sessions.
        /// </summary>
        private static readonly object writeLock = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(Exception exception, string message)
        {
            Write("ERROR", message + " " + exception);
        }

        private static void Write(string level, string message)
        {
            lock (writeLock)
            {
                // The first lines are written before OnStart makes the folder.
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
