using System;
using System.Net;
using Newtonsoft.Json;
using RenmeMex.Service;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;

namespace AldeLix.Services.ClientControl
{
    /// <summary>
    /// Calls the RenmeMex service's REST API on this machine (its IClientWebService at StaticData.Uri).
    /// Answers are the service's JSON bodies; null when the service does not answer.
    /// </summary>
    public static class ClientService
    {
        internal static string Uri = StaticData.Uri;

        public static string OnClient() => Get("OnClient");

        public static string OffClient() => Get("OffClient");

        public static string ShutDown() => Get("ShutDown");

        public static string Restart() => Get("Restart");

        public static string GetData() => Get("GetData");

        public static string GetSchedule() => Get("GetSchedule");

        /// <summary>
        /// Has the service run the installer downloaded to UpdateClientInstallerPath for this client's Gateway.
        /// </summary>
        public static string UpdateClient()
        {
            var config = Singletones.SettingsService.SettingsService.Instance.Config;
            return Get("UpdateClient?clientInstallerPath=" + System.Uri.EscapeDataString(DesktopConstants.UpdateClientInstallerPath)
                + "&serverDomain=" + System.Uri.EscapeDataString(config.GatewayIp ?? string.Empty) + "&serverPortNumber=" + config.GatewayPort);
        }

        public static string GetClientVersion()
        {
            var version = Get("GetClientVersion");
            return version == null ? null : JsonConvert.DeserializeObject<string>(version);
        }

        public static string SetMachineSchedule(MachineSchedule machineSchedule)
        {
            return Send("SetMachineSchedule/JSON/", JsonConvert.SerializeObject(machineSchedule));
        }

        private static string Get(string path) => Send(path, null);

        private static string Send(string path, string json)
        {
            try
            {
                using (var client = new WebClient())
                {
                    if (json == null)
                    {
                        return client.DownloadString(Uri + path);
                    }
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return client.UploadString(Uri + path, json);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
