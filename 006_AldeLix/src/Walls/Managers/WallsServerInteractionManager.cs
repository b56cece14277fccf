using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.Services.Auth;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The Gateway's walls and ADB routes the client calls.
    /// </summary>
    public static class WallsServerInteractionManager
    {
        public static async Task SendIsClientWasRestartedAsync(string userId, bool isRestarted)
        {
            using (var client = CreateClient())
            {
                await client.GetAsync($"api/walls/wall-management/notify-user-with-restarting-status/{userId}?isRestarted={isRestarted}");
            }
        }

        /// <summary>
        /// Saves the Gateway's spacedesk package as AdbConstants.SpacedeskApkFile; false when the Gateway refuses.
        /// </summary>
        public static async Task<bool> DownloadSpacedeskFileAsync(bool isLatestVersion)
        {
            using (var client = CreateClient())
            {
                var response = await client.GetAsync($"api/ADB/download-spacedesk-file?isLatestVersion={isLatestVersion}");
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(AdbConstants.SpacedeskApkFile)));
                File.WriteAllBytes(AdbConstants.SpacedeskApkFile, await response.Content.ReadAsByteArrayAsync());
                return true;
            }
        }

        private static HttpClient CreateClient()
        {
            var client = ClientBuilder.TlsHttpClient();
            client.BaseAddress = new Uri(BaseGatewayUriBuilder.Build());
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());
            return client;
        }
    }
}
