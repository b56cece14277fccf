using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.AdbViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Constants;
using Zenlelin.Services.Helpers;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Android devices through adb. A machine's client runs the command (the hub's Adb* messages, with the user's id
    /// first) and posts its answer to api/ADB/notify-user-adb; the ...ByServer commands run Debian's adb on the
    /// Gateway's machine and its answer goes to the user's web group at once. The APKs the devices install are kept in
    /// the site's Files folder (spacedesk.apk, agent.apk as uploaded); the install's default spacedesk APK is
    /// App_Data/spacedesk.apk. Device keys are kept by IP address (AdbDeviceKeys).
    /// </summary>
    public class AdbService : MachineCommandService, IAdbService
    {
        private const string AdbProgram = "adb";
        private const int AdbTimeoutMilliseconds = 30000;

        /// <summary>
        /// The spacedesk settings file the client pushes to a device; it puts the server's IP in place of
        /// FILL_IP_HERE and the device key before the closing map tag.
        /// </summary>
        private const string SpacedeskConfiguration = "<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n<map>\n" +
                                                      "    <string name=\"serverIp\">FILL_IP_HERE</string>\n{0}</map>\n";

        public AdbService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
            : base(unitOfWork, currentUser, hubContext)
        {
        }

        public void GetConnectedDevices(string physicalAddress) => Machine(physicalAddress).AdbGetConnectedDevices(UserId, physicalAddress);

        public void GetConnectedDevicesToServer() => RunOnServerAsync("ConnectedDevicesToServer", "devices").Wait();

        public void EnableWirelessAccess(string physicalAddress, string device) => Machine(physicalAddress).AdbEnableWirelessAccess(UserId, device);

        public void ConnectDevice(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbConnectDevice(UserId, ipAddress);

        public Task ConnectDeviceByServerAsync(string ipAddress) => RunOnServerAsync("ConnectDeviceByServer", "connect", ipAddress);

        public void DisconnectDevice(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbDisconnectDevice(UserId, ipAddress);

        public Task DisconnectDeviceByServerAsync(string ipAddress) => RunOnServerAsync("DisconnectDeviceByServer", "disconnect", ipAddress);

        public void ReconnectDevice(string physicalAddress, string ipAddress, string deviceKey) => Machine(physicalAddress).AdbReconnectDevice(UserId, ipAddress, deviceKey);

        public void RebootDevice(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbRebootDevice(UserId, ipAddress);

        public Task RebootDeviceByServerAsync(string ipAddress) => RunOnServerAsync("RebootDeviceByServer", "-s", ipAddress, "reboot");

        public Task ShutDownDeviceByServerAsync(string ipAddress) => RunOnServerAsync("ShutDownDeviceByServer", "-s", ipAddress, "reboot", "-p");

        public void StopSpacedesk(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbStopSpacedesk(UserId, ipAddress);

        public void StartSpacedesk(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbStartSpacedesk(UserId, ipAddress);

        public void RestartSpacedesk(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbRestartSpacedesk(UserId, ipAddress);

        /// <summary>
        /// The Android device's agent (the machine's hub group) restarts its application.
        /// </summary>
        public async Task RestartAgentApplicationAsync(string physicalAddress) => await Machine(physicalAddress).RestartAgentApplication();

        public void UpdateSpacedesk(string physicalAddress, List<string> ipAddresses, bool isDefault) => Machine(physicalAddress).AdbUpdateSpacedesk(UserId, ipAddresses, isDefault);

        /// <summary>
        /// The server's adb installs the uploaded agent APK on each device, which the user may act on as a machine.
        /// </summary>
        public async Task UpdateAndroidAgentAsync(IEnumerable<PhysicalAddressIpAddressViewModel> model)
        {
            foreach (var device in model)
            {
                Machine(device.PhysicalAddress);
                await RunOnServerAsync("UpdateAndroidAgent", "-s", device.IpAddress, "install", "-r", SiteFilesHelper.PathOf(StringConstants.AgentApkFileName));
            }
        }

        /// <summary>
        /// Keeps the request's uploaded file as the named APK; false when the request holds no file.
        /// </summary>
        public bool UploadFile(string fileName) => SiteFilesHelper.SaveUpload(fileName) != null;

        public void UpdateSpacedeskConfiguration(string physicalAddress, string ipAddress, string configFile) => Machine(physicalAddress).AdbUpdateSpacedeskConfiguration(UserId, ipAddress, configFile);

        public void UpdateDefaultSpacedeskConfiguration(string physicalAddress, string ipAddress, string serverIp, Guid deviceKey, string encodingType)
        {
            Machine(physicalAddress).AdbUpdateDefaultSpacedeskConfiguration(UserId, ipAddress, serverIp, Configuration(encodingType), deviceKey);
        }

        public void UpdateMultipleSpacedeskConfiguration(string physicalAddress, List<string> ipAddresses, string serverIp, List<Guid> deviceKeys, string encodingType)
        {
            Machine(physicalAddress).AdbUpdateMultipleSpacedeskConfiguration(UserId, ipAddresses, serverIp, Configuration(encodingType), deviceKeys);
        }

        public void GetSpacedeskConfiguration(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbGetSpacedeskConfiguration(UserId, ipAddress);

        public void GetLocalIpAddress(string physicalAddress) => Machine(physicalAddress).AdbGetLocalIpAddress(UserId, physicalAddress);

        public void GetSpacedeskStatus(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbGetSpacedeskStatus(UserId, ipAddress);

        /// <summary>
        /// The uploaded spacedesk APK (the latest), or the install's default one; null when there is none.
        /// </summary>
        public Stream DownloadSpacedeskFile(bool isLatestVersion)
        {
            return SiteFilesHelper.OpenIfExists(isLatestVersion ? SiteFilesHelper.PathOf(StringConstants.SpacedeskApkFileName) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", StringConstants.SpacedeskApkFileName));
        }

        public Stream DownloadAndroidAgentFile() => SiteFilesHelper.OpenIfExists(SiteFilesHelper.PathOf(StringConstants.AgentApkFileName));

        public void UpdateSpacedeskConfigurationForAllDevices(string physicalAddress, string serverIp, List<UpdateConfigurationDeviceViewModel> devices)
        {
            Machine(physicalAddress).AdbUpdateSpacedeskConfigurationForAllDevices(UserId, serverIp, Configuration(null), devices);
        }

        public void GetAllConnectedDevices(List<string> physicalAddresses) => physicalAddresses.ForEach(GetConnectedDevices);

        /// <summary>
        /// Each machine disconnects the device, so it leaves the machine's list; its device key is forgotten.
        /// </summary>
        public void RemoveDeviceFromList(string ipAddress, List<string> physicalAddresses)
        {
            physicalAddresses.ForEach(physicalAddress => DisconnectDevice(physicalAddress, ipAddress));
            Execute("DELETE FROM AdbDeviceKeys WHERE IpAddress = @ipAddress", new { ipAddress });
        }

        public void CheckDeviceAvailable(string physicalAddress, string ipAddress) => Machine(physicalAddress).AdbCheckDeviceAvailable(UserId, ipAddress);

        /// <summary>
        /// Keeps the device key of the device at the IP address; false for a key that is no GUID or an address that is
        /// no IP address.
        /// </summary>
        public bool RegisterDeviceKey(string deviceKey, string ipAddress)
        {
            if (!Guid.TryParse(deviceKey, out var key) || !IPAddress.TryParse(ipAddress ?? string.Empty, out _))
            {
                return false;
            }

            Execute("INSERT OR REPLACE INTO AdbDeviceKeys (IpAddress, DeviceKey) VALUES (@ipAddress, @deviceKey)", new { ipAddress, deviceKey = key.ToString() });
            return true;
        }

        public void RemoveDeviceKeysDuplicates(string physicalAddress, List<string> deviceKeys) => Machine(physicalAddress).AdbRemoveDeviceKeysDuplicates(UserId, deviceKeys);

        public void NotifyUser(AdbNotification notification) => User(notification.UserId).NotifyUserAdb(notification);

        public Task SwitchDeviceStateByServerAsync(string ipAddress, DeviceState deviceState)
        {
            return RunOnServerAsync("SwitchDeviceStateByServer", "-s", ipAddress, "shell", "input", "keyevent", deviceState == DeviceState.On ? "KEYCODE_WAKEUP" : "KEYCODE_SLEEP");
        }

        private static string Configuration(string encodingType)
        {
            return string.Format(SpacedeskConfiguration, string.IsNullOrEmpty(encodingType) ? string.Empty : $"    <string name=\"encodingType\">{System.Security.SecurityElement.Escape(encodingType)}</string>\n");
        }

        /// <summary>
        /// Runs adb on the server and hands its answer (output and errors, as adb gives them) to the user's web group.
        /// </summary>
        private Task RunOnServerAsync(string command, params string[] arguments)
        {
            var userId = UserId;
            return Task.Run(() => (Task)User(userId).NotifyUserAdb(new AdbNotification { UserId = userId, Command = command, Result = Adb(arguments) }));
        }

        private static string Adb(string[] arguments)
        {
            var start = new ProcessStartInfo(AdbProgram, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(AdbTimeoutMilliseconds))
                {
                    process.Kill();
                }

                return (output.Result + errors.Result).Trim();
            }
        }
    }
}
