/*
 * Declares schedule queries typed as object, plus commands that address a schedule by int id.
 */
using System;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Schedules of playlists on monitors.
    /// </summary>
    public interface IScheduleService
    {
        Task<object> GetScheduleByScheduleRequestAsync(ScheduleRequestParameters parameters);

        Task<object> GetByTimelineRequestAsync(TimelineRequestParameters parameters);

        /// <summary>
        /// includeInactive widens the result beyond active schedules.
        /// </summary>
        Task<object> GetSchedulesByMachineAsync(string physicalAddress, bool includeInactive);

        /// <summary>
        /// Accepts a null date.
        /// </summary>
        Task<object> GetAllSchedulesByDateAsync(DateTime? date);

        Task<object> GetScheduleByIdAsync(int id);

        Task AddScheduleAsync(CreateScheduleDTO model);

        /// <summary>
        /// Takes a list-of-monitors DTO, separate from the single-schedule create.
        /// </summary>
        Task AddScheduleForListOfMonitorsAsync(CreateSheduleForListOfMonitorDTO model);

        /// <summary>
        /// Switching on and switching off are two methods, each taking only the id.
        /// </summary>
        Task TurnOnScheduleAsync(int id);

        Task TurnOffScheduleAsync(int id);

        Task UpdateScheduleAsync(UpdateScheduleDTO model);

        Task RemoveScheduleAsync(int id);
    }
}
