using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Zenlelin.Services.Singletones
{
    /// <summary>
    /// The server's settings, kept in the plain XML file App_Data\ServerSettings.xml of the server's site: found
    /// from the site itself, or from a program installed beside it (the site is the Web.Server folder).
    /// </summary>
    public sealed class ServerSettingsService
    {
        public static ServerSettingsService Instance { get; } = new ServerSettingsService();

        private static readonly string[] SettingsPaths =
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "ServerSettings.xml"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Web.Server", "App_Data", "ServerSettings.xml")
        };

        /// <summary>
        /// Read from the file at each access, so a change reaches running programs; defaults when there is no file.
        /// </summary>
        public ServerConfig Config
        {
            get
            {
                var path = SettingsPaths.FirstOrDefault(File.Exists);
                if (path == null)
                {
                    return new ServerConfig();
                }

                using (var stream = File.OpenRead(path))
                {
                    return (ServerConfig)new XmlSerializer(typeof(ServerConfig)).Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Writes the settings to the file in use, or to the site's own App_Data when there is none yet.
        /// </summary>
        public void Save(ServerConfig config)
        {
            var path = SettingsPaths.FirstOrDefault(File.Exists) ?? SettingsPaths[0];
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(ServerConfig)).Serialize(stream, config);
            }
        }
    }

    public class ServerConfig
    {
        public bool IpChangerDisabled { get; set; }
        public bool IsMTls { get; set; }
        public string UpdateFileName { get; set; }
        public string UpdateApkFileName { get; set; }
        public string SpacedeskAPKVersion { get; set; }
    }
}
