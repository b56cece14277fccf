/*
 * Runs each ADB command from the hub on a worker thread and reports its outcome to the requesting
 * user as an AdbNotification sent through WallsServerInteractionManager. Every public method names
 * its command and passes a delegate to Run. Run fills in the user, this machine's physical address
 * and the command, then sets either Result or Error. A failing command and a failing report are
 * both logged and swallowed, so the returned Task always completes without error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AldeLix.Services.Adb;
using log4net;
using AldeLix.Walls.Helpers;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.AdbViewModels;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The hub's ADB commands for Android displays: each runs through AdbService and its answer, or
    /// its error, goes back to the user who sent it (the Gateway's api/ADB/notify-user-adb).
    /// </summary>
    public static class AdbSignalRInteractionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Wraps a synchronous action so both overloads share one path. The wrapper itself runs
        /// inside Task.Run, so the synchronous work still happens off the caller's thread and its
        /// exceptions reach the same handler.
        /// </summary>
        private static Task Run<T>(string userId, string command, Func<T> action) => Run(userId, command, () => Task.FromResult(action()));

        private static async Task Run<T>(string userId, string command, Func<Task<T>> action)
        {
            // Built before the action runs so the report carries the user and the command even
            // when the action throws.
            var notification = new AdbNotification { UserId = userId, PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(), Command = command };
            try
            {
                notification.Result = await Task.Run(action);
            }
            catch (Exception e)
            {
                _logger.Error(command, e);
                // Only the message text goes back to the user; the full exception stays in the
                // log.
                notification.Error = e.Message;
            }
            // A separate try, so a failure to reach the Gateway is never reported as the command's
            // error. With no one left to notify, that failure is only logged.
            try
            {
                await WallsServerInteractionManager.SendAdbNotificationAsync(notification);
            }
            catch (Exception e)
            {
                _logger.Error(command, e);
            }
        }

        public static Task AdbGetConnectedDevices(string userId, string physicalAddress) => Run(userId, "AdbGetConnectedDevices", () => AdbService.GetConnectedDevices());

        public static Task AdbEnableWirelessAccess(string userId, string device) => Run(userId, "AdbEnableWirelessAccess", () => AdbService.EnableWirelessAccess(device));

        public static Task AdbConnectDevice(string userId, string ipadress) => Run(userId, "AdbConnectDevice", () => AdbService.ConnectDevice(ipadress));

        public static Task AdbDisconnectDevice(string userId, string ipadress) => Run(userId, "AdbDisconnectDevice", () => AdbService.DisconnectDevice(ipadress));

        public static Task AdbStartSpacedesk(string userId, string ipadress) => Run(userId, "AdbStartSpacedesk", () => AdbService.StartSpacedesk(ipadress));

        public static Task AdbStopSpacedesk(string userId, string ipadress) => Run(userId, "AdbStopSpacedesk", () => AdbService.StopSpacedesk(ipadress));

        public static Task AdbRestartSpacedesk(string userId, string ipadress) => Run(userId, "AdbRestartSpacedesk", () => AdbService.RestartSpacedesk(ipadress));

        public static Task AdbRebootDevice(string userId, string ipadress) => Run(userId, "AdbRebootDevice", () => AdbService.RebootDevice(ipadress));

        public static Task AdbReconnectDevice(string userId, string ipadress, string deviceKey) => Run(userId, "AdbReconnectDevice", () => AdbService.ReconnectDevice(ipadress, deviceKey));

        public static Task AdbGetSpacedeskConfiguration(string userId, string ipadress) => Run(userId, "AdbGetSpacedeskConfiguration", () => AdbService.GetSpacedeskConfiguration(ipadress));

        public static Task AdbUpdateSpacedeskConfiguration(string userId, string ipadress, string configFile) => Run(userId, "AdbUpdateSpacedeskConfiguration", () => AdbService.UpdateSpacedeskConfiguration(ipadress, configFile));

        public static Task AdbUpdateDefaultSpacedeskConfiguration(string userId, string ipadress, string serverIp, string configFile, Guid deviceKey) => Run(userId, "AdbUpdateDefaultSpacedeskConfiguration", () => AdbService.UpdateDefaultSpacedeskConfiguration(ipadress, serverIp, configFile, deviceKey));

        public static Task AdbGetSpacedeskStatus(string userId, string ipadress) => Run(userId, "AdbGetSpacedeskStatus", () => AdbService.GetSpacedeskStatus(ipadress));

        public static Task AdbGetLocalIpAddress(string userId, string physicalAddress) => Run(userId, "AdbGetLocalIpAddress", () => AdbService.GetLocalIpAdress());

        public static Task AdbCheckDeviceAvailable(string userId, string ipadress) => Run(userId, "AdbCheckDeviceAvailable", () => AdbService.PingDevice(ipadress));

        public static Task AdbUpdateSpacedesk(string userId, List<string> ipaddresses, bool isDefault)
        {
            // The package is fetched once (the latest one when isDefault is false), then the
            // devices are updated one after another. The first device that throws ends the loop,
            // the remaining addresses are skipped, and that exception becomes the error.
            return Run(userId, "AdbUpdateSpacedesk", async () =>
            {
                await AdbService.DownloadSpacedeskFileFromServer(!isDefault);
                foreach (var ipaddress in ipaddresses)
                {
                    await AdbService.UpdateSpacedesk(ipaddress);
                }
                // The result is the number of addresses given, not a count of confirmed updates.
                return ipaddresses.Count;
            });
        }

        public static Task AdbUpdateMultipleSpacedeskConfiguration(string userId, List<string> devicesIp, string serverIp, string configFile, List<Guid> deviceKeys)
        {
            // Pairs devicesIp[i] with deviceKeys[i]; if deviceKeys is shorter, the indexer throws
            // and that is reported as the error. ToList runs every update now, inside Run's try,
            // rather than lazily when the notification is serialized.
            return Run(userId, "AdbUpdateMultipleSpacedeskConfiguration", () => devicesIp.Select((ip, i) => AdbService.UpdateDefaultSpacedeskConfiguration(ip, serverIp, configFile, deviceKeys[i])).ToList());
        }

        public static Task AdbUpdateSpacedeskConfigurationForAllDevices(string userId, string serverIp, string configFile, List<UpdateConfigurationDeviceViewModel> devices)
        {
            // Each device carries its own address and key, so the two cannot fall out of step as
            // with parallel lists.
            return Run(userId, "AdbUpdateSpacedeskConfigurationForAllDevices", () => devices.Select(d => AdbService.UpdateDefaultSpacedeskConfiguration(d.IpAddress, serverIp, configFile, d.DeviceKey)).ToList());
        }

        public static Task AdbGetClientInfo(string userId, string machineTitle) => Run(userId, "AdbGetClientInfo", () => AdbService.GetIpFromConfig());

        /// <summary>
        /// The result is the list's Count, read after the call returns.
        /// </summary>
        public static Task AdbRemoveDeviceKeysDuplicates(string userId, List<string> deviceKeys) => Run(userId, "AdbRemoveDeviceKeysDuplicates", () => { AdbService.AdbRemoveDeviceKeysDuplicates(deviceKeys); return deviceKeys.Count; });
    }
}
