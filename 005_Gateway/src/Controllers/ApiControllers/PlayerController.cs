/*
 * Exposes playback control endpoints under api/Player and passes each request to IPlayerService,
 * either by monitor key, key array, playlist id or monitor tag. Most actions require
 * CustomAuthorize, which is applied per action. The button endpoints are AllowAnonymous and pass
 * an apiKey query value to the service instead. Several actions share one service method and
 * differ only in the arguments they supply: a lead flag, a timer interval, a delay or a tag id.
 * Each action awaits the service and returns an empty Ok.
 */
using System;
using Gateway.Filters;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels.MonitorControlViewModels;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.ComponentModel.DataAnnotations;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// The class has no authorization filter, so each action declares its own CustomAuthorize or
    /// AllowAnonymous.
    /// </summary>
    [RoutePrefix("api/Player")]
    public class PlayerController : ApiController
    {
        private readonly IPlayerService _playerService;

        /// <summary>
        /// Only the player service is kept; the unit of work parameter is accepted for construction
        /// but not stored.
        /// </summary>
        public PlayerController(IPlayerService playerService, IUnitOfWork unitOfWork)
        {
            _playerService = playerService;
        }

        [CustomAuthorize]
        [HttpOptions]
        public string OptionsPlaylist() => null;

        /// <summary>
        /// The playlist and target details arrive as one body view model and go unchanged to
        /// StartPlaylist.
        /// </summary>
        [CustomAuthorize]
        [HttpPost]
        [Route("StartPlaylistOnMonitor")]
        public async Task<IHttpActionResult> StartPlaylistOnMonitor(StartPlaylistViewModel model)
        {
            await _playerService.StartPlaylist(model);
            return Ok();
        }
        
        /// <summary>
        /// Anonymous access lets a physical button call this over plain GET. The apiKey is
        /// forwarded to the service along with the machine address.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("StartNotLeadItemsOnMonitorFromButton")]
        public async Task<IHttpActionResult> StartNotLeadItemsOnMonitorFromButton([Required]string machinePhysicalAddress, [Required]string apiKey)
        {
            // The final false selects the non-lead items; the sibling Lead action passes true to
            // the same service method.
            await _playerService.StartItemsOnMonitorFromButtonAsync(machinePhysicalAddress, apiKey, false);
            return Ok();
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("StartLeadItemOnMonitorFromButton")]
        public async Task<IHttpActionResult> StartLeadItemOnMonitorFromButton([Required] string machinePhysicalAddress, [Required]string apiKey)
        {
            await _playerService.StartItemsOnMonitorFromButtonAsync(machinePhysicalAddress, apiKey, true);
            return Ok();
        }

        /// <summary>
        /// Same pair as the machine button actions, but the target is a monitor tag id instead of a
        /// machine address.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("StartNotLeadItemsOnMonitorTagFromButton")]
        public async Task<IHttpActionResult> StartNotLeadItemsOnMonitorTagFromButton([Required]int monitorTagId, [Required]string apiKey)
        {
            await _playerService.StartItemsOnMonitorTagFromButtonAsync(monitorTagId, apiKey, false);
            return Ok();
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("StartLeadItemOnMonitorTagFromButton")]
        public async Task<IHttpActionResult> StartLeadItemOnMonitorTagFromButton([Required] int monitorTagId, [Required]string apiKey)
        {
            await _playerService.StartItemsOnMonitorTagFromButtonAsync(monitorTagId, apiKey, true);
            return Ok();
        }

        /// <summary>
        /// Named arguments pick the keys parameter of StartAssignedPlaylistAsync and leave its
        /// other optional parameters at their defaults.
        /// </summary>
        [CustomAuthorize]
        [HttpPost]
        [Route("StartAssignedPlaylist")]
        public async Task<IHttpActionResult> StartAssignedPlaylist(MonitorKey key)
        {
            await _playerService.StartAssignedPlaylistAsync(keys: key);
            return Ok();
        }

        /// <summary>
        /// The key comes from the body and the TimeSpan from the query string. It shares its method
        /// name with the action above but has a separate route.
        /// </summary>
        [CustomAuthorize]
        [HttpPost]
        [Route("StartAssignedPlaylistWithTimer")]
        public async Task<IHttpActionResult> StartAssignedPlaylist(MonitorKey key, TimeSpan timerInterval)
        {
            await _playerService.StartAssignedPlaylistAsync(timerInterval: timerInterval, keys: key);
            return Ok();
        }
        [CustomAuthorize]
        [HttpPost]
        [Route("StartAssignedPlaylistForAllMonitors")]
        public async Task<IHttpActionResult> StartAssignedPlaylistForAllMonitors(MonitorKey[] keys, bool shouldWaitUntilAssigned)
        {
            // The array is passed as keys. shouldWaitUntilAssigned is bound from the query but not
            // forwarded.
            await _playerService.StartAssignedPlaylistAsync(keys: keys);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("StartAssignedPlaylistForAllMonitorsWithDelay")]
        public async Task<IHttpActionResult> StartAssignedPlaylistForAllMonitorsWithDelay(MonitorKeysWithStartingDelay monitorKeysWithStartingDelay)
        {
            // Only the delay and the monitor tag id are forwarded, and no monitor keys are passed,
            // so the tag selects the monitors.
            await _playerService.StartAssignedPlaylistAsync(delay:monitorKeysWithStartingDelay.Delay, monitorTagId: monitorKeysWithStartingDelay.MonitorTagId);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("StopPlaylistOnMonitor")]
        public async Task<IHttpActionResult> StopPlaylistOnMonitor(MonitorKey key)
        {
            await _playerService.StopPlaylist(key);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("StopPlaylistOnAllMonitors")]
        public async Task<IHttpActionResult> StopPlaylistOnAllMonitors(MonitorKey[] keys)
        {
            // The same StopPlaylist method name accepts a key array here, covering several
            // monitors in one call.
            await _playerService.StopPlaylist(keys);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("CleanMonitor")]
        public async Task<IHttpActionResult> CleanMonitor(CleanViewModel model)
        {
            await _playerService.CleanMonitor(model);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("RefreshContentOnMonitor")]
        public async Task<IHttpActionResult> RefreshContentOnMonitor(MonitorKey key)
        {
            await _playerService.RefreshContent(key);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("ForwardOnMonitor")]
        public async Task<IHttpActionResult> ForwardOnMonitor(MonitorKey key)
        {
            await _playerService.PlayForward(key);
            return Ok();
        }

        /// <summary>
        /// This shares the ForwardOnMonitor route with the POST action above. A GET request with
        /// query values reaches this anonymous button version, and a POST with a body key reaches
        /// the authorized one.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("ForwardOnMonitor")]
        public async Task<IHttpActionResult> ForwardOnMonitorFromButton(string machinePhysicalAddress, string monitorHandler, string apiKey)
        {
            await _playerService.PlayForwardFromButtonAsync(machinePhysicalAddress, monitorHandler, apiKey);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("BackwardOnMonitor")]
        public async Task<IHttpActionResult> BackwardOnMonitor(MonitorKey key)
        {
            await _playerService.PlayBackward(key);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("StartPlaylistOnAllAssignedMonitors")]
        public async Task<IHttpActionResult> StartPlaylistOnAllAssignedMonitors(int idPlaylist)
        {
            // The playlist id is a simple int, so it is read from the query string even though the
            // verb is POST.
            await _playerService.StartPlaylistOnAllAssignedMonitors(idPlaylist);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("StopPlaylistsOnAllAssignedMonitors")]
        public async Task<IHttpActionResult> StopPlaylistsOnAllAssignedMonitors(IEnumerable<int> playlistsIds)
        {
            // The id collection is read from the body, and each id names a playlist to stop
            // wherever it is assigned.
            await _playerService.StopPlaylistsOnAllAssignedMonitorsAsync(playlistsIds);
            return Ok();
        }

        [CustomAuthorize]
        [HttpPost]
        [Route("HandleTimer")]
        public async Task<IHttpActionResult> HandleTimer(MonitorKey key, TimeSpan timerInterval, TimerAction timerAction)
        {
            // The interval and TimerAction enum come from the query string and the key from the
            // body. The service takes them in the order interval, action, key.
            await _playerService.HandleTimerOnPlaylistAsync(timerInterval, timerAction, key);
            return Ok();
        }
    }
}
