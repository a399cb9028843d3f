namespace TeldaRia
{
    partial class Service1
    {
        private void InitializeComponent()
        {
            this.ServiceName = "TeldaRia";
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
        }
    }
}
