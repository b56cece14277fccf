/*
 * Reads and writes user API tokens, company membership, role-based user lists and the legal
 * consent text, each call on its own connection through a private Query helper. Lookups return
 * null when nothing is found; AddLegalConsentAsync alone uses a transaction.
 */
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
    /// Users' API tokens (UserApiTokens), companies (AspNetUsers.CompanyId) and roles (AspNetUserRoles), and the legal
    /// consent (LegalConsents).
    /// </summary>
    public class UserRepository : IUserRepository
    {
        public Task<IEnumerable<UserApiToken>> GetUserApiTokensAsync(string userId)
        {
            return Task.FromResult(Query(c => c.Query<UserApiToken>("SELECT * FROM UserApiTokens WHERE UserId = @userId", new { userId }).ToList().AsEnumerable()));
        }

        public UserApiToken GetUserApiTokenById(int apiTokenId)
        {
            // Null when no token has that id.
            return Query(c => c.QueryFirstOrDefault<UserApiToken>("SELECT * FROM UserApiTokens WHERE Id = @apiTokenId", new { apiTokenId }));
        }

        public int? GetCompanyByUser(string userId)
        {
            // Null both when the user does not exist and when the user has no company; the result
            // can't tell the two apart.
            return Query(c => c.QueryFirstOrDefault<int?>("SELECT CompanyId FROM AspNetUsers WHERE Id = @userId", new { userId }));
        }

        /// <summary>
        /// Ids of the users who have the role (by its AspNetRoles id) in the company, only active ones if asked.
        /// </summary>
        public Task<List<string>> GetUsersByRoleAsync(int roleId, int? companyId, bool onlyActive)
        {
            // The int role id is passed as its string, 3 as "3"; IS lets a null companyId select
            // users with no company, and a false onlyActive lifts the IsActive test.
            return Task.FromResult(Query(c => c.Query<string>(
                "SELECT u.Id FROM AspNetUsers u JOIN AspNetUserRoles ur ON ur.UserId = u.Id " +
                "WHERE ur.RoleId = @roleId AND u.CompanyId IS @companyId AND (@onlyActive = 0 OR u.IsActive = 1)",
                new { roleId = roleId.ToString(), companyId, onlyActive }).ToList()));
        }

        public Task<int> AddUserApiTokenAsync(UserApiToken apiToken)
        {
            // The new row id comes from last_insert_rowid in the same command and connection; the
            // passed token's own Id is not set.
            return Task.FromResult(Query(c => c.ExecuteScalar<int>(
                "INSERT INTO UserApiTokens (UserId, Name, ApiTokenHash, DateCreated) VALUES (@UserId, @Name, @ApiTokenHash, @DateCreated); " +
                "SELECT last_insert_rowid()", apiToken)));
        }

        public Task DeleteUserApiTokenAsync(int apiTokenId)
        {
            return Task.FromResult(Query(c => c.Execute("DELETE FROM UserApiTokens WHERE Id = @apiTokenId", new { apiTokenId })));
        }

        public Task<List<string>> GetUserIdsByCompanyAsync(int? companyId, string emailFilter)
        {
            // A null emailFilter keeps every active user of the company; otherwise lower and instr
            // give a case-insensitive substring test, so "Sales" matches emails containing
            // "sales".
            return Task.FromResult(Query(c => c.Query<string>(
                "SELECT Id FROM AspNetUsers WHERE CompanyId IS @companyId AND IsActive = 1 AND (@emailFilter IS NULL OR instr(lower(Email), lower(@emailFilter)) > 0) ORDER BY Email",
                new { companyId, emailFilter }).ToList()));
        }

        public Task<LegalConsent> GetLatestLegalConsentAsync()
        {
            // The highest Id counts as the latest; null when the table is empty.
            return Task.FromResult(Query(c => c.QueryFirstOrDefault<LegalConsent>("SELECT * FROM LegalConsents ORDER BY Id DESC LIMIT 1")));
        }

        public Task AddLegalConsentAsync(LegalConsent legalConsent)
        {
            return Task.FromResult(Query(c =>
            {
                // Disposing an uncommitted transaction rolls it back, so an error in either
                // statement leaves neither the new text nor the reset flags.
                using (var transaction = c.BeginTransaction())
                {
                    c.Execute("INSERT INTO LegalConsents (Text, DateCreated) VALUES (@Text, @DateCreated)", legalConsent, transaction);
                    // No WHERE clause: every user is asked to accept again.
                    c.Execute("UPDATE AspNetUsers SET ShouldAcceptLegalConsent = 1, IsLegalConsentAccepted = 0", transaction: transaction);
                    transaction.Commit();
                    return 0;
                }
            }));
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
