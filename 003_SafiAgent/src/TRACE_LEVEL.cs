/*
 * Mirrors SafiAgentTrace.TRACE_LEVEL with the same numeric values, so a level converts between the
 * two enums with a plain cast.
 */
using Quavilor.Firmware.SafiAgent;

namespace SafiAgent
{
    enum TRACE_LEVEL
    {
        NONE = SafiAgentTrace.TRACE_LEVEL.NONE,
        CRITICAL = SafiAgentTrace.TRACE_LEVEL.CRITICAL,
        FATAL = SafiAgentTrace.TRACE_LEVEL.FATAL,
        ERROR = SafiAgentTrace.TRACE_LEVEL.ERROR,
        WARNING = SafiAgentTrace.TRACE_LEVEL.WARNING,
        INFORMATION = SafiAgentTrace.TRACE_LEVEL.INFORMATION,
        VERBOSE = SafiAgentTrace.TRACE_LEVEL.VERBOSE
    }
}
