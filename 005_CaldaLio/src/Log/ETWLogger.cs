/*
 * Publishes caught exceptions as Error-level ETW events through one shared EventSource.
 * WriteException does nothing unless a listener has enabled the source. Otherwise it sends the
 * location, the exception's full type name and its message as event 1.
 */
using System;
using System.Diagnostics.Tracing;

namespace LogManagerNameSpace
{
    /// <summary>
    /// Event source "CaldaLio": writes a caught exception as an error event.
    /// </summary>
    [EventSource(Name = "CaldaLio")]
    public sealed class ETWLogger : EventSource
    {
        public static readonly ETWLogger Instance = new ETWLogger();

        private ETWLogger()
        {
        }

        [NonEvent]
        public void WriteException(Exception ex, string where)
        {
            if (IsEnabled())
            {
                Exception(where, ex.GetType().FullName, ex.Message);
            }
        }

        [Event(1, Level = EventLevel.Error)]
        private void Exception(string where, string type, string message)
        {
            WriteEvent(1, where, type, message);
        }
    }
}
