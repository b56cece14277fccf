/*
 * Lets admin roles read playlists and share or unshare them with users through IPlaylistService,
 * returning 200 OK with any service result. There is no route prefix, so every action spells out
 * its full api/Admin/PlaylistManagement path. All actions except OptionsPlaylist add their own
 * role attribute on top of the class-level one, which names Category Manager and Administrator.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    [CustomAuthorize(Roles = "Category Manager,Administrator")]
    public class PlaylistManagementController : ApiController
    {
        private readonly IPlaylistService _playlistService;

        public PlaylistManagementController(IPlaylistService playlistService)
        {
            _playlistService = playlistService;
        }


        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpGet]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("api/Admin/PlaylistManagement/UserPlaylistsByCompany")]
        public async Task<IHttpActionResult> GetUserPlaylistsByCompany()
        {
            var result = await _playlistService.GetUserPlaylistsByCompanyAsync();
            return Ok(result);
        }

        /// <summary>
        /// userId does not appear in the route template, so Web API binds it from the query string.
        /// </summary>
        [HttpGet]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("api/Admin/PlaylistManagement/OwnedPlaylistsByUserId")]
        public async Task<IHttpActionResult> GetOwnedPlaylistsByUserId(string userId)
        {
            var result = await _playlistService.GetOwnedPlaylistsByUserIdAsync(userId);
            return Ok(result);
        }

        [HttpGet]
        [CustomAuthorize(Roles = "Category Manager")]
        [Route("api/Admin/PlaylistManagement/UserPlaylists")]
        public async Task<IHttpActionResult> GetUserPlaylists()
        {
            var result = await _playlistService.GetUserPlaylistsAsync();
            return Ok(result);
        }

        /// <summary>
        /// The relation is read from the JSON body, and the same model type drives both sharing and
        /// discarding.
        /// </summary>
        [HttpPost]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("api/Admin/PlaylistManagement/SharePlaylistWithUser")]
        public async Task<IHttpActionResult> SharePlaylistWithUser([FromBody]UserPlaylistRelation target)
        {
            await _playlistService.SharePlaylistWithUserAsync(target);
            return Ok();
        }

        /// <summary>
        /// Uses POST rather than DELETE, with the relation to remove sent in the body.
        /// </summary>
        [HttpPost]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("api/Admin/PlaylistManagement/DiscardPlaylistFromUser")]
        public async Task<IHttpActionResult> DiscardPlaylistFromUser([FromBody]UserPlaylistRelation target)
        {
            await _playlistService.DiscardPlaylistFromUserAsync(target);

            return Ok();
        }
    }
}
