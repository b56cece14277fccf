/*
 * Talks to the configured gateway over HTTP or HTTPS: it downloads the client installer, reports
 * download progress and messages to the web client, posts monitor data, and probes internet
 * access. A download attaches a completion handler and a progress handler to a WebClient, then a
 * one-second timer posts the latest progress figure, which lives in a static field shared by the
 * handlers. On completion, the final figure and a result notice are sent, a successful download
 * starts the client update, and the timer is stopped. Every gateway call carries a bearer token
 * taken from TokenManager.
 */
using log4net;
using Zenlelin.Common.Domain.BindingModels;
using Zenlelin.Common.Domain.Enums;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Domain.Core.Constants.Desktop;
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Walls.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace AldeLix.DraroLio.HttpManagement
{
    public static class HttpManager
    {
        private static Timer _timer;
        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Evaluated anew on every read, so each progress post asks the helper for the address
        /// again.
        /// </summary>
        private static string _localPhysicalAddress
        {
            get { return PhysicalAddressHelper.GetLocalPhysicalAddress(); }
        }
        /// <summary>
        /// Written by the progress handler and read by the timer and the completion handler; it
        /// keeps its last value across downloads, so a new download reports the previous figure
        /// until fresh progress arrives.
        /// </summary>
        private static int _currentPercentage = 0;

        public static async Task DownloadClientInstallerAsync(string source, ClientInstallerSources installerSource)
        {
            Uri uri = null;
            // For FromSecondAppStorage the source string is used as the address as given; any
            // other value besides FromRenmemexApp leaves uri null. A malformed source throws here,
            // before the try, so the caller gets the exception and no error notice is sent.
            if (installerSource == ClientInstallerSources.FromSecondAppStorage)
            {
                uri = new Uri(source);
            }
            else if (installerSource == ClientInstallerSources.FromRenmemexApp)
            {
                var schema = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";

                // The gateway host and port come from settings, and the scheme follows
                // UseHttpsConnection, the same rule every gateway call here uses.
                uri = new Uri(string.Format("{0}://{1}:{2}/api/Client/ClientService/Download-client"
                    , schema
                    , SettingsService.Instance.Config.GatewayIp
                    , SettingsService.Instance.Config.GatewayPort));
            }

            try
            {
                _logger.Info($"Start {uri} request, to get RenmeMex installation file stream.");

                // The WebClient setup and the blocking start notice run on a worker thread; an
                // exception there, including a failed start notice, reaches the catch below, which
                // stops any timer and reports the message as an error.
                await Task.Run(() =>
                {
                    using (WebClient _webClient = ClientBuilder.GetWebClient(SettingsService.Instance.Config.UseHttpsConnection))
                    {
                        _webClient.Headers["User-Agent"] = GeneralConstants.UserAgentValue;
                        _webClient.Headers["Authorization"] = "Bearer " + TokenManager.GetTokenOrThrowIfNull();
                        _webClient.DownloadFileCompleted += DownloadFileCompleted();
                        _webClient.DownloadProgressChanged += DownloadFileProgressChangedHandler();

                        SendNotificationToWebClient("Client starts download installer.", ApplicationNotificationTypes.Info).Wait();

                        // Created only after the start notice succeeds, so a failure there leaves
                        // StopTimer acting on an earlier timer or on none.
                        _timer = new Timer();
                        _timer.Elapsed += new ElapsedEventHandler(Timer_Tick);
                        _timer.Interval = 1000;
                        _timer.Start();

                        // Returns at once; the download runs in the background, and the completion
                        // handler ends the timer.
                        _webClient.DownloadFileAsync(uri, DesktopConstants.UpdateClientInstallerPath);
                    }
                });
            }
            catch (Exception ex)
            {
                StopTimer();

                _logger.Error(ex.Message, ex);
                // This notice is waited on inside the catch, so if it fails too, its exception
                // leaves this method.
                SendNotificationToWebClient(ex.Message, ApplicationNotificationTypes.Error).Wait();
            }
        }

        public static AsyncCompletedEventHandler DownloadFileCompleted()
        {
            return new AsyncCompletedEventHandler((sender, e) =>
            {
                // A failed notification (already logged) leaves the handler here: the timer is
                // stopped all the same.
                try
                {
                    if (e.Error == null)
                    {
                        // Posting the stored figure first gives the web client the last progress
                        // value before the success notice, since ticks come only once a second.
                        SendNotificationWebClientWithUpdatePercentage(_currentPercentage).Wait();
                        SendNotificationToWebClient("Client successfully downloaded installer.", ApplicationNotificationTypes.Success).Wait();
                        // Starts the update only after both notices were posted; a failed notice
                        // skips it through the catch below.
                        ClientService.UpdateClient();
                    }
                    else
                    {
                        SendNotificationToWebClient(e.Error.Message, ApplicationNotificationTypes.Error).Wait();
                    }
                }
                catch (Exception)
                {
                }

                StopTimer();
            });
        }

        public static DownloadProgressChangedEventHandler DownloadFileProgressChangedHandler()
        {
            return new DownloadProgressChangedEventHandler((sender, e) =>
            {
                _currentPercentage = e.ProgressPercentage;
            });
        }

        public static async Task SendNotificationToWebClient(string message, ApplicationNotificationTypes type)
        {
            var schema = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";
            // The message is percent-escaped and null becomes empty, so "a b&c" goes out as
            // a%20b%26c; the type is sent as its integer value.
            var uri = new Uri(string.Format("{0}://{1}:{2}/api/Application/notify-user-with-message?message={3}&type={4}"
                , schema
                , SettingsService.Instance.Config.GatewayIp
                , SettingsService.Instance.Config.GatewayPort
                , Uri.EscapeDataString(message ?? string.Empty)
                , (int)type));

            var _httpClient = ClientBuilder.TlsHttpClient();

            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            var parameters = new Dictionary<string, string>();
            var encodedContent = new FormUrlEncodedContent(parameters);

            try
            {
                using (var content = new FormUrlEncodedContent(parameters))
                {
                    request.Content = content;

                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());

                    var response = await _httpClient.PostAsync(uri, encodedContent).ConfigureAwait(false);

                    // A non-success status throws here and, like any failure, is logged and
                    // rethrown to the caller.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                throw ex;
            }
        }

        public static async Task SendRequestToWebClient<TRequest>(string requestUri, TRequest model)
        {
            // requestUri must be absolute, and the token call sits outside the try, so failures in
            // either reach the caller; only send failures are logged and reported as an error
            // notice.
            string jsonPayload = JsonConvert.SerializeObject(model);
            using (var _httpClient = new HttpClient())
            {
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(requestUri),
                    Method = HttpMethod.Post,
                    Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
                };

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());

                try
                {
                    await _httpClient.SendAsync(request);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    SendNotificationToWebClient(ex.Message, ApplicationNotificationTypes.Error);
                }
            }
        }

        private static async void Timer_Tick(object sender, EventArgs e)
        {
            // No post is made until progress is first reported; after that, the current figure,
            // say 37, is sent every second and repeats until it changes.
            if (_currentPercentage > 0)
            {
                // A failed post (already logged) must not leave this async void handler: it would
                // end the process.
                try
                {
                    await SendNotificationWebClientWithUpdatePercentage(_currentPercentage);
                }
                catch (Exception)
                {
                }
            }
        }

        public static async Task SendNotificationWebClientWithUpdatePercentage(int percentage)
        {
            var schema = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";
            // Sends the local physical address as macAddress alongside the percentage, both as
            // query values, with an empty form body.
            var uri = new Uri(string.Format("{0}://{1}:{2}/api/Client/ClientService/notify-web-client-with-update-percentage?macAddress={3}&percentage={4}"
                , schema
                , SettingsService.Instance.Config.GatewayIp
                , SettingsService.Instance.Config.GatewayPort
                , _localPhysicalAddress
                , percentage));

            var _httpClient = ClientBuilder.TlsHttpClient();

            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            var parameters = new Dictionary<string, string>();
            var encodedContent = new FormUrlEncodedContent(parameters);

            try
            {
                using (var content = new FormUrlEncodedContent(parameters))
                {
                    request.Content = content;

                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());

                    var response = await _httpClient.PostAsync(uri, encodedContent).ConfigureAwait(false);

                    // Failures are logged and rethrown; Timer_Tick and the completion handler
                    // catch them, so only direct callers see them.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                throw ex;
            }
        }

        public static bool CheckForInternetConnection()
        {
            try
            {
                // Opening a read stream to a fixed public site counts as connected; the stream is
                // closed at once, and any exception gives false.
                using (var client = new WebClient())
                using (client.OpenRead("http://www.google.com"))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task AddActualMonitorsRequest(IEnumerable<AddActualMonitorsInput> input)
        {
            var schema = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";

            Uri uri = new Uri(string.Format("{0}://{1}:{2}/api/Monitor/add-actual-monitors"
                , schema
                , SettingsService.Instance.Config.GatewayIp
                , SettingsService.Instance.Config.GatewayPort));

            using (var httpClient = ClientBuilder.TlsHttpClient())
            {
                var jsonData = JsonConvert.SerializeObject(input);
                var data = new StringContent(jsonData, Encoding.UTF8, "application/json");

                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());

                // A non-success status does not throw here; only transport, token or serialization
                // failures reach the caller.
                var response = await httpClient.PostAsync(uri, data);
                var result = response.Content.ReadAsStringAsync().Result;
            }
        }

        private static void StopTimer()
        {
            // The null check covers a failure before any download created a timer; the timer is
            // stopped but kept.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Enabled = false;
            }
        }
    }
}
