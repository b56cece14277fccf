using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AldeLix.Services.Adb;
using log4net;
using Newtonsoft.Json;
using Zenlelin.Domain.Core.ViewModels.AdbViewModels;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The hub's ADB commands for Android displays: each runs through AdbService and its answer is logged.
    /// </summary>
    public static class AdbSignalRInteractionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static Task Run<T>(string command, Func<T> action) => Run(command, () => Task.FromResult(action()));

        private static async Task Run<T>(string command, Func<Task<T>> action)
        {
            try
            {
                _logger.Info($"{command}: {JsonConvert.SerializeObject(await Task.Run(action))}");
            }
            catch (Exception e)
            {
                _logger.Error(command, e);
            }
        }

        public static Task AdbGetConnectedDevices(string userId, string physicalAddress) => Run("AdbGetConnectedDevices", () => AdbService.GetConnectedDevices());

        public static Task AdbEnableWirelessAccess(string userId, string device) => Run("AdbEnableWirelessAccess", () => AdbService.EnableWirelessAccess(device));

        public static Task AdbConnectDevice(string userId, string ipadress) => Run("AdbConnectDevice", () => AdbService.ConnectDevice(ipadress));

        public static Task AdbDisconnectDevice(string userId, string ipadress) => Run("AdbDisconnectDevice", () => AdbService.DisconnectDevice(ipadress));

        public static Task AdbStartSpacedesk(string userId, string ipadress) => Run("AdbStartSpacedesk", () => AdbService.StartSpacedesk(ipadress));

        public static Task AdbStopSpacedesk(string userId, string ipadress) => Run("AdbStopSpacedesk", () => AdbService.StopSpacedesk(ipadress));

        public static Task AdbRestartSpacedesk(string userId, string ipadress) => Run("AdbRestartSpacedesk", () => AdbService.RestartSpacedesk(ipadress));

        public static Task AdbRebootDevice(string userId, string ipadress) => Run("AdbRebootDevice", () => AdbService.RebootDevice(ipadress));

        public static Task AdbReconnectDevice(string userId, string ipadress, string deviceKey) => Run("AdbReconnectDevice", () => AdbService.ReconnectDevice(ipadress, deviceKey));

        public static Task AdbGetSpacedeskConfiguration(string userId, string ipadress) => Run("AdbGetSpacedeskConfiguration", () => AdbService.GetSpacedeskConfiguration(ipadress));

        public static Task AdbUpdateSpacedeskConfiguration(string userId, string ipadress, string configFile) => Run("AdbUpdateSpacedeskConfiguration", () => AdbService.UpdateSpacedeskConfiguration(ipadress, configFile));

        public static Task AdbUpdateDefaultSpacedeskConfiguration(string userId, string ipadress, string serverIp, string configFile, Guid deviceKey) => Run("AdbUpdateDefaultSpacedeskConfiguration", () => AdbService.UpdateDefaultSpacedeskConfiguration(ipadress, serverIp, configFile, deviceKey));

        public static Task AdbGetSpacedeskStatus(string userId, string ipadress) => Run("AdbGetSpacedeskStatus", () => AdbService.GetSpacedeskStatus(ipadress));

        public static Task AdbGetLocalIpAddress(string userId, string physicalAddress) => Run("AdbGetLocalIpAddress", () => AdbService.GetLocalIpAdress());

        public static Task AdbCheckDeviceAvailable(string userId, string ipadress) => Run("AdbCheckDeviceAvailable", () => AdbService.PingDevice(ipadress));

        public static Task AdbUpdateSpacedesk(string userId, List<string> ipaddresses, bool isDefault)
        {
            return Run("AdbUpdateSpacedesk", async () =>
            {
                await AdbService.DownloadSpacedeskFileFromServer(!isDefault);
                foreach (var ipaddress in ipaddresses)
                {
                    await AdbService.UpdateSpacedesk(ipaddress);
                }
                return ipaddresses.Count;
            });
        }

        public static Task AdbUpdateMultipleSpacedeskConfiguration(string userId, List<string> devicesIp, string serverIp, string configFile, List<Guid> deviceKeys)
        {
            return Run("AdbUpdateMultipleSpacedeskConfiguration", () => devicesIp.Select((ip, i) => AdbService.UpdateDefaultSpacedeskConfiguration(ip, serverIp, configFile, deviceKeys[i])).ToList());
        }

        public static Task AdbUpdateSpacedeskConfigurationForAllDevices(string userId, string serverIp, string configFile, List<UpdateConfigurationDeviceViewModel> devices)
        {
            return Run("AdbUpdateSpacedeskConfigurationForAllDevices", () => devices.Select(d => AdbService.UpdateDefaultSpacedeskConfiguration(d.IpAddress, serverIp, configFile, d.DeviceKey)).ToList());
        }

        public static Task AdbGetClientInfo(string userId, string machineTitle) => Run("AdbGetClientInfo", () => AdbService.GetIpFromConfig());

        public static Task AdbRemoveDeviceKeysDuplicates(string userId, List<string> deviceKeys) => Run("AdbRemoveDeviceKeysDuplicates", () => { AdbService.AdbRemoveDeviceKeysDuplicates(deviceKeys); return deviceKeys.Count; });
    }
}
