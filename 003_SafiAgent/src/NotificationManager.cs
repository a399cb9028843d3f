using Microsoft.Win32;
using Samsung.Firmware;
using System;
using System.Management;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SafiAgent
{
    /// <summary>
    /// A lazily created single instance that holds the IPC server passed in by App.
    /// </summary>
    internal class NotificationManager
    {

        private static NotificationManager _instance = null;
        public static NotificationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NotificationManager();
                }
                return _instance;
            }
        }

        public void Start()
        {
            // A new lock object is created on every call to Start.
            syncLockObj = new object();

            GC.KeepAlive(syncLockObj);
        }

        public void Stop()
        {

        }

        public void SetIPCServer(SafiAgent.SafiIPC.SafiIPCServer server)
        {
            _IPCServer = server;
        }

        private SafiAgent.SafiIPC.SafiIPCServer _IPCServer = null;
        private object syncLockObj = null;


    }
}
