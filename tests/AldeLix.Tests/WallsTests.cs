using System.Threading.Tasks;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;
using Zenlelin.Common.Domain.Models.WallsModels;

namespace AldeLix.Tests
{
    /// <summary>
    /// The hub's video-wall commands through the spacedesk wall services, with the driver's registry keys as the
    /// driver leaves them: two connected monitors (Mono lists subkey names in lower case).
    /// </summary>
    public class WallsTests
    {
        private static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public WallsTests()
        {
            LocalMachine.CreateSubKey(SpacedeskConstants.ServiceKey).Close();
            using (var settings = LocalMachine.CreateSubKey(SpacedeskConstants.BaseSettingsKey))
            using (var connectors = LocalMachine.CreateSubKey(SpacedeskConstants.ConnectorsAdapter0Key))
            {
                settings.SetValue(SpacedeskConstants.DisplaySettingsWasSet, SpacedeskConstants.DisplaySettingsWasSetIndicator);
                for (var i = 1; i <= 2; i++)
                {
                    using (var monitor = settings.CreateSubKey("monitor" + i))
                    using (var volatileKey = monitor.CreateSubKey(SpacedeskConstants.VolatileSubKey))
                    {
                        monitor.SetValue(MonitorFieldNamesConstants.ClientDescription, "tablet 10.0.0." + i);
                        volatileKey.SetValue(MonitorFieldNamesConstants.ClientConnected, SpacedeskConstants.MonitorConnectedIndicator);
                    }
                    connectors.SetValue($"Connector{i}_ClientDeviceID", "monitor" + i);
                }
            }
        }

        private static object MonitorValue(string monitor, string name)
        {
            using (var key = LocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey + "\\" + monitor))
            {
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// A preset with both monitors side by side in wall 100 lands in the driver's keys; a reset takes them out again.
        /// </summary>
        [Fact]
        public async Task HubPresetPutsAWallInTheDriverRegistryAndResetDissolvesIt()
        {
            var wall = new Wall { WallIndex = 100, IsAligned = true, Width = 3840, Height = 1080, ResolutionWidth = 1920, ResolutionHeight = 1080 };
            wall.Monitors.Add(new WallMonitor { MonitorHandler = "monitor1", ScreenName = "monitor1", LeftPosition = 0, TopPosition = 0 });
            wall.Monitors.Add(new WallMonitor { MonitorHandler = "monitor2", ScreenName = "monitor2", LeftPosition = 1920, TopPosition = 0 });
            var preset = new Preset { IsUpdated = true };
            preset.Walls.Add(wall);

            await WallsSignalRInteractionManager.ApplyPresetAsync(JsonConvert.SerializeObject(preset), "user", 1);

            using (var wallKey = LocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey + "\\Wall100"))
            {
                Assert.Equal(3840, wallKey.GetValue(WallFieldNamesConstants.Width));
            }
            Assert.Equal(100, MonitorValue("monitor2", MonitorFieldNamesConstants.WallIndex));
            Assert.Equal(1920, MonitorValue("monitor2", MonitorFieldNamesConstants.OriginX));
            Assert.Equal(1920, MonitorValue("monitor2", MonitorFieldNamesConstants.Width));
            Assert.Equal(100, PresetReaderWriter.ReadLastPreset().Walls[0].WallIndex);

            await WallsSignalRInteractionManager.ResetAsync("user");

            Assert.Null(MonitorValue("monitor2", MonitorFieldNamesConstants.WallIndex));
            Assert.Null(MonitorValue("monitor2", MonitorFieldNamesConstants.OriginX));
            Assert.Empty(PresetReaderWriter.ReadLastPreset().Walls);
            PresetReaderWriter.DeleteLastPreset();
        }

        /// <summary>
        /// The wall page first asks for the machine's preset, then adjusts a monitor: the driver's key and the saved preset take it.
        /// </summary>
        [Fact]
        public async Task HubMonitorAdjustmentIsWrittenToTheMonitorsKey()
        {
            await WallsSignalRInteractionManager.RefreshPresetAsync("user");
            await WallsSignalRInteractionManager.ApplyMonitorAdjustmentAsync(new MonitorAdjustment { MonitorHandler = "monitor1", Brightness = 40, Contrast = 60 });

            Assert.Equal(40, MonitorValue("monitor1", MonitorFieldNamesConstants.Brightness));
            Assert.Equal(60, MonitorValue("monitor1", MonitorFieldNamesConstants.Contrast));
            Assert.Equal(60, PresetReaderWriter.ReadLastPreset().GetMonitorByMonitorHandler("monitor1").Contrast);
            PresetReaderWriter.DeleteLastPreset();
        }

        /// <summary>
        /// A splash asks for the client of a display that is gone (no display has the name): there is none.
        /// </summary>
        [Fact]
        public void ADisplayThatIsGoneHasNoClientIp()
        {
            var service = (ISpaceWallRegistryService)WallsSettingsManager.GetRegistryService();

            Assert.Null(service.GetClientIpByDisplayName(@"\\.\DISPLAY9"));
        }
    }
}
