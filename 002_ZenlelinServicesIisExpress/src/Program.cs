/*
 * Hands one IisExpressService to the service control manager and disposes it once Run returns.
 */
using System.ServiceProcess;

namespace Zenlelin.Services.IisExpress
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            using (var service = new IisExpressService())
            {
                ServiceBase.Run(service);
            }
        }
    }
}
