/*
 * Keeps a USB video-wall preset (extended monitors, walls and mirror groups) in step between the
 * registry and a last-preset file, and applies presets by saving them to the registry and
 * restarting the display driver. GetCurrentPreset uses the file as the result it returns; when no
 * file exists, it first moves monitors into the extended group, writes the file, and then calls
 * itself to align display indexes. ApplyPreset saves to the registry, restarts the driver,
 * relabels monitors and rewrites the file, in that order. Every method goes through the shared
 * registry service and the static PresetReaderWriter file.
 */
using Zenlelin.Common.Domain.Enums.Walls;
using Zenlelin.Common.Domain.Models.WallsModels;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.WinApi.Implementations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AldeLix.Walls.Services.UsbWallServices
{
    /// <summary>
    /// Holds the registry service and a toggled flag; all other state lives in the registry and the
    /// last-preset file.
    /// </summary>
    public class UsbWallPresetService : IUSBWallPresetService, IPresetService
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IUSBWallRegistryService _registryService;
        private bool _applyPresetCheck = false;
        /// <summary>
        /// The registry service must also implement IUSBWallRegistryService, because the "as" cast
        /// leaves the field null otherwise and every registry call then fails.
        /// </summary>
        public UsbWallPresetService(IRegistryService registryService)
        {
            _registryService = registryService as IUSBWallRegistryService;

            Init();
        }
        public Preset GetCurrentPreset()
        {
            var lastPresetFileExists = PresetReaderWriter.LastPresetFileExists();

            var presetFromRegistry = _registryService.GetPresetFromRegistry();

            // With a file present, only the file monitors' display text is refreshed from the
            // registry before the file is returned.
            if (lastPresetFileExists)
            {
                var presetFromJson = PresetReaderWriter.ReadLastPreset();

                FixExtendedMonitorsIndexes(presetFromJson.ExtendedGroup.Monitors, presetFromRegistry.ExtendedGroup.Monitors);

                PresetReaderWriter.WriteLastPreset(presetFromJson);
            }
            else
            {
                // With no file, any monitors still assigned to walls or mirror groups are moved to
                // the extended group, and the registry is read again to see the result.
                var doesPresetContainAdjustedMonitorsGroupWithMonitors = DoesPresetContainAdjustedMonitorsGroupWithMonitors(presetFromRegistry);

                if (doesPresetContainAdjustedMonitorsGroupWithMonitors)
                {
                    var allAdjustedMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                        .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors)).ToList();

                    SetAllMonitorsExtended(allAdjustedMonitors);

                    presetFromRegistry = _registryService.GetPresetFromRegistry();
                }


                PresetReaderWriter.WriteLastPreset(presetFromRegistry);

                SetPhantomMonitorsAsExtended();

                var monitorsCountFromRegistry = _registryService.GetMonitorsCountFromRegistry();

                // A registry monitor count that differs from the extended group size causes the
                // preset from the file to be applied.
                if (presetFromRegistry.ExtendedGroup.Monitors.Count != monitorsCountFromRegistry)
                {
                    var presetFromJson = PresetReaderWriter.ReadLastPreset();

                    ApplyPreset(presetFromJson);
                }
                // Once the file written above exists, this call takes the first branch to fix
                // display indexes. Its return value is discarded because the file is read again
                // below.
                GetCurrentPreset();
            }

            var finalPreset = PresetReaderWriter.ReadLastPreset();

            return finalPreset;
        }
        public void ApplyPreset(Preset preset)
        {
            // A preset that is not marked updated is only stored in the file, and the registry and
            // driver are left untouched.
            if (!preset.IsUpdated)
            {
                PresetReaderWriter.WriteLastPreset(preset);
                return;
            }

            _registryService.SavePreset(preset);

            // The cached display positions are cleared before the driver restart so that later
            // lookups read fresh positions.
            Win32ApiHelper.ResetDisplayPositionsCache();

            _applyPresetCheck = !_applyPresetCheck;

            ApplyRegistryChanges();

            // This runs after the driver restart, and the file is written last so that it contains
            // the relabelled monitors.
            FinalizeApply(preset);

            PresetReaderWriter.WriteLastPreset(preset);
        }
        public void ApplyRegistryChanges()
        {
            var appVersion = OsBaseHelper.GetAppVersion();

            // OS base versions other than Iso20 and Iso25 fall through with no restart, so
            // registry changes take effect only on those two.
            switch (appVersion)
            {
                case OSBASEVersionType.Iso20:
                    WindowsServiceHelper.RestartService(ValueConstants.DdmgrServiceName);
                    break;
                case OSBASEVersionType.Iso25:
                    WindowsServiceHelper.StopProcess(ValueConstants.WudfhostServiceName);
                    break;
            }
        }
        /// <summary>
        /// The method contains no await, so it finishes synchronously and returns a task that has
        /// already completed.
        /// </summary>
        public async Task SetAdjustedMonitorsAsExtended()
        {
            PresetReaderWriter.DeleteLastPreset();
            _registryService.DeleteAllDevicesAndWalls();
            ApplyRegistryChanges();
        }
        public void UpdateActivityStatusOfMonitors()
        {
            var presetFromJson = PresetReaderWriter.ReadLastPreset();

            // When no file can be read, nothing is updated.
            if (presetFromJson is not null)
            {
                var presetFromRegistry = _registryService.GetPresetFromRegistry();

                // The extended group is replaced as a whole, while walls and mirror groups keep
                // the file's layout and only take activity flags from the registry.
                presetFromJson.ExtendedGroup.Monitors = presetFromRegistry.ExtendedGroup.Monitors;

                UpdateGroupsActivity(presetFromJson.Walls, presetFromRegistry.Walls);

                UpdateGroupsActivity(presetFromJson.MirrorGroups, presetFromRegistry.MirrorGroups);

                PresetReaderWriter.WriteLastPreset(presetFromJson);
            }

        }
        private void Init()
        {
            // The ddmgr restart happens once per first-usage flag. The flag is cleared even when
            // the app is not installed or the restart throws, and failures are only logged.
            if (OsBaseConstants.CheckIfFirstTimeUsage)
            {
                var isAppInstalled = OsBaseHelper.CheckIsAppInstalled();

                if (isAppInstalled)
                {
                    try
                    {
                        WindowsServiceHelper.RestartService("ddmgr");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to Restart Ddmgr Service: ", ex);
                    }
                }

                OsBaseConstants.CheckIfFirstTimeUsage = false;
            }

        }
        private void ResetDisplayTextForMonitorsInWalls(List<Wall> walls)
        {
            var monitors = walls.SelectMany(wall => wall.Monitors).ToList();

            foreach (var monitor in monitors)
            {
                // The letter comes from the wall's position in the list and the number from
                // MonitorHandler plus one. For example, list position 1 and handler 2 give "W-B3"
                // when MonitorsInGroupCount exceeds 1.
                var wallIndex = walls.FindIndex(wall => wall.GroupId == monitor.GroupId);
                var monitorIndex = Convert.ToInt32(monitor.MonitorHandler);
                monitor.DisplayText = $"W-{(char)(65 + wallIndex % OsBaseConstants.MonitorsInGroupCount)}{monitorIndex + 1}";
            }
        }
        private void FinalizeApply(Preset preset)
        {
            // Waits two seconds after the driver restart before registry mappings are written.
            Thread.Sleep(2000);

            RefreshMonitorsInExtendedGroup(preset.ExtendedGroup);

            ResetDisplayTextForMonitorsInMirrorGroups(preset.MirrorGroups);

            ResetDisplayTextForMonitorsInWalls(preset.Walls);
        }
        private void RefreshMonitorsInExtendedGroup(ExtendedGroup extendedGroup)
        {
            foreach (var monitor in extendedGroup.Monitors)
            {
                // Each extended monitor's ID mapping is written back to the registry one by one.
                _registryService.SetMonitorIdMappingValue(monitor);
            }
        }
        private void ResetDisplayTextForMonitorsInMirrorGroups(IEnumerable<MirrorGroup> mirrorGroups)
        {
            var allMirrorMonitors = mirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors);

            // Counts monitors per GroupId, starting at 1, to number the monitors inside each
            // mirror group.
            var wallIndexes = new Dictionary<int, int>();

            foreach (var monitor in allMirrorMonitors)
            {
                // Mirror monitors with no GroupId keep their current display text.
                if (monitor.GroupId.HasValue)
                {
                    if (!wallIndexes.ContainsKey(monitor.GroupId.Value))
                    {
                        wallIndexes[monitor.GroupId.Value] = 1;
                    }

                    // Here the letter comes from GroupId itself, not from the list position. For
                    // example, GroupId 2 with three monitors gives "M-C1", "M-C2" and "M-C3" when
                    // MonitorsInGroupCount exceeds 2.
                    monitor.DisplayText = $"M-{(char)(65 + monitor.GroupId.Value % OsBaseConstants.MonitorsInGroupCount)}"
                        + $"{wallIndexes[monitor.GroupId.Value]}";

                    wallIndexes[monitor.GroupId.Value]++;
                }
            }
        }
        private bool DoesPresetContainAdjustedMonitorsGroupWithMonitors(Preset preset)
        {
            var mirrorGroupsHaveMonitors = DoesAdjustedMonitorsGroupContainMonitors(preset.MirrorGroups);
            var wallsHaveMonitors = DoesAdjustedMonitorsGroupContainMonitors(preset.Walls);

            return wallsHaveMonitors || mirrorGroupsHaveMonitors;
        }
        private bool DoesAdjustedMonitorsGroupContainMonitors(IEnumerable<AdjustedMonitorsGroup> groups)
        {
            // A group counts only if it has at least one monitor, so groups that exist but are
            // empty return false.
            var doesContainMonitors = groups.Any(group => group.Monitors.Count > 0);

            return doesContainMonitors;
        }
        private void FixExtendedMonitorsIndexes(IEnumerable<WallMonitor> filePresetMonitors,
                                                IEnumerable<WallMonitor> registryPresetExtendedMonitors)
        {
            var loopCount = 0;

            // An empty or null registry list returns at once and leaves the file monitors' display
            // text unchanged.
            if (registryPresetExtendedMonitors == null || !registryPresetExtendedMonitors.Any())

                return;

            // A display text that parses below 1 means the index is not yet assigned. Screens are
            // re-enumerated and the registry is re-read every 50 ms, up to the maximum loop count.
            // int.Parse throws on non-numeric text.
            while (registryPresetExtendedMonitors.Any(x => int.Parse(x.DisplayText) < 1) && loopCount < OsBaseConstants.MaxLoopCountForRetrieveScreensProcess)
            {
                USBWallScreensHelper.RetrieveScreens();
                loopCount++;
                Thread.Sleep(50);

                var presetFromRegistry = _registryService.GetPresetFromRegistry();

                if (presetFromRegistry?.ExtendedGroup?.Monitors != null)
                {
                    foreach (var extendedMonitor in registryPresetExtendedMonitors)
                    {
                        // Matching is by ScreenName. A monitor with no match keeps its old text,
                        // and the update is made in place on the registry list.
                        extendedMonitor.DisplayText = presetFromRegistry.ExtendedGroup.Monitors
                            .FirstOrDefault(x => x.ScreenName == extendedMonitor.ScreenName)?.DisplayText
                                ?? extendedMonitor.DisplayText;
                    }
                }
            }

            foreach (var monitor in filePresetMonitors)
            {
                // File monitors are matched by ScreenName. Those without a registry match get a
                // null display text, and texts still below 1 after the loop limit are copied as
                // they are.
                monitor.DisplayText = registryPresetExtendedMonitors?.FirstOrDefault(x => x.ScreenName == monitor.ScreenName)?.DisplayText;
            }

        }
        private void UpdateGroupsActivity(IEnumerable<AdjustedMonitorsGroup> groupsFromJson, IEnumerable<AdjustedMonitorsGroup> groupsFromRegistry)
        {
            foreach (var groupFromJson in groupsFromJson)
            {
                // Groups are matched by GroupId and monitors by ScreenName. SingleOrDefault throws
                // if a key appears twice.
                var groupFromRegistry = groupsFromRegistry
                    .SingleOrDefault(gr => gr.GroupId == groupFromJson.GroupId);

                if (groupFromRegistry is not null)
                {
                    foreach (var monitorFromJson in groupFromJson.Monitors)
                    {
                        var monitorFromRegistry = groupFromRegistry.Monitors
                                .SingleOrDefault(mr => mr.ScreenName == monitorFromJson.ScreenName);

                        // A monitor missing from the registry group is marked inactive.
                        monitorFromJson.IsActive = monitorFromRegistry?.IsActive ?? false;
                    }
                }
                else
                {
                    // A group that is absent from the registry has all of its monitors marked
                    // inactive.
                    foreach (var monitor in groupFromJson.Monitors)
                    {
                        monitor.IsActive = false;
                    }
                }
            }
        }
        private void SetAllMonitorsExtended(List<WallMonitor> phantomMonitors)
        {
            foreach (var phantomMonitor in phantomMonitors)
            {
                // Clearing WallIndex detaches each monitor from its wall before the list is saved
                // as the extended group.
                phantomMonitor.WallIndex = null;
            }

            _registryService.SaveExtendedGroup(phantomMonitors);
        }
        private void SetPhantomMonitorsAsExtended()
        {
            var lastPreset = PresetReaderWriter.ReadLastPreset();

            var currentPreset = _registryService.GetPresetFromRegistry();

            var currentPresetMonitors = currentPreset.Walls.SelectMany(wall => wall.Monitors)
                .Concat(currentPreset.MirrorGroups.SelectMany(mirror => mirror.Monitors));

            var lastPresetAdjustedMonitors = lastPreset.Walls.SelectMany(wall => wall.Monitors)
                .Concat(lastPreset.MirrorGroups.SelectMany(mirror => mirror.Monitors));

            // Phantom monitors are registry wall or mirror monitors whose MonitorHandler matches
            // no wall or mirror monitor in the file.
            var phantomMonitors = currentPresetMonitors
                .Where(registryMonitor => lastPresetAdjustedMonitors
                    .All(lastPresetMonitor => registryMonitor.MonitorHandler != lastPresetMonitor.MonitorHandler)).ToList();

            if (phantomMonitors.Count > 0)
            {
                // Phantom monitors are moved to the extended group, and the file's activity flags
                // are then refreshed from the changed registry.
                SetAllMonitorsExtended(phantomMonitors);

                UpdateActivityStatusOfMonitors();
            }

        }
    }
}
