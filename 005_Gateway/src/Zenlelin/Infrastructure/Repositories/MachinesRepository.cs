/*
 * Stores machines in SQLite through Dapper and also supplies the Query and Execute helpers that
 * the other repositories import statically. Query opens a connection from DbConnectionFactory,
 * runs one delegate on it and disposes it, so every public method uses a fresh connection and must
 * read its results before returning. The task-returning methods do their work synchronously and
 * hand back completed tasks. Ownership is Machines.UserId and sharing lives in
 * UserMachineRelations; several methods combine the two.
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
    /// Machines (Machines, owned by Machines.UserId) and the users they are shared with (UserMachineRelations).
    /// </summary>
    public class MachinesRepository : IMachinesRepository
    {
        /// <summary>
        /// Machine and monitors come from two queries on one connection; monitors are loaded only
        /// for a found machine, otherwise null is returned.
        /// </summary>
        public Task<Machine> GetOneAsync(string physicalAddress)
        {
            return Task.FromResult(Query(c =>
            {
                var machine = c.QueryFirstOrDefault<Machine>("SELECT * FROM Machines WHERE PhysicalAddress = @physicalAddress", new { physicalAddress });
                if (machine != null)
                {
                    machine.Monitors = c.Query<Monitor>("SELECT * FROM Monitors WHERE MachinePhysicalAddress = @physicalAddress", new { physicalAddress }).ToList();
                }

                return machine;
            }));
        }

        public Task<Machine> GetMachineShortModelByPhysicalAddressAsync(string physicalAddress)
        {
            // Same machine row as GetOneAsync but without the monitors query, so Monitors is not
            // filled here.
            return Task.FromResult(Query(c => c.QueryFirstOrDefault<Machine>("SELECT * FROM Machines WHERE PhysicalAddress = @physicalAddress", new { physicalAddress })));
        }

        public Task<bool> CheckUserMachineAccessAsync(string userId, string physicalAddress)
        {
            // Runs the blocking check and wraps its answer in a completed task.
            return Task.FromResult(CheckUserMachineAccess(userId, physicalAddress));
        }

        /// <summary>
        /// Whether the user owns the machine or it is shared with them.
        /// </summary>
        public bool CheckUserMachineAccess(string userId, string physicalAddress)
        {
            // Each EXISTS yields 0 or 1 and OR combines them, so owning the machine is enough even
            // with no sharing row, and a machine that does not exist gives false.
            return Query(c => c.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM Machines WHERE PhysicalAddress = @physicalAddress AND UserId = @userId) " +
                "OR EXISTS (SELECT 1 FROM UserMachineRelations WHERE MachinePhysicalAddress = @physicalAddress AND UserId = @userId)",
                new { userId, physicalAddress }));
        }

        /// <summary>
        /// The machines whose owners belong to the company.
        /// </summary>
        public Task<IEnumerable<Machine>> GetByCompanyAsync(int? companyId)
        {
            // IS matches a null companyId against owners with no company, where = would match
            // none; machines with no owner never pass the join.
            return Task.FromResult(Query(c => c.Query<Machine>(
                "SELECT m.* FROM Machines m JOIN AspNetUsers u ON u.Id = m.UserId WHERE u.CompanyId IS @companyId",
                new { companyId }).ToList().AsEnumerable()));
        }

        public Task UpdateCategoryAsync(string physicalAddress, int? categoryId)
        {
            return Execute("UPDATE Machines SET CategoryId = @categoryId WHERE PhysicalAddress = @physicalAddress", new { physicalAddress, categoryId });
        }

        /// <summary>
        /// The machine's owner, and the users it is shared with if asked.
        /// </summary>
        public IEnumerable<string> SelectUsersRelatedToMachine(string physicalAddress, bool includeShared)
        {
            // The owner row is skipped when UserId is null, and the comparison with 1 makes a
            // false includeShared empty the second branch. UNION removes duplicates, so an owner
            // also listed in UserMachineRelations appears once.
            return Query(c => c.Query<string>(
                "SELECT UserId FROM Machines WHERE PhysicalAddress = @physicalAddress AND UserId IS NOT NULL " +
                "UNION SELECT UserId FROM UserMachineRelations WHERE @includeShared = 1 AND MachinePhysicalAddress = @physicalAddress",
                new { physicalAddress, includeShared }).ToList());
        }

        public Task UpdateUserAsync(string physicalAddress, string userId)
        {
            return Execute("UPDATE Machines SET UserId = @userId WHERE PhysicalAddress = @physicalAddress", new { physicalAddress, userId });
        }

        public Task AddUserMachineRelationAsync(UserMachineRelation relation)
        {
            // OR IGNORE turns a constraint violation into a silent skip instead of an error.
            return Execute("INSERT OR IGNORE INTO UserMachineRelations (MachinePhysicalAddress, UserId) VALUES (@MachinePhysicalAddress, @UserId)", relation);
        }

        public Task RemoveUserMachineRelationAsync(UserMachineRelation relation)
        {
            // Removing a pair that isn't stored changes nothing and raises nothing.
            return Execute("DELETE FROM UserMachineRelations WHERE MachinePhysicalAddress = @MachinePhysicalAddress AND UserId = @UserId", relation);
        }

        /// <summary>
        /// The machines the user owns, and those shared with them if asked, with their monitors.
        /// </summary>
        public Task<IEnumerable<Machine>> GetByUserAsync(string userId, bool includeShared)
        {
            return Task.FromResult(Query(c =>
            {
                // Owned machines always come back; shared ones join only when includeShared is
                // true.
                var machines = c.Query<Machine>(
                    "SELECT * FROM Machines WHERE UserId = @userId OR (@includeShared = 1 AND PhysicalAddress IN " +
                    "(SELECT MachinePhysicalAddress FROM UserMachineRelations WHERE UserId = @userId))",
                    new { userId, includeShared }).ToList();
                // One query fetches the monitors of all found machines at once; Dapper expands the
                // address list into the IN clause, and the lookup groups the rows by machine.
                var monitors = c.Query<Monitor>("SELECT * FROM Monitors WHERE MachinePhysicalAddress IN @addresses",
                    new { addresses = machines.Select(m => m.PhysicalAddress).ToList() }).ToLookup(m => m.MachinePhysicalAddress);
                // A lookup returns an empty sequence for a missing key, so a machine without
                // monitors gets an empty list, never null.
                machines.ForEach(m => m.Monitors = monitors[m.PhysicalAddress].ToList());
                return machines.AsEnumerable();
            }));
        }

        public Task<IEnumerable<string>> GetAddressesByCategoryAsync(int categoryId)
        {
            // Only the addresses, not full machines; an unused category gives an empty sequence.
            return Task.FromResult(Query(c => c.Query<string>("SELECT PhysicalAddress FROM Machines WHERE CategoryId = @categoryId", new { categoryId }).ToList().AsEnumerable()));
        }

        public Task UpdateTitleAsync(string physicalAddress, string title)
        {
            return Execute("UPDATE Machines SET Title = @title WHERE PhysicalAddress = @physicalAddress", new { physicalAddress, title });
        }

        public Task UpdateIpAddressAsync(string physicalAddress, string ipAddress)
        {
            return Execute("UPDATE Machines SET IpAddress = @ipAddress WHERE PhysicalAddress = @physicalAddress", new { physicalAddress, ipAddress });
        }

        public Task UpdateVersionAsync(string physicalAddress, string version)
        {
            return Execute("UPDATE Machines SET Version = @version WHERE PhysicalAddress = @physicalAddress", new { physicalAddress, version });
        }

        /// <summary>
        /// The machine, its monitors and their sharing move to the new address.
        /// </summary>
        public Task UpdatePhysicalAddressAsync(string oldPhysicalAddress, string newPhysicalAddress)
        {
            // The statements are sent in one Execute call and run in order; each table's rows are
            // matched by the old address, so an address no row holds changes nothing.
            return Execute(
                "UPDATE Machines SET PhysicalAddress = @newPhysicalAddress WHERE PhysicalAddress = @oldPhysicalAddress; " +
                "UPDATE Monitors SET MachinePhysicalAddress = @newPhysicalAddress WHERE MachinePhysicalAddress = @oldPhysicalAddress; " +
                "UPDATE UserMachineRelations SET MachinePhysicalAddress = @newPhysicalAddress WHERE MachinePhysicalAddress = @oldPhysicalAddress; " +
                "UPDATE UserMonitorRelations SET MachinePhysicalAddress = @newPhysicalAddress WHERE MachinePhysicalAddress = @oldPhysicalAddress; " +
                "UPDATE Launchers SET MachinePhysicalAddress = @newPhysicalAddress WHERE MachinePhysicalAddress = @oldPhysicalAddress",
                new { oldPhysicalAddress, newPhysicalAddress });
        }

        /// <summary>
        /// The machine goes with its monitors, their sharing, schedules and tags, and its own launchers.
        /// </summary>
        public Task DeleteAsync(string physicalAddress)
        {
            // Dependent tables are cleared first, then Monitors, and the Machines row is the last
            // to go.
            return Execute(
                "DELETE FROM UserMonitorRelations WHERE MachinePhysicalAddress = @physicalAddress; " +
                "DELETE FROM UserMachineRelations WHERE MachinePhysicalAddress = @physicalAddress; " +
                "DELETE FROM Schedules WHERE MachinePhysicalAddress = @physicalAddress; " +
                "DELETE FROM MonitorTagMonitors WHERE MachinePhysicalAddress = @physicalAddress; " +
                "DELETE FROM Launchers WHERE MachinePhysicalAddress = @physicalAddress; " +
                "DELETE FROM Monitors WHERE MachinePhysicalAddress = @physicalAddress; " +
                "DELETE FROM Machines WHERE PhysicalAddress = @physicalAddress",
                new { physicalAddress });
        }

        /// <summary>
        /// Internal and static so the other repositories share it; the connection is disposed once
        /// the delegate returns, so any lazy result must be read inside the delegate.
        /// </summary>
        internal static T Query<T>(Func<IDbConnection, T> query)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                return query(connection);
            }
        }

        internal static Task Execute(string sql, object parameters)
        {
            // The affected-row count is discarded, and an error is thrown straight from this call
            // rather than carried in the returned task.
            Query(c => c.Execute(sql, parameters));
            return Task.FromResult(0);
        }
    }
}
