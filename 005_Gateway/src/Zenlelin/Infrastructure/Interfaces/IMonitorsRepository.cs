/*
 * Contract for monitor storage, where a monitor is keyed by its machine's physical address plus
 * its handler. It covers registration from a machine, access and anonymous-view checks,
 * per-monitor sharing and field updates; several checks and SetFullscreen are blocking rather than
 * task-returning.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Monitors and the users related to them.
    /// </summary>
    public interface IMonitorsRepository
    {
        /// <summary>
        /// Upserts the machine and then the monitor together, as the machine reports itself.
        /// </summary>
        Task RefreshAsync(Machine machine, Monitor monitor);

        bool IsAllowedAnonymousHandler(string physicalAddress, string monitorHandler);

        bool CheckUserMonitorAccess(string userId, string physicalAddress, string monitorHandler);

        void SetFullscreen(string physicalAddress, string monitorHandler, bool isFullscreen);

        Task<List<string>> GetUsersRelatedToMachineAsync(string physicalAddress, bool includeShared);

        Task<IEnumerable<Monitor>> GetByMachineAsync(string physicalAddress);

        Task AddUserMonitorRelationAsync(UserMonitorRelation relation);

        Task RemoveUserMonitorRelationAsync(UserMonitorRelation relation);

        Task<Monitor> GetOneAsync(string physicalAddress, string monitorHandler);

        /// <summary>
        /// onlyFullscreen limits the result to monitors flagged full-screen.
        /// </summary>
        Task<IEnumerable<Monitor>> GetByUserAsync(string userId, bool onlyFullscreen);

        Task UpdateTitleAsync(string physicalAddress, string monitorHandler, string title);

        Task UpdateStartOptionsAsync(string physicalAddress, string monitorHandler, StartOptions startOptions);

        Task SetAnonymousAllowedAsync(string physicalAddress, string monitorHandler, bool isAnonymousAllowed);
    }
}
