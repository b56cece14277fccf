/*
 * Carries out the hub's video-wall commands and reports the results to the Gateway. Most commands
 * go through Run, which moves the work to the thread pool and logs any exception instead of
 * passing it on. Commands that need a preset service go through RunWithPresetService, which gets
 * it from WallsSettingsManager and only logs a warning when no driver is installed.
 * Preset-changing commands read the current preset back from the driver and send that, not their
 * input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.Constants;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Services.Singletones;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Services.SpaceWallServices;
using AldeLix.Walls.Services.UsbWallServices;
using log4net;
using Newtonsoft.Json;
using Zenlelin.Common.Domain.Models.WallsModels;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The hub's video-wall commands, run through the Walls services of the installed wall driver
    /// (WallsSettingsManager); their answers go back to the Gateway (WallsServerInteractionManager).
    /// </summary>
    public static class WallsSignalRInteractionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The returned Task never faults: errors are logged under the command name and dropped, so
        /// the hub sees success either way.
        /// </summary>
        private static async Task Run(string command, Func<Task> action)
        {
            try
            {
                await Task.Run(action);
            }
            catch (Exception e)
            {
                _logger.Error(command, e);
            }
        }

        private static Task RunWithPresetService(string command, Func<IPresetService, Task> action)
        {
            return Run(command, () =>
            {
                // Getting the service inside Run means its first creation, including a spacedesk
                // wall's start-up, happens on the worker thread and any failure there is logged.
                var presetService = WallsSettingsManager.GetPresetService();
                if (presetService == null)
                {
                    _logger.Warn($"{command}: no video-wall driver on this machine");
                    return Task.CompletedTask;
                }
                return action(presetService);
            });
        }

        public static Task RecognizeWallsApplicationAsync(string userId)
        {
            // OSBase is checked first. With neither driver the name is null, which
            // SendApplicationNameAsync sends as an empty value.
            return Run("RecognizeWallsApplication", () => WallsServerInteractionManager.SendApplicationNameAsync(userId,
                WallsSettingsManager.IsOsBaseInstalled ? "OSBase" : WallsSettingsManager.IsSpacedeskInstalled ? "spacedesk" : null));
        }

        /// <summary>
        /// userId arrives as dynamic and is turned into a string with ToString before use.
        /// </summary>
        public static Task StartPresetPackageCreationAsync(dynamic userId) => SendCurrentPresetAsync("StartPresetPackageCreation", (string)userId.ToString());

        public static Task RefreshPresetAsync(dynamic userId) => SendCurrentPresetAsync("RefreshPreset", (string)userId.ToString());

        private static Task SendCurrentPresetAsync(string command, string userId)
        {
            return RunWithPresetService(command, presetService => WallsServerInteractionManager.SendPresetAsync(userId, presetService.GetCurrentPreset()));
        }

        public static Task ApplyPresetAsync(string presetJson, string userId, int callCount)
        {
            return RunWithPresetService("ApplyPreset", presetService =>
            {
                // The preset sent back is read from the driver after applying, so the user sees
                // what was actually set. If ApplyPreset throws, nothing is sent.
                presetService.ApplyPreset(JsonConvert.DeserializeObject<Preset>(presetJson));
                return WallsServerInteractionManager.SendPresetAsync(userId, presetService.GetCurrentPreset());
            });
        }

        public static Task ApplyMonitorAdjustmentAsync(MonitorAdjustment monitorAdjustment)
        {
            // The preset service only confirms that a driver exists. The adjustment itself needs
            // the registry service to be a spacedesk one; otherwise the cast throws and Run logs
            // it.
            return RunWithPresetService("ApplyMonitorAdjustment", presetService =>
                new MonitorAdjustmentService((ISpaceWallRegistryService)WallsSettingsManager.GetRegistryService()).ApplyMonitorAdjustmentAsync(monitorAdjustment, CancellationToken.None));
        }

        public static Task CalibrateWallAsync(Wall wall)
        {
            return Run("CalibrateWall", () =>
            {
                CalibrationHelper.SetBackgroundImage(wall.IsCalibrated, wall.WallIndex);
                return Task.CompletedTask;
            });
        }

        public static Task CheckIfClientIsAbleForUsageAsync(string userId)
        {
            // Reports whether playlists are running on this machine's screens.
            return Run("CheckIfClientIsAbleForUsage", () => WallsServerInteractionManager.SendIsClientReadyToUsageAsync(userId, ScreenManager.CheckIsPlaylistsRunning()));
        }

        public static Task CheckIfClientIsRunningAsAdminAsync(string userId)
        {
            // Checks the role of the process's own token, so a non-elevated process under an
            // administrator account reports false.
            return Run("CheckIfClientIsRunningAsAdmin", () => WallsServerInteractionManager.SendIsClientRunningAsAdminAsync(userId,
                new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)));
        }

        /// <summary>
        /// Dissolves every wall and mirror group into extended monitors and sends the preset that results.
        /// </summary>
        public static Task ResetAsync(string userId)
        {
            return RunWithPresetService("Reset", async presetService =>
            {
                // Awaited before the preset is read, so the preset sent reflects the dissolved
                // groups.
                await presetService.SetAdjustedMonitorsAsExtended();
                await WallsServerInteractionManager.SendPresetAsync(userId, presetService.GetCurrentPreset());
            });
        }

        /// <summary>
        /// The OSBase driver keeps its licence under its registry key's License subkey: the configuration to license
        /// is put there and the driver restarted to take it; the user is told whether it restarted.
        /// </summary>
        public static Task GenerateOSBaseLicenseValues(string userId, string configurationId) =>
            SetOSBaseLicenseAsync("GenerateOSBaseLicenseFile", userId, "ConfigurationId", () => configurationId);

        /// <summary>
        /// The licence file the Gateway names is downloaded into the OSBase folder and given to the driver the same way.
        /// </summary>
        public static Task ActivateOSBaseLicense(string userId, string filePath) =>
            SetOSBaseLicenseAsync("ActivateLicenseFile", userId, "LicenseFile", () => Path.GetFullPath(ServerInteractionProvider.DownloadOSBaseLicenseFile(filePath)));

        private static Task SetOSBaseLicenseAsync(string command, string userId, string name, Func<string> value)
        {
            return RunWithPresetService(command, presetService =>
            {
                // Only the OSBase preset service can take a licence; with the other driver the
                // command only logs a warning.
                if (!(presetService is UsbWallPresetService osBase))
                {
                    _logger.Warn($"{command}: no OSBase driver on this machine");
                    return Task.CompletedTask;
                }
                using (var license = USBWallRegistryService.OsBaseRegistryKey.CreateSubKey(ValueConstants.LicenseKeysRegistryName))
                {
                    // value is a delegate, so ActivateOSBaseLicense downloads the file only after
                    // the OSBase check has passed. If writing or downloading throws, Run logs it
                    // and no state is sent.
                    license.SetValue(name, value());
                }
                var isRunning = true;
                try
                {
                    // A failed restart is caught here rather than in Run, so the user is still
                    // told that the driver is not running.
                    osBase.ApplyRegistryChanges();
                }
                catch (Exception e)
                {
                    _logger.Error(command, e);
                    isRunning = false;
                }
                return WallsServerInteractionManager.SendOSBaseStateAsync(userId, isRunning);
            });
        }

        public static Task TurnOnScreenIdentificationAsync()
        {
            return Run("TurnOnScreenIdentification", () =>
            {
                var identifierService = WallsSettingsManager.GetScreenIdentifierService();
                if (identifierService != null)
                {
                    identifierService.TurnOnIdentifyScreens();
                }
                else
                {
                    // Without a driver, each screen known to ScreenManager shows its own ID splash
                    // instead; a null list does nothing.
                    ScreenManager.ScreenInfoList?.ForEach(screen => screen.ShowSplashNameId(screen.IndexByUID, false));
                }
                return Task.CompletedTask;
            });
        }

        public static Task TurnOffScreenIdentificationAsync()
        {
            return Run("TurnOffScreenIdentification", () =>
            {
                var identifierService = WallsSettingsManager.GetScreenIdentifierService();
                if (identifierService != null)
                {
                    identifierService.TurnOffIdentifyScreens();
                }
                else
                {
                    ScreenManager.ScreenInfoList?.ForEach(screen => screen.KillSplashNameId());
                }
                return Task.CompletedTask;
            });
        }

        public static Task StopAllContentAsync()
        {
            // Runs on the caller's thread without Run, so an exception from ScreenManager reaches
            // the caller instead of being logged.
            ScreenManager.StopAllContent();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts a new copy of the client told that it is a restart for that user (it then tells the Gateway), and ends this one.
        /// </summary>
        public static Task RestartDesktopClientWithAdminRightsAsync(string userId)
        {
            // The new process is started before this one exits. Its single argument is the restart
            // marker and the user id, separated by a space.
            Process.Start(Application.ExecutablePath, GeneralConstants.RestartArgument + " " + userId);
            Application.Exit();
            return Task.CompletedTask;
        }
    }
}
