using System.Collections.Generic;

namespace TeldaRia
{
    class FeatureManager
    {
        ServiceCallback m_serviceCallback;

        public FeatureManager(ServiceCallback serviceCallback)
        {
            m_serviceCallback = serviceCallback;
        }
        /// <summary>
        /// Every call builds new monitors, and TemperatureMonitor starts its timer in its
        /// constructor.
        /// </summary>
        public List<MonitorInterface> GetMonitors()
        {
            List<MonitorInterface> monitors = new List<MonitorInterface>();

            // Add Temperature monitor
            monitors.Add(new TemperatureMonitor(m_serviceCallback));

            return monitors;
        }

        public void PrintFeatureList(List<MonitorInterface> monitors)
        {
            Logger.Verbose("Feature List:", "PrintFeatureList");

            // The index increments inside the log text, so monitors are numbered from 0.
            int i = 0;

            foreach (MonitorInterface monitor in monitors)
            {
                Logger.Verbose("Monitor " + i++ + " : " + monitor.ToString(), "PrintFeatureList");
            }
        }
    }
}
