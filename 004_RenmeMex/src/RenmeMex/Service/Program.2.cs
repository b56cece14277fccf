using RenmeMex.Service.Services;
using System.ServiceProcess;

namespace RenmeMex.Service
{
    static class Program
    {
        static void Main(string[] args)
        {
            FileWatcherService fileWatcherService = new FileWatcherService();

            System.ServiceProcess.ServiceBase.Run(new MainService());

        }
    }
}
