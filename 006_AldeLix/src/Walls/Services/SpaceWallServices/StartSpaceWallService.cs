/*
 * Runs the startup steps for the wall. It prepares the main registry subkeys and the connection
 * close delay, and resets the last preset and restarts a Windows service when the display-settings
 * flag is clear. It then starts a background loop and finally updates the monitors' activity
 * status through the preset service.
 */
using System.Threading;
using System.Threading.Tasks;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class StartSpaceWallService : IStartWallService
    {
        private readonly ISpaceWallPresetService _spaceWallPresetService;

        public StartSpaceWallService(ISpaceWallPresetService spaceWallPresetService)
        {
            _spaceWallPresetService = spaceWallPresetService;
        }

        public void OnStart()
        {
            SpaceWallRegistryService.CreateMainSubKeys();
            SpaceWallRegistryService.SetConnectionCloseDelay();
            RestartSpacedeskIfDisplaySettingsCleared();
            StartPeriodicallyEnablingVideoWall();
            _spaceWallPresetService.UpdateActivityStatusOfMonitors();
        }

        private void StartPeriodicallyEnablingVideoWall()
        {
            // This loop never ends. It holds a thread-pool thread for the life of the process.
            // While the registry key is missing, it re-enables the video wall and deletes the last
            // preset once every period.
            Task.Run((() =>
            {
                while (true)
                {
                    Thread.Sleep(ValueConstants.DelayBetweenEnablingVideoWall);
                    if (!SpaceWallRegistryService.IsSpacedeskRegistryKeyExist())
                    {
                        SpaceWallRegistryService.IsVideoWallEnabled = true;
                        PresetReaderWriter.DeleteLastPreset();
                    }
                }
            }));
        }

        public void RestartSpacedeskIfDisplaySettingsCleared()
        {
            // On this path the subkeys and delay are set again. The flag is set before the
            // restart, so the next start does not repeat the reset.
            if (!SpaceWallRegistryService.IsDisplaySettingsSet)
            {
                PresetReaderWriter.DeleteLastPreset();
                SpaceWallRegistryService.CreateMainSubKeys();
                SpaceWallRegistryService.SetConnectionCloseDelay();
                SpaceWallRegistryService.IsDisplaySettingsSet = true;
                WindowsServiceHelper.RestartService(ValueConstants.SpacedeskServiceName);
            }
        }
    }
}
