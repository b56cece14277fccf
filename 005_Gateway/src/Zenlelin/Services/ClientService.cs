using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Common.Domain.BindingModels;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Helpers;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Commands to the machines' clients through their hub groups (the physical address) and what web users are
    /// told in their user groups (or, for the machines' answers, in the web connection that asked); the client
    /// installers kept in the site's Files folder.
    /// </summary>
    public class ClientService : IClientService
    {
        private const string DisconnectedMessage = "The machine was disconnected from the Gateway";
        private static readonly ConcurrentDictionary<string, MachineData> ReportedData = new ConcurrentDictionary<string, MachineData>();

        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IMonitorCache _monitorCache;
        private readonly IHubContext _hubContext;

        public ClientService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IMonitorCache monitorCache, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _monitorCache = monitorCache;
            _hubContext = hubContext;
        }

        public async Task RestartAsync(IList<string> machineAddresses)
        {
            await _hubContext.Clients.Groups(Accessible(machineAddresses)).Restart();
        }

        public async Task ShutDownAsync(IList<string> machineAddresses)
        {
            await _hubContext.Clients.Groups(Accessible(machineAddresses)).ShutDown();
        }

        /// <summary>
        /// Each machine's service takes the schedule (its shutdown, restart and display times).
        /// </summary>
        public async Task SetScheduleDataAsync(MachineScheduleViewModel model)
        {
            await _hubContext.Clients.Groups(Accessible(model.MachineAddresses)).SetMachineSchedule(model);
        }

        /// <summary>
        /// The data last reported by each of the user's machines.
        /// </summary>
        public async Task<object> GetAllMachineDataAsync()
        {
            var machines = await _unitOfWork.MachinesRepository.GetByUserAsync(_currentUser.UserId.Value, true);
            return machines.Select(m => ReportedData.TryGetValue(m.PhysicalAddress, out var data) ? data : null).Where(d => d != null).ToList();
        }

        /// <summary>
        /// A machine's answer to the hub's FetchMachineData: kept, and handed to the web connection that asked.
        /// </summary>
        public async Task GetDesktopDataAsync(MachineData data, string contextId)
        {
            ReportedData[data.PhysicalAddress] = data;
            await _hubContext.Clients.Client(contextId).MachineDataFetched(data);
        }

        /// <summary>
        /// A machine's answer to the hub's FetchScheduleData, handed to the web connection that asked.
        /// </summary>
        public async Task GetScheduleDataAsync(ScheduleData data, string contextId)
        {
            await _hubContext.Clients.Client(contextId).ScheduleDataFetched(data);
        }

        /// <summary>
        /// Every monitor of the machines stops its content.
        /// </summary>
        public async Task CleanByPhysicalAddressesAsync(IList<string> machineAddresses)
        {
            foreach (var machineAddress in Accessible(machineAddresses))
            {
                var monitors = await _unitOfWork.MonitorsRepository.GetByMachineAsync(machineAddress);
                await _hubContext.Clients.Group(machineAddress).CleanMonitors(monitors.Select(m => m.MonitorHandler).ToArray());
            }
        }

        /// <summary>
        /// The machines' desktop clients sign out and ask for a new sign-in.
        /// </summary>
        public async Task DisconnectAsync(IList<string> machineAddresses, bool isDisconnected)
        {
            if (isDisconnected)
            {
                await _hubContext.Clients.Groups(Accessible(machineAddresses)).ReloginDesktop(DisconnectedMessage);
            }
        }

        /// <summary>
        /// The machines update their client to the server's version: from the source given, or from this Gateway's
        /// installer (Download-client) without one.
        /// </summary>
        public async Task UpdateClientsAsync(IList<string> machineAddresses, string source)
        {
            var sourceType = string.IsNullOrEmpty(source) ? ClientInstallerSources.FromRenmemexApp : ClientInstallerSources.FromSecondAppStorage;
            await _hubContext.Clients.Groups(Accessible(machineAddresses)).UpdateClient(GetServerVersion(), sourceType, source);
        }

        /// <summary>
        /// The client installer named by the server's settings (UpdateFileName), from the site's Files folder.
        /// </summary>
        public Stream DownloadClient() => OpenInstaller(new ServerSettings().UpdateFileName);

        public Stream DownloadAndroidClient(string apkFileName) => OpenInstaller(string.IsNullOrEmpty(apkFileName) ? new ServerSettings().UpdateApkFileName : apkFileName);

        /// <summary>
        /// The request's uploaded installer goes to the site's Files folder and becomes the one the clients (or, an
        /// .apk, the Android devices) update from.
        /// </summary>
        public Task UploadClientInstallerFile()
        {
            var fileName = SiteFilesHelper.SaveUpload() ?? throw new ArgumentException("The file was lost");
            if (Path.GetExtension(fileName) == ".apk")
            {
                new ServerSettings().UpdateApkFileName = fileName;
            }
            else
            {
                new ServerSettings().UpdateFileName = fileName;
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// The users who see the machine follow its client's update.
        /// </summary>
        public async Task NotifyWebClientWithUpdatePercentage(string macAddress, int percentage)
        {
            await _hubContext.Clients.Groups(UsersOf(macAddress)).UpdatePercentage(macAddress, percentage);
        }

        /// <summary>
        /// The Gateway's file version: the machines whose client has another update to it.
        /// </summary>
        public string GetServerVersion() => FileVersionInfo.GetVersionInfo(typeof(ClientService).Assembly.Location).FileVersion;

        /// <summary>
        /// The machines none of whose monitors sent a snapshot lately are removed with their monitors.
        /// </summary>
        public async Task DeleteInactiveMachinesAsync(IList<string> machineAddresses)
        {
            var machines = Accessible(machineAddresses).Select(a => new Machine { PhysicalAddress = a }).ToList();
            var active = new HashSet<string>(_monitorCache.FilterActiveMachines(machines).Select(k => k.PhysicalAddress));
            foreach (var machine in machines.Where(m => !active.Contains(m.PhysicalAddress)))
            {
                await _unitOfWork.MachinesRepository.DeleteAsync(machine.PhysicalAddress);
            }
        }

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

        /// <summary>
        /// The machine connects the Android device at the address through adb and tells the user how it went.
        /// </summary>
        public void ConnectDevice(ConnectDeviceViewModel deviceViewModel)
        {
            Ensure(deviceViewModel.PhysicalAddress);
            _hubContext.Clients.Group(deviceViewModel.PhysicalAddress).AdbConnectDevice(_currentUser.UserId.Value, deviceViewModel.IpAddress);
        }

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

        /// <summary>
        /// The machines send their clients' log files (api/File/DownloadLogs), which reach their users.
        /// </summary>
        public void DownloadLogsFromAllMachines(List<string> physicalAddresses)
        {
            _hubContext.Clients.Groups(Accessible(physicalAddresses)).DownloadLogs();
        }

        private void Ensure(string machineAddress)
        {
            MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, machineAddress);
        }

        private List<string> Accessible(IEnumerable<string> machineAddresses)
        {
            var addresses = machineAddresses.ToList();
            addresses.ForEach(Ensure);
            return addresses;
        }

        private static Stream OpenInstaller(string fileName) => SiteFilesHelper.OpenIfExists(fileName == null ? null : SiteFilesHelper.PathOf(fileName));

        private List<string> UsersOf(string machineAddress)
        {
            return _unitOfWork.MachinesRepository.SelectUsersRelatedToMachine(machineAddress, true).ToList();
        }
    }
}
