/*
 * Receives screen states and screen images pushed by machines, stores the decoded image bytes in
 * the shared image cache, and broadcasts each screen's state to the SignalR group for that machine
 * and screen. Each broadcast carries a URL that viewers then fetch through Get. Get serializes
 * reads per key with a keyed lock and admits unauthenticated callers only when the monitor cache
 * allows anonymous access for that key. The remaining posts pass cache-policy changes and
 * cache-change notices on to the monitor cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Optimization;
using Gateway.Filters;
using Gateway.Hubs;
using Gateway.Util;
using log4net;
using Zenlelin.Common.Domain.Models;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Services;
using Zenlelin.Services.Helpers;
using Zenlelin.Services.Interfaces;
using Microsoft.AspNet.SignalR;
using System.Web.Http;
using System.Net.Http;
using Zenlelin.Common;
using Zenlelin.Domain.Core.TempDataStorage;
using Microsoft.AspNet.SignalR.Hubs;

namespace Gateway.Controllers
{
    [CustomAuthorize]
    [RoutePrefix("ImageCache")]
    public class ImageCacheController : ApiController
    {
        private readonly IHubContext _gatewayHubContext;
        private readonly ILog _log;
        private readonly IMonitorCache _monitorCache;
        public ImageCacheController()
        {
            // Services come from the global Web API resolver and the hub context from SignalR's
            // global host, which lets Web API create the controller through this parameterless
            // constructor.
            var container = GlobalConfiguration.Configuration.DependencyResolver;
            _log = (ILog)container.GetService(typeof(ILog));
            _gatewayHubContext = GlobalHost.ConnectionManager.GetHubContext<GatewayHub>();
            _monitorCache = (IMonitorCache)container.GetService(typeof(IMonitorCache));
        }

        [HttpPost]
        [Route("Post")]      
        public IHttpActionResult Post(ScreenFramesContainer data)
        {
            try
            {
                // A payload without screens is accepted as a no-op before anything reaches the
                // monitor cache.
                if (data.Screens == null)
                {
                    return Ok();
                }

                // The monitor cache gets the whole batch before any image is decoded, so it holds
                // the new states even if an image later proves invalid.
                _monitorCache.SetAll(data.Screens, data.MachinePhysicalAddress);
                // Only the last decoding failure is kept; the loop continues so that every screen
                // is still broadcast.
                FormatException invalidImage = null;

                foreach (var screen in data.Screens)
                {
                    byte[] screenImage = null;
                    if (screen.Image != null)
                    {
                        try
                        {
                            screenImage = Convert.FromBase64String(screen.Image);
                        }
                        catch (FormatException ex)
                        {
                            // the screen's state still goes out, without an image; the caller hears of it below
                            _log.Error($"Post - the image of screen {screen.ScreenId} is not base64", ex);
                            invalidImage = ex;
                        }
                    }

                  
                    string imageUrl = null;
                    // With no image, or one that failed to decode, ImageUrl stays null and the
                    // broadcast carries only the state.
                    if (screenImage != null)
                    {
                        var cacheKey = ImageCacheService.Instance.SetImage(data.MachinePhysicalAddress, screen.ScreenId,
                            screen.ScreenIndex, screenImage);
                        // Appending the current tick count gives each update a distinct URL even
                        // when SetImage returns the same key, so a client does not reuse an
                        // earlier response.
                        imageUrl = $"/ImageCache/Get?key={cacheKey}&v={DateTime.Now.Ticks}";
                    }

                    var container = new ScreenFrame()
                    {
                        ImageUrl = imageUrl,
                        ScreenContentMode =  screen.ScreenContentMode,
                        ScreenContentStatus = screen.ScreenContentStatus,
                        IsPrimary = screen.IsPrimary,
                        IsSplashEnabled = screen.IsSplashEnabled,
                        IsSimplifiedSplashEnabled = screen.IsSimplifiedSplashEnabled,
                        MachinePhysicalAddress = data.MachinePhysicalAddress,
                        MachineName = data.MachineName,
                        PlaylistId = screen.PlaylistId,
                        PdfPlaylistId = screen.PdfPlaylistId,
                        PlaylistTitle = screen.PlaylistTitle,
                        ApplicationTitle =  screen.ApplicationTitle,
                        ApplicationId = screen.ApplicationId,
                        AppPercentProgress = screen.AppPercentProgress,
                        AppTimeLeft = screen.AppTimeLeft,
                        MonitorHandler = screen.ScreenId,
                        ScreenName = screen.ScreenName
                    };

                    // Only clients joined to this machine-and-screen group receive the frame;
                    // GetServerUpdate is a dynamic call, so its name must match the handler on the
                    // client.
                    string group = MonitorKey.CreateFormattedString(data.MachinePhysicalAddress, screen.ScreenId);
                    _gatewayHubContext.Clients.Group(group).GetServerUpdate(container);
                }

                // This check comes only after every screen has been broadcast, so a 400 carrying
                // the last decode error's message still means the rest of the batch was applied.
                if (invalidImage != null)
                {
                    return BadRequest(invalidImage.Message);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Post exception", ex);
                // Rethrown after logging so the Web API pipeline still turns it into an error
                // response.
                throw;
            }

            return Ok();
        }

        /// <summary>
        /// AllowAnonymous bypasses the controller-level CustomAuthorize, which is why the
        /// authentication check happens inside the method.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("Get")]
        public async Task<HttpResponseMessage> Get(string key)
        {
            // The lock for this key is taken before any check and released in finally on every
            // path, including the early Unauthorized return.
            await KeyedLock.AcquireLockAsync(key);

            try
            {
                if (!base.User.Identity.IsAuthenticated)
                {
                    // Anonymous access is decided per image key by the monitor cache.
                    var allowAnonymous = await _monitorCache.IsAnonymousAllowedAsync(key);
                    if (!allowAnonymous)
                    {
                        return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    }
                }

                var data = ImageCacheService.Instance.GetImage(key);

                var result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new ByteArrayContent(data);
                // The content is always labelled image/jpeg, whatever bytes the machine posted.
                result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
                return result;
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
                KeyedLock.ReleaseLock(key);
            }
        }
        
        /// <summary>
        /// Both arguments are simple types, so Web API binds them from the query string; they go to
        /// the monitor cache unchanged.
        /// </summary>
        [HttpPost]
        [Route("ChangeCachePolicy")]
        public IHttpActionResult ChangeCachePolicy(int interval, string physicalAddress)
        {
            try
            {
                _monitorCache.ChangeCachePolicy(interval, physicalAddress);
            }
            catch (Exception ex)
            {
                _log.Error("ChangeCachePolicy exception", ex);
                throw;
            }

            return Ok();
        }

        [HttpPost]
        [Route("ScreenCacheChanged")]
        public IHttpActionResult ScreenCacheChanged(string groupName)
        {
            try
            {
                // groupName is passed on without any check; the monitor cache decides what a
                // change to that group means.
                _monitorCache.OnCacheChanged(groupName);
            }
            catch (Exception ex)
            {
                _log.Error("ScreenCacheChanged exception", ex);
                throw;
            }

            return Ok();
        }

        [HttpPost]
        [Route("PostImage")]
        public IHttpActionResult PostImage(ClientScreenImage data)
        {
            try
            {
                // This is the single-image, full-screen variant of Post, and a null image is a
                // no-op here as well.
                if (data.Image == null)
                {
                    return Ok();
                }

                byte[] compressedImage = null;

                // Unlike Post, a non-base64 image is not caught here; the FormatException reaches
                // the outer catch, is logged and rethrown.
                compressedImage = Convert.FromBase64String(data.Image);

                // cache image
                var key = ImageCacheService.Instance.SetImage(data.MachinePhysicalAddress, data.ScreenId,
                    data.ScreenIndex, compressedImage);
                var imageUrl = $"/ImageCache/Get?key={key}&v={DateTime.Now.Ticks}";

                // Only the address, URL, screen id and name are set, with IsFullscreenMode true;
                // the playlist, application and status fields keep their defaults.
                var container = new ScreenFrame()
                {
                    MachinePhysicalAddress = data.MachinePhysicalAddress,
                    ImageUrl = imageUrl,
                    MonitorHandler = data.ScreenId,
                    IsFullscreenMode = true,
                    ScreenName =  data.ScreenName
                };

                string group = MonitorKey.CreateFormattedString(data.MachinePhysicalAddress, data.ScreenId);
                _gatewayHubContext.Clients.Group(group).GetServerUpdate(container);
            }
            catch (Exception ex)
            {
                _log.Error("PostImage exception", ex);
                throw;
            }

            return Ok();
        }

        private static readonly ImageCodecInfo _jpegEncoder = ImageCompressHelper.GetEncoder(ImageFormat.Jpeg);
    }



}
