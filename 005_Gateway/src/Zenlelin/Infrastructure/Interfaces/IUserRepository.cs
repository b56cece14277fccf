using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Users' API tokens, companies and roles.
    /// </summary>
    public interface IUserRepository
    {
        Task<IEnumerable<UserApiToken>> GetUserApiTokensAsync(string userId);

        UserApiToken GetUserApiTokenById(int apiTokenId);

        int? GetCompanyByUser(string userId);

        Task<List<string>> GetUsersByRoleAsync(int roleId, int? companyId, bool onlyActive);
    }
}
