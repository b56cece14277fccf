/*
 * Keeps the space-wall layout held by the registry service in step with the last-preset file
 * handled by PresetReaderWriter. GetCurrentPreset creates the file from the registry when it is
 * missing. It then moves any wall or mirror monitor the file does not list into the extended
 * group, and returns what the file holds. ApplyPreset writes an edited preset to both stores.
 * SetAdjustedMonitorsAsExtended calibrates walls, breaks up every wall and mirror group into the
 * extended group and rebuilds the file from the registry.
 */
using Zenlelin.Common.Domain.Models.WallsModels;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class SpaceWallPresetService : ISpaceWallPresetService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ISpaceWallRegistryService _registryService;

        /// <summary>
        /// The `as` cast gives null when the passed service does not implement
        /// ISpaceWallRegistryService. Every method here uses the field, so only such a service
        /// works.
        /// </summary>
        public SpaceWallPresetService(IRegistryService registryService)
        {
            _registryService = registryService as ISpaceWallRegistryService;
        }

        public Preset GetCurrentPreset()
        {
            bool lastPresetFileExists = PresetReaderWriter.LastPresetFileExists();
            // Creating the file only happens on the first read. Once the file exists, its contents
            // are the reference that later registry states are compared against.
            if (!lastPresetFileExists)
            {
                Preset presetFromRegistry = _registryService.GetPresetFromRegistry();
                bool presetContainsAdjustedMonitors = DoesPresetContainAdjustedMonitorsGroupWithMonitors(presetFromRegistry);
                // A registry preset whose walls and mirror groups are all empty is written to the
                // file as is.
                if (presetContainsAdjustedMonitors)
                {
                    List<WallMonitor> phantomMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                        .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors)).ToList();

                    SetAllMonitorsExtended(phantomMonitors);
                    // Reads the registry again after the move so the file records the post-move
                    // state instead of the earlier snapshot.
                    presetFromRegistry = _registryService.GetPresetFromRegistry();
                }

                PresetReaderWriter.WriteLastPreset(presetFromRegistry);
            }
            // Runs on every call, including right after the file was created. In that case the
            // file matches the registry, so no monitor should be found.
            SetPhantomMonitorsAsExtended();
            Preset lastPreset = PresetReaderWriter.ReadLastPreset();
            return lastPreset;
        }

        /// <summary>
        /// A phantom is a monitor that sits in a registry wall or mirror group but whose
        /// MonitorHandler appears in none of the file's walls or mirror groups.
        /// </summary>
        private void SetPhantomMonitorsAsExtended()
        {
            Preset lastPreset = PresetReaderWriter.ReadLastPreset();
            Preset presetFromRegistry = _registryService.GetPresetFromRegistry();

            IEnumerable<WallMonitor> registryPresetAdjustedMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                    .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirror => mirror.Monitors));
            IEnumerable<WallMonitor> lastPresetAdjustedMonitors = lastPreset.Walls.SelectMany(wall => wall.Monitors)
                .Concat(lastPreset.MirrorGroups.SelectMany(mirror => mirror.Monitors));

            // All over an empty sequence returns true. If the file's walls and mirror groups hold
            // no monitors, every registry wall and mirror monitor counts as phantom. Both
            // sequences are lazy, so the file's monitors are enumerated again for each registry
            // monitor.
            List<WallMonitor> phantomMonitors = registryPresetAdjustedMonitors.Where(registryMonitor =>
                lastPresetAdjustedMonitors.All(lastPresetMonitor => registryMonitor.MonitorHandler != lastPresetMonitor.MonitorHandler)).ToList();

            // The registry is only written, and activity only refreshed, when at least one phantom
            // was found.
            if (phantomMonitors.Count > 0)
            {
                SetAllMonitorsExtended(phantomMonitors);
                UpdateActivityStatusOfMonitors();
            }
        }

        /// <summary>
        /// Clears WallIndex before saving so the monitors enter the extended group with no wall.
        /// They are removed from their walls by screen name before the save.
        /// </summary>
        private void SetAllMonitorsExtended(List<WallMonitor> phantomMonitors)
        {
            foreach (var monitor in phantomMonitors)
            {
                monitor.WallIndex = null;
            }
            DeleteMonitorsFromWalls(phantomMonitors);
            _registryService.SaveExtendedGroup(phantomMonitors);
        }

        private bool DoesPresetContainAdjustedMonitorsGroupWithMonitors(Preset preset)
        {
            bool mirrorGroupContainsMonitors = DoesAdjustedMonitorsGroupContainMonitors(preset.MirrorGroups);
            bool wallsContainMonitors = DoesAdjustedMonitorsGroupContainMonitors(preset.Walls);

            return wallsContainMonitors || mirrorGroupContainsMonitors;
        }

        private bool DoesAdjustedMonitorsGroupContainMonitors(IEnumerable<AdjustedMonitorsGroup> groups)
        {
            // Any returns false for an empty group list, so a preset with no groups counts as
            // empty.
            bool groupsContainMonitors = groups.Any(group => group.Monitors.Count > 0);
            return groupsContainMonitors;
        }

        public void ApplyPreset(Preset preset)
        {
            // A preset that was not edited is only written to the file; the registry stays
            // untouched.
            if (!preset.IsUpdated)
            {
                PresetReaderWriter.WriteLastPreset(preset);
                return;
            }

            // Order matters: extended monitors are removed from their registry walls before
            // ChangePresetProperties and SavePreset store the new layout.
            SetMonitorIndexesInExtendedGroup(preset);
            DeleteMonitorsFromWalls(preset.ExtendedGroup.Monitors);
            ChangePresetProperties(preset);
            _registryService.SavePreset(preset);
            
            PresetReaderWriter.WriteLastPreset(preset);

            foreach (var wall in preset.Walls)
            {
                // A wall with monitors gets its calibration state and index. An empty wall
                // triggers the call with false and null.
                if (wall.Monitors.Count != 0)
                {
                    CalibrationHelper.SetBackgroundImage(wall.IsCalibrated, wall.WallIndex);
                }
                else
                {
                    CalibrationHelper.SetBackgroundImage(false, null, false);
                }
            }
        }

        public void UpdateActivityStatusOfMonitors()
        {
            Preset lastPreset = PresetReaderWriter.ReadLastPreset();
            // With no file there is nothing to update and the registry is not read.
            if (lastPreset != null)
            {
                Preset presetFromRegistry = _registryService.GetPresetFromRegistry();
                // The extended group is replaced wholesale by the registry's list, while wall and
                // mirror monitors only get their IsActive copied.
                lastPreset.ExtendedGroup.Monitors = presetFromRegistry.ExtendedGroup.Monitors;

                UpdateGroupsActivity(lastPreset.Walls, presetFromRegistry, true);
                UpdateGroupsActivity(lastPreset.MirrorGroups, presetFromRegistry, false);

                PresetReaderWriter.WriteLastPreset(lastPreset);
            }
        }

        /// <summary>
        /// Iterate through each wall group of the preset loaded in the UI
        /// Find the wall monitor with the same monitor handle as in the
        /// registry. Override the current state with the registry state.
        /// </summary>
        /// <param name="groups">Wall or mirror groups</param>
        /// <param name="presetFromRegistry">Preset loaded from the registry</param>
        /// <param name="isWall">A flag indicating if the iteration (the provided group)
        /// is a wall or mirror group</param>
        private void UpdateGroupsActivity(IEnumerable<AdjustedMonitorsGroup> groups, 
            Preset presetFromRegistry, bool isWall)
        {
            foreach (var group in groups)
            {
                AdjustedMonitorsGroup registryGroup = null;

                if (isWall)
                {
                    // SingleOrDefault throws if two registry groups share a WallIndex. A group
                    // with no registry match keeps its monitors' current activity.
                    registryGroup = presetFromRegistry.Walls.SingleOrDefault(vw => vw.WallIndex == group.WallIndex);
                }
                else
                {
                    registryGroup = presetFromRegistry.MirrorGroups.SingleOrDefault(vw => vw.WallIndex == group.WallIndex);
                }

                if (registryGroup != null)
                {
                    foreach (var monitor in group.Monitors)
                    {
                        // Likewise, monitor handles must be unique within a registry group. A
                        // monitor missing from the registry keeps its IsActive.
                        var registryMonitor = registryGroup.Monitors.SingleOrDefault(mr => mr.MonitorHandler == monitor.MonitorHandler);
                        if (registryMonitor != null)
                        {
                            monitor.IsActive = registryMonitor.IsActive;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads the registry once. That snapshot supplies both the walls to calibrate and the
        /// monitors to move. The file is deleted, the wall keys are removed, and the file is
        /// rewritten from a fresh registry read.
        /// </summary>
        public async Task SetAdjustedMonitorsAsExtended()
        {
            Preset presetFromRegistry = _registryService.GetPresetFromRegistry();

            await CalibrateAllWallsAsync(presetFromRegistry.Walls);
            PresetReaderWriter.DeleteLastPreset();

            List<WallMonitor> phantomMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors)).ToList();
            
            SetAllMonitorsExtended(phantomMonitors);
            RemoveAllWallsFromRegistry();

            presetFromRegistry = _registryService.GetPresetFromRegistry();
            PresetReaderWriter.WriteLastPreset(presetFromRegistry);
        }

        /// <summary>
        /// Calibrates walls one at a time in list order. A wall whose Monitors is null or empty is
        /// skipped.
        /// </summary>
        private async Task CalibrateAllWallsAsync(List<Wall> walls)
        {
            foreach (var wall in walls)
            {
                if (wall.Monitors != null && wall.Monitors.Count > 0)
                {
                    await WallsSignalRInteractionManager.CalibrateWallAsync(wall);
                }
            }
        }

        private void SetMonitorIndexesInExtendedGroup(Preset preset)
        {
            // Each extended monitor's label becomes its index as text; for example, MonitorIndex 2
            // gives DisplayText "2".
            foreach (var monitor in preset.ExtendedGroup.Monitors)
            {
                monitor.DisplayText = monitor.MonitorIndex.ToString();
            }
        }

        /// <summary>
        /// Each monitor is removed by ScreenName alone, one registry call per monitor.
        /// </summary>
        public void DeleteMonitorsFromWalls(IEnumerable<WallMonitor> monitors)
        {
            foreach (var monitor in monitors)
            {
                _registryService.DeleteMonitorFromWall(monitor.ScreenName);
            }
        }

        /// <summary>
        /// Works only on the preset object. Extended monitors lose their wall. Each monitor of an
        /// aligned wall takes the wall's index and resolution, so a 3840 by 1080 wall sets every
        /// one of its monitors to Width 3840 and Height 1080.
        /// </summary>
        public static void ChangePresetProperties(Preset preset)
        {
            preset.ExtendedGroup.Monitors.ForEach(m => m.WallIndex = null);

            foreach (var wall in preset.Walls)
            {
                // Monitors on a wall that is not aligned keep their WallIndex and size.
                if (wall.IsAligned)
                {
                    foreach (var monitor in wall.Monitors)
                    {
                        monitor.WallIndex = wall.WallIndex;
                        monitor.Width = wall.ResolutionWidth;
                        monitor.Height = wall.ResolutionHeight;
                    }
                }
            }

            foreach (var mirrorGroup in preset.MirrorGroups)
            {
                // Mirror groups copy their resolution into Width and Height whether or not they
                // hold monitors.
                mirrorGroup.Width = mirrorGroup.ResolutionWidth;
                mirrorGroup.Height = mirrorGroup.ResolutionHeight;
            }
        }

        private void RemoveAllWallsFromRegistry()
        {
            // Opens the base settings key writable so its subkeys can be deleted. If the key does
            // not exist, nothing is removed.
            using (var regKey = _registryService.GetHLocalRegisteryKey()
                        .OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
            {
                if (regKey != null)
                {
                    string[] subKeys = regKey?.GetSubKeyNames();

                    if (subKeys != null)
                    {
                        // Selects every subkey whose name contains the wall name as a
                        // case-sensitive substring, not only exact matches.
                        string[] walls = subKeys.ToList().FindAll(wall => wall.Contains(SpacedeskConstants.WallName)).ToArray();

                        foreach (var wall in walls)
                        {
                            // A failure on one key is ignored so the remaining wall keys are still
                            // deleted.
                            try
                            {
                                regKey.DeleteSubKeyTree(wall);
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }
            }
        }
    }
}
