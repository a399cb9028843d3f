namespace TeldaRia
{
    static class Program
    {
        /// <summary>
        /// The service host's entry point; the Logger is open for the service's whole run.
        /// </summary>
        static void Main()
        {
            Logger.Open();
            System.ServiceProcess.ServiceBase.Run(new Service1());
            Logger.Close();
        }
    }
}
