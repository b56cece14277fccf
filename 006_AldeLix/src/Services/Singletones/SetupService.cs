using DisplayDevInformation;
using log4net;
using AldeLix.Forms;
using AldeLix.Helpers;
using AldeLix.DraroLio;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util.Exceptions;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.UIworkers;
using AldeLix.Walls.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Services.Enums;
using Zenlelin.Services.Helpers;
using Zenlelin.Services.Constants;
using Zenlelin.Domain.Core.Entities;
using Monitor = Zenlelin.Domain.Core.Entities.Monitor;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Enumerations;
using System.Net.NetworkInformation;

namespace AldeLix.Services.Singletones
{
    public class SetupService
    {
        #region Dll
        /// <summary>
        /// Fills DEVMODE for a display device. dmSize must be set to the struct size before the
        /// call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);
        public struct DEVMODE
        {
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public ScreenOrientation dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        #endregion

        #region Singleton

        static ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static IUnitOfWork _unitOfWork = new UnitOfWork();
        private static SetupService instance;
        private static readonly object padlock = new object();

        /// <summary>
        /// Lazily created under padlock. The constructor subscribes to SignalR and tray events, so
        /// exactly one instance must exist, or each handler would run once per instance.
        /// </summary>
        public static SetupService Instance
        {
            get
            {
                lock (padlock)
                {
                    return instance ?? (instance = new SetupService());
                }
            }
        }
        #endregion

        public static bool IsServerEnable { get; set; } = true;

        public static Timer timer;

        public static Timer playerTimer; 

        public SetupService()
        {
            SignalRService.Connection.OnCommandStarted += arg => TrayIconService.Instance.ShowNotification(arg.Title, arg.Message, arg.Delay, arg.ToolTipIcon);
            SignalRService.Connection.OnConnectionFalls += ForceReload;
            TrayIconService.Instance.LogOutClicked += (s, e) => ReLogin();
            TrayIconService.Instance.ExitClicked += (s, e) => ClosePlaylist();
        }

        public bool PendingChangeHost { get; set; }

        /// <summary>
        /// Init runs a forced reload. When the configured interval is longer than 1 second, it then
        /// sends 1-second snapshots for about 10 seconds while holding isAuthentication. This call
        /// blocks the calling thread for that time.
        /// </summary>
        public void Init(bool isForcedRestart = false)
        {
            TrayIconService.Init();
            ForceReload(isForcedRestart);

            if (SettingsService.SettingsService.Instance.Config.SnapshotInterval > 1)
            {
                gatewayNotificationWIP = false;
                isAuthentication = true;
                // timer is the instance created by ForceReload. If ForceReload failed before
                // creating it, this line throws.
                timer.Enabled = true;
                instance.ChangeSnapshotInterval(1);
                Thread.Sleep(10000);
                isAuthentication = false;
            }
        }

        /// <summary>
        /// async void means callers cannot await it. When toChangeCache is true, the timer change
        /// happens only after the cache policy call completes, and an exception from that call is
        /// not seen by the caller. The timer's previous Enabled state is kept, so a stopped timer
        /// gets the new interval but stays stopped. For example, seconds = 5 gives 5000 ms.
        /// </summary>
        public async void ChangeSnapshotInterval(int seconds, bool toChangeCache = false)
        {
            if(toChangeCache)
                await ServerInteractionProvider.SendCachePolicyAsync(seconds);
            bool enabledbckp = timer.Enabled;
            timer.Enabled = false;
            timer.Stop();
            // seconds must be positive. System.Timers.Timer rejects an interval of zero or less,
            // and seconds * 1000 overflows int above roughly 2147483 seconds.
            timer.Interval = seconds * 1000;
            if (enabledbckp) { timer.Start(); }
        }

        #region Methods

        /// <summary>
        /// Only an unauthorized response marks the token invalid. Any other sync failure propagates
        /// to the caller.
        /// </summary>
        public bool IsTokenValid()
        {
            bool valid = true;
            try
            {
                SynchService.SynchWithServer();
            }
            catch (UnauthorizedResponseException ex)
            {
                _logger.Error(ex);
                valid = false;
            }

            return valid;
        }
        /// <summary>
        /// A single ICMP echo with a 1-second timeout. Any exception counts as offline, and
        /// networks that block ICMP also read as offline.
        /// </summary>
        public bool CheckInternetConnectionIsActive()
        {
            try
            {
                var myPing = new Ping();
                string host = "google.com";
                byte[] buffer = new byte[32];
                int timeout = 1000;
                var pingOptions = new PingOptions();
                PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == IPStatus.Success);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns only up, non-loopback, DNS-eligible IPv4 addresses. If there are none, it
        /// returns a single loopback entry, so the list is never empty.
        /// </summary>
        public static List<string> GetLocalIPv4Addresses()
        {
            List<string> ipAddrList = new List<string>();
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback || item.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (var ip in item.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.IsDnsEligible)
                    {
                        ipAddrList.Add(ip.Address.ToString());
                    }
                }
            }
            if(ipAddrList.Count == 0)
            {
                ipAddrList.Add("127.0.0.1");
            }

            return ipAddrList;
        }
        /// <summary>
        /// Throws when the host has no address of the requested family. The message says IPv4 even
        /// when IPv6 was requested.
        /// </summary>
        public static string GetLocalIPAddress(bool isIpv6 = false)
        {
            var addrFamily = isIpv6? AddressFamily.InterNetworkV6: AddressFamily.InterNetwork;
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == addrFamily)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Returns null when no usable IPv6 address exists. Addresses that also resolve as the
        /// host's own DNS entries are skipped.
        /// </summary>
        public static string GetIpv6Address()
        {
            string ipv6Address = null;

            var candidates = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                    .Where(al => al.AddressFamily == AddressFamily.InterNetworkV6 
                    && !al.ToString().Contains("%") //excluding virtual addresses
                    && !al.IsIPv6Teredo); //excluding tunneled addresses

            if (candidates != null && candidates.Any())
            {
                var dnsAddresses = DNSAddressList();
                foreach(var ip in candidates)
                {
                    if (!IPAddress.IsLoopback(ip) && !dnsAddresses.Contains(ip))
                    {
                        ipv6Address = ip.ToString();
                        break;
                    }
                }
            }

            return ipv6Address;
        }

        public static string GetSubdomainFromIpAddress(string ipAddress)
        {
            return ipAddress.Replace('.', '-').Replace(':', '-');
        }

        /// <summary>
        /// Any DNS or address lookup failure yields an empty list, so GetIpv6Address keeps its
        /// candidates unfiltered.
        /// </summary>
        static List<IPAddress> DNSAddressList()
        {
            try
            {
                return Dns.GetHostEntry(GetLocalIPAddress(true)).AddressList.ToList();
            }
            catch
            {
                return new List<IPAddress>();
            }
        }

        /// <summary>
        /// This runs under the same LockObject as ReLogin and ClosePlaylist, so a reload never
        /// interleaves with logout or playlist shutdown. It rebuilds both timers from scratch,
        /// resyncs screens and schedules with the server, then re-registers with SignalR.
        /// </summary>
        public void ForceReload(bool isForcedRestart = false, bool reLogin = false)
        {
            lock (LockObject)
            {
                try
                {
                    SnapshotIntervalFileHelper.WriteFile(SnapshotIntervalTrigger.ForceReload.GetHashCode().ToString());
                    var cacheDuration = SettingsService.SettingsService.Instance.Config.SnapshotInterval;
                    CacheFileHelper.WriteFile(StringConstants.CacheCheckerFile, cacheDuration);
                    
                    var host = new UriBuilder
                    {
                        Scheme = SettingsService.SettingsService.Instance.Config.UseHttpsConnection ?
                        Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                        Host = SettingsService.SettingsService.Instance.Config.GatewayIp,
                        Port = SettingsService.SettingsService.Instance.Config.GatewayPort,
                        Path = SettingsService.SettingsService.Instance.Config.SignalRPath
                    };
                    var netStatus = CheckInternetConnectionIsActive();
                    if (netStatus == false)
                    {
                        if (host.Host != "localhost" && host.Host != GetLocalIPAddress() && host.Host != Dns.GetHostName())
                        {
                            TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.InternetConnectionFailedTitle,
                               TrayIconNotificationConstants.InternetConnectionFailedDescription,
                               delay: 1, toolTipIcon: ToolTipIcon.Error);
                        }
                    }
                    // ForceReloadEnded stays false until every step below has succeeded, and it is
                    // set false again on any failure.
                    ForceReloadEnded = false;
                    // The old timer is only disabled and its tick handler stays attached. The
                    // timer is not disposed, so ticks it has already raised can still run. Any
                    // snapshot timer created before this point is replaced without being disposed;
                    // the old player timer is disposed, so only one polls the trigger file.
                    stopTimer();
                    timer = new Timer();
                    timer.Elapsed += timer_Tick;
                    timer.Interval = SettingsService.SettingsService.Instance.Config.SnapshotInterval * 1000;
                    playerTimer?.Dispose();
                    playerTimer = new Timer();
                    playerTimer.Interval = 1200;
                    // The player timer starts right away, but the snapshot timer is only started
                    // after sync and SignalR registration succeed through startTimer. On failure
                    // it stays disabled and gatewayNotificationWIP stays true.
                    playerTimer.Elapsed += PlayerTimer_Elapsed; ;
                    playerTimer.Start();
                    // The first reload builds the screen list. Later reloads only refresh the
                    // existing list with synchronized data.
                    if (ScreenManager.ScreenInfoList == null)
                    {
                        ScreenManager.Init(isForcedRestart);
                    }
                    else
                    {
                        ScreenManager.RefreshScreensInfoListWithSynchData();
                    }
                    SynchService.SynchWithServer();
                    ScreenManager.ScreenInfoList?.ForEach(x => x.ContentManager.SynchSchedulesWithLocalData());
                    // During relogin, LogOut has already closed the connection, so it is not
                    // closed a second time here.
                    if (!reLogin)
                        SignalRconnectionClose();

                    // With no gateway configured, SignalR is skipped entirely, but snapshot
                    // sending still starts.
                    if (!string.IsNullOrEmpty(SettingsService.SettingsService.Instance.Config.GatewayIp))
                    {
                        SignalRService.Connection.Init();
                        SignalRService.Connection.RegisterMachine();
                    }
                    startTimer();
                    ForceReloadEnded = true;
                    instance.PendingChangeHost = false;
                }
                catch (Exception exception)
                {
                    ForceReloadEnded = false;
                    _logger.Error(exception);
                    // Server calls may wrap the real error in one or more AggregateExceptions.
                    // They are unwrapped so that the type checks below match the innermost cause.
                    while (exception is AggregateException && exception.InnerException != null)
                    {
                        exception = exception.InnerException;
                    }

                    // An unauthorized response stops snapshot sending without any tray message.
                    // Re-login is expected to come from elsewhere.
                    if (exception is UnauthorizedResponseException)
                    {
                        stopTimer();
                        return;
                    }

                    if (exception is ConnectionFailureException)
                    {
                        TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.UnableConnectToRemoteServer, 
                            TrayIconNotificationConstants.ProbablyConnectionRefused,
                            delay: 3, toolTipIcon: ToolTipIcon.Info);
                        ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.UnableConnectToRemoteServer, null, exception, ErrorType.Client);
                        _logger.Fatal("Unable to connect to remote server");
                        // IsServerEnable is cleared and the reconnection timer is started, so the
                        // retry happens outside this lock.
                        IsServerEnable = false;
                        Helpers.ReconnectionTimerHelper.StartTimer();
                        return;
                    }
                    if (exception is InternalServerErrorException)
                    {
                        TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.InternalServerError, exception.Message, delay: 5, toolTipIcon: ToolTipIcon.Error);
                        ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.InternalServerErrorOccured, exception.Message), null, exception, ErrorType.Client);
                    }
                    // An internal server error falls through to here and shows both its own
                    // notification and the generic initialization one.
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.InitializationError, exception.Message, delay: 5, toolTipIcon: ToolTipIcon.Error);
                    ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.Initialization, exception.Message), null, exception, ErrorType.Client);
                }
            }
        }

        private async void PlayerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string result = SnapshotIntervalFileHelper.ReadFile();
            // The trigger file is polled every 1.2 seconds. '1' asks for a short burst of 1-second
            // snapshots, '2' for a temporary 5-second cache policy. Each branch first writes back
            // the ForceReload value so the same request is handled only once. An empty file
            // content would throw here on result[0].
            if (result[0] == '1')
            {
                SnapshotIntervalFileHelper.WriteFile(SnapshotIntervalTrigger.ForceReload.GetHashCode().ToString());

                if (SettingsService.SettingsService.Instance.Config.SnapshotInterval > 1)
                {
                    isAuthentication = true;
                    toDecreaseSnapshot = true;
                    ChangeSnapshotInterval(1);
                    // The burst lasts as long as this sleep on a timer pool thread. The flags are
                    // cleared afterwards, and ChangeSnapshotInterval itself does not restore the
                    // configured interval. Instead, timer_Tick puts it back on the first tick
                    // after isAuthentication is false again.
                    Thread.Sleep(5000);
                    toDecreaseSnapshot = false;
                    isAuthentication = false;
                }
            }
            else if (result[0] == '2')
            {
                SnapshotIntervalFileHelper.WriteFile(SnapshotIntervalTrigger.ForceReload.GetHashCode().ToString());

                if (SettingsService.SettingsService.Instance.Config.SnapshotInterval > 10)
                {
                    ChangeSnapshotInterval(5, true);
                    // The configured interval is restored after 15 seconds, so the server sees the
                    // 5-second cache policy only for that window. The condition above limits this
                    // to intervals over 10 seconds, where 5 is actually shorter.
                    Thread.Sleep(15000);
                    ChangeSnapshotInterval(SettingsService.SettingsService.Instance.Config.SnapshotInterval, true);
                }
            }
        }

        public bool ForceReloadEnded;

        #region Private

        private static bool gatewayNotificationWIP = false;

        public static void stopTimer()
        {
            if (timer != null)
            {
                timer.Enabled = false;

                gatewayNotificationWIP = true;
            }
        }

        public static void startTimer()
        {
            if (timer != null)
            {
                timer.Enabled = true;
                gatewayNotificationWIP = false;
            }
        }

        /// <summary>
        /// Applies a host change that was deferred while a reload was busy. ForceReload clears
        /// PendingChangeHost on success.
        /// </summary>
        public static void CheckPendingReload()
        {
            if (instance.PendingChangeHost)
                instance.ForceReload();
        }

        /// <summary>
        /// Registers the given screens as monitors of this machine, identified by its physical
        /// address. Failures are handled like reload failures, except that other errors are only
        /// logged. An unauthorized response only stops the snapshot timer.
        /// </summary>
        public static async Task AddNewMonitorsAsync(IEnumerable<ScreenInfo> newScreens)
        {
            var machineName = SettingsService.SettingsService.Instance.Config.LocationName;
            var clientVersion = ClientService.GetClientVersion();
            var machine = new Machine
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                Version = "v " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                Title = machineName ?? "Untitled",
                Monitors = newScreens.Select(screen => new Monitor
                {
                    MachinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                    MonitorHandler = screen.ScreenID,
                    MonitorTitle = screen.Name,
                    DesktopVersion = clientVersion,
                    IsPrimary = screen.IsPrimaryScreen,
                    StartOptions = screen.StartOptions,
                    IdAssignedPlaylist = screen.AssignedPlaylist?.Id,
                    ScreenUniqueId = screen.ScreenUniqueID,
                    DuplicatedDeviceId = screen.DuplicatedScreenDeviceId
                }).ToList()
            };
            try
            {
                await ServerInteractionProvider.RegisterNewMonitorsAsync(machine);
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                while (exception is AggregateException && exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }

                if (exception is UnauthorizedResponseException)
                {
                    stopTimer();
                    return;
                }

                if (exception is ConnectionFailureException)
                {
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.UnableConnectToRemoteServer,
                        TrayIconNotificationConstants.ProbablyConnectionRefused,
                        delay: 3, toolTipIcon: ToolTipIcon.Info);
                    await ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.UnableConnectToRemoteServer, null, exception ,ErrorType.Client);
                    IsServerEnable = false;
                    Helpers.ReconnectionTimerHelper.StartTimer();
                    return;
                }

                if (exception is InternalServerErrorException)
                {
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.InternalServerError, exception.Message, delay: 5, toolTipIcon: ToolTipIcon.Error);
                    await ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.InternalServerErrorOccured, exception.Message), null, exception, ErrorType.Client);
                }
               
            }
        }

        /// <summary>
        /// Ticks are dropped, not queued, while gatewayNotificationWIP is set. stopTimer also sets
        /// it, so a tick already raised on a pool thread just before the timer is disabled returns
        /// here without sending. The flag is cleared again at the end of every tick that gets past
        /// this check, including failed ones.
        /// </summary>
        private static async void timer_Tick(object sender, EventArgs e)
        {
            if (gatewayNotificationWIP)
                return;
            gatewayNotificationWIP = true;

            var notObj = GetNotificationObject();

            try
            {
                if (notObj != null && notObj.Screens != null)
                {
                    // isAuthentication pins the interval at whatever ChangeSnapshotInterval set.
                    // Otherwise each tick re-reads SnapshotInterval from config and restarts the
                    // timer if it differs. For example, a config of 30 gives 30000 ms, replacing a
                    // temporary 1000 ms.
                    if (!isAuthentication)
                    {

                        var newTimer = SettingsService.SettingsService.Instance.Config.SnapshotInterval * 1000;
                        if (timer.Interval != newTimer)
                        {
                            stopTimer();
                            timer.Interval = newTimer;
                            startTimer();
                        }
                    }
                    await ServerInteractionProvider.SendNotificationPackageAsync(notObj);
                }
                else
                {
                    _logger.Error("Screen notification object is null");
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Error, TrayIconNotificationConstants.UnableToGenerateClientNotificationData,
                        delay: 3, toolTipIcon: ToolTipIcon.Error);
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                while (exception is AggregateException && exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }

                if (exception is UnauthorizedResponseException)
                {
                    stopTimer();
                    return;
                }
                    
                if (exception is ConnectionFailureException)
                {
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.UnableConnectToRemoteServer,
                        TrayIconNotificationConstants.ProbablyConnectionRefused,
                        delay: 3, toolTipIcon: ToolTipIcon.Info);
                    ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.UnableConnectToRemoteServer, null, exception ,ErrorType.Client);
                    IsServerEnable = false;
                    ReconnectionTimerHelper.StartTimer();
                }
                else if (exception is InternalServerErrorException)
                {
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.InternalServerError, exception.Message, delay: 5, toolTipIcon: ToolTipIcon.Error);
                    ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.InternalServerErrorOccured, exception.Message), null, exception, ErrorType.Client);
                }

            }
            gatewayNotificationWIP = false;
        }

        public static void SignalRconnectionClose()
        {
            if (SignalRService.Connection.ConnectionExists)
                SignalRService.Connection.Disconnect();
        }

        /// <summary>
        /// One thread is started per screen and all are joined before the result is built, so the
        /// total time is set by the slowest capture. A screen whose capture throws is logged and
        /// left out of the result. If every capture fails, the result has an empty screen list, not
        /// null. null is returned only when this outer block throws.
        /// </summary>
        private static ScreenFramesContainer GetNotificationObject()
        {
            try
            {
                var screenShotsMapping = new Dictionary<ScreenInfo, string>();
                var screensThreads = ScreenManager.ScreenInfoList.Select(scr => new Thread(() =>
                {
                    try
                    {
                        if (!scr.ShowImageInSnapshot)
                        {
                            // padlock is shared with the singleton getter. It only keeps the
                            // Dictionary, which is not thread-safe, consistent across capture
                            // threads.
                            lock (padlock)
                            {
                                if (!screenShotsMapping.ContainsKey(scr))
                                {
                                    screenShotsMapping.Add(scr, null);
                                }
                            }
                        }
                        else
                        {
                            // The capture uses ScaledBounds in physical desktop coordinates and is
                            // then resized to the resolution requested for the snapshot.
                            using (var bmp = new Bitmap(scr.ScaledBounds.Width, scr.ScaledBounds.Height))
                            {
                                using (var g = Graphics.FromImage(bmp))
                                {
                                    g.CopyFromScreen(scr.ScaledBounds.Left, scr.ScaledBounds.Top, 0, 0, new Size(scr.ScaledBounds.Width, scr.ScaledBounds.Height));
                                    using (var scaledBmp = new Bitmap(bmp, new Size(scr.ImageResolutionWidth, scr.ImageResolutionHeight)))
                                    {
                                        string img = null;
                                        using (var ms = new MemoryStream())
                                        {
                                            ImageCodecInfo jgpEncoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.FormatID == ImageFormat.Jpeg.Guid);

                                            // If no JPEG encoder is installed, img stays null and
                                            // the screen is reported without an image.
                                            if (jgpEncoder != null)
                                            {
                                                using (EncoderParameters myEncoderParameters = new EncoderParameters(1))
                                                {
                                                    long resolution=0;
                                                    // Small thumbnails use JPEG quality 60 and anything
                                                    // wider than 220 pixels uses 100. For example, a
                                                    // width of 220 gives 60 and 221 gives 100.
                                                    if (scr.ImageResolutionWidth > 220)
                                                    {
                                                        resolution = 100L;
                                                    }
                                                    else
                                                    {
                                                        resolution = 60L;
                                                    }
                                                    using (EncoderParameter myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, resolution))
                                                    {
                                                        myEncoderParameters.Param[0] = myEncoderParameter;
                                                        scaledBmp.Save(ms, jgpEncoder, myEncoderParameters);
                                                        img = Convert.ToBase64String(ms.ToArray());
                                                    }
                                                }
                                            }
                                        }

                                        lock (padlock)
                                        {
                                            if (!screenShotsMapping.ContainsKey(scr))
                                            {
                                                screenShotsMapping.Add(scr, img);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Info($"Error while creating notification object: {ex}");
                    }
                })).ToList();

                foreach (Thread t in screensThreads)
                    t.Start();

                foreach (Thread t in screensThreads)
                    t.Join();

                // Screens come out in dictionary order, not in ScreenInfoList order.
                var screens = screenShotsMapping.Select(scrKv =>
                {
                    var scr = scrKv.Key;
                    var cm = scr?.ContentManager;
                    var app = cm?.CurrentApp;
                    var isSchedulerRunning = scr.IsSchedulerRunning();
                    var playlist = cm.Playlist;
                    return new ClientScreen
                    {
                        Image = scrKv.Value,
                        IsPrimary = scr.IsPrimaryScreen,
                        IsSplashEnabled = scr.SplashIsOpen,
                        IsSimplifiedSplashEnabled = scr.SimplifiedSplashIsOpen,
                        ScreenContentStatus = scr.IsPending ? ScreenContentStatus.Synchronization :
                        (isSchedulerRunning ? ScreenContentStatus.Playing : ScreenContentStatus.NoSchedulesAvailable),
                        ScreenId = scr.ScreenID,
                        ScreenIndex = scr.WindowsScreenIndex,
                        ScreenName = scr.Name,
                        ScreenContentMode = cm.ContentMode,
                        ScheduleId = cm._Schedule?.Id,
                        PlaylistId = cm.Playlist?.Id,
                        PdfPlaylistId = cm.Playlist?.PdfPlaylistId,
                        ApplicationId = app?.ID,
                        ApplicationTitle = app?.Title,
                        PlaylistTitle =  playlist?.PlaylistTitle,
                        AppTimeLeft = playlist == null || playlist.IsRepeated || cm.ContentMode != ScreenContentMode.App ? cm.TimeLeft : new TimeSpan?(),
                        AppPercentProgress = playlist == null || playlist.IsRepeated || cm.ContentMode != ScreenContentMode.App ? cm.PerecentProgress : new int?(),
                        ToDecreaseSnapshot = toDecreaseSnapshot
                    };
                }).ToList();

                return new ScreenFramesContainer
                {
                    Screens = screens,
                    MachinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                    MachineName = SettingsService.SettingsService.Instance.Config.LocationName
                };
            }
            catch(Exception ex)
            {
                _logger.Error("Some error while getting screen notification object", ex);
                return null;
            }
        }

        #endregion
        #region ReLogin
        public static bool loginOnScreen = false;
        private static readonly object LockObject = new object();

        /// <summary>
        /// This runs under LockObject. It switches to 1-second snapshots and cache, tears
        /// everything down through LogOut, and then shows the login dialog while still holding the
        /// lock, so reloads and exit wait until the dialog closes.
        /// </summary>
        public static void ReLogin(bool showNotification = true)
        {
            lock (LockObject)
            {
                gatewayNotificationWIP = false;
                isAuthentication = true;
                if (SettingsService.SettingsService.Instance.Config.SnapshotInterval > 1)
                {
                    instance.ChangeSnapshotInterval(1, true);
                }
                else
                {
                    ServerInteractionProvider.SendCachePolicyAsync(1);
                }
                LogOut();
                if (showNotification)
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Unauthorized, TrayIconNotificationConstants.YouShouldReLogin,
                                                          delay: 3, toolTipIcon: ToolTipIcon.Error);
                // A null result returns without clearing isAuthentication, so the interval stays
                // pinned until a later login clears it.
                var gg = LoginBox.Show();
                if (gg == null)
                    return;
                if (gg == DialogResult.OK)
                {
                    // reLogin: true, because LogOut above already closed SignalR.
                    instance.ForceReload(false, true);

                    if (SettingsService.SettingsService.Instance.Config.SnapshotInterval > 1)
                    {
                        gatewayNotificationWIP = false;
                        instance.ChangeSnapshotInterval(1);
                        // The 1-second rate is kept for 4 seconds after login and then reset to
                        // the configured interval. This blocks while the lock is held.
                        Thread.Sleep(4000);
                        instance.ChangeSnapshotInterval(SettingsService.SettingsService.Instance.Config.SnapshotInterval);
                    }
                }
                else
                {
                    _logger.Info("Login form closing without being logined");
                    // Cancelling the dialog closes the app only when no stored token remains. With
                    // logout clearing the token, cancelling normally exits.
                    var maybeToken = new TokenManager().Token;
                    if (maybeToken == null)
                        Application.Exit();
                }
                isAuthentication = false;
            }
        }
        static bool isAuthentication = false;

        public static bool toDecreaseSnapshot = false;

        /// <summary>
        /// Playback is stopped, cached screen and playlist data is deleted, and both timers are
        /// disposed. Only a later ForceReload creates usable timers again. Both timers must exist
        /// at this point, or the Dispose calls throw.
        /// </summary>
        public static void LogOut(bool clearToken = true)
        {
            if (ScreenManager.ScreenInfoList != null)
            {
                foreach (var screen in ScreenManager.ScreenInfoList)
                {
                    ScreenManager.StopPlaylistAppsScheduler(screen);
                }
            }
            ScreenManager.ClearMonitorsInfoCache();
            _unitOfWork.ScreensRepository.ClearScreensData();
            SynchService.DeleteAllPlaylistData();
            playerTimer.Dispose();
            timer.Dispose();
            // This runs after Dispose on purpose, so that gatewayNotificationWIP is set and any
            // tick still in flight returns early.
            stopTimer();
            SignalRconnectionClose();
            if (clearToken)
                new TokenManager().ClearToken();
        }

        public static void UpdateToken()
        {
            new TokenManager().UpdateToken();
        }

        /// <summary>
        /// Used on tray Exit. It stops playback on every screen and asks the server for a 1-second
        /// cache policy. It takes LockObject so it does not run during a reload or relogin.
        /// </summary>
        public static void ClosePlaylist()
        {
            lock (LockObject)
            {
                if (ScreenManager.ScreenInfoList != null)
                {
                    foreach (var screen in ScreenManager.ScreenInfoList)
                    {
                        ScreenManager.StopPlaylistAppsScheduler(screen);
                    }
                }
                if (SettingsService.SettingsService.Instance.Config.SnapshotInterval > 1)
                {
                    instance.ChangeSnapshotInterval(1, true);
                }
                else
                {
                    ServerInteractionProvider.SendCachePolicyAsync(1);
                }
            }
        }

        
        #endregion ReLogin

        #endregion Methods
    }
}
