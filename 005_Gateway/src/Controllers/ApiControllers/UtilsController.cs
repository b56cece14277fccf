/*
 * Serves small helper endpoints under api/Utils behind CustomAuthorize: a video duration lookup,
 * update file name and version settings, the role list, and launcher queries. Settings actions
 * create a ServerSettings object on each call and read or assign one property on it. Launcher list
 * actions scope their queries to the current user's company through ICurrentUserDataService.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Gateway.Util;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Utils")]
    public class UtilsController : ApiController
    {
        private readonly IAccountService _accountService;
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly ILauncherService _launcherService;

        public UtilsController(IAccountService accountService, ILauncherService launcherService, ICurrentUserDataService currentUserDataService)
        {
            _accountService = accountService;
            _launcherService = launcherService;
            _currentUserDataService = currentUserDataService;
        }

        public string OptionsPlaylist() => null;

        /// <summary>
        /// The URL is passed to YoutubeHelper without validation, and its result is returned as the
        /// body.
        /// </summary>
        [HttpGet]
        [Route("GetYoutubeVideoDuration")]
        public IHttpActionResult GetYoutubeVideoDuration(string videoUrl)
        {
            var duration = YoutubeHelper.GetYoutubeVideoDuration(videoUrl);
            return Ok(duration);
        }

        [HttpGet]
        [Route("GetUpdateFileName")]
        public IHttpActionResult GetUpdateFileName()
        {
            // Each request creates its own ServerSettings instance and reads UpdateFileName from
            // it.
            var serverSettings = new ServerSettings();
            return Ok(serverSettings.UpdateFileName);
        }

        [HttpGet]
        [Route("GetUpdateApkFileName")]
        public IHttpActionResult GetUpdateApkFileName()
        {
            var serverSettings = new ServerSettings();
            return Ok(serverSettings.UpdateApkFileName);
        }

        [HttpGet]
        [Route("SetUpdateFileName")]
        public IHttpActionResult SetUpdateFileName(string fileName)
        {
            var serverSettings = new ServerSettings();
            // Path.GetExtension keeps the dot, and the comparison is case-sensitive. "setup.apk"
            // goes to UpdateApkFileName, while "setup.APK", "setup.exe" or a null name go to
            // UpdateFileName.
            if (System.IO.Path.GetExtension(fileName) == ".apk"){
                serverSettings.UpdateApkFileName = fileName;
            }
            else{
                serverSettings.UpdateFileName = fileName;
            }
            return Ok();
        }

        [HttpGet]
        [Route("GetSpacedeskAPKVersion")]
        public IHttpActionResult GetSpacedeskAPKVersion()
        {
            var serverSettings = new ServerSettings();
            return Ok(serverSettings.SpacedeskAPKVersion);
        }

        [HttpGet]
        [Route("SetSpacedeskAPKVersion")]
        public IHttpActionResult SetSpacedeskAPKVersion(string spacedeskAPKVersion = null)
        {
            var serverSettings = new ServerSettings();
            serverSettings.SpacedeskAPKVersion = spacedeskAPKVersion;
            return Ok();
        }

        [HttpGet]
        [Route("GetRoles")]
        public async Task<IHttpActionResult> GetRoles()
        {
            var allRoles = await _accountService.GetAllRoles();
            // When the service returns null, the action answers with an empty Ok. Otherwise it
            // projects each role to an anonymous object with only id and name.
            if (allRoles != null)
                return Ok(allRoles.Select(x => new { id = x.Id, name = x.Name }));
            return Ok();
        }

        [HttpGet]
        [Route("Launchers/GetAll")]
        public async Task<IHttpActionResult> GetAll()
        {
            // Reading CompanyId.Value throws InvalidOperationException when the current user has
            // no company id. The same applies to the two launcher actions below.
            var allLaunchers = await _launcherService.GetAllLaunchersByCompanyAsync(_currentUserDataService.CompanyId.Value);
            return Ok(allLaunchers);
        }

        [HttpGet]
        [Route("Launchers/GetAllGeneric")]
        public async Task<IHttpActionResult> GetAllGeneric()
        {
            var allLaunchers = await _launcherService.GetAllGenericLaunchersByCompanyAsync(_currentUserDataService.CompanyId.Value);
            return Ok(allLaunchers);
        }

        [HttpGet]
        [Route("Launchers/GetAllLocal")]
        public async Task<IHttpActionResult> GetAllLocal()
        {
            var allLaunchers = await _launcherService.GetAllLocalLaunchersByCompanyAsync(_currentUserDataService.CompanyId.Value);
            return Ok(allLaunchers);
        }

        [HttpGet]
        [Route("Launchers/GetLocalByMachine/{physicalAddress}")]
        public async Task<IHttpActionResult> GetLocalByMachine(string physicalAddress)
        {
            // Not scoped by company: the launchers are chosen only by the machine's physical
            // address, the same lookup MachineController.PostLocalData uses.
            var localLaunchers = await _launcherService.GetLocalByMachineAsync(physicalAddress);
            return Ok(localLaunchers);
        }

        [HttpGet]
        [Route("Launchers/get-launcher-features/{launcherId}/{playlistItemId}")]
        public async Task<IHttpActionResult> GetLauncherFeatures(int launcherId, int playlistItemId)
        {
            // Both route segments must parse as int for the route to match. The playlist item id
            // is passed with the launcher id.
            var launchers = await _launcherService.GetLauncherFeaturesByLauncherIdAsync(launcherId, playlistItemId);
            return Ok(launchers);
        }

        [HttpPost]
        [Route("Launchers/set-features-to-launcher")]
        public async Task<IHttpActionResult> SetFeaturesToLauncher([FromBody]LauncherFeature target)
        {
            // The whole LauncherFeature entity is bound from the request body and handed to the
            // service unchanged.
            await _launcherService.SetLauncherFeaturesAsync(target);
            return Ok();
        }
    }
}
