/*
 * Exposes HTTP endpoints that relay commands for a wall, identified by its physical address, to
 * the injected wall management service, plus endpoints that pass a user's client status back
 * through that same service. Each action awaits exactly one service call with its route or query
 * values and then returns 200 OK with no body. Nothing is computed or cached here, so any
 * exception from the service becomes an error response instead of OK.
 */
namespace Gateway.Areas.Walls.Controllers
{
    using System.ComponentModel.DataAnnotations;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Filters;
    using Zenlelin.Services.Interfaces.Walls;

    [CustomAuthorize]
    [RoutePrefix("api/walls/wall-management")]
    public class WallManagementController : ApiController
    {
        /// <summary>
        /// Supplied through the constructor and the only collaborator; every action forwards its
        /// arguments to it unchanged.
        /// </summary>
        private readonly IWallManagementService _wallManagementService;

        public WallManagementController(IWallManagementService wallManagementService)
        {
            _wallManagementService = wallManagementService;
        }

        /// <summary>
        /// The parameter attributes declare the address as 10 to 12 hexadecimal characters in
        /// either case, for example 001A2B3C4D5E or 001a2b3c4d; separators such as colons or dashes
        /// do not match the pattern.
        /// </summary>
        [HttpPost]
        [Route("identify-on/{physicalAddress}")]
        public async Task<IHttpActionResult> TurnOnScreensIdentificationAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{10,12}$")]
            string physicalAddress)
        {
            // OK is sent only after the service call's task completes, so a caller that gets 200
            // knows the service method returned without throwing.
            await _wallManagementService.TurnOnScreensIdentificationAsync(physicalAddress);

            return Ok();
        }

        [HttpPost]
        [Route("identify-off/{physicalAddress}")]
        public async Task<IHttpActionResult> TurnOffScreensIdentificationAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{10,12}$")]
            string physicalAddress)
        {
            await _wallManagementService.TurnOffScreensIdentificationAsync(physicalAddress);

            return Ok();
        }

        #region Desktop Edition

        [HttpPost]
        [Route("restart-client/{physicalAddress}")]
        public async Task<IHttpActionResult> RestartClientWithAdministratorRightsAsync(
            [Required] 
            [RegularExpression("^[a-fA-F0-9]{10,12}$")]
            string physicalAddress)
        {
            await _wallManagementService.RestartClientWithAdministratorRightsAsync(physicalAddress);

            return Ok();
        }

        /// <summary>
        /// Unlike the identify, restart and reset actions, this one answers GET, so the route must
        /// be requested with that verb.
        /// </summary>
        [HttpGet]
        [Route("recognize-desktop-rights/{physicalAddress}")]
        public async Task<IHttpActionResult> StartDesktopClientRightsRecognitionAsync(
            [RegularExpression("^[a-fA-F0-9]{10,12}$")] 
            [Required] 
            string physicalAddress)
        {
            await _wallManagementService.StartDesktopClientRightsRecognitionAsync(physicalAddress);

            return Ok();
        }

        /// <summary>
        /// Only userId is in the route template; isRunningAsAdmin is a simple type, so Web API
        /// binds it from the query string, for example ?isRunningAsAdmin=true.
        /// </summary>
        [HttpGet]
        [Route("notify-user-with-client-rights/{userId}")]
        public async Task<IHttpActionResult> NotifyUserIsRunningAsAdminAsync(
            [Required] 
            string userId, 
            [Required] 
            bool isRunningAsAdmin)
        {
            await _wallManagementService.NotifyUserIsRunningAsAdminAsync(userId, isRunningAsAdmin);

            return Ok();
        }

        /// <summary>
        /// Same binding as the admin-rights notification: userId comes from the route and
        /// isRestarted from the query string.
        /// </summary>
        [HttpGet]
        [Route("notify-user-with-restarting-status/{userId}")]
        public async Task<IHttpActionResult> NotifyUserIsClientRestartedAsync(
            [Required] 
            string userId, 
            [Required] 
            bool isRestarted)
        {
            await _wallManagementService.NotifyUserIsClientRestartedAsync(userId, isRestarted);

            return Ok();
        }

        [HttpGet]
        [Route("desktop-ready-to-usage-validation/{physicalAddress}")]
        public async Task<IHttpActionResult> StartDesktopClientReadyToUsageValidationAsync(
            [RegularExpression("^[a-fA-F0-9]{10,12}$")] 
            [Required] 
            string physicalAddress)
        {
            await _wallManagementService.StartDesktopClientReadyForUsageValidationAsync(physicalAddress);

            return Ok();
        }

        /// <summary>
        /// isContentRunning is read from the query string and forwarded as is.
        /// </summary>
        [HttpGet]
        [Route("notify-user-with-client-availability/{userId}")]
        public async Task<IHttpActionResult> NotifyUserIsClientReadyToUsageAsync(
            [Required] 
            string userId, 
            [Required] 
            bool isContentRunning)
        {
            await _wallManagementService.NotifyUserIsClientReadyToUsageAsync(userId, isContentRunning);

            return Ok();
        }

        #endregion

        /// <summary>
        /// Reset uses POST like identify and restart, with the same address pattern as the other
        /// physical-address routes.
        /// </summary>
        [HttpPost]
        [Route("reset/{physicalAddress}")]
        public async Task<IHttpActionResult> ResetAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{10,12}$")]
            string physicalAddress)
        {
            await _wallManagementService.ResetAsync(physicalAddress);

            return Ok();
        }
    }
}
