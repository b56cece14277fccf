/*
 * Sends the client's replies to the Gateway over HTTP and downloads the spacedesk package from it.
 * Each call builds a new HttpClient with the Gateway base address and a bearer token, issues one
 * GET or one JSON POST, and disposes the client. PostAsync and SendAsync never look at the
 * response status, so only exceptions raised while building the client or sending the request
 * reach the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.Services.Auth;
using Newtonsoft.Json;
using Zenlelin.Common.Domain.Models.WallsModels;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The Gateway's walls and ADB routes the client calls.
    /// </summary>
    public static class WallsServerInteractionManager
    {
        /// <summary>
        /// Booleans are written into the query by interpolation, so they appear as True or False.
        /// </summary>
        public static Task SendIsClientWasRestartedAsync(string userId, bool isRestarted) => SendAsync($"api/walls/wall-management/notify-user-with-restarting-status/{userId}?isRestarted={isRestarted}");

        public static Task SendPresetAsync(string userId, Preset preset) => PostAsync($"api/walls/presets/notify-user-with-preset/{userId}", preset);

        public static Task SendAdbNotificationAsync(AdbNotification notification) => PostAsync("api/ADB/notify-user-adb", notification);

        /// <summary>
        /// Only the application name is escaped here, and a null name goes out as an empty value.
        /// </summary>
        public static Task SendApplicationNameAsync(string userId, string applicationName) => SendAsync($"api/walls/wall-drivers/notify-user-with-application-name/{userId}?applicationName={Uri.EscapeDataString(applicationName ?? string.Empty)}");

        public static Task SendIsClientRunningAsAdminAsync(string userId, bool isRunningAsAdmin) => SendAsync($"api/walls/wall-management/notify-user-with-client-rights/{userId}?isRunningAsAdmin={isRunningAsAdmin}");

        public static Task SendIsClientReadyToUsageAsync(string userId, bool isContentRunning) => SendAsync($"api/walls/wall-management/notify-user-with-client-availability/{userId}?isContentRunning={isContentRunning}");

        public static Task SendOSBaseStateAsync(string userId, bool isRunning) => SendAsync($"api/walls/wall-drivers/notify-user-osbase-state/{userId}?isRunning={isRunning}");

        private static async Task PostAsync(string route, object body)
        {
            using (var client = CreateClient())
            {
                // The body is the whole object serialized with Json.NET and sent as UTF-8 JSON.
                await client.PostAsync(route, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            }
        }

        private static async Task SendAsync(string route)
        {
            using (var client = CreateClient())
            {
                await client.GetAsync(route);
            }
        }

        /// <summary>
        /// Saves the Gateway's spacedesk package as AdbConstants.SpacedeskApkFile; false when the Gateway refuses.
        /// </summary>
        public static async Task<bool> DownloadSpacedeskFileAsync(bool isLatestVersion)
        {
            using (var client = CreateClient())
            {
                // A non-success status returns false before anything is written, so any file
                // already there stays untouched.
                var response = await client.GetAsync($"api/ADB/download-spacedesk-file?isLatestVersion={isLatestVersion}");
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                // The target folder is created first (doing nothing if it already exists) so that
                // WriteAllBytes can write the file; an existing file is overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(AdbConstants.SpacedeskApkFile)));
                File.WriteAllBytes(AdbConstants.SpacedeskApkFile, await response.Content.ReadAsByteArrayAsync());
                return true;
            }
        }

        private static HttpClient CreateClient()
        {
            var client = ClientBuilder.TlsHttpClient();
            client.BaseAddress = new Uri(BaseGatewayUriBuilder.Build());
            // The token is read each time a client is made, so a renewed token is used from the
            // next request on.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());
            return client;
        }
    }
}
