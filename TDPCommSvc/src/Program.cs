/*
 * Registers one TdpCommSvc instance with the Windows service control manager, which then runs it.
 */
using System.ServiceProcess;

namespace TDPCommSvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new TdpCommSvc(),
            };
            // Blocks until the service stops, and only works when the service control manager
            // launches the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
