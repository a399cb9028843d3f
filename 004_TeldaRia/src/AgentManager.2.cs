using System;
using System.ServiceProcess;

namespace TeldaRia
{
    /// <summary>
    /// Values are passed as ints in AgentStateChangeArgs.State.
    /// </summary>
    enum AGENT_STATE_CHANGE
    {
        UNKNOWN,
        STARTED,
        STOPPED,
        CRASHED
    }

    public class AgentStateChangeArgs : EventArgs
    {
        public int State { get; set; }
    }
}
