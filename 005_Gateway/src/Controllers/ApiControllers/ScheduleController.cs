/*
 * Exposes schedule queries and changes under api/Schedule. Each action awaits one IScheduleService
 * call and answers 200, with the fetched schedules for queries and an empty body for changes.
 * Filter-heavy queries are POSTs with a body model, while machine and date lookups take
 * query-string values.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// CustomAuthorize covers every action, and none here is marked AllowAnonymous.
    /// </summary>
    [CustomAuthorize]
    [RoutePrefix("api/Schedule")]
    public class ScheduleController : ApiController
    {
        private readonly IScheduleService _scheduleService;

        public ScheduleController(IScheduleService scheduleService)
        {
            _scheduleService = scheduleService;
        }

        /// <summary>
        /// For CORS web viewer
        /// </summary>
        public string OptionsPlaylist()
        {
            // There is no HttpOptions attribute here; Web API maps this action to OPTIONS by its
            // Options name prefix. Returning null gives an empty body.
            return null;
        }

        /// <summary>
        /// Get all schedules by filter conditions
        /// </summary>
        [HttpPost]
        [Route("GetByScheduleRequest")]
        public async Task<IHttpActionResult> GetByScheduleRequest([FromBody]ScheduleRequestParameters parameters)
        {
			// The filter model binds from the body, so this read is sent as a POST.
			var schedules = await _scheduleService.GetScheduleByScheduleRequestAsync(parameters);
            return Ok(schedules);
        }

        [HttpPost]
        [Route("GetByTimelineRequest")]
        public async Task<IHttpActionResult> GetByTimelineRequest([FromBody]TimelineRequestParameters parameters)
        {
            var schedules = await _scheduleService.GetByTimelineRequestAsync(parameters);
            return Ok(schedules);
        }

        /// <summary>
        /// Get all schedules for monitor
        /// </summary>
        /// <param name="physicalAddress">Current monitor physicalAddress</param>
        /// <param name="onlyActive">If equal to 'true' - returns active schedules. If equal to 'false' - returns all schedules</param>
        [HttpGet]
        [Route("GetByMachine")]
        public async Task<IHttpActionResult> GetByMachine(string physicalAddress, bool onlyActive = true)
        {
            // The flag is inverted before the call: onlyActive=true, the default, passes false,
            // and ?onlyActive=false passes true.
            var schedule = await _scheduleService.GetSchedulesByMachineAsync(physicalAddress, !onlyActive);
            return Ok(schedule);
        }

        [HttpGet]
        [Route("GetAllByDate")]
        public async Task<IHttpActionResult> GetAllByDate(DateTime? date = null)
        {
            // When no date is given, null is passed to the service unchanged.
            var schedule = await _scheduleService.GetAllSchedulesByDateAsync(date);
            return Ok(schedule);
        }

        /// <summary>
        /// Get schedule by id
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> Get(int id)
        {
            // With no Route attribute, the simple id parameter binds from the URI.
            var schedule = await _scheduleService.GetScheduleByIdAsync(id);
            return Ok(schedule);
        }
        
        /// <summary>
        /// Save schedule to database and start current if it is active
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Post(CreateScheduleDTO model)
        {
            // CreateScheduleDTO binds from the body without FromBody because it is a complex type;
            // no result is returned.
            await _scheduleService.AddScheduleAsync(model);
            return Ok();
        }

		/// <summary>
		/// Save schedule to database and start
		/// </summary>
		[HttpPost]
		[Route("AddScheduleForListOfMonitors")]
		public async Task<IHttpActionResult> AddScheduleForListOfMonitors(CreateSheduleForListOfMonitorDTO model)
		{
			// Uses the same body binding as Post, here for the list-of-monitors model.
			await _scheduleService.AddScheduleForListOfMonitorsAsync(model);
			return Ok();
		}

		/// <summary>
		/// Turn on schedule
		/// </summary>
		[HttpPost]
        [Route("TurnOnSchedule/{id}")]
        public async Task<IHttpActionResult> TurnOnSchedule(int id)
        {
            // The id comes from the route segment after TurnOnSchedule.
            await _scheduleService.TurnOnScheduleAsync(id);
            return Ok();
        }

        /// <summary>
        /// Turn off schedule
        /// </summary>
        [HttpPost]
        [Route("TurnOffSchedule/{id}")]
        public async Task<IHttpActionResult> TurnOffSchedule(int id)
        {
            // Mirrors TurnOnSchedule, with the same id binding.
            await _scheduleService.TurnOffScheduleAsync(id);
            return Ok();
        }

        /// <summary>
        /// Update a schedule in database and refresh schedule for the machine
        /// </summary>
        [HttpPut]
        [Route("UpdateSchedule")]
        public async Task<IHttpActionResult> UpdateSchedule(UpdateScheduleDTO model)
        {
            // UpdateScheduleDTO binds from the body of the PUT.
            await _scheduleService.UpdateScheduleAsync(model);
            return Ok();
        }

        /// <summary>
        /// Remove schedule from the database and refresh schedule for the machine
        /// </summary>
        [HttpDelete]
        [Route("RemoveSchedule/{id}")]
        public async Task<IHttpActionResult> RemoveSchedule(int id)
        {
            // The id comes from the route segment, and the response has no body.
            await _scheduleService.RemoveScheduleAsync(id);
            return Ok();
        }
    }
}
