/*
 * Contract for machine storage, keyed by the machine's physical address: reads with or without
 * monitors, ownership and sharing checks, field-by-field updates, an address move and deletion.
 * Some checks come in both a task-returning and a blocking form.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Machines and the users related to them.
    /// </summary>
    public interface IMachinesRepository
    {
        Task<Machine> GetOneAsync(string physicalAddress);

        /// <summary>
        /// Unlike GetOneAsync, the implementation in MachinesRepository leaves the machine's
        /// monitors unloaded.
        /// </summary>
        Task<Machine> GetMachineShortModelByPhysicalAddressAsync(string physicalAddress);

        Task<bool> CheckUserMachineAccessAsync(string userId, string physicalAddress);

        bool CheckUserMachineAccess(string userId, string physicalAddress);

        Task<IEnumerable<Machine>> GetByCompanyAsync(int? companyId);

        Task UpdateCategoryAsync(string physicalAddress, int? categoryId);

        /// <summary>
        /// Blocking; includeShared adds the users the machine is shared with to its owner.
        /// </summary>
        IEnumerable<string> SelectUsersRelatedToMachine(string physicalAddress, bool includeShared);

        Task UpdateUserAsync(string physicalAddress, string userId);

        Task AddUserMachineRelationAsync(UserMachineRelation relation);

        Task RemoveUserMachineRelationAsync(UserMachineRelation relation);

        Task<IEnumerable<Machine>> GetByUserAsync(string userId, bool includeShared);

        Task<IEnumerable<string>> GetAddressesByCategoryAsync(int categoryId);

        Task UpdateTitleAsync(string physicalAddress, string title);

        Task UpdateIpAddressAsync(string physicalAddress, string ipAddress);

        Task UpdateVersionAsync(string physicalAddress, string version);

        Task UpdatePhysicalAddressAsync(string oldPhysicalAddress, string newPhysicalAddress);

        Task DeleteAsync(string physicalAddress);
    }
}
