using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Infrastructure.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Infrastructure.Repositories
{
    /// <summary>
    /// Device categories and the users they are shared with (UserDeviceCategoryRelations).
    /// </summary>
    public class DeviceCategoryRepository : IDeviceCategoryRepository
    {
        public Task<IEnumerable<string>> SelectUsersRelatedToDeviceCategorySharingConsideredAsync(int? categoryId)
        {
            return Task.FromResult(Query(c => c.Query<string>(
                "SELECT UserId FROM UserDeviceCategoryRelations WHERE CategoryId IS @categoryId", new { categoryId }).ToList().AsEnumerable()));
        }
    }
}
