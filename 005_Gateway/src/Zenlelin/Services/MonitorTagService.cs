/*
 * Lists monitor tags from the Gateway database with Dapper queries run through the statically
 * imported Query: every active user of the current company with that user's tags, or the current
 * user alone. Each tag comes with its monitors through GetTagMonitors, which first checks that the
 * tag belongs to the given user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Monitor tags over the Gateway's database (MonitorTags, owned by a user, and the monitors they group in
    /// MonitorTagMonitors).
    /// </summary>
    public class MonitorTagService : IMonitorTagService
    {
        private readonly ICurrentUserDataService _currentUser;

        public MonitorTagService(ICurrentUserDataService currentUser)
        {
            _currentUser = currentUser;
        }

        /// <summary>
        /// Every user of the administrator's company with the user's tags.
        /// </summary>
        public Task<object> GetAllMonitorTagsGroupedByUsersAsync()
        {
            // The user list is materialised and each user's tags are queried in turn, one TagsOf
            // call per user, all before the method returns.
            return Task.FromResult<object>(Query(c => c.Query<(string Id, string Email)>(
                    "SELECT Id, Email FROM AspNetUsers WHERE CompanyId IS @companyId AND IsActive = 1 ORDER BY Email", new { companyId = _currentUser.CompanyId.Value }).ToList())
                .Select(u => new { UserId = u.Id, u.Email, MonitorTags = TagsOf(u.Id) }).ToList());
        }

        public Task<object> GetAllMonitorTagsGroupedByUserAsync()
        {
            return Task.FromResult<object>(new { UserId = _currentUser.UserId.Value, Email = _currentUser.UserName.Value, MonitorTags = TagsOf(_currentUser.UserId.Value) });
        }

        /// <summary>
        /// The monitors of the user's tag.
        /// </summary>
        internal static List<MonitorKey> GetTagMonitors(int monitorTagId, string userId)
        {
            // A missing tag gives null and RecordNotFoundException; a tag of another user gives
            // AccessRestrictedException, both checked before any monitor is read.
            var owner = Query(c => c.ExecuteScalar<string>("SELECT UserId FROM MonitorTags WHERE Id = @monitorTagId", new { monitorTagId }));
            if (owner == null)
            {
                throw new RecordNotFoundException("Monitor tag not found");
            }

            if (owner != userId)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }

            // Columns are aliased so Dapper maps them onto MonitorKey's PhysicalAddress and
            // MonitorHandler.
            return Query(c => c.Query<MonitorKey>(
                "SELECT MachinePhysicalAddress AS PhysicalAddress, MonitorHandler FROM MonitorTagMonitors WHERE MonitorTagId = @monitorTagId", new { monitorTagId }).ToList());
        }

        private static object TagsOf(string userId)
        {
            // Each tag's monitors come through GetTagMonitors with the tag's own user id, so its
            // owner check passes; the long id is narrowed to int.
            return Query(c => c.Query<(long Id, string Name)>("SELECT Id, Name FROM MonitorTags WHERE UserId = @userId ORDER BY Name", new { userId }).ToList())
                .Select(t => new { t.Id, t.Name, Monitors = GetTagMonitors((int)t.Id, userId) }).ToList();
        }
    }
}
