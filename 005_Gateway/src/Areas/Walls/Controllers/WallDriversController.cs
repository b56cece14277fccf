namespace Gateway.Areas.Walls.Controllers
{
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Filters;
    using Zenlelin.Services.Interfaces.Walls;

    /// <summary>
    /// All actions need an authenticated user and no particular role.
    /// </summary>
    [CustomAuthorize]
    [RoutePrefix("api/walls/wall-drivers")]
    public class WallDriversController : ApiController
    {
        private readonly IWallDriversService _wallDriversService;

        public WallDriversController(IWallDriversService wallDriversService)
        {
            _wallDriversService = wallDriversService;
        }

        [HttpGet]
        [Route("recognize-walls-app-name")]
        public async Task<IHttpActionResult> StartWallsApplicationNameRecognitionAsync([RegularExpression("^[a-fA-F0-9]{10,12}$")][Required] string physicalAddress)
        {
            await _wallDriversService.StartWallsApplicationNameRecognitionAsync(physicalAddress);
            return Ok();
        }

        /// <summary>
        /// userId and applicationName are not validated here, so null or empty values reach the
        /// service: applicationName is read from the query as sent, since model binding refuses an empty one.
        /// </summary>
        [HttpGet]
        [Route("notify-user-with-application-name/{userId}")]
        public async Task<IHttpActionResult> NotifyUserWithApplicationNameAsync(string userId)
        {
            var applicationName = Request.GetQueryNameValuePairs().FirstOrDefault(pair => pair.Key == "applicationName").Value;
            // The service takes the application name first and the user id second, which is the
            // reverse of this route's order (the user id in the path, the name in the query).
            await _wallDriversService.NotifyUserWithApplicationNameAsync(applicationName, userId);
            return Ok();
        }

        [HttpGet]
        [Route("notify-user-osbase-state/{userId}")]
        public async Task<IHttpActionResult> NotifyUserWithOSBaseState(string userId, bool isRunning)
        {
            await _wallDriversService.NotifyUserOSBaseStateAsync(userId, isRunning);
            return Ok();
        }
    }
}
