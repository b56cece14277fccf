/*
 * Declares commands aimed at machines, most taking a list of physical addresses and returning
 * Task. It also declares installer downloads that return a Stream and three synchronous members:
 * GetServerVersion, ConnectDevice and DownloadLogsFromAllMachines.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Commands to the machines' clients and services, installers, and what web users are told.
    /// </summary>
    public interface IClientService
    {
        Task RestartAsync(IList<string> machineAddresses);

        Task ShutDownAsync(IList<string> machineAddresses);

        Task SetScheduleDataAsync(MachineScheduleViewModel model);

        Task<object> GetAllMachineDataAsync();

        /// <summary>
        /// Takes a contextId along with the data, as does GetScheduleDataAsync.
        /// </summary>
        Task GetDesktopDataAsync(MachineData data, string contextId);

        Task GetScheduleDataAsync(ScheduleData data, string contextId);

        Task CleanByPhysicalAddressesAsync(IList<string> machineAddresses);

        /// <summary>
        /// One method covers both directions through the isDisconnected flag.
        /// </summary>
        Task DisconnectAsync(IList<string> machineAddresses, bool isDisconnected);

        Task UpdateClientsAsync(IList<string> machineAddresses, string source);

        Stream DownloadClient();

        /// <summary>
        /// Picks the package by its APK file name, while DownloadClient takes no argument.
        /// </summary>
        Stream DownloadAndroidClient(string apkFileName);

        Task UploadClientInstallerFile();

        /// <summary>
        /// The percentage is a plain int; the signature sets no range.
        /// </summary>
        Task NotifyWebClientWithUpdatePercentage(string macAddress, int percentage);

        string GetServerVersion();

        Task DeleteInactiveMachinesAsync(IList<string> machineAddresses);

        Task NotifyWebClient(string message);

        /// <summary>
        /// The location, screen and IP members each address one machine, unlike the list-based
        /// commands above.
        /// </summary>
        Task RenameLocationAsync(string machineAddress, string newLocationName);

        Task EditLocationAsync(EditLocationViewModel editLocationModel);

        void ConnectDevice(ConnectDeviceViewModel deviceViewModel);

        Task RotateScreenAsync(string machineAddress, ScreenRotationMode screenRotationMode);

        Task SetIpAddressAsync(string machineAddress, string ipAddress);

        Task ChangeAndroidModeAsync(IList<string> machineAddresses, AndroidMode androidMode);

        Task NotifyWebClientWithConnectedDeviceAsync(string machineAddress);

        /// <summary>
        /// Takes a List instead of the IList used elsewhere, and returns void.
        /// </summary>
        void DownloadLogsFromAllMachines(List<string> physicalAddresses);
    }
}
