/*
 * Runs the process as a Windows service host for MainService; ServiceBase.Run blocks until the
 * service is stopped.
 */
using System.ServiceProcess;
using RenmeMex.Service.Services;

namespace RenmeMex.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            var fileWatcherService = new FileWatcherService();
            ServiceBase.Run(new ServiceBase[] { new MainService() });
        }
    }
}
