/*
 * Manages launchers by passing each request's data to ILauncherService and returning 200 OK. The
 * set and image actions also return the service result as the body. Routes sit under
 * api/Admin/Launchers. Ids come from the path, while the launcher entity and the position list
 * come from the body.
 */
namespace Gateway.Areas.Admin.Controllers
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Filters;
    using Zenlelin.Domain.Core.Entities;
    using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
    using Zenlelin.Services.Interfaces;

    [RoutePrefix("api/Admin/Launchers")]
    [CustomAuthorize(Roles = "Administrator")]
    public class LaunchersController : ApiController
    {
        private readonly ILauncherService _launcherService;

        public LaunchersController(ILauncherService launcherService)
        {
            _launcherService = launcherService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpDelete]
        [Route("DeleteLauncher/{id}")]
        public async Task<IHttpActionResult> DeleteLauncher(int id)
        {
            await _launcherService.DeleteLauncher(id);

            return Ok();
        }

        [HttpPost]
        [Route("SetLauncher")]
        public async Task<IHttpActionResult> SetLauncher([FromBody]Launcher target)
        {
            var result = await _launcherService.SetLauncherAsync(target);

            return Ok(result);
        }

        /// <summary>
        /// The whole request is handed to the service, which reads the upload itself, so no
        /// parameter is bound here.
        /// </summary>
        [HttpPost]
        [Route("UploadLauncherImage")]
        public async Task<IHttpActionResult> UploadLauncherImage()
        {
            var result = await _launcherService.UploadLauncherImageAsync(Request);

            return Ok(result);
        }

        /// <summary>
        /// Takes only the launcher id from the path, and no image data is sent with this call.
        /// </summary>
        [HttpPost]
        [Route("SetDefaultLauncherImage/{launcherId}")]
        public async Task<IHttpActionResult> SetDefaultLauncherImage(int launcherId)
        {
            var result = await _launcherService.SetDefaultLauncherImageAsync(launcherId);

            return Ok(result);
        }

        /// <summary>
        /// A complex list parameter, so Web API reads it from the request body. An empty list is
        /// passed through as is.
        /// </summary>
        [HttpPut]
        [Route("UpdateLaunchersPositions")]
        public async Task<IHttpActionResult> UpdateLaunchersPositions(List<LauncherPositionViewModel> launchersPositions)
        {
            await _launcherService.UpdateLaunchersPositions(launchersPositions);

            return Ok();
        }
    }
}
