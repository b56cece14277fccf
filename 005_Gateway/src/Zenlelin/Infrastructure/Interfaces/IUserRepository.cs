using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Users' API tokens, companies and roles, and the legal consent they accept.
    /// </summary>
    public interface IUserRepository
    {
        Task<IEnumerable<UserApiToken>> GetUserApiTokensAsync(string userId);

        UserApiToken GetUserApiTokenById(int apiTokenId);

        int? GetCompanyByUser(string userId);

        Task<List<string>> GetUsersByRoleAsync(int roleId, int? companyId, bool onlyActive);

        Task<int> AddUserApiTokenAsync(UserApiToken apiToken);

        Task DeleteUserApiTokenAsync(int apiTokenId);

        /// <summary>
        /// The ids of the active users of the company whose e-mail holds the filter (all of them without one).
        /// </summary>
        Task<List<string>> GetUserIdsByCompanyAsync(int? companyId, string emailFilter);

        Task<LegalConsent> GetLatestLegalConsentAsync();

        /// <summary>
        /// Adds the consent as the one in force: every user must accept it anew.
        /// </summary>
        Task AddLegalConsentAsync(LegalConsent legalConsent);
    }
}
