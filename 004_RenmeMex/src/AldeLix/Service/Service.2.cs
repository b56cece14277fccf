using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;
using RenmeMex.Service.AutoShutdown;
using RenmeMex.Service.ClientControl;
using RenmeMex.Service.Constants;
using RenmeMex.Service.Http;
using NDesk.Options;

namespace AldeLix.Service
{
    public class Service : ServiceBase
    {
        public Service()
        {
            InitializeComponent();
            EventLogger.Source = "Application";
            EventLogger.WriteEntry("RenmeMex Service constructor called.", EventLogEntryType.Information);
        }

        protected override void OnStart(string[] args)
        {
            EventLogger.WriteEntry("OnStart RenmeMex Service triggered.", EventLogEntryType.Information);

            if (Directory.Exists(GetApplicationPath() + "\\Desktop.Client"))
            {
                _host = new WebServiceHost(typeof(ClientWebService), new Uri(StaticData.Uri));

                try
                {
                    _host.AddServiceEndpoint(typeof(IClientWebService), new WebHttpBinding(), "");
                    _host.Open();

                    using (var channelFactory =
                        new ChannelFactory<IClientWebService>(new WebHttpBinding(), StaticData.Uri))
                    {
                        channelFactory.Endpoint.Behaviors.Add(new WebHttpBehavior());
                        channelFactory.CreateChannel();
                    }
                }
                catch (CommunicationException ce)
                {
                    EventLogger.WriteEntry("Failed to start host. \n" + ce.Message, EventLogEntryType.Error);
                    _host?.Abort();
                }
                catch (InvalidOperationException ioe)
                {
                    EventLogger.WriteEntry("Host is already opened.", EventLogEntryType.Error);
                }

                OptionSet optionSet = new OptionSet().Add("c=|clientpath=",
                    "Path to desktop client executable.", option => { _clientConfigPath = option; });

                optionSet.Parse(args);

                if (_clientConfigPath != null)
                {
                    AldeLix.SaveConfigPath(_clientConfigPath);
                }

                AldeLix.Run();

                _schedulesWorker = new SchedulesWorker();
                var schedules = SchedulesWorker.GetSchedules();
                schedules.IsDisplaysStateOff = false;
                SchedulesWorker.AddSchedule(schedules);

                var threadStart = new ThreadStart(_schedulesWorker.Start);

                _autoShutdownThread = new Thread(threadStart);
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
            OnStart(args);
        }

        public void Stop()
        {
            OnStop();
        }

        protected override void OnStop()
        {
            EventLogger.WriteEntry("OnStop RenmeMex Service triggered.", EventLogEntryType.Information);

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
                IpListener.Stop(_ipListenerThread);
            }
        }
        

        [DllImport("user32")]
        public static extern bool GetSystemMetrics(int index);

        protected override void OnSessionChange(SessionChangeDescription sessionChangeDescription)
        {
            EventLogger.WriteEntry("Event: = " + sessionChangeDescription.Reason.ToString() + " SessionID " + sessionChangeDescription.SessionId.ToString(),
                EventLogEntryType.Information);
            Thread.Sleep(ServiceConstants.TimeToWaitForSessionCreating);
            lock (LockRunApplication)
            {
                var timePassed = DateTime.Now.Subtract(_lastAppRunningTime).TotalSeconds;

                if (sessionChangeDescription.SessionId == _sessionId &&
                    sessionChangeDescription.Reason == SessionChangeReason.SessionLogon && _reason == SessionChangeReason.RemoteConnect && timePassed <  ServiceConstants.TimeBetweenSameSessionTriggers)
                {
                    EventLogger.WriteEntry("Trigger reason: = " + sessionChangeDescription.Reason.ToString() + " SessionID " + sessionChangeDescription.SessionId.ToString() + " exited. App was already running.",
                        EventLogEntryType.Information);
                    return;
                }
                EventLogger.WriteEntry("Session Id equality: "+ sessionChangeDescription.SessionId.ToString() + " " + _sessionId.ToString(), EventLogEntryType.Information);
                EventLogger.WriteEntry("Reason equality: "+ sessionChangeDescription.Reason.ToString() + " " + _reason.ToString(), EventLogEntryType.Information);
                EventLogger.WriteEntry("Time passed equality: "+ timePassed.ToString(), EventLogEntryType.Information);

                _sessionId = sessionChangeDescription.SessionId;
                _reason = sessionChangeDescription.Reason;
                _lastAppRunningTime = DateTime.Now;
                switch (sessionChangeDescription.Reason)
                {
                    case SessionChangeReason.RemoteConnect:
                    case SessionChangeReason.SessionLogon:

                        ServiceControllerStatus serviceStatus = CheckServiceStatus();
                        EventLogger.WriteEntry("Service status: = " + serviceStatus.ToString(),
                            EventLogEntryType.Information);
                    if (serviceStatus == ServiceControllerStatus.Stopped)
                    {
                        OnStart(Array.Empty<string>());
                        break;
                    }
                        
                      AldeLix.RunForSession(sessionChangeDescription.SessionId);
                        break;
                    case SessionChangeReason.SessionLogoff:
                        if (!GetSystemMetrics(REMOTE_SESSION))
                        {
                            OnStop();
                        }

                        break;
                }

            }


        }

        private ServiceControllerStatus CheckServiceStatus()
        {
            bool checkService = ServiceController.GetServices()
                                    .FirstOrDefault(s => s.ServiceName == ServiceConstants.RenmemexServiceName) != null;
            var serviceStatus = ServiceControllerStatus.Stopped; 
                EventLogger.WriteEntry("Service exist: = " + checkService.ToString(),
                    EventLogEntryType.Information);
                if (checkService)
                {

                    ServiceController controller = new ServiceController(ServiceConstants.RenmemexServiceName);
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
            while (!path.EndsWith("Monitors AnyWhere", StringComparison.OrdinalIgnoreCase))
            {
                path = Directory.GetParent(path)?.FullName;
            }

            return path;
        }

        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public void onDebug()
        {
            OnStart(new string[]{});
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            ServiceName = "Service";
        }
        private static readonly object LockRunApplication = new object();
        private static string _clientConfigPath;
        private int _sessionId = -1;
        private SessionChangeReason _reason = SessionChangeReason.ConsoleDisconnect;
        private DateTime _lastAppRunningTime = DateTime.Now;
        public const int REMOTE_SESSION = 0x1000;
        public static readonly EventLog EventLogger = new EventLog("Application");
        private Thread _autoShutdownThread;
        private SchedulesWorker _schedulesWorker;
        private WebServiceHost _host;
        private Thread _ipListenerThread;
        private System.ComponentModel.IContainer components;
    }
}
