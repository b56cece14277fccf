/*
 * Contract for device categories and their sharing with users; every member returns a task, and
 * reads yield categories or user ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Device categories.
    /// </summary>
    public interface IDeviceCategoryRepository
    {
        /// <summary>
        /// Returns ids of the users the category is shared with; a null category id is accepted.
        /// </summary>
        Task<IEnumerable<string>> SelectUsersRelatedToDeviceCategorySharingConsideredAsync(int? categoryId);

        Task AddAsync(DeviceCategory category);

        Task<DeviceCategory> GetOneAsync(int id);

        Task<IEnumerable<DeviceCategory>> GetByUserAsync(string userId);

        Task UpdateAsync(DeviceCategory category);

        Task DeleteAsync(int id);

        Task AddUserDeviceCategoryRelationAsync(UserDeviceCategoryRelation relation);
    }
}
