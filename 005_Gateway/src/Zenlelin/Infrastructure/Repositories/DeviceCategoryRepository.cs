/*
 * Stores device categories and their sharing in SQLite through Dapper, using the Query and Execute
 * helpers of MachinesRepository, so each call opens and closes its own connection. Every method
 * finishes its work before returning an already completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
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
            // IS rather than = lets a null categoryId match relation rows whose CategoryId is null
            // instead of matching nothing.
            return Task.FromResult(Query(c => c.Query<string>(
                "SELECT UserId FROM UserDeviceCategoryRelations WHERE CategoryId IS @categoryId", new { categoryId }).ToList().AsEnumerable()));
        }

        public Task AddAsync(DeviceCategory category)
        {
            // last_insert_rowid is read in the same command on the same connection, so it yields
            // the id of the row just inserted, which is written back into the passed category.
            category.Id = Query(c => c.ExecuteScalar<int>("INSERT INTO DeviceCategories (Name, UserId) VALUES (@Name, @UserId); SELECT last_insert_rowid()", category));
            return Task.FromResult(0);
        }

        public Task<DeviceCategory> GetOneAsync(int id)
        {
            return Task.FromResult(Query(c => c.QueryFirstOrDefault<DeviceCategory>("SELECT * FROM DeviceCategories WHERE Id = @id", new { id })));
        }

        /// <summary>
        /// The categories the user made and those shared with them.
        /// </summary>
        public Task<IEnumerable<DeviceCategory>> GetByUserAsync(string userId)
        {
            return Task.FromResult(Query(c => c.Query<DeviceCategory>(
                "SELECT * FROM DeviceCategories WHERE UserId = @userId OR Id IN (SELECT CategoryId FROM UserDeviceCategoryRelations WHERE UserId = @userId) ORDER BY Name",
                new { userId }).ToList().AsEnumerable()));
        }

        public Task UpdateAsync(DeviceCategory category)
        {
            return Execute("UPDATE DeviceCategories SET Name = @Name WHERE Id = @Id", category);
        }

        /// <summary>
        /// The category goes with its sharing; its machines are left in no category.
        /// </summary>
        public Task DeleteAsync(int id)
        {
            // Machines are detached and sharing removed before the category row goes, so no
            // machine or relation is left holding the deleted id.
            return Execute(
                "UPDATE Machines SET CategoryId = NULL WHERE CategoryId = @id; DELETE FROM UserDeviceCategoryRelations WHERE CategoryId = @id; " +
                "DELETE FROM DeviceCategories WHERE Id = @id", new { id });
        }

        public Task AddUserDeviceCategoryRelationAsync(UserDeviceCategoryRelation relation)
        {
            // OR IGNORE turns a constraint violation into a silent skip, so the call does not fail
            // on one.
            return Execute("INSERT OR IGNORE INTO UserDeviceCategoryRelations (CategoryId, UserId) VALUES (@CategoryId, @UserId)", relation);
        }
    }
}
