using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Monitors and the users related to them.
    /// </summary>
    public interface IMonitorsRepository
    {
        Task RefreshAsync(Machine machine, Monitor monitor);

        bool IsAllowedAnonymousHandler(string physicalAddress, string monitorHandler);

        bool CheckUserMonitorAccess(string userId, string physicalAddress, string monitorHandler);

        void SetFullscreen(string physicalAddress, string monitorHandler, bool isFullscreen);

        Task<List<string>> GetUsersRelatedToMachineAsync(string physicalAddress, bool includeShared);

        Task<IEnumerable<Monitor>> GetByMachineAsync(string physicalAddress);

        Task AddUserMonitorRelationAsync(UserMonitorRelation relation);

        Task RemoveUserMonitorRelationAsync(UserMonitorRelation relation);
    }
}
