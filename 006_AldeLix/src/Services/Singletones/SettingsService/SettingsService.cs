/*
 * Holds the client's settings as one process-wide Config read from the appSettings section of the
 * executable's config file. The first access to Instance creates the service under a lock and
 * loads the Config. SendDataToServer writes a Config back to the file on a worker thread and then
 * replaces Instance.Config with a fresh load. Readers therefore see what the file now holds, not
 * the object that was passed in.
 */
using System.Configuration;
using System.Threading.Tasks;

namespace AldeLix.Services.Singletones.SettingsService
{
    /// <summary>
    /// The client's settings, read from the appSettings of AldeLix.exe.config (the Gateway writes GatewayIp,
    /// GatewayPort and UseHttpsConnection there when it hands out the client).
    /// </summary>
    public class SettingsService
    {
        /// <summary>
        /// Guards the lazy creation in Instance so that two threads cannot each build a service.
        /// </summary>
        private static readonly object padlock = new object();
        private static SettingsService instance;

        private SettingsService()
        {
            Config = Config.Load();
        }

        public static SettingsService Instance
        {
            get
            {
                lock (padlock)
                {
                    // Created on first access only, and every later access returns the same
                    // object. The lock is taken on every read, not just the first one.
                    return instance ?? (instance = new SettingsService());
                }
            }
        }

        /// <summary>
        /// Replaced as a whole on each save, so a caller still holding the previous Config keeps
        /// the old values.
        /// </summary>
        public Config Config { get; private set; }

        /// <summary>
        /// Saves the settings into AldeLix.exe.config and reads them back.
        /// </summary>
        public static Task SendDataToServer(Config config)
        {
            // Runs on the thread pool, and an exception from writing the file surfaces through the
            // returned Task. If Save throws, Load is never reached and Config stays unchanged.
            return Task.Run(() =>
            {
                config.Save();
                // Reloading instead of assigning the argument means SignalRPath, HubName,
                // StartPlayingDelay and UseUserIdAsScreenId, which Save does not write, keep their
                // values from the file.
                Instance.Config = Config.Load();
            });
        }
    }

    public class Config
    {
        public string GatewayIp { get; set; }
        public int GatewayPort { get; set; }
        public bool UseHttpsConnection { get; set; }
        /// <summary>
        /// The hub connection adds "/signalr" to the Gateway's address itself.
        /// </summary>
        public string SignalRPath { get; set; }
        public string HubName { get; set; }
        public string LocationName { get; set; }
        public int SnapshotInterval { get; set; }
        public string HostName { get; set; }
        public int StartPlayingDelay { get; set; }
        public bool UseUserIdAsScreenId { get; set; }

        internal static Config Load()
        {
            // Drops the cached section so that values Save wrote in this process are read, not the
            // ones cached at start-up.
            ConfigurationManager.RefreshSection("appSettings");
            var settings = ConfigurationManager.AppSettings;
            // TryParse leaves its out value at the default on failure, so a missing or unparsable
            // number becomes 0 and a bad flag becomes false. For example, GatewayPort="abc" gives
            // port 0.
            int.TryParse(settings["GatewayPort"], out var port);
            int.TryParse(settings["SnapshotInterval"], out var snapshotInterval);
            int.TryParse(settings["StartPlayingDelay"], out var startPlayingDelay);
            bool.TryParse(settings["UseHttpsConnection"], out var useHttps);
            bool.TryParse(settings["UseUserIdAsScreenId"], out var useUserId);
            // GatewayIp, LocationName and HostName stay null when their keys are missing; only
            // SignalRPath and HubName get fallbacks.
            return new Config
            {
                GatewayIp = settings["GatewayIp"],
                GatewayPort = port,
                UseHttpsConnection = useHttps,
                SignalRPath = settings["SignalRPath"] ?? string.Empty,
                HubName = settings["HubName"] ?? "GatewayHub",
                LocationName = settings["LocationName"],
                SnapshotInterval = snapshotInterval,
                HostName = settings["HostName"],
                StartPlayingDelay = startPlayingDelay,
                UseUserIdAsScreenId = useUserId
            };
        }

        internal void Save()
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = configuration.AppSettings.Settings;
            // Remove before Add makes this a replace, since Add alone on an existing key would not
            // simply overwrite it. A null value is stored as an empty string.
            void Set(string key, object value)
            {
                settings.Remove(key);
                settings.Add(key, value?.ToString() ?? string.Empty);
            }
            Set("GatewayIp", GatewayIp);
            Set("GatewayPort", GatewayPort);
            Set("UseHttpsConnection", UseHttpsConnection);
            Set("LocationName", LocationName);
            Set("SnapshotInterval", SnapshotInterval);
            Set("HostName", HostName);
            // Modified mode writes back only the changed settings. The next Load sees them because
            // it refreshes the section first.
            configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}
