/*
 * Serves api/Android/Assign without authentication, because of the class-level AllowAnonymous. The
 * deviceId from the query goes to IAndroidService.Assign, and the awaited
 * TemporarySessionViewModel is returned as the 200 body.
 */
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Services.Interfaces;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// Android controller.
    /// </summary>
    [AllowAnonymous]
    [RoutePrefix("api/Android")]
    public class AndroidController : ApiController
    {
        private readonly IAndroidService _androidService;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="androidService">The android service.</param>
        public AndroidController(IAndroidService androidService)
        {
            _androidService = androidService;
        }

        [HttpGet]
        [Route("Assign")]
        public async Task<IHttpActionResult> Assign(string deviceId)
        {
            // The session is returned exactly as the service produced it; a null result still
            // comes back with status 200.
            TemporarySessionViewModel session = await _androidService.Assign(deviceId);
            return Ok(session);
        }
    }
}
