/*
 * Exposes machine-management endpoints under api/Client/ClientService for callers who pass the
 * class-level Authorize, each handing its bound input to the injected IClientService. Bulk
 * commands such as restart, shut-down, clean-screens, disconnect and delete-inactive take a list
 * of machine addresses from the body, await the service and answer 200 with no body. The
 * GetMachineData and GetScheduleData routes post data tagged with a contextId taken from the URL
 * path. Installers are returned as octet-stream responses built from service streams, and
 * download-logs is the only action that checks its own input before calling the service.
 */
using Zenlelin.Domain.Core.Common.Attributes;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using Zenlelin.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ClientControllers
{

    /// <summary>
    /// Client Service Controller.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/Client/ClientService")]
    public class ClientServiceController : ApiController
    {
        /// <summary>
        /// Set once by the constructor and shared by every action; the controller holds no other
        /// state.
        /// </summary>
        private readonly IClientService _clientService;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="clientService">The client service.</param>
        public ClientServiceController(IClientService clientService)
        {
            _clientService = clientService;
        }

        /// <summary>
        /// machineAddresses is a complex type, so Web API reads it from the request body; it is
        /// also marked with MachineAddressList.
        /// </summary>
        [HttpPost]
        [Route("restart")]
        public async Task<IHttpActionResult> RestartAsync([MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.RestartAsync(machineAddresses);
            return Ok();
        }

        [HttpPost]
        [Route("shut-down")]
        public async Task<IHttpActionResult> ShutDownAsync([MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.ShutDownAsync(machineAddresses);
            return Ok();
        }

        [HttpPost]
        [Route("schedule-clients")]
        public async Task<IHttpActionResult> ScheduleClientAsync([FromBody]MachineScheduleViewModel model)
        {
            await _clientService.SetScheduleDataAsync(model);
            return Ok();
        }

        [HttpGet]
        [Route("GetData")]
        public async Task<IHttpActionResult> GetDataAsync()
        {
            // One of only two actions here, along with server-version, whose JSON body carries a
            // service result.
            var data = await _clientService.GetAllMachineDataAsync();

            return Ok(data);
        }

        /// <summary>
        /// contextId comes from the {contextId} path segment and data comes from the body; for
        /// example, a POST to GetMachineData/abc passes "abc". The reply itself has no body.
        /// </summary>
        [HttpPost]
        [Route("GetMachineData/{contextId}")]
        public async Task<IHttpActionResult> GetMachineDataAsync([FromBody]MachineData data, string contextId)
        {
            await _clientService.GetDesktopDataAsync(data, contextId);
            return Ok();
        }

        [HttpPost]
        [Route("GetScheduleData/{contextId}")]
        public async Task<IHttpActionResult> GetScheduleDataAsync([FromBody]ScheduleData data, string contextId)
        {
            await _clientService.GetScheduleDataAsync(data, contextId);
            return Ok();
        }

        [HttpPost]
        [Route("clean-screens")]
        public async Task<IHttpActionResult> CleanScreensByPhysicalAddressesAsync([MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.CleanByPhysicalAddressesAsync(machineAddresses);
            return Ok();
        }

        [HttpPost]
        [Route("disconnect")]
        public async Task<IHttpActionResult> DisconnectClientsAsync([MachineAddressList] IList<string> machineAddresses)
        {
            // Passes a fixed true second argument to DisconnectAsync.
            await _clientService.DisconnectAsync(machineAddresses, true);
            return Ok();
        }

        [HttpPost]
        [Route("update-clients")]
        public async Task<IHttpActionResult> UpdateClientAsync([MachineAddressList] IList<string> machineAddresses, string source)
        {
            // source is bound from the query, and the address list from the body.
            await _clientService.UpdateClientsAsync(machineAddresses, source);
            return Ok();
        }

        [HttpGet]
        [Route("Download-client")]
        public async Task<HttpResponseMessage> GetClientInstallerAsync()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            // Task.Run moves the synchronous DownloadClient call onto a thread-pool thread; a
            // non-null stream becomes an application/octet-stream body.
            var stream = await Task.Run(() =>
            {
                return _clientService.DownloadClient();
            });

            // A null stream ends the request with FileNotFoundException rather than a built
            // response.
            if (stream == null)
                throw new FileNotFoundException(
                    ExceptionMessagesWebConstants.ClientInstallationNotFound);

            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");

            return response;
        }

        [HttpGet]
        [Route("Download-android-client")]
        public async Task<HttpResponseMessage> GetAndroidInstallerAsync(string apkFileName)
        {
            // apkFileName comes from the query and is handed to the service unchanged; otherwise
            // the flow matches GetClientInstallerAsync.
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var stream = await Task.Run(() =>
            {
                return _clientService.DownloadAndroidClient(apkFileName);
            });

            if (stream == null)
                throw new FileNotFoundException(
                    ExceptionMessagesWebConstants.ClientInstallationNotFound);

            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");

            return response;
        }

        [HttpPost]
        [Route("Upload-client")]
        public async Task<IHttpActionResult> UploadClientInstallerAsync()
        {
            // No file parameter is bound here; the controller only awaits the service's upload
            // call.
            await _clientService.UploadClientInstallerFile();
            return Ok();
        }

        [HttpPost]
        [Route("notify-web-client-with-update-percentage")]
        public async Task<IHttpActionResult> NotifyWebClientWithUpdatePercentageAsync([Required]string macAddress, [Required]int percentage)
        {
            // Both values are bound from the query string and are marked Required.
            await _clientService.NotifyWebClientWithUpdatePercentage(macAddress, percentage);
            return Ok();
        }

        [HttpGet]
        [Route("server-version")]
        public async Task<IHttpActionResult> GetServerVersionAsync()
        {
            // GetServerVersion is synchronous, so it is run through Task.Run, and its result
            // becomes the 200 body.
            var result = await Task.Run(() =>
            {
                return _clientService.GetServerVersion();
            });

            return Ok(result);
        }

        [HttpPost]
        [Route("delete-inactive")]
        public async Task<IHttpActionResult> DeleteInactiveClientsAsync([MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.DeleteInactiveMachinesAsync(machineAddresses);
            return Ok();
        }

        [HttpPost]
        [Route("notify-web-client")]
        public async Task<IHttpActionResult> NotifyWebClient(string message)
        {
            // message is bound from the query even though this is a POST.
            await _clientService.NotifyWebClient(message);
            return Ok();
        }

        [HttpPost]
        [Route("rename-location")]
        public async Task<IHttpActionResult> RenameLocationAsync(string machineAddress, string newLocationName)
        {
            await _clientService.RenameLocationAsync(machineAddress, newLocationName);
            return Ok();
        }

        [HttpPost]
        [Route("edit-location")]
        public async Task<IHttpActionResult> EditLocationAsync(EditLocationViewModel editLocationModel)
        {
            // The edit model is read from the request body.
            await _clientService.EditLocationAsync(editLocationModel);
            return Ok();
        }

        [HttpPost]
        [Route("connect-device")]
        public IHttpActionResult ConnectDevice(ConnectDeviceViewModel deviceViewModel)
        {
            // Not awaited: ConnectDevice runs synchronously, and Ok is returned after it.
            _clientService.ConnectDevice(deviceViewModel);
            return Ok();
        }

        [HttpPost]
        [Route("rotate-screen")]
        public async Task<IHttpActionResult> RotateScreenAsync(string machineAddress, ScreenRotationMode screenRotationMode)
        {
            // screenRotationMode is an enum bound from the query, accepted by name or number.
            await _clientService.RotateScreenAsync(machineAddress, screenRotationMode);
            return Ok();
        }

        [HttpPost]
        [Route("set-ip-address")]
        public async Task<IHttpActionResult> SetIpAddressAsync(string machineAddress, string ipAddress)
        {
            await _clientService.SetIpAddressAsync(machineAddress, ipAddress);
            return Ok();
        }

        [HttpPost]
        [Route("change-android-mode")]
        public async Task<IHttpActionResult> ChangeAndroidModeAsync([MachineAddressList]IList<string> machineAddresses, AndroidMode androidMode)
        {
            // The addresses come from the body and androidMode comes from the query.
            await _clientService.ChangeAndroidModeAsync(machineAddresses, androidMode);
            return Ok();
        }

        [HttpPost]
        [Route("notify-web-client-with-connected-device")]
        public async Task<IHttpActionResult> NotifyWebClientWithConnectedDeviceAsync([Required]string machineAddress)
        {
            await _clientService.NotifyWebClientWithConnectedDeviceAsync(machineAddress);
            return Ok();
        }

        [HttpPost]
        [Route("download-logs")]
        public IHttpActionResult DownloadLogs(List<string> physicalAddresses)
        {
            // Only a non-null list with at least one entry reaches the service; for example, an
            // empty JSON array [] yields 400 with a message naming the parameter, and the service
            // is not called.
            if (physicalAddresses != null && physicalAddresses.Count > 0)
            {
                _clientService.DownloadLogsFromAllMachines(physicalAddresses);
                return Ok();
            }

            return BadRequest($"{nameof(physicalAddresses)} was either null or did not contain data!");
        }
    }
}
