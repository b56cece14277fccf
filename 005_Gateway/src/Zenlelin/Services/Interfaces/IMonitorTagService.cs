/*
 * Two parameterless queries that differ only by Users versus User, both returning object.
 */
using System.Threading.Tasks;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Monitor tags.
    /// </summary>
    public interface IMonitorTagService
    {
        Task<object> GetAllMonitorTagsGroupedByUsersAsync();

        Task<object> GetAllMonitorTagsGroupedByUserAsync();
    }
}
