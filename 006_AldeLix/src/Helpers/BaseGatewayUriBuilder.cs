using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Helpers
{
    public static class BaseGatewayUriBuilder
    {
        public static string Build()
        {
            // The scheme comes from the same setting that decides whether ClientBuilder attaches
            // the client certificate.
            var protocol = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";
            return protocol + string.Format("://{0}:{1}",
                          SettingsService.Instance.Config.GatewayIp,
                          SettingsService.Instance.Config.GatewayPort);
        }
    }
}
