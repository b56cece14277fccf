/*
 * Sends wall setup commands for a machine named by its physical address: monitor adjustment and
 * wall calibration. Both are POST actions that take the address from the path and the settings
 * model from the request body. Each awaits ISpaceWallManagementService and returns 200 OK with no
 * body, and service exceptions are not caught here.
 */
namespace Gateway.Areas.Walls.Controllers
{
    using System.ComponentModel.DataAnnotations;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels;
    using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallViewModels;
    using Filters;
    using Zenlelin.Services.Interfaces.Walls;

    [CustomAuthorize]
    [RoutePrefix("api/walls/spacewall-management")]
    public class SpaceWallManagementController : ApiController
    {
        private readonly ISpaceWallManagementService _spaceWallManagementService;

        public SpaceWallManagementController(ISpaceWallManagementService spaceWallManagementService)
        {
            _spaceWallManagementService = spaceWallManagementService;
        }

        [HttpPost]
        [Route("adjust-monitor/{physicalAddress}")]
        public async Task<IHttpActionResult> AdjustMonitorAsync([Required][RegularExpression("^[a-fA-F0-9]{10,12}$")] string physicalAddress,
                                                                [Required]MonitorAdjustmentViewModel monitorAdjustment)
        {
            await _spaceWallManagementService.AdjustMonitorAsync(physicalAddress, monitorAdjustment);
            return Ok();
        }

        /// <summary>
        /// Uses the same address pattern as the adjustment action, 10 to 12 hex digits; only the
        /// route and the model type differ.
        /// </summary>
        [HttpPost]
        [Route("calibrate-wall/{physicalAddress}")]
        public async Task<IHttpActionResult> CalibrateWallAsync([Required][RegularExpression("^[a-fA-F0-9]{10,12}$")] string physicalAddress,
                                                                [Required]WallCalibrationViewModel wallCalibration)
        {
            await _spaceWallManagementService.CalibrateWallAsync(physicalAddress, wallCalibration);
            return Ok();
        }
    }
}
