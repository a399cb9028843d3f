// Stand-in for the firmware library's trace levels as the agent names them.
namespace Quavilor.Firmware.SafiAgent
{
    public static class SafiAgentTrace
    {
        public enum TRACE_LEVEL
        {
            NONE,
            CRITICAL,
            FATAL,
            ERROR,
            WARNING,
            INFORMATION,
            VERBOSE
        }
    }
}
