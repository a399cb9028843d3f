/*
 * Contract for monitors that are started and later stopped.
 */
namespace SafiAgent
{
    interface MonitorBase
    {
        void Start();

        void Stop();
    }
}
