/*
 * DeviceCategoriesService implements this contract. Categories are addressed by int id and users
 * by string id.
 */
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Device categories and their sharing.
    /// </summary>
    public interface IDeviceCategoriesService
    {
        Task CreateCategoryAsync(CreateCategoryViewModel category);

        Task<object> GetAllCategoriesByUserAsync(string userId);

        Task<object> GetAllCategoriesByCurrentUserAsync();

        Task DeleteCategoryAsync(int id);

        Task UpdateCategoryAsync(UpdateCategoryViewModel category);

        /// <summary>
        /// shareMachines decides whether the category's machines are shared as well.
        /// </summary>
        Task ShareDeviceCategoryWithUserAsync(UserDeviceCategoryRelation relation, bool shareMachines);
    }
}
