/*
 * Exposes monitor operations over HTTP under api/Monitor. Each action hands its bound input to
 * IMonitorService and answers 200, with the service's result or an empty body. The controller-wide
 * CustomAuthorize covers every action; some actions are marked AllowAnonymous and some name the
 * Category Manager and Administrator roles. No action holds state between requests, and the
 * injected service is the only dependency.
 */
using Gateway.Filters;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Services.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
	/// <summary>
	/// The actions marked AllowAnonymous below are the key lookup, change-image-resolution,
	/// set-fullscreen-parameters and get-anonymous-parameter.
	/// </summary>
	[CustomAuthorize]
	[RoutePrefix("api/Monitor")]
	public class MonitorController : ApiController
	{
		private readonly IMonitorService _monitorService;

		public MonitorController(IMonitorService monitorService)
		{
			_monitorService = monitorService;
		}

		/// <summary>
		/// For CORS web viewer
		/// </summary>
		public string OptionsPlaylist()
		{
			// Web API maps an action whose name starts with Options to the OPTIONS verb; returning
			// null gives an empty response body.
			return null;
		}

		/// <summary>
		/// Get all active monitors of the current user
		/// </summary>
		[HttpGet]
		public async Task<IHttpActionResult> Get()
		{
			// No user id is passed here; the service works out whose monitors to return.
			var result = await _monitorService.GetActiveMonitorsByUserAsync(true);
			return Ok(result);
		}

		/// <summary>
		/// Get all current user monitors (including monitors from multiple machines)
		/// </summary>
		[HttpGet]
		[Route("all-monitors")]
		public async Task<IHttpActionResult> GetAllMonitorsByUserAsync()
		{
			var result = await _monitorService.GetMonitorsByCurrentUserAsync();
			return Ok(result);
		}

		/// <summary>
		/// Get monitor by integration key
		/// </summary>
		[HttpGet]
		[AllowAnonymous]
		[Route("{machinePhysicalAddress}/{monitorHandler}")]
		public async Task<IHttpActionResult> GetMonitorByKeyAsync(string machinePhysicalAddress, string monitorHandler)
		{
			// Both values come from path segments, so a value containing a slash does not match
			// this template. The service result is returned as it is, even when it is null.
			var resultMonitor = await _monitorService.GetMonitorByHandlerAsync(machinePhysicalAddress, monitorHandler);
			return Ok(resultMonitor);
		}

		/// <summary>
		/// Save monitors to database
		/// </summary>
		[HttpPost]
		[Route("Assign")]
		public async Task<IHttpActionResult> Assign([FromBody]PluralAssignment assignments)
		{
			// The service call is awaited before Ok, so any exception it throws reaches Web API's
			// error handling instead of producing a 200.
			await _monitorService.AssignPlaylistToMonitorsAsync(assignments);
			return Ok();
		}

		/// <summary>
		/// Save monitors to database and play
		/// </summary>
		[HttpPost]
		[Route("AssignAndPlay")]
		public async Task<IHttpActionResult> AssignAndPlay([FromBody]PluralAssignment assignments)
		{
			await _monitorService.AssignPlaylistToMonitorsAndPlayAsync(assignments);
			return Ok();
		}

		/// <summary>
		/// Check for new monitors. If some monitor not found in database - add it
		/// </summary>
		/// <param name="machine">information about machine</param>
		[HttpPost]
		[Route("RegisterMonitors")]
		public async Task<IHttpActionResult> RegisterMonitorsAsync(Machine machine)
		{
			// Machine is a complex type, so Web API binds it from the request body even without
			// FromBody.
			await _monitorService.RegisterNewMonitorsAsync(machine);
			return Ok();
		}

        /// <summary>
        /// Update current monitor title
        /// </summary>
        [HttpPost]
        [Route("UpdateMonitorTitle")]
        public async Task<IHttpActionResult> UpdateMonitorTitle([FromBody] UpdateMonitorTitleViewModel model)
        {
            await _monitorService.UpdateMonitorTitleAsync(model);
            return Ok();
        }

		/// <summary>
		/// Update monitors
		/// </summary>
		[HttpPost]
        [Route("UpdateMonitorStartOptions")]
        public async Task<IHttpActionResult> UpdateMonitorStartOptions([FromBody] List<UpdateMonitorStartOptionsViewModel> model)
        {
            // The whole list goes to the service in one call, and an empty list is passed through
            // unchanged.
            await _monitorService.UpdateMonitorStartOptionsAsync(model);
            return Ok();
        }

		/// <summary>
		/// With no attribute of its own, this action uses only the controller-wide CustomAuthorize.
		/// </summary>
		[HttpPost]
        [Route("UpdateMonitorProfile")]
        public async Task<IHttpActionResult> UpdateMonitorProfile([FromBody] UpdateMonitorProfileViewModel updateMonitorProfile)
        {
            await _monitorService.UpdateMonitorProfileAsync(updateMonitorProfile);
            return Ok();
        }

        /// <summary>
        /// Web API reads the MonitorKey array from the body and the bool from the query string,
        /// since only one parameter can bind from the body.
        /// </summary>
        [HttpPost]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("enable-identify-screens")]
        public async Task<IHttpActionResult> EnableIdentifyScreens(MonitorKey[] keys, bool showScreenNameOnly)
        {
            await _monitorService.EnableIdentifyScreensAsync(keys, showScreenNameOnly);
            return Ok();
        }

        /// <summary>
        /// Takes no input, and its role restriction matches enable-identify-screens.
        /// </summary>
        [HttpPost]        
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("disable-identify-screens")]
        public async Task<IHttpActionResult> DisableIdentifyScreens()
        {
            await _monitorService.DisableIdentifyScreensAsync();
            return Ok();
        }

		/// <summary>
		/// When the query string omits isToDecreaseResolutionForScreensExceptFullScreen, it
		/// defaults to true; the model comes from the body.
		/// </summary>
		[HttpPut]
		[AllowAnonymous]
		[Route("change-image-resolution")]
		public async Task<IHttpActionResult> ChangeImageResolutionAsync(UpdateMonitorImageResolutionViewModel model, 
			bool isToDecreaseResolutionForScreensExceptFullScreen = true)
		{
			await _monitorService.ChangeImageResolutionAsync(model, isToDecreaseResolutionForScreensExceptFullScreen);

			return Ok();
        }

        [HttpPut]
        [Route("reset-image-resolution")]
        public async Task<IHttpActionResult> ResetImageResolutionAsync(IEnumerable<ResetMonitorImageResolutionViewModel> models)
        {
            await _monitorService.ResetImageResolutionAsync(models);

            return Ok();
        }

        /// <summary>
        /// machineAddresses binds from the body, and isFromDashboard binds from the query string
        /// with a default of false.
        /// </summary>
        [HttpPost]
        [Route("connect-to-web-monitor-group")]
        public async Task<IHttpActionResult> ConnectedToWebMonitorGroup(List<string> machineAddresses, bool isFromDashboard = false)
        {
            await _monitorService.ConnectedToWebMonitorGroupAsync(machineAddresses, isFromDashboard);
            return Ok();
        }

        [HttpPut]
		[AllowAnonymous]
        [Route("set-fullscreen-parameters")]
        public async Task<IHttpActionResult> SetFullscreenAsync(SetFullscreenParametersViewModel model)
        {
            await _monitorService.SetFullscreenParametersAsync(model);
            return Ok();
        }

        [HttpPut]
        [Route("set-anonymous-parameter")]
        public async Task<IHttpActionResult> SetAnonymousAsync([FromBody]SetFullscreenAnonymousViewModel model)
        {
            // Unlike set-fullscreen-parameters, this action is not anonymous and it returns the
            // service's result.
            var result = await _monitorService.SetAnonymousAsync(model);
            return Ok(result);
        }

		/// <summary>
		/// Both values come from the query string; a missing one binds as null and is passed to the
		/// service unchanged.
		/// </summary>
		[HttpGet]
		[AllowAnonymous]
		[Route("get-anonymous-parameter")]
		public async Task<IHttpActionResult> GetAnonymousAsync(string physicalAddress, string handler)
		{
			var result = await _monitorService.GetAnonymousAllowedAsync(physicalAddress, handler);
			return Ok(result);
		}

		[HttpGet]
        [Route("get-fullscreen")]
        public async Task<IHttpActionResult> GetFullscreen()
        {
            var result = await _monitorService.GetFullscreenAsync();
            return Ok(result);
        }

		/// <summary>
		/// userId comes from the query string, and this action names the Category Manager and
		/// Administrator roles.
		/// </summary>
		[HttpGet]
		[CustomAuthorize(Roles = "Category Manager,Administrator")]
		[Route("available-user-monitors")]
		public async Task<IHttpActionResult> AvailableUserMonitorsAsync(string userId)
		{
			var result = await _monitorService.GetAvailableUserMonitorsAsync(userId);
			return Ok(result);
		}
	}
}
