using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Services.MonitorService;

namespace Zenlelin.Services
{
    /// <summary>
    /// Commands to the machines' clients through their hub groups (the physical address) and what web users are
    /// told in their user groups. Served so far: location, rotation, IP address, Android mode and notifications.
    /// </summary>
    public class ClientService : IClientService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        public ClientService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        public Task RestartAsync(IList<string> machineAddresses) => throw NotServed(nameof(RestartAsync));

        public Task ShutDownAsync(IList<string> machineAddresses) => throw NotServed(nameof(ShutDownAsync));

        public Task SetScheduleDataAsync(MachineScheduleViewModel model) => throw NotServed(nameof(SetScheduleDataAsync));

        public Task<object> GetAllMachineDataAsync() => throw NotServed(nameof(GetAllMachineDataAsync));

        public Task GetDesktopDataAsync(MachineData data, string contextId) => throw NotServed(nameof(GetDesktopDataAsync));

        public Task GetScheduleDataAsync(ScheduleData data, string contextId) => throw NotServed(nameof(GetScheduleDataAsync));

        public Task CleanByPhysicalAddressesAsync(IList<string> machineAddresses) => throw NotServed(nameof(CleanByPhysicalAddressesAsync));

        public Task DisconnectAsync(IList<string> machineAddresses, bool isDisconnected) => throw NotServed(nameof(DisconnectAsync));

        public Task UpdateClientsAsync(IList<string> machineAddresses, string source) => throw NotServed(nameof(UpdateClientsAsync));

        public Stream DownloadClient() => throw NotServed(nameof(DownloadClient));

        public Stream DownloadAndroidClient(string apkFileName) => throw NotServed(nameof(DownloadAndroidClient));

        public Task UploadClientInstallerFile() => throw NotServed(nameof(UploadClientInstallerFile));

        /// <summary>
        /// The users who see the machine follow its client's update.
        /// </summary>
        public async Task NotifyWebClientWithUpdatePercentage(string macAddress, int percentage)
        {
            await _hubContext.Clients.Groups(UsersOf(macAddress)).UpdatePercentage(macAddress, percentage);
        }

        public string GetServerVersion() => throw NotServed(nameof(GetServerVersion));

        public Task DeleteInactiveMachinesAsync(IList<string> machineAddresses) => throw NotServed(nameof(DeleteInactiveMachinesAsync));

        /// <summary>
        /// The current user's web clients show the message.
        /// </summary>
        public async Task NotifyWebClient(string message)
        {
            await _hubContext.Clients.Group(_currentUser.UserId.Value).NotifyWebClient(message);
        }

        /// <summary>
        /// The machine takes the new location name as its title and the client renames itself.
        /// </summary>
        public async Task RenameLocationAsync(string machineAddress, string newLocationName)
        {
            Ensure(machineAddress);
            await _unitOfWork.MachinesRepository.UpdateTitleAsync(machineAddress, newLocationName);
            await _hubContext.Clients.Group(machineAddress).RenameLocation(newLocationName);
        }

        public Task EditLocationAsync(EditLocationViewModel editLocationModel)
        {
            return RenameLocationAsync(editLocationModel.MachineAddress, editLocationModel.LocationName);
        }

        public void ConnectDevice(ConnectDeviceViewModel deviceViewModel) => throw NotServed(nameof(ConnectDevice));

        public async Task RotateScreenAsync(string machineAddress, ScreenRotationMode screenRotationMode)
        {
            Ensure(machineAddress);
            await _hubContext.Clients.Group(machineAddress).RotateScreen(screenRotationMode);
        }

        public async Task SetIpAddressAsync(string machineAddress, string ipAddress)
        {
            Ensure(machineAddress);
            await _hubContext.Clients.Group(machineAddress).SetIpAddress(ipAddress);
        }

        public async Task ChangeAndroidModeAsync(IList<string> machineAddresses, AndroidMode androidMode)
        {
            foreach (var machineAddress in machineAddresses)
            {
                Ensure(machineAddress);
            }

            await _hubContext.Clients.Groups(machineAddresses.ToList()).ChangeAndroidMode(androidMode);
        }

        public async Task NotifyWebClientWithConnectedDeviceAsync(string machineAddress)
        {
            await _hubContext.Clients.Groups(UsersOf(machineAddress)).DeviceConnected(machineAddress);
        }

        public void DownloadLogsFromAllMachines(List<string> physicalAddresses) => throw NotServed(nameof(DownloadLogsFromAllMachines));

        private void Ensure(string machineAddress)
        {
            MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, machineAddress);
        }

        private List<string> UsersOf(string machineAddress)
        {
            return _unitOfWork.MachinesRepository.SelectUsersRelatedToMachine(machineAddress, true).ToList();
        }
    }
}
