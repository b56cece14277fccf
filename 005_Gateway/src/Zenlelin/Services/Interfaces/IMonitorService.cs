/*
 * Declares monitor operations. A monitor is addressed either by machine physical address plus
 * handler string or by MonitorKey, and plural assignments, key arrays and lists let one call cover
 * several monitors.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Monitors: assignment, titles, profiles, identification, snapshot resolution, full-screen view.
    /// </summary>
    public interface IMonitorService
    {
        /// <summary>
        /// The onlyActive flag decides whether only active monitors come back.
        /// </summary>
        Task<IEnumerable<Monitor>> GetActiveMonitorsByUserAsync(bool onlyActive);

        Task<IEnumerable<Monitor>> GetMonitorsByCurrentUserAsync();

        Task<Monitor> GetMonitorByHandlerAsync(string machinePhysicalAddress, string monitorHandler);

        Task AssignPlaylistToMonitorsAsync(PluralAssignment assignments);

        Task AssignPlaylistToMonitorsAndPlayAsync(PluralAssignment assignments);

        Task RegisterNewMonitorsAsync(Machine machine);

        Task UpdateMonitorTitleAsync(UpdateMonitorTitleViewModel model);

        Task UpdateMonitorStartOptionsAsync(List<UpdateMonitorStartOptionsViewModel> model);

        Task UpdateMonitorProfileAsync(UpdateMonitorProfileViewModel model);

        /// <summary>
        /// Takes an array of keys plus a flag. DisableIdentifyScreensAsync takes nothing, so it
        /// cannot select particular monitors.
        /// </summary>
        Task EnableIdentifyScreensAsync(MonitorKey[] keys, bool showScreenNameOnly);

        Task DisableIdentifyScreensAsync();

        Task ChangeImageResolutionAsync(UpdateMonitorImageResolutionViewModel model, bool isToDecreaseResolutionForScreensExceptFullScreen);

        /// <summary>
        /// Takes a sequence of models, so several monitors can be reset in one call.
        /// </summary>
        Task ResetImageResolutionAsync(IEnumerable<ResetMonitorImageResolutionViewModel> models);

        Task ConnectedToWebMonitorGroupAsync(List<string> machineAddresses, bool isFromDashboard);

        Task SetFullscreenParametersAsync(SetFullscreenParametersViewModel model);

        /// <summary>
        /// Returns a bool result, as does GetAnonymousAllowedAsync.
        /// </summary>
        Task<bool> SetAnonymousAsync(SetFullscreenAnonymousViewModel model);

        Task<bool> GetAnonymousAllowedAsync(string physicalAddress, string handler);

        Task<object> GetFullscreenAsync();

        /// <summary>
        /// Takes an explicit user id, unlike GetMonitorsByCurrentUserAsync.
        /// </summary>
        Task<IEnumerable<Monitor>> GetAvailableUserMonitorsAsync(string userId);
    }
}
