using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.Constants;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using log4net;
using log4net.Appender;
using Zenlelin.Common.Domain.BindingModels;
using Zenlelin.Services.Helpers;

namespace AldeLix.DraroLio.SystemManagement
{
    /// <summary>
    /// The machine-wide hub commands: update, rename, relaunch, logs and the temporary snapshot interval.
    /// </summary>
    public static class SystemManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Downloads and runs the installer when the Gateway's version differs from this client's.
        /// </summary>
        public static async Task UpdateClientAsync(string serverVersion, ClientInstallerSources sourceType, string source)
        {
            if (serverVersion == ClientService.GetClientVersion())
            {
                return;
            }
            await HttpManager.DownloadClientInstallerAsync(source, sourceType);
        }

        public static async Task RenameLocationAsync(string locationName)
        {
            var config = Services.Singletones.SettingsService.SettingsService.Instance.Config;
            config.LocationName = locationName;
            await Services.Singletones.SettingsService.SettingsService.SendDataToServer(config);
            await ScreenManager.ScreenManager.RenameMainScreenToLocationNameAsync();
        }

        /// <summary>
        /// Starts a new copy of the client, told that it is a restart for the signed-in user, and ends this one.
        /// </summary>
        public static void RelaunchAldeLix()
        {
            Process.Start(Application.ExecutablePath, GeneralConstants.RestartArgument + " " + new TokenManager().UserId);
            SetupService.ClosePlaylist();
            Environment.Exit(0);
        }

        /// <summary>
        /// Sends the client's log files to the Gateway.
        /// </summary>
        public static void DowloadLogs()
        {
            foreach (var appender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
            {
                _logger.Info("Sending the log file " + appender.File);
                ServerInteractionProvider.SendFileToserver(appender.File);
            }
        }

        public static void SetTemporarySnapshotIntervalData(string data)
        {
            SnapshotIntervalFileHelper.WriteFile(data);
        }
    }
}
