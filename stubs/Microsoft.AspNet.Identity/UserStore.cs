// Stand-in for Microsoft.AspNet.Identity.EntityFramework's UserStore (not served here): users and their roles in the
// tables ASP.NET Identity 2 names (AspNetUsers, AspNetRoles, AspNetUserRoles), read and written with Dapper. Each
// public read-write property of the user type of a simple type (number, bool, enum, string, date, Guid, and their
// nullables) is the AspNetUsers column of the same name; names and e-mails match whatever their case.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class UserStore<TUser> : IDisposable where TUser : IdentityUser
    {
        private static readonly string[] Columns = typeof(TUser)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .Select(p => p.Name)
            .ToArray();

        private readonly IdentityDbContext<TUser> _context;

        public UserStore(IdentityDbContext<TUser> context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public Task<TUser> FindByIdAsync(string userId) => FindByAsync("Id = @value", userId);

        public Task<TUser> FindByNameAsync(string userName) => FindByAsync("UserName = @value COLLATE NOCASE", userName);

        public Task<TUser> FindByEmailAsync(string email) => FindByAsync("Email = @value COLLATE NOCASE", email);

        /// <summary>
        /// A null user is not rejected here as it is in Identity's store, and only the simple
        /// columns are written, so the user's role, claim and login collections are not saved the
        /// way Entity Framework would save them.
        /// </summary>
        public Task CreateAsync(TUser user)
        {
            var sql = $"INSERT INTO AspNetUsers ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "@" + c))})";
            return Task.FromResult(Execute(connection => connection.Execute(sql, user)));
        }

        public Task UpdateAsync(TUser user)
        {
            var sql = $"UPDATE AspNetUsers SET {string.Join(", ", Columns.Where(c => c != "Id").Select(c => c + " = @" + c))} WHERE Id = @Id";
            return Task.FromResult(Execute(connection => connection.Execute(sql, user)));
        }

        /// <summary>
        /// Takes a user id here, whereas Identity's store takes the user object.
        /// </summary>
        public Task<IList<string>> GetRolesAsync(string userId)
        {
            IList<string> roles = Execute(connection => connection.Query<string>(
                "SELECT r.Name FROM AspNetRoles r JOIN AspNetUserRoles ur ON ur.RoleId = r.Id WHERE ur.UserId = @userId",
                new { userId }).ToList());
            return Task.FromResult(roles);
        }

        public Task AddToRoleAsync(TUser user, string roleName)
        {
            var added = Execute(connection => connection.Execute(
                "INSERT INTO AspNetUserRoles (UserId, RoleId) SELECT @Id, Id FROM AspNetRoles WHERE Name = @roleName COLLATE NOCASE",
                new { user.Id, roleName }));
            if (added == 0)
            {
                throw new InvalidOperationException($"Role {roleName} does not exist.");
            }

            return Task.FromResult(added);
        }

        public Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            return Task.FromResult(Execute(connection => connection.Execute(
                "DELETE FROM AspNetUserRoles WHERE UserId = @Id AND RoleId IN (SELECT Id FROM AspNetRoles WHERE Name = @roleName COLLATE NOCASE)",
                new { user.Id, roleName })));
        }

        public void Dispose()
        {
        }

        private Task<TUser> FindByAsync(string condition, string value)
        {
            return Task.FromResult(Execute(connection =>
                connection.QueryFirstOrDefault<TUser>($"SELECT * FROM AspNetUsers WHERE {condition}", new { value })));
        }

        private T Execute<T>(Func<IDbConnection, T> work)
        {
            using (var connection = _context.OpenConnection())
            {
                return work(connection);
            }
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid);
        }
    }
}
