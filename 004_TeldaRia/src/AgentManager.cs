using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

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

    /// <summary>
    /// Keeps SafiAgent running in the user session. It launches the agent, waits on its process
    /// handle and relaunches it after it exits.
    /// </summary>
    class AgentManager
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);


        public const uint MAXIMUM_ALLOWED = 0x2000000;
        private RegisteredWaitHandle waitHandle = null;
        private ManualResetEvent wait = null;
        private IntPtr hProcess = IntPtr.Zero;
        private object lockObject = new object();
        private object userNameLock = new object();
        private bool stopped = false;

        public static event EventHandler<AgentStateChangeArgs> AgentChangeOccurred;

        public void Start(string arg)
        {
            lock (lockObject)
            {
                Logger.Info(this, "+++");
                stopped = false;
                RunAgentAsUser(arg);
                // STARTED follows a launch attempt, STOPPED follows Stop, and CRASHED is raised
                // when the agent exits. STARTED is raised even when the launch was skipped because
                // an agent was already running.
                AgentChangeOccurred?.Invoke(this, new AgentStateChangeArgs { State = (int)AGENT_STATE_CHANGE.STARTED });
            }
        }

        public void Stop()
        {
            Logger.Info(this, "+++");

            // Taken with the lock, so a relaunch still waiting in the callback sees the stop.
            lock (lockObject)
            {
                stopped = true;

                // Unregistering first means killing the agent below does not start the restart
                // callback.
                if (waitHandle != null)
                {
                    waitHandle.Unregister(wait);
                    waitHandle = null;
                }

                if (wait != null)
                {
                    wait.Close();
                    wait.Dispose();
                    wait = null;
                }
            }

            Process[] processList = Process.GetProcesses();

            // Kill process
            foreach (Process tmpProcess in processList)
            {
                // Matching is by process name, so every SafiAgent process is killed, not only the
                // one this class launched.
                if (tmpProcess.ProcessName == "SafiAgent")
                {
                    tmpProcess.Kill();
                    Logger.Info(this, "SafiAgent Killed");
                    Thread.Sleep(100);
                }
            }

            AgentChangeOccurred?.Invoke(this, new AgentStateChangeArgs { State = (int)AGENT_STATE_CHANGE.STOPPED });

        }

        public void RunAgentAsUser(string arg)
        {
            Process[] processList = Process.GetProcesses();
            // Any process named SafiAgent counts as running. In that case no wait is registered,
            // so its exit will not lead to a restart.
            Process findMyProcess = processList.FirstOrDefault(p => p.ProcessName == "SafiAgent");
            if (findMyProcess != null)
            {
                Logger.Info(this, "SafiAgent already running");
                return;
            }

            string runFile = AppDomain.CurrentDomain.BaseDirectory + "SafiAgent.exe"; // Give path to execute

            Logger.Info(this, "AgentManager - RunAgentAsUser - path = " + runFile + " | arg = " + arg);

            uint procId = CreateProcessAsUserWrapper.LaunchChildProcess(runFile, arg, true);
            // A zero id means the launch failed. No wait is registered, so no restart follows.
            if (procId != 0)
            {
                hProcess = OpenProcess(MAXIMUM_ALLOWED, false, procId);
                wait = new ManualResetEvent(false);
                // The event's own handle is closed and replaced by the process handle, which the
                // event then owns, so the wait completes when the process exits. -1 waits with no
                // timeout, and true runs the callback at most once per registration.
                wait.SafeWaitHandle.Close();
                wait.Handle = hProcess;
                waitHandle = ThreadPool.RegisterWaitForSingleObject(wait,
                    new WaitOrTimerCallback(AgentTerminatedCallback), "Terminated", -1, true);
            }
        }

        public string GetUserName()
        {
            string userName = null;
            lock (userNameLock)
            {
                try
                {
                    using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName " + "FROM Win32_ComputerSystem");
                    using ManagementObjectCollection collection = searcher.Get();
                    // Returns null if the query or First() throws; the exception is only logged.
                    userName = (string)collection.Cast<ManagementBaseObject>().First()["UserName"];
                }

                catch (Exception e)
                {
                    Logger.Error(this, "GetUserName Exception = " + e.Message);
                }
            }
            return userName;
        }


        /// <summary>
        /// This is async void, so no exception can reach a caller; everything is caught and logged
        /// here.
        /// </summary>
        private async void AgentTerminatedCallback(object state, bool timedOut)
        {
            try
            {
                string str = state as string;
                if (!string.IsNullOrEmpty(str))
                    Logger.Error(this, "state = " + state.ToString());

                lock (lockObject)
                {
                    waitHandle.Unregister(wait);
                    waitHandle = null;

                    // Closing the event closes the process handle it owns.
                    wait.Close();
                    wait.Dispose();
                    wait = null;
                    hProcess = IntPtr.Zero;
                }

                AgentChangeOccurred?.Invoke(this, new AgentStateChangeArgs { State = (int)AGENT_STATE_CHANGE.CRASHED });

                await Task.Delay(2000); // Wait 2 sec for case of 'User content is destroyed'
                // The relaunch registers a new wait, so the agent is restarted after every exit
                // until Stop, which also ends a relaunch still waiting here.
                lock (lockObject)
                {
                    if (stopped)
                        return;
                    RunAgentAsUser("AgentTerminatedCallback");

                    AgentChangeOccurred?.Invoke(this, new AgentStateChangeArgs { State = (int)AGENT_STATE_CHANGE.STARTED });
                }
            }

            catch (Exception e)
            {
                Logger.Error(this, "Exception = " + e.Message);
            }
        }
    }
}
