/*
 * Controls the desktop client process, found by the name in StaticData.AldeLixProcessName: it
 * checks whether the client runs, starts it in a user session through RunProcessHelper, and kills
 * it. The executable path is kept in a value under HKLM that SaveConfigPath writes and
 * GetConfigPath reads, so Run and RunForSession throw until that value exists. Run launches only
 * when no client runs in any session, while RunForSession checks and launches for one session.
 */
using RenmeMex.Client.Service;
using RenmeMex.Service.AutoShutdown;
using RenmeMex.Service.Helpers;
using System;
using System.Diagnostics;
using System.Linq;

namespace RenmeMex.Service.ClientControl
{
    using Service = RenmeMex.Client.Service.Service;

    class AldeLix
    {
        /// <summary>
        /// Serializes the process-list queries of IsClientProcessRunning; the per-session check
        /// uses its own lock.
        /// </summary>
        private static readonly object _processOpenedLock = new object();

        public static bool IsClientProcessRunning
        {
            get
            {
                lock (_processOpenedLock)
                {
                    return Process.GetProcessesByName(StaticData.AldeLixProcessName).Length > 0;
                }
            }
        }
        public static void Run()
        {
            Service.EventLogger.WriteEntry("Running application without session id.",
                EventLogEntryType.Information);
            var appName = GetConfigPath();
            if (!IsClientProcessRunning)
            {
                RunProcessHelper.ExecuteAppAsLoggedOnUser(appName, string.Empty);
            }
        }

        /// <summary>
        /// Kills every process with the client's name. A failure on one process is ignored and the
        /// rest are still killed, and errors from listing the processes are swallowed too.
        /// </summary>
        public static void Close()
        {
            try
            {
                var processes = Process.GetProcessesByName(StaticData.AldeLixProcessName);
                if (processes.Any())
                {
                    foreach (var process in processes)
                    {
                        try
                        {
                            process.Kill();
                            // Kill only starts the ending; Run after Close must no longer see the process.
                            process.WaitForExit();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        public static void Restart()
        {
            Close();
            Run();
        }

        private static readonly object _processWithSessionIdOpenedLock = new object();
        public static bool IsClientProcessRunningOnSession(int sessionId)
        {
            lock (_processWithSessionIdOpenedLock)
            {
                // True when at least one client process belongs to the given session; for example,
                // session 2 matches when clients run in sessions 1 and 2.
                return Process.GetProcessesByName(StaticData.AldeLixProcessName).FirstOrDefault(process => process.SessionId == sessionId) != null;
            }
        }
        public static void RunForSession(int sessionId)
        {
            Service.EventLogger.WriteEntry(string.Format("Running application for the session with Id: {0}", sessionId),
                EventLogEntryType.Information) ;
            var executablePath = GetConfigPath();
            var isRunning = IsClientProcessRunningOnSession(sessionId);
            Service.EventLogger.WriteEntry(string.Format("Client status for the session with Id: {0} is {1}", sessionId, isRunning),
                EventLogEntryType.Information);
            if (!isRunning)
            {
                RunProcessHelper.ExecuteAppAsLoggedOnUser(executablePath, string.Empty, sessionId);
            }
        }
        public static void SaveConfigPath(string configPath)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(StaticData.ClientRegistryKey, true))
            {
                key.SetValue(StaticData.ClientPathRegistryValueName, configPath);
            }
        }


        /// <summary>
        /// Any failure is replaced by an Exception with a fixed message, and the cause is dropped.
        /// This includes a missing key, for which OpenSubKey returns null, and a missing value.
        /// </summary>
        public static string GetConfigPath()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StaticData.ClientRegistryKey))
                {
                    return key.GetValue(StaticData.ClientPathRegistryValueName).ToString();
                }
            }
            catch
            {
                throw new Exception("Cannot get path to desktop client executable.");
            }
        }
    }
}
