/*
 * Keeps playlist schedules per monitor in the Schedules table through the statically imported
 * Query and Execute, and tells the machine of each change through the hub group named by its
 * physical address. Every read goes through Load, which fills each row's playlist and computes its
 * status. User-facing reads are then narrowed by UserSchedulesAsync to the current user's
 * monitors, and single schedules pass GetAccessible before and after any write, so the machine
 * receives the reloaded row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Schedules of playlists on monitors over the Gateway's database (Schedules); a schedule on or off, added,
    /// changed or removed goes to its machine (ScheduleUpdated), which plays it when its time comes. A schedule whose
    /// end date is past is completed.
    /// </summary>
    public class ScheduleService : IScheduleService
    {
        /// <summary>
        /// Columns are aliased to ScheduleRow: MachinePhysicalAddress to PhysicalAddress, and the
        /// text times to StartTimeText and EndTimeText, whose setters parse them; the trailing
        /// space lets a WHERE clause be appended.
        /// </summary>
        private const string SelectSchedules = "SELECT Id, PlaylistId, MachinePhysicalAddress AS PhysicalAddress, MonitorHandler, ScheduleType, AllDay, StartTime AS StartTimeText, " +
                                               "EndTime AS EndTimeText, StartDate, EndDate, DaysOfWeek, IsActive FROM Schedules ";

        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        public ScheduleService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        /// <summary>
        /// The schedules of the user's monitors that meet the request's conditions (each one left empty meets all).
        /// </summary>
        public async Task<object> GetScheduleByScheduleRequestAsync(ScheduleRequestParameters parameters)
        {
            // Each condition reads "@X IS NULL OR column = @X", so a null parameter matches every
            // row: with only PhysicalAddress set, all that machine's schedules on the user's
            // monitors return.
            return await UserSchedulesAsync("WHERE (@PhysicalAddress IS NULL OR MachinePhysicalAddress = @PhysicalAddress) AND (@MonitorHandler IS NULL OR MonitorHandler = @MonitorHandler) " +
                                            "AND (@PlaylistId IS NULL OR PlaylistId = @PlaylistId) AND (@IsActive IS NULL OR IsActive = @IsActive)", parameters);
        }

        /// <summary>
        /// Each day of the period with the active schedules of the user's monitors that play on it.
        /// </summary>
        public async Task<object> GetByTimelineRequestAsync(TimelineRequestParameters parameters)
        {
            var schedules = await UserSchedulesAsync("WHERE IsActive = 1", null);
            var days = new List<object>();
            // Both ends are inclusive and times are dropped: a period from the 1st to the 3rd
            // gives three days; an end before the start gives an empty list.
            for (var day = parameters.StartDate.Date; day <= parameters.EndDate.Date; day = day.AddDays(1))
            {
                days.Add(new { Date = day, Schedules = schedules.Where(s => PlaysOn(s, day)).ToList() });
            }

            return days;
        }

        public Task<object> GetSchedulesByMachineAsync(string physicalAddress, bool includeInactive)
        {
            MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, physicalAddress);
            return Task.FromResult<object>(GetByMachine(physicalAddress, includeInactive));
        }

        /// <summary>
        /// The active schedules of the user's monitors that play on the date (today when none is given).
        /// </summary>
        public async Task<object> GetAllSchedulesByDateAsync(DateTime? date)
        {
            // Without a date today is used; the time of day is dropped either way.
            var day = (date ?? DateTime.Today).Date;
            return (await UserSchedulesAsync("WHERE IsActive = 1", null)).Where(s => PlaysOn(s, day)).ToList();
        }

        public Task<object> GetScheduleByIdAsync(int id)
        {
            return Task.FromResult<object>(GetAccessible(id));
        }

        public async Task AddScheduleAsync(CreateScheduleDTO model)
        {
            MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, model.PhysicalAddress, model.MonitorHandler);
            PlaylistService.GetAccessible(_currentUser.UserId.Value, model.PlaylistId, false);
            // The insert and the new row's id come back from one statement through
            // last_insert_rowid, an SQLite function.
            var id = Query(c => c.ExecuteScalar<int>(
                "INSERT INTO Schedules (PlaylistId, MachinePhysicalAddress, MonitorHandler, ScheduleType, AllDay, StartTime, EndTime, StartDate, EndDate, DaysOfWeek, IsActive, UserId) " +
                "VALUES (@PlaylistId, @PhysicalAddress, @MonitorHandler, @ScheduleType, @AllDay, @StartTime, @EndTime, @StartDate, @EndDate, @DaysOfWeek, @IsActive, @UserId); SELECT last_insert_rowid()",
                Parameters(model)));
            // An inactive schedule is stored but not sent; an active one is reloaded so the
            // machine gets the stored row with playlist and status.
            if (model.IsActive)
            {
                await NotifyAsync(GetAccessible(id), ScheduleAction.Create);
            }
        }

        public async Task AddScheduleForListOfMonitorsAsync(CreateSheduleForListOfMonitorDTO model)
        {
            foreach (var monitor in model.Monitors)
            {
                // The same model is reused, its address and handler overwritten for each monitor,
                // so each insert takes the current pair; a failing monitor stops the loop after
                // the earlier schedules are added.
                model.PhysicalAddress = monitor.PhysicalAddress;
                model.MonitorHandler = monitor.MonitorHandler;
                await AddScheduleAsync(model);
            }
        }

        public Task TurnOnScheduleAsync(int id) => SetActiveAsync(id, true, ScheduleAction.TurnOn);

        public Task TurnOffScheduleAsync(int id) => SetActiveAsync(id, false, ScheduleAction.TurnOff);

        public async Task UpdateScheduleAsync(UpdateScheduleDTO model)
        {
            // Called for its checks; the UPDATE leaves machine and handler unchanged, so the
            // schedule stays on the same monitor.
            GetAccessible(model.Id);
            PlaylistService.GetAccessible(_currentUser.UserId.Value, model.PlaylistId, false);
            await Execute("UPDATE Schedules SET PlaylistId = @PlaylistId, ScheduleType = @ScheduleType, AllDay = @AllDay, StartTime = @StartTime, EndTime = @EndTime, " +
                          "StartDate = @StartDate, EndDate = @EndDate, DaysOfWeek = @DaysOfWeek, IsActive = @IsActive WHERE Id = @Id", Parameters(model));
            var schedule = GetAccessible(model.Id);
            // A schedule left inactive by the update is sent as TurnOff rather than Update.
            await NotifyAsync(schedule, schedule.IsActive ? ScheduleAction.Update : ScheduleAction.TurnOff);
        }

        /// <summary>
        /// The machine turns the removed schedule off.
        /// </summary>
        public async Task RemoveScheduleAsync(int id)
        {
            // Loaded before the delete so the notification still has the machine and handler.
            var schedule = GetAccessible(id);
            await Execute("DELETE FROM Schedules WHERE Id = @id", new { id });
            await NotifyAsync(schedule, ScheduleAction.TurnOff);
        }

        /// <summary>
        /// The machine's schedules with their playlists, active and not completed unless asked for all.
        /// </summary>
        internal static List<ScheduleRow> GetByMachine(string physicalAddress, bool includeInactive)
        {
            // && binds before ||: with includeInactive every row returns; otherwise only active
            // rows not yet completed.
            return Load("WHERE MachinePhysicalAddress = @physicalAddress", new { physicalAddress })
                .Where(s => includeInactive || s.IsActive && s.ScheduleStatus != ScheduleState.Completed).ToList();
        }

        internal static bool PlaysOn(Schedule schedule, DateTime day)
        {
            // A null start or end date makes its comparison false, so it sets no bound; only the
            // date parts are compared.
            if (schedule.StartDate?.Date > day || schedule.EndDate?.Date < day)
            {
                return false;
            }

            // Non-weekly schedules play on every day in range; weekly ones only on days whose
            // DayOfWeek number, Sunday 0 to Saturday 6, is among GetDaysOfWeek: a list holding 1
            // plays on Mondays.
            return schedule.ScheduleType != ScheduleType.Weekly || schedule.GetDaysOfWeek().Contains((int)day.DayOfWeek);
        }

        private static List<ScheduleRow> Load(string where, object parameters)
        {
            return Query(c =>
            {
                // The rows and their playlists are all read through the same c the Query call
                // provides.
                var schedules = c.Query<ScheduleRow>(SelectSchedules + where + " ORDER BY Id", parameters).ToList();
                foreach (var schedule in schedules)
                {
                    schedule.Playlist = PlaylistService.Load(c, schedule.PlaylistId);
                    // Status is computed at each load from EndDate against today, not stored: an
                    // end date before today marks Completed, a null or later one InProccess.
                    schedule.ScheduleStatus = schedule.EndDate?.Date < DateTime.Today ? ScheduleState.Completed : ScheduleState.InProccess;
                }

                return schedules;
            });
        }

        /// <summary>
        /// The schedules that meet the condition, of the monitors the user may act on.
        /// </summary>
        private async Task<List<ScheduleRow>> UserSchedulesAsync(string where, object parameters)
        {
            // Monitors are keyed as address, newline, handler; schedules are loaded first and then
            // filtered against that set.
            var monitors = new HashSet<string>((await _unitOfWork.MonitorsRepository.GetByUserAsync(_currentUser.UserId.Value, false))
                .Select(m => m.MachinePhysicalAddress + "\n" + m.MonitorHandler));
            return Load(where, parameters).Where(s => monitors.Contains(s.PhysicalAddress + "\n" + s.MonitorHandler)).ToList();
        }

        private object Parameters(CreateScheduleDTO model)
        {
            // Times go in as TimeSpan text, such as "08:30:00", which the ScheduleRow setters
            // parse back; UserId is the current user here, and Id serves the UPDATE's WHERE.
            return new
            {
                model.Id, model.PlaylistId, model.PhysicalAddress, model.MonitorHandler, model.ScheduleType, model.AllDay, StartTime = model.StartTime?.ToString(),
                EndTime = model.EndTime?.ToString(), model.StartDate, model.EndDate, model.DaysOfWeek, model.IsActive, UserId = _currentUser.UserId.Value
            };
        }

        private async Task SetActiveAsync(int id, bool isActive, ScheduleAction action)
        {
            // The access check runs before the write and the row is reloaded after it, so the
            // machine gets the new IsActive.
            GetAccessible(id);
            await Execute("UPDATE Schedules SET IsActive = @isActive WHERE Id = @id", new { id, isActive });
            await NotifyAsync(GetAccessible(id), action);
        }

        private async Task NotifyAsync(ScheduleRow schedule, ScheduleAction action)
        {
            // The payload names the monitor as ScreenId and uses the action's enum name as the
            // notification text.
            await _hubContext.Clients.Group(schedule.PhysicalAddress).ScheduleUpdated(new { ScreenId = schedule.MonitorHandler, ScheduleAction = action, Schedule = schedule, NotifyIconTitle = "Schedule", NotifyIconText = action.ToString() });
        }

        /// <summary>
        /// The schedule if the current user may act on its monitor.
        /// </summary>
        private ScheduleRow GetAccessible(int id)
        {
            // An unknown id throws RecordNotFoundException before the monitor's access check.
            var schedule = Load("WHERE Id = @id", new { id }).FirstOrDefault() ?? throw new RecordNotFoundException("Schedule not found");
            MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, schedule.PhysicalAddress, schedule.MonitorHandler);
            return schedule;
        }

        /// <summary>
        /// A schedule as it is kept: with its machine and whether it is on; times are kept as text.
        /// </summary>
        public class ScheduleRow : CreateScheduleDTO
        {
            /// <summary>
            /// Write-only so Dapper can fill StartTime from the text column; null stays null and
            /// other text goes through TimeSpan.Parse, which throws on an unreadable value.
            /// </summary>
            public string StartTimeText
            {
                set => StartTime = value == null ? (TimeSpan?)null : TimeSpan.Parse(value);
            }

            public string EndTimeText
            {
                set => EndTime = value == null ? (TimeSpan?)null : TimeSpan.Parse(value);
            }
        }
    }
}
