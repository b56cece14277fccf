/*
 * Stores monitors, each keyed by its machine's physical address and its handler, using
 * MachinesRepository's Query and Execute helpers, so every call runs on its own connection and
 * finishes before returning. RefreshAsync records a machine and monitor as the machine reports
 * them; the other methods check access, toggle per-monitor flags, manage per-monitor sharing in
 * UserMonitorRelations and read monitors by machine or by user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Infrastructure.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Infrastructure.Repositories
{
    /// <summary>
    /// Monitors (Monitors, with their full-screen and anonymous-view flags) and the users they are shared with
    /// (UserMonitorRelations).
    /// </summary>
    public class MonitorsRepository : IMonitorsRepository
    {
        /// <summary>
        /// Stores the machine as it registers (title, owner, category, addresses) and adds the monitor if it is new, or
        /// takes what the machine knows of a known one (its client's version, primary screen and device ids); the
        /// title, start options and playlist stay the Gateway's.
        /// </summary>
        public Task RefreshAsync(Machine machine, Monitor monitor)
        {
            // Both upserts run in one delegate on one connection, the machine first so its row
            // exists before the monitor that names it.
            Query(c =>
            {
                // excluded is the row the INSERT proposed, so on a known address every listed
                // column takes the reported value, a null owner or category included.
                c.Execute(
                    "INSERT INTO Machines (PhysicalAddress, Title, UserId, CategoryId, Version, IpAddress, HostName) VALUES (@PhysicalAddress, @Title, @UserId, @CategoryId, @Version, @IpAddress, @HostName) " +
                    "ON CONFLICT (PhysicalAddress) DO UPDATE SET Title = excluded.Title, UserId = excluded.UserId, CategoryId = excluded.CategoryId, Version = excluded.Version, " +
                    "IpAddress = excluded.IpAddress, HostName = excluded.HostName",
                    machine);
                // The monitor is keyed by the machine's PhysicalAddress, not by any address held
                // on the monitor. On conflict only DesktopVersion, IsPrimary, ScreenUniqueId and
                // DuplicatedDeviceId are overwritten; MonitorTitle, StartOptions and
                // IdAssignedPlaylist are written only when the monitor is first inserted.
                return c.Execute(
                    "INSERT INTO Monitors (MachinePhysicalAddress, MonitorHandler, MonitorTitle, DesktopVersion, IsPrimary, StartOptions, IdAssignedPlaylist, ScreenUniqueId, DuplicatedDeviceId) " +
                    "VALUES (@PhysicalAddress, @MonitorHandler, @MonitorTitle, @DesktopVersion, @IsPrimary, @StartOptions, @IdAssignedPlaylist, @ScreenUniqueId, @DuplicatedDeviceId) " +
                    "ON CONFLICT (MachinePhysicalAddress, MonitorHandler) DO UPDATE SET DesktopVersion = excluded.DesktopVersion, IsPrimary = excluded.IsPrimary, " +
                    "ScreenUniqueId = excluded.ScreenUniqueId, DuplicatedDeviceId = excluded.DuplicatedDeviceId",
                    new { machine.PhysicalAddress, monitor.MonitorHandler, monitor.MonitorTitle, monitor.DesktopVersion, monitor.IsPrimary, monitor.StartOptions,
                        monitor.IdAssignedPlaylist, monitor.ScreenUniqueId, monitor.DuplicatedDeviceId });
            });
            // The affected count from the delegate is dropped; the task is already complete.
            return Task.FromResult(0);
        }

        public bool IsAllowedAnonymousHandler(string physicalAddress, string monitorHandler)
        {
            // False both for a monitor that does not allow anonymous view and for one that does
            // not exist.
            return Query(c => c.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM Monitors WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler AND IsAnonymousAllowed = 1)",
                new { physicalAddress, monitorHandler }));
        }

        /// <summary>
        /// Whether the monitor is shared with the user.
        /// </summary>
        public bool CheckUserMonitorAccess(string userId, string physicalAddress, string monitorHandler)
        {
            // Reads only UserMonitorRelations: owning the machine or having it shared does not
            // make this true; that case is MachinesRepository.CheckUserMachineAccess.
            return Query(c => c.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM UserMonitorRelations WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler AND UserId = @userId)",
                new { userId, physicalAddress, monitorHandler }));
        }

        public void SetFullscreen(string physicalAddress, string monitorHandler, bool isFullscreen)
        {
            // Blocking; the completed task Execute returns is ignored, and an unknown monitor
            // updates no row.
            Execute("UPDATE Monitors SET IsFullscreen = @isFullscreen WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler",
                new { physicalAddress, monitorHandler, isFullscreen });
        }

        /// <summary>
        /// The machine's owner, and the users its monitors are shared with if asked.
        /// </summary>
        public Task<List<string>> GetUsersRelatedToMachineAsync(string physicalAddress, bool includeShared)
        {
            // Unlike SelectUsersRelatedToMachine, sharing is read from UserMonitorRelations, so a
            // user with any one monitor of the machine shared counts; UNION lists each user once.
            return Task.FromResult(Query(c => c.Query<string>(
                "SELECT UserId FROM Machines WHERE PhysicalAddress = @physicalAddress AND UserId IS NOT NULL " +
                "UNION SELECT UserId FROM UserMonitorRelations WHERE @includeShared = 1 AND MachinePhysicalAddress = @physicalAddress",
                new { physicalAddress, includeShared }).ToList()));
        }

        public Task<IEnumerable<Monitor>> GetByMachineAsync(string physicalAddress)
        {
            return Task.FromResult(Query(c => c.Query<Monitor>("SELECT * FROM Monitors WHERE MachinePhysicalAddress = @physicalAddress", new { physicalAddress }).ToList().AsEnumerable()));
        }

        public Task AddUserMonitorRelationAsync(UserMonitorRelation relation)
        {
            // OR IGNORE turns a constraint violation into a silent skip instead of an error.
            return Execute("INSERT OR IGNORE INTO UserMonitorRelations (MachinePhysicalAddress, MonitorHandler, UserId) VALUES (@MachinePhysicalAddress, @MonitorHandler, @UserId)", relation);
        }

        public Task RemoveUserMonitorRelationAsync(UserMonitorRelation relation)
        {
            // All three fields must match; removing a pair that isn't stored changes nothing.
            return Execute("DELETE FROM UserMonitorRelations WHERE MachinePhysicalAddress = @MachinePhysicalAddress AND MonitorHandler = @MonitorHandler AND UserId = @UserId", relation);
        }

        public Task<Monitor> GetOneAsync(string physicalAddress, string monitorHandler)
        {
            // Null when the address and handler have no row.
            return Task.FromResult(Query(c => c.QueryFirstOrDefault<Monitor>(
                "SELECT * FROM Monitors WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler", new { physicalAddress, monitorHandler })));
        }

        /// <summary>
        /// The monitors of the machines the user owns or that are shared with them, and the monitors shared with them;
        /// only those in full-screen view if asked.
        /// </summary>
        public Task<IEnumerable<Monitor>> GetByUserAsync(string userId, bool onlyFullscreen)
        {
            // With onlyFullscreen false the first test passes for every row. A monitor qualifies
            // through its machine's owner, the machine's sharing or its own sharing: a user with
            // one monitor of a machine shared gets that monitor but not its siblings.
            return Task.FromResult(Query(c => c.Query<Monitor>(
                "SELECT * FROM Monitors mo WHERE (@onlyFullscreen = 0 OR mo.IsFullscreen = 1) AND (" +
                "EXISTS (SELECT 1 FROM Machines WHERE PhysicalAddress = mo.MachinePhysicalAddress AND UserId = @userId) " +
                "OR EXISTS (SELECT 1 FROM UserMachineRelations WHERE MachinePhysicalAddress = mo.MachinePhysicalAddress AND UserId = @userId) " +
                "OR EXISTS (SELECT 1 FROM UserMonitorRelations WHERE MachinePhysicalAddress = mo.MachinePhysicalAddress AND MonitorHandler = mo.MonitorHandler AND UserId = @userId))",
                new { userId, onlyFullscreen }).ToList().AsEnumerable()));
        }

        public Task UpdateTitleAsync(string physicalAddress, string monitorHandler, string title)
        {
            return Execute("UPDATE Monitors SET MonitorTitle = @title WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler",
                new { physicalAddress, monitorHandler, title });
        }

        public Task UpdateStartOptionsAsync(string physicalAddress, string monitorHandler, StartOptions startOptions)
        {
            // Dapper sends the StartOptions enum as its underlying integer value.
            return Execute("UPDATE Monitors SET StartOptions = @startOptions WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler",
                new { physicalAddress, monitorHandler, startOptions });
        }

        public Task SetAnonymousAllowedAsync(string physicalAddress, string monitorHandler, bool isAnonymousAllowed)
        {
            // This is the flag IsAllowedAnonymousHandler reads; false makes that check fail for
            // the monitor.
            return Execute("UPDATE Monitors SET IsAnonymousAllowed = @isAnonymousAllowed WHERE MachinePhysicalAddress = @physicalAddress AND MonitorHandler = @monitorHandler",
                new { physicalAddress, monitorHandler, isAnonymousAllowed });
        }
    }
}
