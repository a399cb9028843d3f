/*
 * Static trace front end that prefixes each message with a member name and passes it to the
 * firmware object's WPPTrace. Messages sent between Open and Close are traced, and those before
 * Open or after Close are dropped silently. The level wrappers fill in the calling member through
 * CallerMemberName unless a name is given explicitly. Every path swallows exceptions, so logging
 * never throws back into callers.
 */
using System;
using System.Runtime.CompilerServices;

namespace TeldaRia
{
    static class Logger
    {
        private static QuavilorFirmware.CQuavilorFirmware WPPLogger = null;
        private static TRACE_LEVEL _LogLevel = TRACE_LEVEL.INFORMATION;


        public static void Open()
        {
            WPPLogger = new QuavilorFirmware.CQuavilorFirmware();
        }

        public static void Close()
        {
            WPPLogger = null;
        }

        /// <summary>
        /// The caller object is not included in the output; only the level, the text and the member
        /// name go on.
        /// </summary>
        public static void Write(object caller, TRACE_LEVEL level, string log = null, [CallerMemberName] string memberName = "")
        {
            try
            {
                Write(level, log, memberName);
            }
            catch (Exception)
            {
            }
        }

        public static void Write(TRACE_LEVEL level, string log = null, string memberName = "")
        {
            try
            {
                // Example: member "Start" with log "++" becomes "Start - ++" and is sent as
                // "~Start - ++". An empty or null log sends just "~Start".
                if (String.IsNullOrEmpty(log))
                    log = memberName;
                else
                    log = memberName + " - " + log;

                if (WPPLogger != null)
                {
                    WPPLogger.WPPTrace((int)level, "~" + log);
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Writes at ERROR level, the same as Error.
        /// </summary>
        public static void Log(string log, [CallerMemberName] string memberName = "") // Obsolete
        {
            Write(TRACE_LEVEL.ERROR, log, memberName);
        }

        public static void Error(string log, [CallerMemberName] string memberName = "")
        {
            Write(TRACE_LEVEL.ERROR, log, memberName);
        }

        public static void Warning(string log, [CallerMemberName] string memberName = "")
        {
            Write(TRACE_LEVEL.WARNING, log, memberName);
        }

        public static void Info(string log, [CallerMemberName] string memberName = "")
        {
            Write(TRACE_LEVEL.INFORMATION, log, memberName);
        }

        public static void Verbose(string log, [CallerMemberName] string memberName = "")
        {
            Write(TRACE_LEVEL.VERBOSE, log, memberName);
        }




        public static void Error(object caller, string log, [CallerMemberName] string memberName = "")
        {
            Write(caller, TRACE_LEVEL.ERROR, log, memberName);
        }

        public static void Warning(object caller, string log, [CallerMemberName] string memberName = "")
        {
            Write(caller, TRACE_LEVEL.WARNING, log, memberName);
        }

        public static void Info(object caller, string log, [CallerMemberName] string memberName = "")
        {
            Write(caller, TRACE_LEVEL.INFORMATION, log, memberName);
        }

        public static void Verbose(object caller, string log, [CallerMemberName] string memberName = "")
        {
            Write(caller, TRACE_LEVEL.VERBOSE, log, memberName);
        }
    }
}
