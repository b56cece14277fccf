/*
 * Keeps one process-wide SignalR hub connection to the configured gateway and passes the server's
 * hub calls on to local screen, playlist, schedule, system, remote-control, walls and device
 * services. Init must run first. It builds the URL from settings, attaches the access token and an
 * optional client certificate, creates the hub proxy and blocks until Start finishes.
 * RegisterMachine comes next: it announces this machine with its monitors and wires every
 * server-to-client handler on that proxy. Status and results reach the user interface through
 * OnCommandStarted. A static flag lets the Closed handler tell a requested Disconnect from a lost
 * link, and only a lost link raises OnConnectionFalls.
 */
using AldeLix.CommandPackageEntities;
using AldeLix.Helpers;
using AldeLix.DraroLio.SystemManagement;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Exceptions;
using Zenlelin.Common.Domain.Enums;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.RemoteControl;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Managers;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Common.Domain.BindingModels;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using log4net;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Common.Domain.Models.RemoteDesktopModels;
using Zenlelin.Common.Domain.Models.WallsModels;
using Zenlelin.Domain.Core.Constants;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.RealtimeInteraction.LocalDataModels;
using Zenlelin.Domain.Core.ViewModels.AdbViewModels;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Infrastructure.Interfaces.RealTimeInteraction;
using Monitor = Zenlelin.Domain.Core.Entities.Monitor;
using AldeLix.DraroLio.ScreenManager;
using Machine = Zenlelin.Domain.Core.Entities.Machine;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace AldeLix.Services.Singletones
{
    public class SignalRService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created lazily by the Connection getter and never replaced, so every caller shares the
        /// same hub connection and proxy.
        /// </summary>
        private static SignalRService instance;
        private HubConnection hubConnection;
        private IHubProxy proxy;
        private static readonly object padlock = new object();
        /// <summary>
        /// Static flag shared by all callers. Disconnect sets it, Init clears it, and OnClose reads
        /// it to decide whether a closed connection was requested or unexpected.
        /// </summary>
        private static bool isDisconnect = false;

        public static SignalRService Connection
        {
            get
            {
                // The lock stops two threads that read Connection at the same time from each
                // creating their own instance.
                lock (padlock)
                {
                    return instance ?? (instance = new SignalRService());
                }
            }
        }

        /// <summary>
        /// True from Init until Disconnect succeeds. If Stop or Dispose throws, the field is not
        /// cleared and this stays true.
        /// </summary>
        public bool ConnectionExists => hubConnection != null;

        public event EventHandler ExitClicked = null;

        /// <summary>
        /// Raised by Init, by several server handlers and by startCommand to show a notification.
        /// Each call sets a title, a message, a Delay and optionally an icon.
        /// </summary>
        public event SignalRCommandEventHandler OnCommandStarted = null;

        /// <summary>
        /// Raised only from OnClose, and only when the connection closed without Disconnect being
        /// called.
        /// </summary>
        public event SignalRConnectionFalls OnConnectionFalls = null;

        /// <summary>
        /// Returns true when Start completes without a fault and false for most failures. An
        /// unauthorized failure is different: it is rethrown from the continuation, and because
        /// Wait is used, the caller receives it wrapped in an AggregateException.
        /// </summary>
        public bool Init()
        {
            // Cleared before connecting so that a Closed event on this new connection counts as
            // unexpected, even after an earlier Disconnect.
            isDisconnect = false;

            OnCommandStarted.Invoke(new SignalRCommandEventArgs
            {
                Title = DesktopConstants.LookingForGateway,
                Message = DesktopConstants.PleaseWait,
                Delay = 300,
            });


            var urlBuilder = new UriBuilder
            {
                Scheme = SettingsService.SettingsService.Instance.Config.UseHttpsConnection ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Host = SettingsService.SettingsService.Instance.Config.GatewayIp,
                Port = SettingsService.SettingsService.Instance.Config.GatewayPort,
                Path = SettingsService.SettingsService.Instance.Config.SignalRPath
            };

            var token = new TokenManager().Token;
            // This overload of HubConnection sends the dictionary as query-string parameters, so
            // the server receives the token as access_token on every connection request.
            var data = new Dictionary<string, string> { { "access_token", token } };
            hubConnection = new HubConnection(urlBuilder.ToString(), data);

            var cert = CertificateHelper.GetClientCertificate();

            // The certificate is attached only for HTTPS and only when it carries a private key.
            // Reading PrivateKey can throw, and any exception here leaves the connection without a
            // certificate rather than stopping Init.
            if (SettingsService.SettingsService.Instance.Config.UseHttpsConnection && cert != null)
            {
                try
                {
                    if (cert.PrivateKey != null)
                    {
                        hubConnection.AddClientCertificate(cert);
                    }
                }
                catch
                { }
            }

            // The hub name comes from settings. The proxy is also given to RemoteControlService,
            // so remote-control calls to the server go over this same connection.
            proxy = hubConnection.CreateHubProxy(SettingsService.SettingsService.Instance.Config.HubName);

            // Add Remote Control instance of proxy
            RemoteControlService.Proxy = proxy;

            // Set inside the continuation. It is read only after Wait returns, so the returned
            // value always reflects the finished Start.
            bool result = false;

            //make connection
            hubConnection.Start()
                .ContinueWith(task =>
                {
                    result = !task.IsFaulted;

                    if (task.IsFaulted)
                    {
                        Exception appException = task.Exception;

                        // Unwraps nested aggregates down to the innermost cause. For example,
                        // AggregateException containing AggregateException containing
                        // HttpClientException yields the HttpClientException.
                        while (appException is AggregateException && appException.InnerException != null)
                        {
                            appException = appException.InnerException;
                        }

                        // Two forms count as unauthorized: a direct UnauthorizedAccessException,
                        // or an HTTP client failure whose response status is 401.
                        if (appException is UnauthorizedAccessException
                            || (appException is HttpClientException httpClientException
                                && httpClientException.Response.StatusCode == HttpStatusCode.Unauthorized))
                        {
                            _logger.Error("Unauthorized access exception while building SignalR connection");
                            // Logged, then rethrown as UnauthorizedResponseException with the
                            // inner cause attached, so the caller can react to a rejected token.
                            // Any other fault only makes Init return false.
                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessExceptionWhileBuildingSignalRConnection, appException);
                        }
                    }
                })
                .Wait();

            // Subscribed after Start has finished, so a Start that fails does not trigger OnClose.
            // Each Init builds a new HubConnection, so the handler is attached once per
            // connection.
            hubConnection.Closed += OnClose;

            return result;
        }

        /// <summary>
        /// Requires a successful Init, because it uses the proxy created there. It first blocks
        /// while the machine registers with the server's desktop machine group, then maps each
        /// server method name to a local handler.
        /// </summary>
        public void RegisterMachine()
        {
            var locationName = SettingsService.SettingsService.Instance.Config.LocationName;

            var clientVersion = ClientService.GetClientVersion();

            var machine = new Machine()
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                Version = "v " + Assembly.GetExecutingAssembly().GetName().Version,
                Title = locationName ?? "Untitled",
                HostName = Dns.GetHostName(),
                IpAddress = GetIpAddress(),
                Monitors = ScreenManager.ScreenInfoList.Select(screen => new Monitor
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
                })
                    .ToList()
            };

            // Blocks until the registration call completes. The continuation handles a fault
            // without rethrowing it, so the handler wiring below still runs when registration
            // fails.
            proxy.Invoke(
                    SignalRApiConstants.RegisterToDesktopMachineGroup, machine)
                .ContinueWith(task =>
                 {
                     if (task.IsFaulted)
                     {
                         var e = task.Exception;
                     }
                 })
                .Wait();

            // Shows any text the server pushes as a short gateway notification.
            proxy.On<string>(SignalRApiConstants.ReadServerMessage, (ack) =>
            {
                OnCommandStarted.Invoke(new SignalRCommandEventArgs
                {
                    Title = DesktopConstants.GatewayMessage,
                    Message = ack,
                    Delay = 5,
                });
            });

            // Command packages do not run directly. They go through startCommand, which skips
            // packages aimed at a screen this machine does not have.
            proxy.On<ChangeScreenCommandPackage>(SignalRApiConstants.ChangeScreen, (c) =>
            {
                startCommand(c);
            });

            proxy.On<UpdatePlaylistCommandPackage>(SignalRApiConstants.PlaylistChanged, (c) =>
            {
                startCommand(c);
            });

            proxy.On<PlayerActionsCommandPackage>(SignalRApiConstants.HandlePlaylist, (c) =>
            {
                startCommand(c);
            });

            // These server calls map straight onto existing methods, and the parameter types given
            // here must match what the server sends.
            proxy.On<string>(SignalRApiConstants.StopContent, ScreenManager.StopContentOnScreen);
            // The server sends a list of monitor handlers; every app on each of those screens is
            // stopped.
            proxy.On<string[]>(SignalRApiConstants.CleanMonitors, CleanAllScreens);
            proxy.On<string>(SignalRApiConstants.CleanMonitor, ScreenManager.StopAllAppsOnScreen);
            proxy.On<string>(SignalRApiConstants.FetchLocalData, SendLocalDataAsync);
            proxy.On<string[], bool>(SignalRApiConstants.EnableIdentifyScreens, EnableIdentifyScreens);
            proxy.On(SignalRApiConstants.DisableIdentifyScreens, DisableIdentifyScreens);

            proxy.On<ScheduleActionsCommandPackage>(SignalRApiConstants.ScheduleUpdated, (c) =>
            {
                startCommand(c);
            });

            // The server reports an unauthorized session. The user is notified first, and then a
            // re-login is forced.
            proxy.On<string>(SignalRApiConstants.ReloginDesktop, (c) =>
            {
                OnCommandStarted.Invoke(new SignalRCommandEventArgs
                {
                    Title = DesktopConstants.Unauthorized,
                    Message = c,
                    Delay = 300
                });

                SetupService.ReLogin(true);
            });

            proxy.On(SignalRApiConstants.UpdateToken, () =>
            {
                SetupService.UpdateToken();
            });

            // Registered under a literal method name rather than a constant. The download runs
            // synchronously inside the handler.
            proxy.On<string, string>("DownloadFileFromLink", DownloadFileFromLink);

            // After a backup import, the current token is checked, and a re-login is forced only
            // when the check fails.
            proxy.On(SignalRApiConstants.CheckTokenAfterImportNewBackup, () =>
            {
                var isTokenValid = SetupService.Instance.IsTokenValid();
                if (!isTokenValid)
                {
                    SetupService.ReLogin(true);
                }
            });

            proxy.On(SignalRApiConstants.ShutDown, () =>
            {
                ClientService.ShutDown();
            });

            proxy.On(SignalRApiConstants.Restart, () =>
            {
                ClientService.Restart();
            });

            proxy.On(SignalRApiConstants.SetMachineSchedule, (MachineSchedule machineSchedule) =>
            {
                ClientService.SetMachineSchedule(machineSchedule);
            });

            // GetSchedule returns a JSON-encoded string. Deserialize<string> removes one level of
            // string encoding, so "\"{\\\"a\\\":1}\"" becomes {"a":1}. The result is posted as
            // application/json, with c passed on unchanged.
            proxy.On(SignalRApiConstants.GetScheduleData, async (dynamic c) =>
            {
                var response = ClientService.GetSchedule();
                string deserResponse = new JavaScriptSerializer().Deserialize<string>(response);
                var content = new StringContent(deserResponse, System.Text.Encoding.UTF8, "application/json");
                await ServerInteractionProvider.GetScheduleData(content, c);
            });

            // The server version, installer source type and source are all passed to the client
            // update routine.
            proxy.On(SignalRApiConstants.UpdateClient, async (string serverVersion, ClientInstallerSources sourceType, string source) =>
            {
                await SystemManager.UpdateClientAsync(serverVersion, sourceType, source);
            });

            proxy.On(SignalRApiConstants.RenameLocation, async (string locationName) => {
                await SystemManager.RenameLocationAsync(locationName);
            });

            proxy.On(SignalRApiConstants.RelaunchAldeLix, () => {
                SystemManager.RelaunchAldeLix();
            });

            proxy.On(SignalRApiConstants.DownloadLogs, () =>
            {
                SystemManager.DowloadLogs();
            });

            proxy.On<string>(SignalRApiConstants.SetTemporarySnapshotInterval, (data) => {
                SystemManager.SetTemporarySnapshotIntervalData(data);
            });


            // Same unwrapping as the schedule handler. An ArgumentNullException, as a null result
            // from GetData produces, is treated as the local service not running: the error is
            // reported to the server, shown to the user and logged with this machine's physical
            // address.
            proxy.On(SignalRApiConstants.GetMachineData, async (string c) =>
            {
                var jsonStringResp = ClientService.GetData();
                try
                {
                    string deserJsonString = new JavaScriptSerializer().Deserialize<string>(jsonStringResp);
                    var content = new StringContent(deserJsonString, System.Text.Encoding.UTF8, "application/json");
                    await ServerInteractionProvider.GetMachineData(content, c);
                }
                catch (ArgumentNullException)
                {
                    await ServerInteractionProvider.ReportErrorAsync(DesktopConstants.RenmeMexServiceIsNotRunningMessage);
                    OnCommandStarted.Invoke(new SignalRCommandEventArgs
                    {
                        Title = DesktopConstants.ErrorMessage,
                        Message = DesktopConstants.RenmeMexServiceIsNotRunningMessage,
                        ToolTipIcon = ToolTipIcon.Error,
                        Delay = 300
                    });
                    _logger.Error(DesktopConstants.ErrorMessage + " " + DesktopConstants.RenmeMexServiceIsNotRunningMessage + PhysicalAddressHelper.GetLocalPhysicalAddress());
                }
            });

            // Resolution, refresh-rate and snapshot-image calls are handed straight to
            // ScreenManager.
            proxy.On<UpdateMonitorImageResolution, bool>(SignalRApiConstants.ChangeScreenImageResolution, ScreenManager.ChangeScreenImageResolution);

            proxy.On<IEnumerable<string>>(SignalRApiConstants.ResetScreensImageResolution, ScreenManager.ResetScreensImageResolution);

            proxy.On<string, int?>(SignalRApiConstants.SetRefreshRate, ScreenManager.ChangeImageRefreshRateInterval);

            proxy.On<string, bool>(SignalRApiConstants.ShowImageInSnapshot, ScreenManager.ShowImageInSnapshot);

            OnCommandStarted.Invoke(new SignalRCommandEventArgs
            {
                Title = DesktopConstants.ConnectedToGateway,
                Message = string.Format(
                    "{0}:{1}",
                    SettingsService.SettingsService.Instance.Config.GatewayIp,
                    SettingsService.SettingsService.Instance.Config.GatewayPort
                    ),
            });

            // The remaining handler groups are registered on the same proxy, so they share its
            // lifetime.
            RegisterRemoteControlSignalR();
            RegisterWallsSignalR();
            RegisterAdbSignalR();
        }

        /// <summary>
        /// Stops all apps on each listed screen in order. An empty array does nothing.
        /// </summary>
        private void CleanAllScreens(string[] monitorHandlers)
        {
            foreach (var monitorHandler in monitorHandlers)
            {
                ScreenManager.StopAllAppsOnScreen(monitorHandler);
            }
        }

        /// <summary>
        /// WebClient is disposed after the blocking download. A failure propagates out of the hub
        /// handler and is not caught here.
        /// </summary>
        private void DownloadFileFromLink(String url, String downloadPath)
        {
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, downloadPath);
            }
        }

        /// <summary>
        /// Shared by EnableIdentifyScreens and DisableIdentifyScreens so that checking and changing
        /// splash state on a screen never interleave between server calls.
        /// </summary>
        private object _splashLock = new object();
        /// <summary>
        /// Each listed screen gets one of two splash styles: simplified, when showScreenNameOnly is
        /// true, or full. Unlisted screens are left untouched. For example, a screen showing the
        /// full splash that receives a name-only request has that splash closed and a simplified
        /// one shown. A screen already showing the simplified splash is left as is.
        /// </summary>
        private void EnableIdentifyScreens(string[] screens, bool showScreenNameOnly)
        {
            lock (_splashLock)
            {
                foreach (var item in ScreenManager.ScreenInfoList)
                {
                    if (screens.Contains(item.ScreenID))
                    {
                        if (showScreenNameOnly)
                        {
                            // A full splash is open, so it is closed to make room for the
                            // simplified one.
                            if (item.SplashIsOpen && !item.SimplifiedSplashIsOpen)
                            {
                                item.KillSplashNameId();
                            }

                            if (!item.SimplifiedSplashIsOpen)
                            {
                                item.ShowSplashNameId(item.IndexByUID, showScreenNameOnly);
                            }
                        }
                        else
                        {
                            // A simplified splash is closed before the full style is shown.
                            if (item.SimplifiedSplashIsOpen)
                            {
                                item.KillSplashNameId();
                            }

                            if (!item.SplashIsOpen)
                            {
                                item.ShowSplashNameId(item.IndexByUID, showScreenNameOnly);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes any open splash on every local screen, whichever screens were enabled before.
        /// </summary>
        private void DisableIdentifyScreens()
        {
            lock (_splashLock)
            {
                foreach (var item in ScreenManager.ScreenInfoList)
                {
                    if (item.SplashIsOpen)
                    {
                        item.KillSplashNameId();
                    }
                }
            }
        }

        /// <summary>
        /// Each remote-control call passes its arguments unchanged to RemoteControlService. That
        /// service answers the server through the proxy assigned in Init.
        /// </summary>
        private void RegisterRemoteControlSignalR()
        {
            proxy.On<string, int, int, bool>(SignalRApiConstants.ConnectToDesktopForRemoteControl, (monitorHandler,showAreaHeight,showAreaWidth, isConnect) =>
            {
                RemoteControlService.ConnectToRemoteDesktop(monitorHandler, showAreaHeight, showAreaWidth, isConnect);
            });

            proxy.On<int, int, bool, string>(SignalRApiConstants.SetCursorPosition, (XMousePos, YMousePos, IsHold, monitorHandler) =>
            {
                RemoteControlService.SetCursorPosition(XMousePos, YMousePos, IsHold, monitorHandler);
            });

            proxy.On<ClickType, int, int>(SignalRApiConstants.SetClickEvent, (rightClick, toX, toY) =>
            {

                RemoteControlService.SetClickEvent(rightClick, toX, toY);
            });

            proxy.On<int>(SignalRApiConstants.SetScrollEvent, (scroll) =>
            {
                RemoteControlService.SetScrollEvent(scroll);
            });

            proxy.On<int>(SignalRApiConstants.SetScrollEventHorizontal, (scroll) =>
            {
                RemoteControlService.SetScrollEventHorizontal(scroll);
            });

            proxy.On<int, ShortcutKey>(SignalRApiConstants.SetKeyCode, (keyCode, enumKey) =>
            {
                RemoteControlService.SetKeyCode(keyCode, enumKey);
            });
        }

        /// <summary>
        /// Every device-management handler takes the requesting user id as its first argument. The
        /// handler awaits AdbSignalRInteractionManager with all arguments passed through unchanged,
        /// and parameter types and order must match the server's call.
        /// </summary>
        private void RegisterAdbSignalR()
        {
            proxy.On(SignalRApiConstants.AdbGetConnectedDevices, async (string userId, string physicalAddress) => await AdbSignalRInteractionManager.AdbGetConnectedDevices(userId, physicalAddress));
            proxy.On(SignalRApiConstants.AdbEnableWirelessAccess, async (string userId, string device) => await AdbSignalRInteractionManager.AdbEnableWirelessAccess(userId, device));
            proxy.On(SignalRApiConstants.AdbConnectDevice, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbConnectDevice(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbDisconnectDevice, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbDisconnectDevice(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbStartSpacedesk, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbStartSpacedesk(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbStopSpacedesk, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbStopSpacedesk(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbRestartSpacedesk, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbRestartSpacedesk(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbRebootDevice, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbRebootDevice(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbReconnectDevice, async (string userId, string ipadress, string deviceKey) => await AdbSignalRInteractionManager.AdbReconnectDevice(userId, ipadress, deviceKey));
            proxy.On(SignalRApiConstants.AdbUpdateSpacedesk, async (string userId, List<string> ipaddresses, bool isDefault) => await AdbSignalRInteractionManager.AdbUpdateSpacedesk(userId, ipaddresses, isDefault));
            proxy.On(SignalRApiConstants.AdbGetSpacedeskConfiguration, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbGetSpacedeskConfiguration(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbUpdateSpacedeskConfiguration, async (string userId, string ipadress, string configFile) => await AdbSignalRInteractionManager.AdbUpdateSpacedeskConfiguration(userId, ipadress, configFile));
            proxy.On(SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, async (string userId, string ipadress, string serverIp, string configFile, Guid deviceKey) => await AdbSignalRInteractionManager.AdbUpdateDefaultSpacedeskConfiguration(userId, ipadress, serverIp, configFile, deviceKey));
            proxy.On(SignalRApiConstants.AdbUpdateMultipleSpacedeskConfiguration, async (string userId, List<string> devicesIp, string serverIp, string configFile, List<Guid> deviceKeys) => 
                    await AdbSignalRInteractionManager.AdbUpdateMultipleSpacedeskConfiguration(userId, devicesIp, serverIp, configFile,deviceKeys));
            proxy.On(SignalRApiConstants.AdbUpdateSpacedeskConfigurationForAllDevices, async (string userId, string serverIp, string configFile, List<UpdateConfigurationDeviceViewModel> devices) => await AdbSignalRInteractionManager.AdbUpdateSpacedeskConfigurationForAllDevices(userId, serverIp, configFile, devices));
            proxy.On(SignalRApiConstants.AdbGetSpacedeskStatus, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbGetSpacedeskStatus(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbGetLocalIpAddress, async (string userId, string physicalAddress) => await AdbSignalRInteractionManager.AdbGetLocalIpAddress(userId, physicalAddress));
            proxy.On(SignalRApiConstants.AdbGetClientInfo, async (string userId, string machineTitle) => await AdbSignalRInteractionManager.AdbGetClientInfo(userId, machineTitle));
            proxy.On(SignalRApiConstants.AdbCheckDeviceAvailable, async (string userId, string ipadress) => await AdbSignalRInteractionManager.AdbCheckDeviceAvailable(userId, ipadress));
            proxy.On(SignalRApiConstants.AdbRemoveDeviceKeysDuplicates, async (string userId, List<string> deviceKeys) => await AdbSignalRInteractionManager.AdbRemoveDeviceKeysDuplicates(userId, deviceKeys));
        }

        /// <summary>
        /// Walls and preset handlers forward to WallsSignalRInteractionManager. Most of them await
        /// it; the two license handlers at the end call it synchronously.
        /// </summary>
        private void RegisterWallsSignalR()
        {
            proxy.On(SignalRApiConstants.RecognizeWallsApplication, async (string userId) => await WallsSignalRInteractionManager.RecognizeWallsApplicationAsync(userId));
            proxy.On(SignalRApiConstants.StartPresetPackageCreation, async (dynamic userId) => await WallsSignalRInteractionManager.StartPresetPackageCreationAsync(userId));
            proxy.On(SignalRApiConstants.RefreshPreset, async (dynamic userId) => await WallsSignalRInteractionManager.RefreshPresetAsync(userId));
            proxy.On(SignalRApiConstants.ApplyPresetOnMachine, async (string presetJson, string userId, int callCount) => await WallsSignalRInteractionManager.ApplyPresetAsync(presetJson, userId, callCount));
            proxy.On(SignalRApiConstants.ApplyMonitorAdjustment, async (MonitorAdjustment monitorAdjustment) => await WallsSignalRInteractionManager.ApplyMonitorAdjustmentAsync(monitorAdjustment));
            proxy.On(SignalRApiConstants.CalibrateWall, async (Wall wall) => await WallsSignalRInteractionManager.CalibrateWallAsync(wall));
            proxy.On(SignalRApiConstants.TurnOnScreensIdentification, async () => await WallsSignalRInteractionManager.TurnOnScreenIdentificationAsync());
            proxy.On(SignalRApiConstants.TurnOffScreensIdentification, async () => await WallsSignalRInteractionManager.TurnOffScreenIdentificationAsync());
            proxy.On(SignalRApiConstants.RestartWithAdminRights, async (string userId) => await WallsSignalRInteractionManager.RestartDesktopClientWithAdminRightsAsync(userId));
            proxy.On(SignalRApiConstants.CheckIfClientIsRunningAsAdmin, async (string userId) => await WallsSignalRInteractionManager.CheckIfClientIsRunningAsAdminAsync(userId));
            proxy.On(SignalRApiConstants.CheckIfClientIsAbleForUsage, async (string userId) => await WallsSignalRInteractionManager.CheckIfClientIsAbleForUsageAsync(userId));
            proxy.On(SignalRApiConstants.StopAllContent, async () => await WallsSignalRInteractionManager.StopAllContentAsync());
            proxy.On(SignalRApiConstants.Reset, async (string userId) => await WallsSignalRInteractionManager.ResetAsync(userId));
            proxy.On(SignalRApiConstants.GenerateOSBaseLicenseFile, (string userId, string configurationId) => WallsSignalRInteractionManager.GenerateOSBaseLicenseValues(userId, configurationId));
            proxy.On(SignalRApiConstants.ActivateLicenseFile, (string userId, string filePath) => WallsSignalRInteractionManager.ActivateOSBaseLicense(userId, filePath));
        }

        /// <summary>
        /// Skips commands meant for another machine's screen. Otherwise it announces the command,
        /// runs its Action, and reports and logs a failure. The hub handlers ignore the returned
        /// result.
        /// </summary>
        private bool startCommand(ICommandPackage cmd)
        {
            bool commandCanBeExecuted = CheckIfCommandShouldBeExecutedOnCurrentClient(cmd);

            if (!commandCanBeExecuted)
            {
                return false;
            }

            OnCommandStarted.Invoke(new SignalRCommandEventArgs
            {
                Title = cmd.NotifyIconTitle,
                Message = cmd.NotifyIconText,
                Delay = 5,
            });

            var result = cmd.Action();

            if (!result)
            {
                OnCommandStarted.Invoke(new SignalRCommandEventArgs
                {
                    Title = cmd.NotifyIconTitle,
                    Message = DesktopConstants.OperationFailed,
                    Delay = 3,
                    ToolTipIcon = ToolTipIcon.Error
                });

                _logger.Error("Error starting command package");
            }

            // Runs after a command whether it succeeded or failed, but not when the command was
            // skipped.
            SynchService.SynchWithServer();

            return result;
        }

        /// <summary>
        /// Only packages deriving from AbstractCommandPackage carry a ScreenId to check; every
        /// other package is accepted. For example, a ScreenId missing from ScreenInfoList returns
        /// false.
        /// </summary>
        private bool CheckIfCommandShouldBeExecutedOnCurrentClient(ICommandPackage command)
        {
            bool result = true;

            if (command is AbstractCommandPackage abstractCommand)
            {
                bool isScreenOnCurrentClient = ScreenManager.ScreenInfoList.Exists(screen => screen.ScreenID == abstractCommand.ScreenId);

                if (!isScreenOnCurrentClient)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the local launchers sorted by title, stamps them with the local time and this
        /// machine's physical address, and sends them back under the caller's context id ctxId.
        /// </summary>
        private async void SendLocalDataAsync(string ctxId)
        {
            List<LocalLauncherViewModel> launchers = LocalDataFetcher.FindLaunchers().OrderBy(x => x.LauncherTitle).ToList();
            var downloadsDirectory = KnownFolders.GetPath(KnownFolder.Downloads);
            List<LocalFileItem> files = new List<LocalFileItem>();

            LocalData localDataInstance = new LocalData
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                LastUpdated = DateTime.Now,
                LocalLaunchers = launchers,
            };

            await ServerInteractionProvider.SendLocalDataAsync(localDataInstance, ctxId);
        }

        /// <summary>
        /// The flag is set before Stop, so the Closed event that stopping produces is not reported
        /// as a lost connection. Calling this without a connection ends in the catch and is only
        /// logged.
        /// </summary>
        public void Disconnect()
        {
            isDisconnect = true;

            try
            {
                hubConnection.Stop();
                hubConnection.Dispose();
                hubConnection = null;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while disconnectiong with SignalR hub:{ex?.ToString()}");
            }
        }

        /// <summary>
        /// Because it runs only when isDisconnect is false, subscribers always receive (false,
        /// false).
        /// </summary>
        private void OnClose()
        {
            if (!isDisconnect)
            {
                OnConnectionFalls?.Invoke(false, isDisconnect);
            }
        }
        /// <summary>
        /// Walks directory entries two levels below NetworkComputerPath and keeps those whose
        /// schema class matches. It returns their names in alphabetical order.
        /// </summary>
        private static List<string> NetworkComputers()
        {
            var computers = new DirectoryEntry(DesktopConstants.NetworkComputerPath);

            var computerNames = from Computers in computers.Children.Cast<DirectoryEntry>()
                                from Computer in Computers.Children.Cast<DirectoryEntry>()
                                where Computer.SchemaClassName == DesktopConstants.SchemaClassName
                                select new { Computer.Name };

            return computerNames.OrderBy(a => a.Name).Select(a => a.Name).ToList();
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet; it only chooses the local interface that routes
        /// to the default host. LocalEndPoint then gives that interface's IPv4 address. Any failure
        /// returns DefaultIpAddress instead.
        /// </summary>
        private string GetIpAddress()
        {
            string IP;
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                try
                {
                    socket.Connect(DesktopConstants.DefaultSocketHost, DesktopConstants.DefaultSocketPort);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    IP = endPoint.Address.ToString();
                }
                catch (Exception ex)
                {
                    _logger.Error($"GetIpAddress - {ex}");
                    return DesktopConstants.DefaultIpAddress;
                }
            }

            return IP;
        }

        public delegate void SignalRCommandEventHandler(SignalRCommandEventArgs arg);


        /// <summary>
        /// Notification data for OnCommandStarted. Unless a raiser sets them, Delay is 1 and the
        /// icon is Info.
        /// </summary>
        public class SignalRCommandEventArgs
        {
            public string Title { get; set; }

            public string Message { get; set; }

            public int Delay { get; set; } = 1;

            public ToolTipIcon ToolTipIcon { get; set; } = ToolTipIcon.Info;
        }

        /// <summary>
        /// The default parameter values apply only when a caller leaves the arguments out. OnClose
        /// always passes both.
        /// </summary>
        public delegate void SignalRConnectionFalls(bool isForceRestart = false, bool reLogin = false);
    }
}
