using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Infrastructure.Util;

namespace Zenlelin.Infrastructure.Repositories
{
    /// <summary>
    /// Users' API tokens (UserApiTokens), companies (AspNetUsers.CompanyId) and roles (AspNetUserRoles).
    /// </summary>
    public class UserRepository : IUserRepository
    {
        public Task<IEnumerable<UserApiToken>> GetUserApiTokensAsync(string userId)
        {
            return Task.FromResult(Query(c => c.Query<UserApiToken>("SELECT * FROM UserApiTokens WHERE UserId = @userId", new { userId }).ToList().AsEnumerable()));
        }

        public UserApiToken GetUserApiTokenById(int apiTokenId)
        {
            return Query(c => c.QueryFirstOrDefault<UserApiToken>("SELECT * FROM UserApiTokens WHERE Id = @apiTokenId", new { apiTokenId }));
        }

        public int? GetCompanyByUser(string userId)
        {
            return Query(c => c.QueryFirstOrDefault<int?>("SELECT CompanyId FROM AspNetUsers WHERE Id = @userId", new { userId }));
        }

        /// <summary>
        /// Ids of the users who have the role (by its AspNetRoles id) in the company, only active ones if asked.
        /// </summary>
        public Task<List<string>> GetUsersByRoleAsync(int roleId, int? companyId, bool onlyActive)
        {
            return Task.FromResult(Query(c => c.Query<string>(
                "SELECT u.Id FROM AspNetUsers u JOIN AspNetUserRoles ur ON ur.UserId = u.Id " +
                "WHERE ur.RoleId = @roleId AND u.CompanyId IS @companyId AND (@onlyActive = 0 OR u.IsActive = 1)",
                new { roleId = roleId.ToString(), companyId, onlyActive }).ToList()));
        }

        private static T Query<T>(Func<IDbConnection, T> query)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                return query(connection);
            }
        }
    }
}
