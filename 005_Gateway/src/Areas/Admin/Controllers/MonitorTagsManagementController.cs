/*
 * Returns monitor tags grouped by user in two views, one action per role attribute. Each action
 * forwards to IMonitorTagService and returns its result with 200 OK.
 */
namespace Gateway.Areas.Admin.Controllers
{
    using System.Threading.Tasks;
    using System.Web.Http;
    using Filters;
    using Zenlelin.Services.Interfaces;

    [CustomAuthorize(Roles = "Category Manager,Administrator")]
    [RoutePrefix("api/Admin/monitor-tag-management")]
    public class MonitorTagsManagementController : ApiController
    {
        private readonly IMonitorTagService _monitorTagService;

        public MonitorTagsManagementController(IMonitorTagService monitorTagService)
        {
            _monitorTagService = monitorTagService;
        }

        [HttpGet]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("monitor-tags-by-users")]
        public async Task<IHttpActionResult> GetAllMonitorTagsGroupedByUsersAsync()
        {
            var result = await _monitorTagService.GetAllMonitorTagsGroupedByUsersAsync();
            return Ok(result);
        }

        /// <summary>
        /// Only this action names Category Manager alone. Its route differs from the one above by a
        /// single trailing s: monitor-tags-by-user versus monitor-tags-by-users.
        /// </summary>
        [HttpGet]
        [CustomAuthorize(Roles = "Category Manager")]
        [Route("monitor-tags-by-user")]
        public async Task<IHttpActionResult> GetAllMonitorTagsGroupedByUserAsync()
        {
            var result = await _monitorTagService.GetAllMonitorTagsGroupedByUserAsync();
            return Ok(result);
        }
    }
}
