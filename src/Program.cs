using System.ServiceProcess;

namespace MonitorRefreshRateService
{
    static class Program
    {
        /// <summary>
        /// The service's entry point. The service control manager (here, stubs/ServiceHost) runs
        /// it and is handed the services to start.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new MonitorRefreshRateService() });
        }
    }
}
