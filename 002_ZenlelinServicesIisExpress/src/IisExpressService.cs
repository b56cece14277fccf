/*
 * Runs as a Windows service that finds the install root by walking up from the base directory,
 * seeds the system profile with IIS Express config templates, and runs the startup config script.
 * When a database file is present, it also starts a scheduled task. If the machine booted a few
 * minutes ago, gets no ping reply and has the deploy script, a one-shot timer repeats that script
 * work each interval until a ping succeeds or the uptime window passes. The start-up work runs on
 * the Worker thread, which OnStop aborts if it is still alive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Zenlelin.Services.IisExpress.Constants;
using Timer = System.Timers.Timer;

namespace Zenlelin.Services.IisExpress
{
    public class IisExpressService : ServiceBase
    {
        /// <summary>
        /// Shared by every instance; it writes to the Application log under the source set in the
        /// constructor.
        /// </summary>
        public static readonly EventLog EventLogger = new EventLog("Application");
        public Thread Worker = null;

        public IisExpressService()
        {
            ServiceName = "RenmeMex IIS Express Service";
            EventLogger.Source = "Application";
            EventLogger.WriteEntry("RenmeMex IIS Express Service constructor called.", EventLogEntryType.Information);
        }

        protected override void OnStart(string[] args)
        {
            // Runs the work on its own thread so OnStart returns without waiting for the sleep,
            // ping and scripts.
            Worker = new Thread(StartService);
            Worker.Start();
        }

        public void StartService()
        {
            EventLogger.WriteEntry("OnStart RenmeMex IIS Express Service method triggered.", EventLogEntryType.Information);
          
            var rootPath = GetRootDirectoryPath(AppContext.BaseDirectory);
            // Without the Common folder nothing runs and no watchdog starts.
            if (!Directory.Exists(string.Format(ServiceConstants.IISExpressCommonFilesPath, rootPath))) return;

            if (File.Exists(string.Format(ServiceConstants.IISExpressStartupConfigScriptPath, rootPath)))
            {
                // Templates are copied before the script runs, and files already in the system
                // profile are kept.
                CopyIisExpressFilesToSystemProfile();
                RunScript(string.Format(ServiceConstants.IISExpressStartupConfigScriptPath, rootPath));
                if (File.Exists(string.Format(ServiceConstants.LocalDBDataFileLocation, rootPath)))
                {
                    RunScript(ServiceConstants.StartScheduledTaskCommand);
                }
            }

            // The watchdog starts only when all three conditions in
            // NeedReconfigureServerAfterStartup hold.
            if (!NeedReconfigureServerAfterStartup(rootPath)) return;
                   
            Thread.Sleep(5000);
            // It ticks once per Start, so a slow tick (ping and two scripts) is never overlapped by the next.
            var timer = new Timer(ServiceConstants.ReconfigureIISExpressTimerInterval) { AutoReset = false };
            timer.Start();
            timer.Elapsed += TryStartIisExpressNetworkBindings;
        }

        protected override void OnStop()
        {
            try
            {
                EventLogger.WriteEntry("OnStop RenmeMex IIS Express Service method triggered.", EventLogEntryType.Information);
                if (Worker is not null && Worker.IsAlive)
                {
                    // Any exception from logging or aborting is swallowed, so OnStop itself does
                    // not throw.
                    Worker.Abort();
                }
            }
            catch
            {
                //ignored   
            }
        }

        private static int UpTimeMinutes()
        {
            // Milliseconds since system start. For example, 330000 ms is 5.5 minutes, which the
            // cast truncates to 5.
            var elapsedMillisecondsSinceStartup = Environment.TickCount;
            return (int)TimeSpan.FromMilliseconds(elapsedMillisecondsSinceStartup).TotalMinutes;
        }

        private bool CheckInternetConnection()
        {
            try
            {
                var net = new Ping();
                const string host = "google.com";
                var buffer = new byte[32];
                const int timeoutChecker = 4000;
                var pingOptions = new PingOptions();
                // Sends one 32-byte echo with a 4-second timeout; any exception counts as no
                // connection.
                var result = net.Send(host, timeoutChecker, buffer, pingOptions);
                return result.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        public void TryStartIisExpressNetworkBindings(object sender, ElapsedEventArgs e)
        {
            var rootPath = GetRootDirectoryPath(AppContext.BaseDirectory);
            // Past the uptime window the timer is left stopped, so no further ticks follow.
            if (UpTimeMinutes() > ServiceConstants.WatchdogTimeoutAfterMachineStartup) // Stop watchdog after machine startup
            {
                ((Timer)sender).Stop();

                return;
            }

            // A failed ping starts the timer again, so the check repeats every interval until
            // the window closes.
            if (!CheckInternetConnection()) { ((Timer)sender).Start(); return; } // Connection still not ready.

            // After a successful ping, the same script and task as in StartService run and the
            // timer stops. If the script is absent, the timer is restarted to check again next
            // interval.
            if (File.Exists(string.Format(ServiceConstants.IISExpressStartupConfigScriptPath, rootPath)))
            {
                RunScript(string.Format(ServiceConstants.IISExpressStartupConfigScriptPath, rootPath)); // Deploy servers.
                if (File.Exists(string.Format(ServiceConstants.LocalDBDataFileLocation, rootPath)))
                {
                    RunScript(ServiceConstants.StartScheduledTaskCommand); // Start local database scheduled task.
                }
                ((Timer)sender).Stop();
            }
            else
            {
                ((Timer)sender).Start();
            }
        }

        private bool NeedReconfigureServerAfterStartup(string rootPath)
        {
            // Uptime is compared in whole minutes, so at 5.9 minutes the check is 5 <= 5 and still
            // counts as inside the window.
            var anyTimeAfterMachineStartup = UpTimeMinutes() <= ServiceConstants.WatchdogTimeoutAfterMachineStartup;
            return anyTimeAfterMachineStartup && (!CheckInternetConnection() &&
                 File.Exists(string.Format(ServiceConstants.IISExpressDeployServerScriptPath, rootPath))); 
            // Connection is not ready and the script file is ready.
        }

        /// <summary>
        /// Passes the text, wrapped in quotes, to cmd /c in a hidden window, so it serves both
        /// script paths and the schtasks command line. It waits up to 20 seconds, then kills the
        /// process and waits for it to end.
        /// </summary>
        private void RunScript(string cmdParams)
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + cmdParams + "\"",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.Start();
            var timeoutExited = process.WaitForExit(20000);
            if (timeoutExited) return;
            process.Kill();
            process.WaitForExit(); // Timed out.
        }

        private void CopyIisExpressFilesToSystemProfile()
        {
            try
            {
                CreateDirectoryIfDoesNotExists(ServiceConstants.IisExpressSystemUserConfigsPath);
                // Only top-level template files are copied. Any failure, such as a missing
                // template folder, silently skips the rest.
                var iisExpressDefaultConfigFiles = Directory.GetFiles(ServiceConstants.IisExpressDefaultConfigsPath);
                foreach (var configFilePath in iisExpressDefaultConfigFiles)
                {
                    var file = Path.GetFileName(configFilePath);
                    var targetFilePath = Path.Combine(ServiceConstants.IisExpressSystemUserConfigsPath, file);

                    CopyFileIfDoesNotExists(configFilePath, targetFilePath);
                }
            }
            catch
            {
                // ignored
            }
        }

        private void CreateDirectoryIfDoesNotExists(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        private void CopyFileIfDoesNotExists(string sourcePath, string targetPath)
        {
            if (!File.Exists(targetPath))
            {
                File.Copy(sourcePath, targetPath);
            }
        }

        /// <summary>
        /// Climbs one parent at a time until the path ends with the root folder name, ignoring
        /// case. For example, ...\Monitors AnyWhere\Service\bin goes to ...\Service and then to
        /// ...\Monitors AnyWhere.
        /// </summary>
        private string GetRootDirectoryPath(string path)
        {
            while (!path.EndsWith(ServiceConstants.RootDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                path = Directory.GetParent(path)?.FullName;
            }
            return path;
        }
    }
}
