/*
 * Exposes the machine endpoints under api/Machine, each gated by CustomAuthorize, as thin async
 * wrappers that pass route, query or body values straight to IMachineService and usually answer
 * with an empty Ok. Only PostLocalData does more. It merges launchers that the service knows for a
 * machine with launchers the caller supplies, and relays that list through the machine service. No
 * state is kept between requests, and the three injected dependencies are the only fields.
 * ReportMachineError chooses between a monitor-level and a machine-level notification.
 */
using AutoMapper;
using Gateway.Filters;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.RealtimeInteraction.LocalDataModels;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// The filter sits on the class, so every action here, including the OPTIONS stub, runs behind
    /// CustomAuthorize.
    /// </summary>
    [CustomAuthorize]
    [RoutePrefix("api/Machine")]
    public class MachineController : ApiController
    {
        /// <summary>
        /// Used only by PostLocalData, to load the launchers already stored for the posting
        /// machine.
        /// </summary>
        private readonly ILauncherService _launcherService;
        private readonly IMachineService _machineService;
        /// <summary>
        /// Converts the stored launchers into LocalLauncherViewModel so they can share one list
        /// with the launchers the client sends.
        /// </summary>
        private readonly IMapper _mapper;

        public MachineController(IMachineService machineService, ILauncherService launcherService, IMapper mapper)
        {
            _machineService = machineService;
            _launcherService = launcherService;
            _mapper = mapper;
        }

        /// <summary>
        /// Under the Web API naming convention, the Options prefix binds this public method to
        /// OPTIONS requests, and it returns no content value.
        /// </summary>
        public string OptionsPlaylist() => null;

        [HttpGet]
        public async Task<IHttpActionResult> GetAllActive()
        {
            // The call takes no arguments, so the service decides which owner's machines count;
            // this action only returns what it gets.
            var machines = await _machineService.GetActiveMachinesByOwnerAsync();
            return Ok(machines);
        }

        [HttpPost]
        [Route("PostLocalData/{id}")]
        public async Task<IHttpActionResult> PostLocalData(string id, LocalData data)
        {
            // The lookup uses data.PhysicalAddress from the body, not the id route value; id is
            // only used later to target the notification.
            var localLaunchers = await _launcherService.GetLocalByMachineAsync(data.PhysicalAddress);
            var mappedLocalLaunchers = _mapper.Map<List<LocalLauncherViewModel>>(localLaunchers);
            // Stored launchers come first and client-sent ones are appended after them, with no
            // de-duplication. Two stored plus three sent gives a five-item list in that order.
            mappedLocalLaunchers.AddRange(data.LocalLaunchers);

            // The merged list is pushed through the machine service rather than returned, so the
            // HTTP response itself carries no data.
            await _machineService.NotifyWebLocalDataFetchedAsync(id, mappedLocalLaunchers);
            return Ok();
        }
        [HttpPost]
        [Route("ReportMachineError")]
        public async Task<IHttpActionResult> ReportMachineError(ErrorReport errReport)
        {
            // A non-empty MonitorHandler marks the error as belonging to one monitor on the
            // machine. Null or empty falls through to the machine-wide notification.
            if (!string.IsNullOrEmpty(errReport.MonitorHandler))
            {
                await _machineService.NotifyWebAboutMonitorErrorOnDesktopAsync(errReport.PhysicalAddress, errReport.MonitorHandler, errReport);
            }
            else
            {
                await _machineService.NotifyWebAboutMachineErrorOnDesktopAsync(errReport.PhysicalAddress, errReport);
            }
            return Ok();
        }

        [HttpPost]
        [Route("notify-user-with-info")]
        public async Task<IHttpActionResult> NotifyWebUserWithInfoAsync(Notification notification)
        {
            await _machineService.NotifyWebUserWithInfoAsync(notification);
            return Ok();
        }

        [HttpGet]
        [Route("GetSynchDataAsync/{physicalAddress}")]
        public async Task<IHttpActionResult> GetSynchDataAsync(string physicalAddress)
        {
            // Whitespace-only values are rejected too, and the throw happens before any service
            // call.
            if (string.IsNullOrWhiteSpace(physicalAddress))
            {
                throw new ArgumentException("PhysicalAddress not specified");
            }
            // The service result is returned as the response body as is.
            var machineSynchDataViewModel = await _machineService.GetSynchDataAsync(physicalAddress);
            return Ok(machineSynchDataViewModel);
        }

        [HttpPost]
        [Route("UpdateMachineTitle")]
        public async Task<IHttpActionResult> UpdateMachineTitle(MachineTitleReportViewModel model)
        {
            await _machineService.UpdateMachineTitleAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("AssignToCategory")]
        public async Task<IHttpActionResult> AssignToCategory(AssignDeviceToCategoryViewModel assignDeviceToCategoryModel)
        {
            await _machineService.AssignDevicesToCategoryAsync(assignDeviceToCategoryModel);

            return Ok();
        }

        [HttpGet]
        [Route("location-name/{physicalAddress}")]
        public async Task<IHttpActionResult> GetLocationNameByPhysicalAddressAsync(string physicalAddress)

        {
            // The physical address is not checked here, so empty or unknown values are left to the
            // service.
            var locationName = await _machineService.GetLocationNameByPhysicalAddressAsync(physicalAddress);
            return Ok(locationName);
        }

        [HttpPost]
        [Route("UpdateMachineShowPrimaryFlag")]
        public async Task<IHttpActionResult> UpdateMachineShowPrimaryFlag(MachineShowPrimaryFlagViewModel model)
        {
            await _machineService.UpdateMachineShowPrimaryFlagAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("SetUserLocation")]
        public async Task<IHttpActionResult> SetUserLocation(UpdateUserLocationViewModel model)
        {
            await _machineService.SetUserLocationAsync(model);
            return Ok();
        }

        [HttpGet]
        [Route("UserLocation/{userid}")]
        public async Task<IHttpActionResult> GetUserLocationAsync(string userid)
        {
            // Rejects null, empty or whitespace user ids before querying; the result is returned
            // as is.
            if (string.IsNullOrWhiteSpace(userid))
            {
                throw new ArgumentException("Userid not specified");
            }
            var machines = await _machineService.GetUserLocationAsync(userid);
            return Ok(machines);
        }

        [HttpGet]
        [Route("stop-all-playlists-on-machine/{physicalAddress}")]
        public async Task<IHttpActionResult> StopAllPlaylistsOnMachineAsync(string physicalAddress)
        {
            // The guard runs before the stop request, so an invalid address never reaches
            // StopAllPlaylists.
            if (string.IsNullOrWhiteSpace(physicalAddress))
            {
                throw new ArgumentException("PhysicalAddress not specified");
            }
            await _machineService.StopAllPlaylists(physicalAddress);
            return Ok();
        }

        [HttpPut]
        [Route("update-physical-address")]
        public async Task<IHttpActionResult> UpdatePhysicalAddress(string oldPhysicalAddress, string newPhysicalAddress)
        {
            // Both addresses are simple strings, so Web API binds them from the query string, not
            // the body.
            await _machineService.UpdatePhysicalAddressAsync(oldPhysicalAddress, newPhysicalAddress);
            return Ok();
        }        
        
        [HttpPut]
        [Route("update-ip-address")]
        public async Task<IHttpActionResult> UpdateIpAddress(string physicalAddress, string  ipAddress)
        {
            // Like the other PUT updates, the values come from the query string and the machine is
            // identified by its physical address.
            await _machineService.UpdateIpAddressAsync(physicalAddress, ipAddress);
            return Ok();
        }

        [HttpPut]
        [Route("update-agent-version")]
        public async Task<IHttpActionResult> UpdateAgentVersion(string physicalAddress, string agentVersion)
        {
            // The agent version string is stored through the service without any format check
            // here.
            await _machineService.UpdateAgentVersionAsync(physicalAddress, agentVersion);
            return Ok();
        }

        [HttpPost]
        [Route("show-image-in-snapshot")]
        public async Task<IHttpActionResult> ShowImageInSnapshot(List<string> groupNames, bool isToShowImage)
        {
            // The group names come from the JSON body and the flag from the query string, since
            // Web API binds only one complex parameter from the body.
            await _machineService.ShowImageInSnapshotAsync(groupNames, isToShowImage);
            return Ok();
        }

        [HttpGet]
        [Route("active-windows")]
        public async Task<IHttpActionResult> GetActiveWindows(string physicalAddress)
        {
            // Any result of the service call is discarded, and the action always answers with an
            // empty Ok.
            await _machineService.GetActiveWindowsAsync( physicalAddress );
            return Ok();
        }

        [HttpPost]
        [Route("notify-user-with-active-windows")]
        public IHttpActionResult NotifyUserWithWindows(MachineWindowsInfoViewModel machineWindowsInfo)
        {
            // A synchronous call with no await, so the action returns once SendActiveWindows
            // returns.
            _machineService.SendActiveWindows( machineWindowsInfo );
            return Ok();
        }
    }
}
