/*
 * Runs as a Windows service that starts a desktop-client part and a web-server part, each only if
 * its folder exists under the install root. The root is found by walking up from the executable's
 * directory. For the client part it hosts a WCF REST endpoint at StaticData.Uri, parses the
 * client-path option, calls AldeLix, and starts a schedules worker thread. For the server part it
 * starts an IP listener thread. Session-change events restart the parts after a logoff and run the
 * client per session. A lock, plus the last session id, reason and time, makes a logon that
 * closely follows a remote connect of the same session return early.
 */
using RenmeMex.Service;
using RenmeMex.Service.AutoShutdown;
using RenmeMex.Service.ClientControl;
using RenmeMex.Service.Constants;
using RenmeMex.Service.Http;
using NDesk.Options;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;

namespace RenmeMex.Client.Service
{
    public class Service : ServiceBase
    {
        /// <summary>
        /// One static log writer shared by all instances. Its Source is set in the constructor
        /// before any entry is written.
        /// </summary>
        public static readonly EventLog EventLogger = new EventLog("Application");
        public Service()
        {
            InitializeComponent();
            EventLogger.Source = "Application";
            EventLogger.WriteEntry("RenmeMex Service constructor called.", EventLogEntryType.Information);
        }

        /// <summary>
        /// These three fields remember the last handled session event. OnSessionChange compares
        /// against them under _lockRunApplication and overwrites them after the check.
        /// </summary>
        private int _sessionId = ServiceConstants.InvalidSessionId;
        private SessionChangeReason _reason = SessionChangeReason.ConsoleDisconnect;
        private DateTime _lastAppRunningTime = DateTime.Now;
        /// <summary>
        /// Static, so the lock serialises session handling across every Service instance in the
        /// process.
        /// </summary>
        private static readonly object _lockRunApplication = new object();
        private const int REMOTE_SESSION = 0x1000;
        [System.Runtime.InteropServices.DllImport("user32")]
        static extern bool GetSystemMetrics(int index);

        /// <summary>
        /// Static and only ever overwritten by a parsed option. Later OnStart calls that pass no
        /// arguments keep the earlier path and save it again.
        /// </summary>
        private static string _clientConfigPath;
        /// <summary>
        /// Set when a logoff stopped the parts. The next logon or remote connect then calls OnStart
        /// even though the service itself is still running.
        /// </summary>
        private bool _stoppedAtLogoff;

        private Thread _autoShutdownThread;
        private SchedulesWorker _schedulesWorker;
        private WebServiceHost _host;
        private Thread _ipListenerThread;
        private System.ComponentModel.IContainer components;

        protected override void OnStart(string[] args)
        {
            EventLogger.WriteEntry("OnStart RenmeMex Service triggered.", EventLogEntryType.Information);
            // Each part is gated only on its folder existing. With neither folder present, OnStart
            // does nothing except write its log entry.
            if (Directory.Exists(GetApplicationPath() + "\\Desktop.Client"))
            {
                _host = new WebServiceHost(typeof(ClientWebService), new Uri(StaticData.Uri));
                try
                {
                    _host.AddServiceEndpoint(typeof(IClientWebService), new WebHttpBinding(), "");
                    _host.Open();
                    using (ChannelFactory<IClientWebService> cf = new ChannelFactory<IClientWebService>(new WebHttpBinding(), StaticData.Uri))
                    {
                        cf.Endpoint.Behaviors.Add(new WebHttpBehavior());
                        cf.CreateChannel();
                    }
                }
                catch (CommunicationException ex)
                {
                    // Host failures are only logged. Startup continues with the client run and the
                    // schedules worker either way.
                    EventLogger.WriteEntry("Failed to start host. \n" + ex.Message, EventLogEntryType.Error);
                    _host?.Abort();
                }
                catch (InvalidOperationException)
                {
                    EventLogger.WriteEntry("Host is already opened.", EventLogEntryType.Error);
                }

                // The option takes a value (-c or --clientpath, for example --clientpath=<path>).
                // Arguments it doesn't recognise are left unparsed without an error.
                var p = new OptionSet
                {
                    {
                        "c=|clientpath=", "Path to desktop client executable.",
                        c => _clientConfigPath = c
                    }
                };
                p.Parse(args);

                if (_clientConfigPath != null)
                {
                    AldeLix.SaveConfigPath(_clientConfigPath);
                }

                try
                {
                    // A failure here is logged, and the schedules worker below still starts.
                    AldeLix.Run();
                }
                catch (Exception ex)
                {
                    EventLogger.WriteEntry("Failed to run the client. \n" + ex.Message, EventLogEntryType.Error);
                }

                _schedulesWorker = new SchedulesWorker();
                // The stored schedule is read, its IsDisplaysStateOff reset to false, and written
                // back before the worker thread starts.
                var schedule = SchedulesWorker.GetSchedules();
                schedule.IsDisplaysStateOff = false;
                SchedulesWorker.AddSchedule(schedule);
                // IsBackground is not set, so this is a foreground thread and keeps the process
                // alive until the worker's Start returns.
                _autoShutdownThread = new Thread(_schedulesWorker.Start);
                _autoShutdownThread.Start();
            }

            if (Directory.Exists(GetApplicationPath() + "\\Web.Server"))
            {
                _ipListenerThread = new Thread(IpListener.Start);
                _ipListenerThread.Start();
            }
        }

        public void Start(string[] args)
        {
            // Public wrappers let the protected OnStart and OnStop be called outside the service
            // control manager.
            OnStart(args);
        }
        public void Stop()
        {
            OnStop();
        }
        protected override void OnStop()
        {
            EventLogger.WriteEntry("OnStop RenmeMex Service triggered.", EventLogEntryType.Information);
            // Mirrors OnStart's folder gates. Nulling the host after closing it makes a repeated
            // OnStop skip it.
            if (Directory.Exists(GetApplicationPath() + "\\Desktop.Client"))
            {
                _schedulesWorker.Stop();
                if (_host != null)
                {
                    _host.Close();
                    _host = null;
                }
            }

            if (Directory.Exists(GetApplicationPath() + "\\Web.Server"))
            {
                // Stop receives the thread that OnStart created.
                IpListener.Stop(_ipListenerThread);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription sessionChangeDescription)
        {           
            EventLogger.WriteEntry("Event: = " + sessionChangeDescription.Reason.ToString() +
                                   " SessionID " + sessionChangeDescription.SessionId.ToString(), EventLogEntryType.Information);
            // The wait happens before the lock is taken, so events handled concurrently don't
            // queue behind each other's sleep.
            Thread.Sleep(ServiceConstants.TimeToWaitForSessionCreating);
            lock (_lockRunApplication)
            {
                double elapsed = DateTime.Now.Subtract(_lastAppRunningTime).TotalSeconds;
                var checkLogon = sessionChangeDescription.Reason == SessionChangeReason.SessionLogon;
                var checkRemote = _reason == SessionChangeReason.RemoteConnect;
                // elapsed is in seconds, so TimeBetweenSameSessionTriggers is compared as seconds.
                // Example: a RemoteConnect for session 2 is handled, then a SessionLogon for
                // session 2 arrives sooner than that limit. All four checks pass, and the method
                // returns without updating the saved state.
                if (sessionChangeDescription.SessionId == _sessionId && checkLogon && checkRemote && elapsed < ServiceConstants.TimeBetweenSameSessionTriggers)
                {
                    EventLogger.WriteEntry("Trigger reason: = " + sessionChangeDescription.Reason.ToString() +
                                           " SessionID " + sessionChangeDescription.SessionId.ToString() + " exited. App was already running.", EventLogEntryType.Information);
                    return;
                }

                EventLogger.WriteEntry("Session Id equality: " + sessionChangeDescription.SessionId.ToString() + " " + _sessionId.ToString(), EventLogEntryType.Information);
                EventLogger.WriteEntry("Reason equality: " + sessionChangeDescription.Reason.ToString() + " " + _reason.ToString(), EventLogEntryType.Information);
                EventLogger.WriteEntry("Time passed equality: " + elapsed.ToString(), EventLogEntryType.Information);

                // State is recorded before acting, for every reason including logoff, so the next
                // event's duplicate check compares against this one.
                _sessionId = sessionChangeDescription.SessionId;
                _reason = sessionChangeDescription.Reason;
                _lastAppRunningTime = DateTime.Now;

                switch (sessionChangeDescription.Reason)
                {
                    case SessionChangeReason.RemoteConnect:
                    case SessionChangeReason.SessionLogon:
                        // CheckServiceStatus returns Stopped both for a missing service and for
                        // any non-running status such as StartPending, so those cases also take
                        // the OnStart path.
                        ServiceControllerStatus serviceStatus = CheckServiceStatus();
                        EventLogger.WriteEntry("Service status: = " + serviceStatus.ToString(), EventLogEntryType.Information);


                        // The process runs on after a logoff stopped the host and the workers, so they start again here.
                        if (serviceStatus == ServiceControllerStatus.Stopped || _stoppedAtLogoff)
                        {
                            _stoppedAtLogoff = false;
                            // OnStart is called with no arguments, so the client path comes only
                            // from the static field set earlier.
                            OnStart(new string[0]);
                        }
                        else
                        {
                            // Otherwise the client is run only for the session that connected or
                            // logged on.
                            AldeLix.RunForSession(sessionChangeDescription.SessionId);
                        }

                        break;
                    case SessionChangeReason.SessionLogoff:
                        // The service's own session is never remote: it stops only once no user session (one with
                        // explorer) is left.
                        if (!Process.GetProcessesByName("explorer").Any(process => process.SessionId > 0 && process.SessionId != sessionChangeDescription.SessionId))
                        {
                            // Example: sessions 1 and 2 both run explorer. When session 2 logs
                            // off, session 1 remains and nothing stops. When session 1 later logs
                            // off, OnStop runs.
                            OnStop();
                            _stoppedAtLogoff = true;
                        }
                        break;
                }
            }
        }

        private ServiceControllerStatus CheckServiceStatus()
        {
            // A controller is created only after the name is found among the installed services,
            // because reading Status for a service that doesn't exist throws.
            var isService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == RenmeMex.Service.Constants.ServiceConstants.RenmemexServiceName) != null;
            var serviceStatus = ServiceControllerStatus.Stopped;
            EventLogger.WriteEntry("Service exist: = " + isService.ToString(), EventLogEntryType.Information);
            if (isService)
            {
                var controller = new ServiceController(RenmeMex.Service.Constants.ServiceConstants.RenmemexServiceName);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    serviceStatus = controller.Status;
                }
            }

            return serviceStatus;
        }

        private static string GetApplicationPath()
        {
            return GetRootDirectoryPath(AppContext.BaseDirectory);
        }

        private static string GetRootDirectoryPath(string path)
        {
            // Walks up one parent at a time until the path ends with the root folder's name,
            // compared case-insensitively. For example, ...\<root>\bin\ gives ...\<root>. If no
            // ancestor has that name, path becomes null at the drive root and the next EndsWith
            // throws.
            while (!path.EndsWith("Monitors AnyWhere", StringComparison.OrdinalIgnoreCase))
            {
                path = Directory.GetParent(path)?.FullName;
            }

            return path;
        }

        /// <summary>
        /// Runs OnStart with no arguments, outside the service control manager.
        /// </summary>
        public void onDebug()
        {
            OnStart(new string[] { });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Without CanHandleSessionChangeEvent, the service control manager never calls the
        /// OnSessionChange override.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "Service";
        }
    }
}
