using System;
using Zenlelin.Services.Singletones;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// Settings of the server that the web client reads and sets, kept in the server's settings file
    /// (ServerSettingsService): each setter saves at once.
    /// </summary>
    public class ServerSettings
    {
        public string UpdateFileName
        {
            get => ServerSettingsService.Instance.Config.UpdateFileName;
            set => Save(c => c.UpdateFileName = value);
        }

        public string UpdateApkFileName
        {
            get => ServerSettingsService.Instance.Config.UpdateApkFileName;
            set => Save(c => c.UpdateApkFileName = value);
        }

        public string SpacedeskAPKVersion
        {
            get => ServerSettingsService.Instance.Config.SpacedeskAPKVersion;
            set => Save(c => c.SpacedeskAPKVersion = value);
        }

        private static void Save(Action<ServerConfig> change)
        {
            var config = ServerSettingsService.Instance.Config;
            change(config);
            ServerSettingsService.Instance.Save(config);
        }
    }
}
