/*
 * Static client for the gateway server, which sends requests either with WebClient or with
 * HttpClient. WebClient is used for synchronous downloads: sync data, playlists, playlist files
 * and license files. HttpClient is used for async POSTs of machine, schedule, monitor, screen
 * image, cache policy, local data, title, error and log data. Most methods follow one pattern:
 * read a bearer token and throw UnauthorizedResponseException if it is absent, then build and send
 * the request. A 401 response becomes UnauthorizedResponseException and a 500 becomes
 * InternalServerErrorException. Transport WebExceptions, whether thrown directly or wrapped in an
 * HttpRequestException, go to WebLoggerError, which either throws a typed exception or only logs
 * and returns, leaving the download methods to fall back to null or a path. No state is shared
 * between calls apart from the logger, and each call creates its own client.
 */
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Exceptions;
using AldeLix.Services.Auth;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Services.UIworkers;
using AldeLix.Walls.Helpers;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.RealtimeInteraction.LocalDataModels;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using log4net;
using System.IO;

namespace AldeLix.Services.Singletones
{
    /// <summary>
    /// Every member is static, so callers never create an instance, and the logger is the only
    /// field shared by all calls.
    /// </summary>
    public class ServerInteractionProvider
    {
        /// <summary>
        /// log4net logger named after this class, found by reflection on the declaring type of the
        /// running method.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Recomputed by BaseGatewayUriBuilder on every read and never cached, so a request built
        /// after a settings change uses the new address. Several reads per call (URL, https test,
        /// BaseAddress) each run Build again.
        /// </summary>
        public static string ServerUrl { get { return BaseGatewayUriBuilder.Build(); } }

        /// <summary>
        /// Downloads every file a playlist item refers to into the playlist data folder, one after
        /// another on the caller's thread. The local name comes from the File entity, while the
        /// server lookup uses the separate FileId. If one download throws, the remaining files are
        /// not fetched. If WebLoggerError only logs (for example on a ConnectFailure), the loop
        /// goes on to the next link.
        /// </summary>
        public static void FetchFileFromServer(PlaylistItem item)
        {
            string downloadDirectory = DirectoryHelper.GetPlaylistDataFilesPath();
            // The folder must exist first, because WebClient.DownloadFile writes to the given path
            // and does not create missing directories.
            DirectoryHelper.EnsurePath(downloadDirectory);

            foreach (var link in item.PlaylistItemLinks)
            {
                // Links without a File entity are skipped, since there is no name to save under.
                if (link.File != null)
                {
                    FetchFileFromServer(downloadDirectory, link.File.FileName, link.FileId);
                }
            }

            // The RSS config file is fetched only when both RssConfigs and its File are present; a
            // null RssConfigs short-circuits through the ?. operator.
            if (item.RssConfigs?.File != null)
            {
                FetchFileFromServer(downloadDirectory, item.RssConfigs.File.FileName, item.RssConfigs.FileId);
            }
        }

        /// <summary>
        /// Synchs machine with server
        /// </summary>
        /// <returns>Machine synch data for this machine</returns>
        public static MachineSynchPackage SynchMachineWithServer()
        {
            // With no gateway configured, sync is skipped and null is returned before any
            // notification, token check or network call. Callers get the same null for "not
            // configured" as for an empty server response.
            if (string.IsNullOrEmpty(SettingsService.SettingsService.Instance.Config.GatewayIp))
            {
                return null;
            }

            // The text is "{GatewayIp}:{GatewayPort}". It is shown before the token check, so it
            // appears even when the call then stops for lack of a token.
            TrayIconService.Instance.ShowNotification("Connecting with server", string.Format("{0}:{1}", SettingsService.SettingsService.Instance.Config.GatewayIp, SettingsService.SettingsService.Instance.Config.GatewayPort));

            // A fresh TokenManager is asked for the token on each call. This throw sits outside
            // the try, so it reaches the caller without the generic error log below.
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // The local physical address is the last path segment and identifies this machine to
            // the server.
            string requestUrl = ServerUrl + "/api/Machine/GetSynchDataAsync/" + PhysicalAddressHelper.GetLocalPhysicalAddress();
            string stringResult = null;
            try
            {
                // ClientBuilder gets true when the URL contains "https" anywhere, as a plain
                // case-sensitive substring test.
                using (WebClient client = ClientBuilder.GetWebClient(ServerUrl.Contains("https")))
                {
                    client.Headers["User-Agent"] = "Mozilla/5.0 (Windows; U; MSIE 9.0; Windows NT 9.0; en-US)";
                    client.Headers["Authorization"] = "Bearer " + token;
                    // Forces UTF-8 when turning the response bytes into the string that is then
                    // parsed as JSON.
                    client.Encoding = Encoding.UTF8;
                    stringResult = client.DownloadString(new Uri(requestUrl));
                }
            }
            catch (WebException webEx)
            {
                // If WebLoggerError returns instead of throwing, stringResult stays null and the
                // method falls through to the empty-result branch, returning null.
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while synch with server. Exception details: " + ex);
                // Any non-web failure, such as a malformed URI, is logged here and then passed on
                // to the caller.
                throw ex;
            }

            // Besides null, the literal body "[]" counts as no data, so an empty JSON array gives
            // null instead of an attempt to parse an array into a single object.
            if (stringResult != null && stringResult != "[]")
            {
                // Newtonsoft maps the JSON onto MachineSynchPackage. A malformed body throws from
                // here, outside the try, so it is not logged by this method.
                return JsonConvert.DeserializeObject<MachineSynchPackage>(stringResult);
            }
            else
            {
                _logger.Error("SynchMachineWithServer - empty result from url: " + requestUrl);
                return null;
            }

        }

        /// <summary>
        /// Fetches one playlist by id using the same flow as the sync call: token check,
        /// synchronous GET, WebException routed to WebLoggerError, and null for a null or "[]"
        /// body. There is no gateway check or tray notification, and the response encoding is left
        /// at WebClient's default.
        /// </summary>
        public static Playlist GetPlaylistById(int id)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }
            // For example, id 42 gives "{ServerUrl}/api/Playlist/42".
            string requestUrl = $"{ServerUrl}/api/Playlist/{id}";
            string stringResult = null;
            try
            {
                using (WebClient client = ClientBuilder.GetWebClient(ServerUrl.Contains("https")))
                {
                    client.Headers["User-Agent"] = "Mozilla/5.0 (Windows; U; MSIE 9.0; Windows NT 9.0; en-US)";
                    client.Headers["Authorization"] = "Bearer " + token;
                    stringResult = client.DownloadString(new Uri(requestUrl));
                }
            }
            catch (WebException webEx)
            {
                // When WebLoggerError returns, stringResult stays null and the method returns null
                // below.
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while synch with server. Exception details: " + ex);
                throw ex;
            }

            if (stringResult != null && stringResult != "[]")
                return JsonConvert.DeserializeObject<Playlist>(stringResult);
            else
            {
                _logger.Error("SynchMachineWithServer - empty result from url: " + requestUrl);
                return null;
            }

        }

        /// <summary>
        /// Posts caller-supplied content to the GetMachineData endpoint keyed by contextid and
        /// checks only the status code; the response body is never read. The content becomes the
        /// request's Content, and disposing the request disposes it too, so callers cannot reuse it
        /// after this call.
        /// </summary>
        public static async Task GetMachineData(StringContent content, string contextid)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }
            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/api/Client/ClientService/GetMachineData/" + contextid),
                Method = HttpMethod.Post,
                Content = content
            };
            // The token goes on this request, not on client defaults, because the client is
            // created fresh inside the try.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                // One client per call, disposed as soon as the response arrives; the response
                // object is still read afterwards for its status.
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    // RequestUri is already absolute, so this BaseAddress does not change where
                    // the request goes.
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                    request.Dispose();
                }

                // Only 401 and 500 become exceptions. Any other failing status, such as 404 or
                // 503, is logged, and the method then completes normally.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when SendLocalDataAsync request");
                        // This throw happens inside the try, so the catch-all below logs it again
                        // and rethrows the same exception object.
                        throw new UnauthorizedResponseException("Unauthorized access while sending local data package");
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingLocalDataPackage);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                // Only an HttpRequestException wrapping a WebException is routed here. Other
                // HttpRequestExceptions fall to the general catch and are rethrown.
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending local data package. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Same flow as GetMachineData against the GetScheduleData endpoint, with contextId as the
        /// last path segment. Only the 401 message constant differs.
        /// </summary>
        public static async Task GetScheduleData(StringContent content, string contextId)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }
            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/api/Client/ClientService/GetScheduleData/" + contextId),
                Method = HttpMethod.Post,
                Content = content
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                    request.Dispose();
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when SendLocalDataAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingLocalDataPackage);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingLocalDataPackage);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending local data package. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Serializes the whole Machine to JSON and posts it to RegisterMonitors. The 401 and 500
        /// mappings reuse the notification-package message constants.
        /// </summary>
        public static async Task RegisterNewMonitorsAsync(Machine machine)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/api/Monitor/RegisterMonitors"),
                Method = HttpMethod.Post,
                Content = new StringContent(JsonConvert.SerializeObject(machine), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                    request.Dispose();
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when SendNotificationPackageAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingNotificationPackage);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingNotificationPackage);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending notification package. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Sends a ScreenFramesContainer as JSON to the image cache. The whole body is serialized
        /// in memory and measured before any request is built, so an oversized package fails
        /// without contacting the server.
        /// </summary>
        public static async Task SendNotificationPackageAsync(ScreenFramesContainer package)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var content = new StringContent(JsonConvert.SerializeObject(package), Encoding.UTF8, "application/json");
            // StringContent holds its bytes up front, so ContentLength is known here. For example,
            // a 3,000,000,000-byte body exceeds Int32.MaxValue (2,147,483,647) and is rejected.
            ValidateContentLength(content.Headers.ContentLength);
            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/ImageCache/Post"),
                Method = HttpMethod.Post,
                Content = content
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                    request.Dispose();
                }
                content.Dispose();
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when SendNotificationPackageAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingNotificationPackage);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingNotificationPackage);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending notification package. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Same steps as SendNotificationPackageAsync for a single ClientScreenImage posted to
        /// PostImage, with an identical size check and status mapping.
        /// </summary>
        public static async Task SendImageAsync(ClientScreenImage screenImage)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var content = new StringContent(JsonConvert.SerializeObject(screenImage), Encoding.UTF8, "application/json");
            ValidateContentLength(content.Headers.ContentLength);
            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/ImageCache/PostImage"),
                Method = HttpMethod.Post,
                Content = content
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                    request.Dispose();
                }
                content.Dispose();
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when SendNotificationPackageAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingNotificationPackage);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingNotificationPackage);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending notification package. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Posts no body: interval and the physical address travel in the query string. For
        /// example, interval 30 gives
        /// "...ChangeCachePolicy?interval=30&amp;physicalAddress=&lt;address&gt;". The response is
        /// awaited but its status is never inspected, so only transport failures and other
        /// exceptions reach the caller.
        /// </summary>
        public static async Task SendCachePolicyAsync(int interval)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/ImageCache/ChangeCachePolicy?interval=" + interval + "&physicalAddress=" + PhysicalAddressHelper.GetLocalPhysicalAddress()),
                Method = HttpMethod.Post
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    await client.SendAsync(request);
                    request.Dispose();
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending cache policy. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Rejects bodies longer than Int32.MaxValue bytes. A null length compares false under the
        /// lifted &gt; operator and passes. On overflow it first calls
        /// ScreenManager.DecreaseResolutionOfTheFullScreen, then logs and throws OverflowException.
        /// The check runs before the callers' try blocks, so their catch-all does not log it again.
        /// </summary>
        private static void ValidateContentLength(long? contentLength)
        {
            if (contentLength > Int32.MaxValue)
            {
                ScreenManager.DecreaseResolutionOfTheFullScreen();
                _logger.Error($"Request content has length {contentLength} which is larger than the maximum.");

                throw new OverflowException(ExceptionMessagesDesktopConstants.RequestContentLengthIsOverflowed);
            }
        }


        /// <summary>
        /// Posts LocalData as JSON under ctxId, following the GetMachineData flow. The 401 and 500
        /// responses use the local-data message constants.
        /// </summary>
        public static async Task SendLocalDataAsync(LocalData package, string ctxId)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/api/Machine/PostLocalData/" + ctxId),
                Method = HttpMethod.Post,
                Content = new StringContent(JsonConvert.SerializeObject(package), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                    request.Dispose();
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when SendLocalDataAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingLocalDataPackage);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingLocalDataPackage);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending local data package. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Reports a title for this machine. The body is built from the local physical address, the
        /// given title and snapshot, so the server can match the report to this machine. The status
        /// mapping matches the other POSTs but uses the machine-title message constants.
        /// </summary>
        public static async Task ReportMachineTitleAsync(string title, int snapshot)
        {
            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(ServerUrl + "/api/Machine/UpdateMachineTitle"),
                Method = HttpMethod.Post,
                Content = new StringContent(JsonConvert.SerializeObject(new MachineTitleReportViewModel(PhysicalAddressHelper.GetLocalPhysicalAddress(), title, snapshot)),
                                            Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            try
            {
                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when ReportMachineTitleAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingMachineTitleNotification);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingMachineTitleNotification);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending machine title notification. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Sends an ErrorReport about this machine. screen and exception are optional: with no
        /// screen, MonitorHandler and MonitorTitle are null. errorType defaults to Info.
        /// </summary>
        public static async Task ReportErrorAsync(string messageToShow, ScreenInfo screen = null, Exception exception = null, ErrorType errorType = ErrorType.Info)
        {
            // The report is built before the token check, so settings and the physical address are
            // read even when the call then stops for lack of a token.
            var errorReport = new ErrorReport
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                MachineTitle = SettingsService.SettingsService.Instance.Config.LocationName,
                MonitorHandler = screen?.ScreenID,
                MonitorTitle = screen?.Name,
                ErrorType = errorType,
                Message = messageToShow,
                Exception = exception
            };

            string token = new TokenManager().Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // Here the request is built inside the try, so a UriFormatException from a bad
            // ServerUrl is logged by the catch-all before being rethrown.
            try
            {
                var request = new HttpRequestMessage()
                {
                    RequestUri = new Uri(ServerUrl + "/api/Machine/ReportMachineError"),
                    Method = HttpMethod.Post,
                    Content = new StringContent(JsonConvert.SerializeObject(errorReport), Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                HttpResponseMessage response;
                using (var client = ClientBuilder.TlsHttpClient())
                {
                    client.BaseAddress = new Uri(ServerUrl);
                    response = await client.SendAsync(request);
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Request ended with error response: " + response?.ToString());

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error("Unauthorized response when ReportErrorAsync request");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingMachineTitleNotification);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                        throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingMachineTitleNotification);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending machine title notification. Exception details: " + ex?.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Turns a WebException into this client's own exceptions or a log entry, and always logs
        /// it first. A ProtocolError with 401 throws UnauthorizedResponseException, and one with
        /// 500 throws InternalServerErrorException. Name-resolution failures and timeouts throw
        /// ConnectionFailureException. A ConnectFailure is logged as a warning. Every other status,
        /// including other HTTP codes, returns silently, so callers carry on as if no data came
        /// back.
        /// </summary>
        public static void WebLoggerError(WebException webEx)
        {
            // network issue while interacting with gateway
            _logger.Error("Some web exception occured while fetching file from server. Exception details: ", webEx);

            if (webEx.Status == WebExceptionStatus.ProtocolError)
            {
                // For a ProtocolError, Response carries the server's HTTP reply, whose status code
                // decides the mapping below.
                var errorResponse = (HttpWebResponse)webEx.Response;
                if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.Error("Unauthorized when FetchFileFromServer request");
                    throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileFetchingFileFromServer, webEx);
                }

                // The server's status description is formatted into the message, and the original
                // WebException is kept as the inner exception.
                if (errorResponse.StatusCode == HttpStatusCode.InternalServerError)
                    throw new InternalServerErrorException(string.Format(ExceptionMessagesDesktopConstants.InternalServerErrorOccured, errorResponse.StatusDescription), webEx);

            }

            // Built before the status is checked, so one object serves both the throw and the
            // warning. webEx.Message is formatted into the connection-problem text.
            var connEx = new ConnectionFailureException(string.Format(ExceptionMessagesDesktopConstants.ProblemsWithConnectingToServer, webEx.Message), webEx);
            if (webEx.Status == WebExceptionStatus.NameResolutionFailure || webEx.Status == WebExceptionStatus.Timeout)
                throw connEx;

            if (webEx.Status == WebExceptionStatus.ConnectFailure)
            {
                // A refused connection is only warned about; control returns to the caller, which
                // then works with an empty result.
                _logger.Warn(connEx);
            }
        }


        /// <summary>
        /// Downloads an OS base license file into OSBaseFolderName and returns the relative path
        /// "{folder}/{fileName}". The path is returned even when WebLoggerError only logs a
        /// failure, so a returned path does not prove the file exists.
        /// </summary>
        public static string DownloadOSBaseLicenseFile(string fileName)
        {
            // download osbase file from server by {fileName}
            Directory.CreateDirectory(DesktopConstants.OSBaseFolderName);

            // fileName is placed into the query string as given, without URL escaping.
            string remoteFileURL = ServerUrl + $"/api/licenses/download-osbase-file?fileName={fileName}";
            string localFilePath = $"{DesktopConstants.OSBaseFolderName}/{fileName}";

            string token = new TokenManager().Token;

            try
            {
                // Runs inside the try, so an IOException for a name that escapes the folder is
                // logged by the catch-all and rethrown.
                EnsurePathWithinDirectory(DesktopConstants.OSBaseFolderName, localFilePath);
                WebClient client = ClientBuilder.GetWebClient(ServerUrl.Contains("https"));
                client.Headers.Add(GeneralConstants.AuthorizationHeaderName, GeneralConstants.BearerPrefix + token);
                client.DownloadFile(new Uri(remoteFileURL), localFilePath);
            }
            catch (WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while fetching file from remote server. Exception details: " + ex);
                throw ex;
            }

            return localFilePath;
        }

        /// <summary>
        /// Uploads a log file as multipart form data: one file part plus a machinePhysicalAddress
        /// form field. The method is async void, so callers cannot await it or see its outcome.
        /// Every exception, including a missing file, is caught and dropped, and the response is
        /// not examined.
        /// </summary>
        public static async void SendFileToserver(string filepath)
        {
            string token = new TokenManager().Token;
            string machinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress();
            try
            {
                using (var client = new HttpClient())
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        // Reads the whole file into memory before sending. Path.GetFileName strips
                        // the folders, so only the bare name goes into the ContentDisposition
                        // header.
                        var fileContent = new ByteArrayContent(File.ReadAllBytes(filepath));
                        fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                        {
                            FileName = Path.GetFileName(filepath)
                        };
                        // Uses a plain HttpClient rather than ClientBuilder and sets the token on
                        // the client's default headers, since this client serves one request.
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        content.Add(fileContent);
                        content.Add(new StringContent(machinePhysicalAddress), "machinePhysicalAddress");
                        // Posts to the full URL built from ServerUrl. The response is awaited but
                        // not read before the client and content are disposed.
                        var response = await client.PostAsync(ServerUrl + "/api/File/DownloadLogs", content);
                    }
                }

            }
            catch (Exception)
            {
                
            }
        }

        #region privates
        /// <summary>
        /// Downloads one file by id into directory under fileName. An existing file only triggers
        /// an error log; the download still runs and writes to that same path. The token comes from
        /// TokenManager.GetTokenOrThrowIfNull inside the try, so any failure there goes through the
        /// catch-all and is logged before being rethrown.
        /// </summary>
        private static void FetchFileFromServer(string directory, string fileName, string fileId)
        {
            string downloadedFile = Path.Combine(directory, fileName);
            string requestUrl = ServerUrl + $"/api/File/GetFile/{fileId}";

            if (File.Exists(downloadedFile))
                _logger.Error($"File with name \"{downloadedFile}\" already exists!");

            try
            {
                // fileName comes from the playlist item, so the combined target path is checked
                // against directory before anything is written.
                EnsurePathWithinDirectory(directory, downloadedFile);
                using (WebClient client = ClientBuilder.GetWebClient(ServerUrl.Contains("https")))
                {
                    client.Headers["User-Agent"] = GeneralConstants.UserAgentValue;
                    // Unlike the public methods, the token is fetched here at request time rather
                    // than checked before the try.
                    client.Headers["Authorization"] = "Bearer " + TokenManager.GetTokenOrThrowIfNull();
                    client.DownloadFile(new Uri(requestUrl), downloadedFile);
                }
            }
            catch (WebException webEx)
            {
                WebLoggerError(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while fetching file from remote server. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Throws IOException unless filePath, resolved against directory, lands strictly inside
        /// it; an empty directory stands for the current working directory. Path.Combine lets an
        /// absolute filePath replace basePath, so absolute paths are checked as they are. The
        /// prefix always ends in a separator, so a sibling folder such as "C:\app\data2" is not
        /// accepted as inside "C:\app\data", and the comparison ignores case.
        /// </summary>
        private static void EnsurePathWithinDirectory(string directory, string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, filePath));
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // With directory "C:\app\data", filePath "..\x.txt" resolves to "C:\app\x.txt", which
            // lacks the prefix "C:\app\data\" and throws. "a.txt" resolves to "C:\app\data\a.txt"
            // and passes.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"File path \"{filePath}\" points outside of directory \"{directory}\".");
        }

        #endregion
    }
}
