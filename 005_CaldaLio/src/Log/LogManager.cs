/*
 * Appends one timestamped line per message to a per-user text file, through a single instance that
 * is built when first needed. The constructor builds the path from the local application data
 * folder and the user name, and tries once to create the folder. Log lets only one writer in at a
 * time through a lock and swallows any write failure, so a failed line is simply lost.
 */
using System;
using System.IO;

namespace LogManagerNameSpace
{
    /// <summary>
    /// Appends time-stamped lines to CaldaLio\CaldaLioLog_USER.txt in the user's local application
    /// data folder. Logging never throws into callers.
    /// </summary>
    public class LogManager
    {
        private readonly object logLock = new object();
        private readonly string path;

        public static LogManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private LogManager()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaLio");
            path = Path.Combine(dir, "CaldaLioLog_" + Environment.UserName + ".txt");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
            }
        }

        public void Log(string message)
        {
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }

        private class Nested
        {
            static Nested() { }
            /// <summary>
            /// The empty static constructor keeps the type from being marked beforefieldinit, so
            /// the instance is created when Instance is first read.
            /// </summary>
            internal static readonly LogManager instance = new LogManager();
        }
    }
}
