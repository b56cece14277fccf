/*
 * Serves create, read, update and delete for playlists under api/Playlist, passing each request to
 * IPlaylistService and returning its result in a 200. The list endpoint takes the user id from
 * ICurrentUserDataService rather than from the request.
 */
using Gateway.Filters;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Services.Interfaces;
using System.Threading.Tasks;
using System.Web.Http;


namespace Gateway.Controllers.ApiControllers
{
	/// <summary>
	/// CustomAuthorize applies to every action here, and none is marked AllowAnonymous.
	/// </summary>
	[CustomAuthorize]
	[RoutePrefix("api/Playlist")]
	public class PlaylistController : ApiController
	{
		private readonly ICurrentUserDataService _currentUserDataService;
		private readonly IPlaylistService _playlistService;

        public PlaylistController(IPlaylistService playlistService, ICurrentUserDataService currentUserDataService)
        {
			_playlistService = playlistService;
            _currentUserDataService = currentUserDataService;
		}

		/// <summary>
		/// For CORS web viewer
		/// </summary>
		[HttpOptions]
		public string OptionsPlaylist()
		{
			// This action is marked HttpOptions explicitly; returning null gives an empty body.
			return null;
		}

		/// <summary>
		/// Get playlistViewModels. Id - current user is taken automaticly from HttpContext
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<IHttpActionResult> Get()
		{
			// The user id is taken from the current-user service, so the request carries none.
			var playlistViewModels = await _playlistService.GetPlaylistsByUserAsync(_currentUserDataService.UserId.Value);
			return Ok(playlistViewModels);
        }

		/// <summary>
		/// Get playlistViewModels by Id
		/// </summary>
		/// <param name="id">PlaylistViewModels identifier</param>
		[HttpGet]
		[Route("{id}")]
		public async Task<IHttpActionResult> Get(int id)
		{
            // The int id comes from the {id} route segment; a segment that is not an integer does
            // not bind to this action.
            var playlist = await _playlistService.GetPlaylistByIdAsync(id);
            return Ok(playlist);
        }
        
		/// <summary>
		/// Save playlistViewModels to database
		/// </summary>
		/// <param name="model">playlistViewModels which will be saved</param>
		[HttpPost]
		public async Task<IHttpActionResult> Post([FromBody]CreatePlaylistViewModel model)
		{
			var result = await _playlistService.AddPlaylistAsync(model);
			return Ok(result);
		}

		/// <summary>
		/// Update playlistViewModels
		/// </summary>
		/// <param name="model">updated information in playlistViewModels</param>
		[HttpPut]
		public async Task<IHttpActionResult> Put([FromBody]UpdatePlaylistViewModel model)
		{
			// The service's result is returned in the 200 body, as with Post.
			var result = await _playlistService.UpdatePlaylistAsync(model);
            return Ok(result);
        }

		/// <summary>
		/// Delete playlistViewModels from database
		/// </summary>
		/// <param name="id">playlistViewModels identifier</param>
		[HttpDelete]
		[Route("{id}")]
		public async Task<IHttpActionResult> Delete(int id)
		{
			// Deletion answers 200 with no body once the service call completes.
			await _playlistService.DeletePlaylistAsync(id);
			return Ok();
		}
	}
}
