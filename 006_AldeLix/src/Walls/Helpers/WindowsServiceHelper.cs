/*
 * Restarts a Windows service, waiting for each state change, and force-ends every process of a
 * given name.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace AldeLix.Walls.Helpers
{
    public static class WindowsServiceHelper
    {
        public static void RestartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                var timeout = TimeSpan.FromSeconds(30);
                // A service not already stopped is stopped first. WaitForStatus throws a timeout
                // exception after 30 seconds, so Start is never reached when the stop does not
                // finish.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }

        public static void StopProcess(string processName)
        {
            // The name is given without ".exe", and every matching process is killed, not just the
            // first.
            foreach (var process in Process.GetProcessesByName(processName))
            {
                process.Kill();
            }
        }
    }
}
