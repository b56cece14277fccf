using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Device categories.
    /// </summary>
    public interface IDeviceCategoryRepository
    {
        Task<IEnumerable<string>> SelectUsersRelatedToDeviceCategorySharingConsideredAsync(int? categoryId);
    }
}
