/*
 * Relays messages between web clients, desktop agents and Android devices through SignalR groups.
 * Groups are keyed by device physical address, by user id, by monitor key, or by the role names
 * "Web", "Desktop" and "Android". Devices register by joining their groups and storing their
 * monitors through the repositories, after which interested users are notified. Remote-control
 * calls are forwarded unchanged to the device's address group. The Trigger methods check the
 * caller's access, then ask devices to reply to the caller's own connection id. All hub instances
 * share the static dependencies resolved once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Zenlelin.Common.Domain.Models.RemoteDesktopModels;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using log4net;
using System.Reflection;
using System.Web.Http;
using Gateway.Filters;

namespace Gateway.Hubs
{
    [CustomAuthorize]
    [HubName("GatewayHub")]
    public class GatewayHub : Hub
    {
        /// <summary>
        /// Static because SignalR creates a new hub instance for every invocation, so these
        /// services are resolved once and shared by all calls and connections.
        /// </summary>
        private static readonly IUnitOfWork _unitOfWork;
        private static readonly IMonitorCache _monitorCache;
        private static readonly IAndroidService _androidService;
        private static readonly ILog _log;

        /// <summary>
        /// Runs once, before the first hub instance is built, so Web API's global dependency
        /// resolver must already be configured by then.
        /// </summary>
        static GatewayHub()
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
            var dependencyResolver = GlobalConfiguration.Configuration.DependencyResolver;
            _unitOfWork = (IUnitOfWork)dependencyResolver.GetService(typeof(IUnitOfWork));
            _monitorCache = (IMonitorCache)dependencyResolver.GetService(typeof(IMonitorCache));
            _androidService = (IAndroidService)dependencyResolver.GetService(typeof(IAndroidService));
        }

        /// <summary>
        /// Reaches every connection in the address group: the device itself and any web client that
        /// joined through AddRemoteControlGroup.
        /// </summary>
        public async Task CheckAndroidConnection(string physicalAddress)
        {
            await Clients.Group(physicalAddress).ConnectionAlive("Connected");
        }

        public override Task OnConnected()
        {
            return base.OnConnected();
        }

        /// <summary>
        /// The per-user group is the target of ScreenCacheChanged and MachineProfileUpdated, so
        /// every tab of one user receives them. "Web" is the broadcast group used by
        /// TriggerEvaluationRestriction. A caller without a "UserId" claim joins nothing and gets
        /// no error.
        /// </summary>
        public void RegisterToWebUserGroup()
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;

            if (userId == null) return;
            Groups.Add(Context.ConnectionId, userId);
            Groups.Add(Context.ConnectionId, "Web");
        }

        /// <summary>
        /// Joins the group named by the formatted monitor key, which targets one monitor of one
        /// machine rather than the whole device.
        /// </summary>
        public void RegisterToWebMonitorGroup(string handler, string physicalAddress)
        {
            var monitorKey = MonitorKey.CreateFormattedString(physicalAddress, handler);

            Groups.Add(Context.ConnectionId, monitorKey);
        }

        /// <summary>
        /// This and the following remote-control methods take the target address as their last
        /// argument and pass the other arguments untouched to every connection in that group. The
        /// hub neither checks nor changes them.
        /// </summary>
        public async Task RemoteControlSessionDisconnect(string monitorKey, string physicalAddress)
        {
            await Clients.Group(physicalAddress).RemoteControlSessionDisconnected(monitorKey);
        }

        public async Task RemoteControlStreaming(string sigBase64, string physicalAddress)
        {
            await Clients.Group(physicalAddress).ReceiveRemoteControlStream(sigBase64);
        }

        public async Task SendRemoteControlScaling(float scaling, string physicalAddress)
        {
            await Clients.Group(physicalAddress).ReceiveRemoteControlScaling(scaling);
        }

        public async Task ConnectToDesktopForRemoteControl(string monitorHandler, int showAreaHeight, int showAreaWidth, bool isConnect, string physicalAddress)
        {
            await Clients.Group(physicalAddress).ConnectToDesktopForRemoteControl(monitorHandler, showAreaHeight, showAreaWidth, isConnect);
        }

        public async Task SetCursorPosition(int xMousePos, int yMousePos, bool isHold, string monitorHandler, string physicalAddress)
        {
            await Clients.Group(physicalAddress).SetCursorPosition(xMousePos, yMousePos, isHold, monitorHandler);
        }

        public async Task SetClickEvent(ClickType clickType, int toX, int toY, string physicalAddress)
        {
            await Clients.Group(physicalAddress).SetClickEvent(clickType, toX, toY);
        }

        public async Task SetScrollEvent(int scroll, string physicalAddress)
        {
            await Clients.Group(physicalAddress).SetScrollEvent(scroll);
        }

        public async Task SetScrollEventHorizontal(int scroll, string physicalAddress)
        {
            await Clients.Group(physicalAddress).SetScrollEventHorizontal(scroll);
        }

        public async Task SetKeyCode(int keyCode, ShortcutKey shortcutKey, string physicalAddress)
        {
            await Clients.Group(physicalAddress).SetKeyCode(keyCode, shortcutKey);
        }

        /// <summary>
        /// Joins the groups first, stamps the caller's user id on the machine, then persists the
        /// monitors and notifies affected users.
        /// </summary>
        public async Task RegisterToDesktopMachineGroup(Machine target)
        {
            _log.Info($"Connecting the desktop device {target.PhysicalAddress}");
            await Groups.Add(Context.ConnectionId, target.PhysicalAddress);
            await Groups.Add(Context.ConnectionId, "Desktop");
            target.UserId = ((ClaimsIdentity)Context.User.Identity)?.FindFirst("UserId").Value;
            var machineOldInstance = await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(target.PhysicalAddress);
            
            // A desktop always inherits the stored category, even if the agent sent one, so
            // reconnecting cannot move it to another category.
            if (machineOldInstance !=null)
            {
                target.CategoryId = machineOldInstance.CategoryId;
            }

            // Each monitor is refreshed in turn, awaiting each before the next.
            foreach (var monitor in target.Monitors)
            {
                await _unitOfWork.MonitorsRepository.RefreshAsync(target, monitor);
            }

            // The previous record is passed so that its owner is notified too when ownership has
            // changed.
            await NotifyUsersAboutScreenCacheChanged(target, machineOldInstance);

            _log.Info($"Connected the desktop device {target.PhysicalAddress}");
        }

        /// <summary>
        /// Unlike the desktop path, the device's own category wins unless it is 0, and a changed
        /// category triggers reassignment of user relations.
        /// </summary>
        public async Task RegisterToAndroidGroup(Machine target)
        {
            _log.Info($"Connecting the Android device {target.PhysicalAddress}");
            await Groups.Add(Context.ConnectionId, target.PhysicalAddress);
            await Groups.Add(Context.ConnectionId, "Android");
            target.UserId = ((ClaimsIdentity)Context.User.Identity)?.FindFirst("UserId").Value;
            var machineOldInstance = await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(target.PhysicalAddress);

            // Example: the device sends 0 and the stored category is 5, so target becomes 5.
            // NeedToConnectToNewCategory then sees 5 == 5 and skips reassignment. If the device
            // sends 7 instead, 7 is kept and the reassignment runs.
            if (machineOldInstance != null && target.CategoryId == 0)
            {
                target.CategoryId = machineOldInstance.CategoryId;
            }

            foreach (var monitor in target.Monitors)
            {
                await _unitOfWork.MonitorsRepository.RefreshAsync(target, monitor);
            }

            if (NeedToConnectToNewCategory(target, machineOldInstance))
            {
                await AssignDeviceToCategoryAsync(target.PhysicalAddress, target.CategoryId);
            }

            _log.Info($"Connected the Android device {target.PhysicalAddress}");
        }

        /// <summary>
        /// Only rejoins the groups for a new connection id; no machine or monitor data is written.
        /// </summary>
        public async Task ReconnectToAndroidGroup(string physicalAddress)
        {
            _log.Info($"Reconnecting the Android device {physicalAddress}");
            await Groups.Add(Context.ConnectionId, physicalAddress);
            await Groups.Add(Context.ConnectionId, "Android");
            await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(physicalAddress);
            _log.Info($"Reconnected the Android device {physicalAddress}");
        }

        /// <summary>
        /// Joins the groups without stamping a user id, refreshing monitors or notifying anyone.
        /// </summary>
        public async Task TemporaryRegisterToAndroidGroup(Machine target)
        {
            await Groups.Add(Context.ConnectionId, target.PhysicalAddress);
            await Groups.Add(Context.ConnectionId, "Android");
        }

        /// <summary>
        /// The key must be accepted by IsSessionKey. Otherwise AccessRestrictedException propagates
        /// back to the invoking client and no group is joined.
        /// </summary>
        public async Task RegisterToTemporaryGroup(string key)
        {
            if (!_androidService.IsSessionKey(key))
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }

            await Groups.Add(Context.ConnectionId, key);
        }
        /// <summary>
        /// After the access check the caller receives everything sent to the device's address
        /// group, including the stream frames and ConnectionAlive.
        /// </summary>
        public async Task AddRemoteControlGroup(string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;

            if (userId == null || !await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress))
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }

            await Groups.Add(Context.ConnectionId, physicalAddress);
        }

        /// <summary>
        /// Does nothing for unauthenticated callers or an empty address, and throws when access is
        /// denied. A failure while sending to the device is logged, not rethrown. The caller's
        /// connection id is sent so the device can answer that single connection.
        /// </summary>
        public async Task TriggerFetchingLocalData(string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;

            if (userId != null && !string.IsNullOrEmpty(physicalAddress))
            {
                var hasAccess = await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);

                if (!hasAccess)
                {
                    throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
                }

                try
                {
                    await Clients.Group(physicalAddress).FetchLocalData(Context.ConnectionId);
                }
                catch (Exception e)
                {
                    _log.Error(e);
                }
            }
        }

        /// <summary>
        /// Same guard and error handling as TriggerFetchingLocalData, asking the device for
        /// schedule data instead.
        /// </summary>
        public async Task TriggerScheduleData(string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;

            if (userId != null && !string.IsNullOrEmpty(physicalAddress))
            {
                var hasAccess = await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);

                if (!hasAccess)
                {
                    throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
                }

                try
                {
                    await Clients.Group(physicalAddress).FetchScheduleData(Context.ConnectionId);
                }
                catch (Exception e)
                {
                    _log.Error(e);
                }
            }
        }

        /// <summary>
        /// Access here is company-wide: every machine of the caller's company is filtered by the
        /// monitor cache and asked to send data to the caller. A send failure for one device is
        /// logged and the loop continues with the next.
        /// </summary>
        public async Task TriggerFetchingMachineData()
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;

            if (userId != null)
            {
                var companyId = _unitOfWork.UserRepository.GetCompanyByUser(userId);

                var machines = await _unitOfWork.MachinesRepository.GetByCompanyAsync(companyId);
                var monitorKeys = _monitorCache.FilterActiveMachines(machines);

                foreach (var monitor in monitorKeys)
                {
                    try
                    {
                        await Clients.Group(monitor.PhysicalAddress).FetchMachineData(Context.ConnectionId);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts to the "Web" group joined in RegisterToWebUserGroup; a send failure is
        /// logged.
        /// </summary>
        public async Task TriggerEvaluationRestriction()
        {
            try
            {
                await Clients.Group("Web").TriggerEvaluationRestriction();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        /// <summary>
        /// An anonymous caller may close fullscreen only for a monitor that
        /// IsAllowedAnonymousHandler accepts. An authenticated caller needs either monitor or
        /// machine access. Unlike the Trigger methods, a denied request returns silently instead of
        /// throwing.
        /// </summary>
        public void TriggerCloseFullscreenView(string physicalAddress, string monitorHandler)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;

            if (userId == null)
            {
                if (_unitOfWork.MonitorsRepository.IsAllowedAnonymousHandler(physicalAddress, monitorHandler))
                {
                    ProceedFullscreenClosing(physicalAddress, monitorHandler);
                }

                return;
            }

            bool hasMonitorAccess = _unitOfWork.MonitorsRepository.CheckUserMonitorAccess(userId, physicalAddress, monitorHandler);
            bool hasMachineAccess = _unitOfWork.MachinesRepository.CheckUserMachineAccess(userId, physicalAddress);

            if (!(hasMonitorAccess || hasMachineAccess))
            {
                return;
            }

            ProceedFullscreenClosing(physicalAddress, monitorHandler);
        }

        /// <summary>
        /// Clears the stored fullscreen flag before telling the device to reset that monitor's
        /// refresh rate with null values. The send is not awaited, so the method returns before
        /// delivery.
        /// </summary>
        private void ProceedFullscreenClosing(string physicalAddress, string monitorHandler)
        {
            _unitOfWork.MonitorsRepository.SetFullscreen(physicalAddress, monitorHandler, false);
            Clients.Group(physicalAddress).SetRefreshRate(monitorHandler, null, null, null);
        }

        /// <summary>
        /// Recipients are users related to the machine, the admins of the current owner's company,
        /// and the previous owner if the owner changed. Ids are trimmed and deduplicated because
        /// each one names a group, so "u1 " and "u1" collapse into a single group.
        /// </summary>
        private async Task NotifyUsersAboutScreenCacheChanged(Machine machine, Machine machineOldInstance)
        {
            var userIds = await _unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(machine.PhysicalAddress, true);
            var admins = await _unitOfWork.UserRepository.GetUsersByRoleAsync(Convert.ToInt32(UserRole.Companyadmin), _unitOfWork.UserRepository.GetCompanyByUser(machine.UserId), true);
            userIds.AddRange(admins);

            if (machineOldInstance != null && machine.UserId != machineOldInstance.UserId)
            {
                userIds.Add(machineOldInstance.UserId);
            }

            userIds = userIds
                .Select(userId => userId?.Trim()).Distinct().ToList();

            await Clients.Groups(userIds).ScreenCacheChanged();
        }

        /// <summary>
        /// Examples: a new category of null gives false. New 3 with no old record gives true. New 3
        /// against old 3 gives false, and new 3 against old 4 gives true.
        /// </summary>
        private bool NeedToConnectToNewCategory(Machine machine, Machine machineOldInstance)
        {
            if (machine.CategoryId != null)
            {
                if (machineOldInstance != null)
                {
                    return machineOldInstance.CategoryId != machine.CategoryId;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The category is stored first. Then the related users are read once as a snapshot, and
        /// the machine is loaded. For a non-null category, users outside it lose their relations
        /// unless they are admins, and every category user gets relations added. Everyone in the
        /// snapshot is then told about the updated profile.
        /// </summary>
        private async Task AssignDeviceToCategoryAsync(string machineAddress, int? categoryId)
        {
            await _unitOfWork.MachinesRepository.UpdateCategoryAsync(machineAddress, categoryId);

            var users = _unitOfWork.MachinesRepository.SelectUsersRelatedToMachine(machineAddress, true);
            var machine = await _unitOfWork.MachinesRepository.GetOneAsync(machineAddress);

            if (categoryId != null)
            {
                var categoryUserIds = await _unitOfWork.DeviceCategoryRepository.SelectUsersRelatedToDeviceCategorySharingConsideredAsync(categoryId);
                // Except is lazy, so removedUsers is re-evaluated by Any, Contains and the later
                // Except. Example: users {a,b,c}, category users {b}, admins {c}, owner a. Removed
                // is {a,c}, so ownership moves to c, only a loses relations, and b gets relations
                // added.
                var removedUsers = users?.Except(categoryUserIds);
                var monitors = await _unitOfWork.MonitorsRepository.GetByMachineAsync(machineAddress);
                var monitorHandlers = monitors.Select(m => m.MonitorHandler);

                if (removedUsers != null && removedUsers.Any())
                {
                    var companyId = _unitOfWork.UserRepository.GetCompanyByUser(machine.UserId);
                    var admins =
                        await _unitOfWork.UserRepository.GetUsersByRoleAsync(
                            Convert.ToInt32(UserRole.Companyadmin), companyId, true);

                    if (removedUsers.Contains(machine.UserId))
                    {
                        // The first admin returned becomes the owner, and the device is asked to
                        // refresh its token because its owner changed.
                        var newOwnerUserId = admins.FirstOrDefault();
                        await _unitOfWork.MachinesRepository.UpdateUserAsync(machineAddress, newOwnerUserId);
                        Clients.Group(machineAddress).UpdateToken();
                    }

                    removedUsers = removedUsers.Except(admins);
                    await ManageUserMachineMonitorsRelations(removedUsers, machineAddress, monitorHandlers, false);
                }

                // Runs for every category user, including ones that already had relations, and
                // regardless of whether anyone was removed.
                await ManageUserMachineMonitorsRelations(categoryUserIds, machineAddress, monitorHandlers, true);
            }

            // Uses the snapshot taken before relations changed, so removed users are still
            // notified. Category users who were not in the snapshot are not notified here. The
            // machine sent is the instance loaded before any ownership change.
            foreach (var user in users)
            {
                await Clients.Group(user).MachineProfileUpdated(machine);
            }
        }

        /// <summary>
        /// For each user, one machine relation is added or removed, followed by one monitor
        /// relation per handler, all awaited in sequence. Example: 2 users with 3 monitors make 2
        /// machine calls and 6 monitor calls. The monitorHandlers sequence is enumerated again for
        /// each user.
        /// </summary>
        private async Task ManageUserMachineMonitorsRelations(IEnumerable<string> usersToChangeMachineRelation,
            string machineAddress, IEnumerable<string> monitorHandlers, bool isAddRelation)
        {
            foreach (var userToChangeMachineRelation in usersToChangeMachineRelation)
            {
                var userMachineRelation = new UserMachineRelation
                {
                    MachinePhysicalAddress = machineAddress,
                    UserId = userToChangeMachineRelation
                };

                if (isAddRelation)
                {
                    await _unitOfWork.MachinesRepository.AddUserMachineRelationAsync(userMachineRelation);
                }
                else
                {
                    await _unitOfWork.MachinesRepository.RemoveUserMachineRelationAsync(userMachineRelation);
                }

                foreach (var monitorHandler in monitorHandlers)
                {
                    var userMonitorRelation = new UserMonitorRelation
                    {
                        MachinePhysicalAddress = machineAddress,
                        MonitorHandler = monitorHandler,
                        UserId = userToChangeMachineRelation
                    };

                    if (isAddRelation)
                    {
                        await _unitOfWork.MonitorsRepository.AddUserMonitorRelationAsync(userMonitorRelation);
                    }
                    else
                    {
                        await _unitOfWork.MonitorsRepository.RemoveUserMonitorRelationAsync(userMonitorRelation);
                    }
                }
            }
        }
    }
}
