using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.Constants;
using AldeLix.DraroLio.ScreenManager;
using log4net;
using Zenlelin.Common.Domain.Models.WallsModels;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The hub's video-wall commands. The wall drivers (spacedesk, OSBase) are Windows drivers that this
    /// machine lacks, so their commands are only logged; identification, content and restarts are done here.
    /// </summary>
    public static class WallsSignalRInteractionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static Task NoDriver(string command)
        {
            _logger.Warn($"{command}: no video-wall driver on this machine");
            return Task.CompletedTask;
        }

        public static Task RecognizeWallsApplicationAsync(string userId) => NoDriver("RecognizeWallsApplication");

        public static Task StartPresetPackageCreationAsync(dynamic userId) => NoDriver("StartPresetPackageCreation");

        public static Task RefreshPresetAsync(dynamic userId) => NoDriver("RefreshPreset");

        public static Task ApplyPresetAsync(string presetJson, string userId, int callCount) => NoDriver("ApplyPreset");

        public static Task ApplyMonitorAdjustmentAsync(MonitorAdjustment monitorAdjustment) => NoDriver("ApplyMonitorAdjustment");

        public static Task CalibrateWallAsync(Wall wall) => NoDriver("CalibrateWall");

        public static Task CheckIfClientIsAbleForUsageAsync(string userId) => NoDriver("CheckIfClientIsAbleForUsage");

        public static Task CheckIfClientIsRunningAsAdminAsync(string userId) => NoDriver("CheckIfClientIsRunningAsAdmin");

        public static Task ResetAsync(string userId) => NoDriver("Reset");

        public static void GenerateOSBaseLicenseValues(string userId, string configurationId) => NoDriver("GenerateOSBaseLicenseFile");

        public static void ActivateOSBaseLicense(string userId, string filePath) => NoDriver("ActivateLicenseFile");

        public static Task TurnOnScreenIdentificationAsync()
        {
            ScreenManager.ScreenInfoList?.ForEach(screen => screen.ShowSplashNameId(screen.IndexByUID, false));
            return Task.CompletedTask;
        }

        public static Task TurnOffScreenIdentificationAsync()
        {
            ScreenManager.ScreenInfoList?.ForEach(screen => screen.KillSplashNameId());
            return Task.CompletedTask;
        }

        public static Task StopAllContentAsync()
        {
            ScreenManager.StopAllContent();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts a new copy of the client told that it is a restart for that user (it then tells the Gateway), and ends this one.
        /// </summary>
        public static Task RestartDesktopClientWithAdminRightsAsync(string userId)
        {
            Process.Start(Application.ExecutablePath, GeneralConstants.RestartArgument + " " + userId);
            Application.Exit();
            return Task.CompletedTask;
        }
    }
}
