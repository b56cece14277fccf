/*
 * Exposes the device-management HTTP endpoints under api/ADB, each a thin pass-through to the
 * injected IAdbService held in _adbService. Most actions bind their query or body values, make one
 * service call and answer 200 with no body. Only the two upload actions and RegisterDeviceKey look
 * at a service result, and they turn false into 400. The two download actions instead return the
 * service's stream as an octet-stream response, and the two configuration actions that take device
 * keys first convert the text keys to Guid values. The class-level CustomAuthorize applies to
 * every route here.
 */
using Gateway.Filters;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.AdbViewModels;
using Zenlelin.Services.Constants;
using Zenlelin.Services.Interfaces;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Zenlelin.Domain.Core.Enumerations;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// ADB controller
    /// </summary>
    [CustomAuthorize]
    [RoutePrefix("api/ADB")]
    public class ADBController : ApiController
    {
        /// <summary>
        /// Set once by the constructor and shared by every action; the controller keeps no other
        /// state, so each request depends only on its arguments and this service.
        /// </summary>
        private readonly IAdbService _adbService;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="adbService">The ADB service.</param>
        public ADBController(IAdbService adbService)
        {
            _adbService = adbService;
        }

        /// <summary>
        /// Even though this is a query-style action, the service call's outcome is not put in the
        /// reply: the caller gets 200 with no body, or an error status if the call throws.
        /// </summary>
        [HttpGet]
        [Route("ConnectedDevices")]
        public IHttpActionResult ConnectedDevices(string physicalAddress)
        {
            _adbService.GetConnectedDevices(physicalAddress);
            return Ok();
        }

        [HttpGet]
        [Route("ConnectedDevicesToServer")]
        public IHttpActionResult ConnectedDevicesToServer()
        {
            _adbService.GetConnectedDevicesToServer();
            return Ok();
        }

        [HttpGet]
        [Route("EnableWirelessAccess")]
        public IHttpActionResult EnableWirelessAccess(string physicalAddress, string device)
        {
            _adbService.EnableWirelessAccess(physicalAddress, device);
            return Ok();
        }

        /// <summary>
        /// The call is synchronous and finishes before Ok is returned; the parameter is spelled
        /// ipadress, so the query key has to use that same spelling.
        /// </summary>
        [HttpGet]
        [Route("ConnectDevice")]
        public IHttpActionResult ConnectDevice(string physicalAddress, string ipadress)
        {
            _adbService.ConnectDevice(physicalAddress, ipadress);
            return Ok();
        }

        /// <summary>
        /// Unlike the synchronous ConnectDevice, this awaits the service task, so Ok is sent only
        /// after the server-side call completes, and a fault in it fails the request.
        /// </summary>
        [HttpGet]
        [Route("ConnectDeviceByServer")]
        public async Task<IHttpActionResult> ConnectDeviceByServerAsync(string ipadress)
        {
            await _adbService.ConnectDeviceByServerAsync(ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("DisconnectDevice")]
        public IHttpActionResult DisconnectDevice(string physicalAddress, string ipadress)
        {
            _adbService.DisconnectDevice(physicalAddress, ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("DisconnectDeviceByServer")]
        public async Task<IHttpActionResult> DisconnectDeviceAsync(string ipadress)
        {
            await _adbService.DisconnectDeviceByServerAsync(ipadress);
            return Ok();
        }

        /// <summary>
        /// deviceKey is passed on as a string here, unlike the configuration actions below that
        /// parse keys into Guid.
        /// </summary>
        [HttpGet]
        [Route("ReconnectDevice")]
        public IHttpActionResult ReconnectDevice(string physicalAddress, string ipadress, string deviceKey)
        {
            _adbService.ReconnectDevice(physicalAddress, ipadress, deviceKey);
            return Ok();
        }

        [HttpGet]
        [Route("RebootDevice")]
        public IHttpActionResult RebootDevice(string physicalAddress, string ipadress)
        {
            _adbService.RebootDevice(physicalAddress, ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("RebootDeviceByServer")]
        public async Task<IHttpActionResult> RebootDeviceByServer(string ipAddress)
        {
            await _adbService.RebootDeviceByServerAsync(ipAddress);
            return Ok();
        }

        /// <summary>
        /// Registered for POST, but ipAddress is still bound from the query string, because Web API
        /// reads simple parameters from the URI by default.
        /// </summary>
        [HttpPost]
        [Route("ShutDownDeviceByServer")]
        public async Task<IHttpActionResult> ShutDownDeviceByServer(string ipAddress)
        {
            await _adbService.ShutDownDeviceByServerAsync(ipAddress);
            return Ok();
        }

        [HttpGet]
        [Route("StopSpacedesk")]
        public IHttpActionResult StopSpacedesk(string physicalAddress, string ipadress)
        {
            _adbService.StopSpacedesk(physicalAddress, ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("StartSpacedesk")]
        public IHttpActionResult StartSpacedesk(string physicalAddress, string ipadress)
        {
            _adbService.StartSpacedesk(physicalAddress, ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("RestartSpacedesk")]
        public IHttpActionResult RestartSpacedesk(string physicalAddress, string ipadress)
        {
            _adbService.RestartSpacedesk(physicalAddress, ipadress);
            return Ok();
        }

        /// <summary>
        /// Awaited, so the 200 is sent only after the service task completes.
        /// </summary>
        [HttpGet]
        [Route("RestartAgentApplication")]
        public async Task<IHttpActionResult> RestartAgentApplication(string physicalAddress)
        {
            await _adbService.RestartAgentApplicationAsync(physicalAddress);
            return Ok();
        }

        /// <summary>
        /// physicalAddress and isDefault come from the query, while the List&lt;string&gt; of IP
        /// addresses, a complex type, is read from the request body; when isDefault is absent it is
        /// true.
        /// </summary>
        [HttpPost]
        [Route("UpdateSpacedesk")]
        public IHttpActionResult UpdateSpacedesk(string physicalAddress, System.Collections.Generic.List<string> ipAddresses, bool isDefault = true)
        {
            _adbService.UpdateSpacedesk(physicalAddress, ipAddresses, isDefault);
            return Ok();
        }

        /// <summary>
        /// The view models are read from the body and handed to the service as a single sequence.
        /// </summary>
        [HttpPost]
        [Route("UpdateAndroidAgent")]
        public async Task<IHttpActionResult> UpdateAndroidAgent(System.Collections.Generic.IEnumerable<PhysicalAddressIpAddressViewModel> model)
        {
            await _adbService.UpdateAndroidAgentAsync(model);

            return Ok();
        }

        /// <summary>
        /// No request data is bound here: the service receives only the file-name constant, and a
        /// false return is the only case that yields 400 instead of 200.
        /// </summary>
        [HttpPost]
        [Route("UploadSpacedeskFile")]
        public IHttpActionResult UploadSpacedeskFile()
        {
            if (!_adbService.UploadFile(StringConstants.SpacedeskApkFileName))
            {
                return BadRequest();
            }
            return Ok();
        }

        [HttpPost]
        [Route("UploadAgentFile")]
        public IHttpActionResult UploadAgentFile()
        {
            if (!_adbService.UploadFile(StringConstants.AgentApkFileName))
                return BadRequest();

            return Ok();
        }

        [HttpGet]
        [Route("UpdateSpacedeskConfiguration")]
        public IHttpActionResult UpdateSpacedeskConfiguration(string physicalAddress, string ipadress, string configFile)
        {
            _adbService.UpdateSpacedeskConfiguration(physicalAddress, ipadress, configFile);
            return Ok();
        }

        [HttpGet]
        [Route("UpdateDefaultSpacedeskConfiguration")]
        public IHttpActionResult UpdateDefaultSpacedeskConfiguration(string physicalAddress, string ipAddress, string serverIp, string deviceKey, string encodingType)
        {
            // A deviceKey that is null or not a valid GUID makes Guid.Parse throw; the empty catch
            // swallows that, and Guid.Empty is passed on instead. For example, "abc" becomes
            // Guid.Empty, while a well-formed GUID string passes through unchanged.
            Guid guidDeviceKey = Guid.Empty;
            try { guidDeviceKey = Guid.Parse(deviceKey); } catch { }

            _adbService.UpdateDefaultSpacedeskConfiguration(physicalAddress, ipAddress, serverIp, guidDeviceKey, encodingType);
            return Ok();
        }

        /// <summary>
        /// DeviceKeysAndIP is read from the body; its IP list is forwarded as is, while its keys
        /// are converted first.
        /// </summary>
        [HttpPost]
        [Route("UpdateMultipleSpacedeskConfiguration")]
        public IHttpActionResult UpdateMultipleSpacedeskConfiguration(string physicalAddress, string serverIp, DeviceKeysAndIP deviceKeysAndIP, string encodingType)
        {
            var guidList = new System.Collections.Generic.List<Guid>();

            // Each key yields exactly one list entry, in input order, and unparseable keys are
            // kept as Guid.Empty rather than dropped, so guidList has the same count as
            // DeviceKeys. For example, [valid1, "x", valid2] becomes [g1, Guid.Empty, g2].
            foreach (var str in deviceKeysAndIP.DeviceKeys)
            {
                Guid guidDeviceKey = Guid.Empty;
                try { guidDeviceKey = Guid.Parse(str); } catch { }

                guidList.Add(guidDeviceKey);
            }

            _adbService.UpdateMultipleSpacedeskConfiguration(physicalAddress, deviceKeysAndIP.DeviceIPs, serverIp, guidList, encodingType);
            return Ok();
        }

        /// <summary>
        /// As with the other query-style actions, nothing the service produces reaches the response
        /// body.
        /// </summary>
        [HttpGet]
        [Route("GetSpacedeskConfiguration")]
        public IHttpActionResult GetSpacedeskConfiguration(string physicalAddress, string ipadress)
        {
            _adbService.GetSpacedeskConfiguration(physicalAddress, ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("GetLocalIpAddress")]
        public IHttpActionResult GetLocalIpAddress(string physicalAddress)
        {
            _adbService.GetLocalIpAddress(physicalAddress);
            return Ok();
        }

        [HttpGet]
        [Route("GetSpacedeskStatus")]
        public IHttpActionResult GetSpacedeskStatus(string physicalAddress, string ipadress)
        {
            _adbService.GetSpacedeskStatus(physicalAddress, ipadress);
            return Ok();
        }

        [HttpGet]
        [Route("download-spacedesk-file")]
        public async Task<HttpResponseMessage> GetSpacedeskFileAsync(bool isLatestVersion = false)
        {
            // The response is created first, and the stream is attached to it only after the
            // service returns one; isLatestVersion comes from the query and defaults to false.
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            // Task.Run moves the synchronous service call onto a thread-pool thread so that the
            // request can be awaited.
            var stream = await Task.Run(() =>
            {
                return _adbService.DownloadSpacedeskFile(isLatestVersion);
            });

            // A null stream is not turned into a 404 here; the FileNotFoundException leaves the
            // action, and the response built above is never returned.
            if (stream == null)
                throw new FileNotFoundException("Spacedesk file not found");

            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");

            return response;
        }

        [HttpGet]
        [Route("download-android-agent-file")]
        public async Task<HttpResponseMessage> GetAndroidAgentFileAsync()
        {
            // Same flow as GetSpacedeskFileAsync, but with no version choice.
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var stream = await Task.Run(() =>
            {
                return _adbService.DownloadAndroidAgentFile();
            });

            if (stream == null)
                throw new FileNotFoundException("Spacedesk file not found");

            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");

            return response;
        }

        [HttpPost]
        [Route("UpdateSpacedeskConfigurationForAllDevices")]
        public IHttpActionResult UpdateSpacedeskConfigurationForAllDevices(UpdateConfigurationForAllDevicesViewModel config)
        {
            // Every argument is taken from a property of the body model.
            _adbService.UpdateSpacedeskConfigurationForAllDevices(config.PhysicalAddress, config.ServerIp, config.Devices);

            return Ok();
        }

        /// <summary>
        /// The address list is a complex type, so it is read from the request body.
        /// </summary>
        [HttpPost]
        [Route("GetAllConnectedDevices")]
        public IHttpActionResult GetAllConnectedDevices(System.Collections.Generic.List<string> physicalAddresses)
        {
            _adbService.GetAllConnectedDevices(physicalAddresses);
            return Ok();
        }

        [HttpPost]
        [Route("CheckDeviceAvailable")]
        public IHttpActionResult CheckDeviceAvailable(string physicalAddress, string ipadress)
        {
            _adbService.CheckDeviceAvailable(physicalAddress, ipadress);
            return Ok();
        }

        [HttpPost]
        [Route("RemoveDeviceFromList")]
        public IHttpActionResult RemoveDeviceFromList(RemoveDeviceFromListViewModel model)
        {
            // Both the IP and the address list come from the single body model.
            _adbService.RemoveDeviceFromList(model.IpAddress, model.PhysicalAddresses);
            return Ok();
        }

        [HttpPost]
        [Route("RegisterDeviceKey")]
        public IHttpActionResult RegisterDeviceKey(string deviceKey, string ipadress)
        {
            // Both values are bound from the query even though this is a POST; a false service
            // result gives 400.
            if (!_adbService.RegisterDeviceKey(deviceKey, ipadress))
            {
                return BadRequest();
            }
            return Ok();
        }

        [HttpPost]
        [Route("RemoveDeviceKeysDuplicates")]
        public IHttpActionResult RemoveDeviceKeysDuplicates(string physicalAddress, System.Collections.Generic.List<string> deviceKeys)
        {
            _adbService.RemoveDeviceKeysDuplicates(physicalAddress, deviceKeys);
            return Ok();
        }

        /// <summary>
        /// [FromBody] makes the notification come from the request body, and the service receives
        /// it unchanged.
        /// </summary>
        [HttpPost]
        [Route("notify-user-adb")]
        public IHttpActionResult NotifyUserAdb([FromBody]AdbNotification notification)
        {
            _adbService.NotifyUser(notification);
            return Ok();
        }

        /// <summary>
        /// deviceState is bound from the query as a DeviceState value, accepted by name or number.
        /// </summary>
        [HttpPost]
        [Route("SwitchDeviceStateByServer")]
        public async Task<IHttpActionResult> SwitchDeviceStateByServerAsync(string ipAddress, DeviceState deviceState)
        {
            await _adbService.SwitchDeviceStateByServerAsync(ipAddress, deviceState);
            return Ok();
        }
    }
}
