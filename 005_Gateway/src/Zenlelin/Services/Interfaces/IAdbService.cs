/*
 * Declares two families of device operations. Most take a machine's physical address and return
 * void, so the call itself gives the caller no result or completion signal. The ByServer members
 * take only an IP address and return Task. Downloads hand back a Stream, and UploadFile and
 * RegisterDeviceKey report through a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.AdbViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Android devices through adb, on the machines (answers come back by SignalR) or on the server, and Spacedesk.
    /// </summary>
    public interface IAdbService
    {
        /// <summary>
        /// Named like a query yet returns void, as do the other Get members here.
        /// </summary>
        void GetConnectedDevices(string physicalAddress);

        void GetConnectedDevicesToServer();

        void EnableWirelessAccess(string physicalAddress, string device);

        void ConnectDevice(string physicalAddress, string ipAddress);

        Task ConnectDeviceByServerAsync(string ipAddress);

        void DisconnectDevice(string physicalAddress, string ipAddress);

        Task DisconnectDeviceByServerAsync(string ipAddress);

        /// <summary>
        /// Takes the device key as a string, while the configuration methods below take Guid keys.
        /// </summary>
        void ReconnectDevice(string physicalAddress, string ipAddress, string deviceKey);

        void RebootDevice(string physicalAddress, string ipAddress);

        Task RebootDeviceByServerAsync(string ipAddress);

        Task ShutDownDeviceByServerAsync(string ipAddress);

        void StopSpacedesk(string physicalAddress, string ipAddress);

        void StartSpacedesk(string physicalAddress, string ipAddress);

        void RestartSpacedesk(string physicalAddress, string ipAddress);

        Task RestartAgentApplicationAsync(string physicalAddress);

        /// <summary>
        /// Takes several IP addresses on one machine plus an isDefault flag.
        /// </summary>
        void UpdateSpacedesk(string physicalAddress, List<string> ipAddresses, bool isDefault);

        /// <summary>
        /// The only multi-device update that takes paired physical-address and IP-address models,
        /// so one call can span several machines.
        /// </summary>
        Task UpdateAndroidAgentAsync(IEnumerable<PhysicalAddressIpAddressViewModel> model);

        bool UploadFile(string fileName);

        void UpdateSpacedeskConfiguration(string physicalAddress, string ipAddress, string configFile);

        void UpdateDefaultSpacedeskConfiguration(string physicalAddress, string ipAddress, string serverIp, Guid deviceKey, string encodingType);

        /// <summary>
        /// IP addresses and device keys arrive as two separate lists.
        /// </summary>
        void UpdateMultipleSpacedeskConfiguration(string physicalAddress, List<string> ipAddresses, string serverIp, List<Guid> deviceKeys, string encodingType);

        void GetSpacedeskConfiguration(string physicalAddress, string ipAddress);

        void GetLocalIpAddress(string physicalAddress);

        void GetSpacedeskStatus(string physicalAddress, string ipAddress);

        Stream DownloadSpacedeskFile(bool isLatestVersion);

        Stream DownloadAndroidAgentFile();

        void UpdateSpacedeskConfigurationForAllDevices(string physicalAddress, string serverIp, List<UpdateConfigurationDeviceViewModel> devices);

        /// <summary>
        /// Spans several machines in one call, as does RemoveDeviceFromList.
        /// </summary>
        void GetAllConnectedDevices(List<string> physicalAddresses);

        void CheckDeviceAvailable(string physicalAddress, string ipAddress);

        void RemoveDeviceFromList(string ipAddress, List<string> physicalAddresses);

        bool RegisterDeviceKey(string deviceKey, string ipAddress);

        void RemoveDeviceKeysDuplicates(string physicalAddress, List<string> deviceKeys);

        void NotifyUser(AdbNotification notification);

        /// <summary>
        /// Takes the target state as a DeviceState value instead of having a separate method per
        /// state.
        /// </summary>
        Task SwitchDeviceStateByServerAsync(string ipAddress, DeviceState deviceState);
    }
}
