/*
 * Reads and writes a display-wall layout under a base key in the local-machine registry, turning
 * it into a Preset of walls, mirror groups and extended monitors, and back. The shared static keys
 * (IDisplay, DeviceMap, MDisplay, WDisplay) are set in the constructor and replaced by some saves.
 * DeviceMap maps each screen name to a type identifier, and its subkeys hold per-monitor geometry.
 * Reading builds walls from WDisplay first, then places every current screen by its DeviceMap
 * value. SavePreset clears the DeviceMap values and then writes extended, mirror and wall data in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelin.Common.Domain.Enums.Walls;
using Zenlelin.Common.Domain.Models.WallsModels;
using AldeLix.Helpers;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.WinApi.Implementations;
using Microsoft.Win32;
using log4net;

namespace AldeLix.Walls.Services.UsbWallServices
{
    /// <summary>
    /// Service for managing registry.
    /// </summary>
    public class USBWallRegistryService : IUSBWallRegistryService, IRegistryService
    {
        #region Fields
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Registry key for Open GL base.
        /// </summary>
        public static RegistryKey OsBaseRegistryKey { get; set; }

        /// <summary>
        /// Registry sub key for devices.
        /// </summary>
        private static RegistryKey DeviceMap { get; set; }

        /// <summary>
        /// Registry sub key for mirror monitors.
        /// </summary>
        private static RegistryKey MDisplay { get; set; }

        /// <summary>
        /// Registry sub key for walls.
        /// </summary>
        private static RegistryKey WDisplay { get; set; }

        /// <summary>
        /// Registry sub key for info.
        /// </summary>
        private static RegistryKey IDisplay { get; set; }

        /// <summary>
        /// Registry subkey for local machine.
        /// </summary>
        private static RegistryKey HKeyLocalMachine { get; set; }

        /// <summary>
        /// Quality property.
        /// </summary>
        public int Quality { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public USBWallRegistryService()
        {
            // Screens are checked before any registry key is opened, so a machine with no active
            // screens gets InvalidOperationException and the shared keys keep whatever an earlier
            // instance set.
            ValidateScreenListIsNotEmpty();
            // The keys are static and shared by all instances, and each construction reassigns
            // them. CreateRegistryKeys must run before SetQualityFromRegistry, which reads from
            // IDisplay.
            CreateRegistryKeys();

            SetQualityFromRegistry();

            // HKeyLocalMachine is used by SaveExtendedGroup. Its view follows the OS bitness, the
            // same choice CreateOsBaseRegistryKey makes.
            if (Environment.Is64BitOperatingSystem)
            {
                HKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                HKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
        }

        #endregion

        /// <inheritdoc />
        public Preset GetPresetFromRegistry()
        {
            // Walls are added before monitors because AddMonitorToWalls looks up each wall by
            // GroupId in preset.Walls. A monitor whose wall is absent is only logged and left out.
            try
            {
                var preset = new Preset { Quality = Quality };
                AddWallsToPreset(preset);
                AddMonitorsToPreset(preset);

                return preset;
            }
            catch (Exception exception)
            {
                // A failure in either step is logged and rethrown wrapped in a plain Exception
                // with the same message, so callers get the cause from InnerException.
                _logger.Error(ErrorMessageConstants.GetPresetError, exception);
                throw new Exception(ErrorMessageConstants.GetPresetError, exception);
            }
        }

        /// <inheritdoc />
        public void DeleteAllDevicesAndWalls()
        {
            // DeviceMap values (screen name to type identifier) go first, then its subkeys, which
            // hold per-monitor geometry. Each null-conditional covers a key that was never opened.
            var deviceMapValues = DeviceMap?.GetValueNames();
            if (deviceMapValues != null)
            {
                foreach (var deviceMapValue in deviceMapValues)
                {
                    DeviceMap.DeleteValue(deviceMapValue);
                }
            }

            var deviceMapSubKeys = DeviceMap?.GetSubKeyNames();
            if (deviceMapSubKeys != null)
            {
                foreach (var deviceMapSubKeys1 in deviceMapSubKeys)
                {
                    DeviceMap.DeleteSubKey(deviceMapSubKeys1);
                }
            }

            // Only the values of MDisplay are removed. There is no subkey pass for it here.
            var mirrorValues = MDisplay?.GetValueNames();
            if (mirrorValues != null)
            {
                foreach (var mirrorValue in mirrorValues)
                {
                    MDisplay.DeleteValue(mirrorValue);
                }
            }

            var wallsValues = WDisplay?.GetValueNames();
            if (wallsValues != null)
            {
                foreach (var wallsValue in wallsValues)
                {
                    WDisplay.DeleteValue(wallsValue);
                }
            }

            // Wall subkeys are matched by a case-sensitive "Wall" substring.
            // DeleteNotExistingWallsFromRegistry instead lowercases each name and checks a prefix.
            var walls = WDisplay?.GetSubKeyNames()?.Where(t => t.Contains("Wall"));
            if (walls != null)
            {
                foreach (var wall in walls)
                {
                    WDisplay.DeleteSubKey(wall);
                }
            }
        }

        /// <inheritdoc />
        public void SaveExtendedGroup(List<WallMonitor> extendedMonitors)
        {
            _logger.Info(InfoMessageConstants.SaveExtendedGroupStarted);
            try
            {
                // The list's contents are not written anywhere. A non-empty list only triggers
                // removal, through HKeyLocalMachine, of every WDisplay subkey whose name contains
                // WallName, each with its whole subtree. An empty or null list leaves the registry
                // untouched.
                if (extendedMonitors != null && extendedMonitors.Any())
                {
                    using (var wRegistryKey = HKeyLocalMachine.OpenSubKey(
                        OsBaseConstants.BaseRegistryKey + "\\" + OsBaseConstants.WDisplayKeyName, true))
                    {
                        if (wRegistryKey != null)
                        {
                            var wallKeys = wRegistryKey?.GetSubKeyNames()?
                                .Where(wall => wall.Contains(OsBaseConstants.WallName)).ToList();
                            foreach (var wallKey in wallKeys)
                            {
                                wRegistryKey.DeleteSubKeyTree(wallKey, throwOnMissingSubKey: false);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error(ErrorMessageConstants.SaveExtendedGroupError, exception);
                throw new Exception(ErrorMessageConstants.SaveExtendedGroupError, exception);
            }
        }

        /// <inheritdoc />
        public void SetDisplayTextForExtendedMonitors(IReadOnlyList<WallMonitor> wallMonitors)
        {
            // Screens are refreshed first, so the lookup sees the current set. Each monitor is
            // matched by ScreenName against the screen values. With no match, FirstOrDefault gives
            // the default pair, whose Key 0 sets DisplayText to "0".
            USBWallScreensHelper.RetrieveScreens();
            var screens = USBWallScreensHelper.ScreensList;

            for (var index = 0; index < wallMonitors.Count; index++)
            {
                var device = screens.FirstOrDefault(x => x.Value == wallMonitors[index].ScreenName);
                var displayText = device.Key;
                wallMonitors[index].DisplayText = displayText.ToString();
            }
        }

        /// <inheritdoc />
        public void SavePreset(Preset preset)
        {
            // Quality is stored on the instance and in IDisplay before any mapping is touched.
            Quality = (int)preset.Quality;
            IDisplay.SetValue(OsBaseConstants.QualityKeyName, Quality);

            // Every DeviceMap value is cleared first, so a screen left out of the preset keeps no
            // stale mapping. The saves then write extended, mirror and wall values in that order,
            // and a screen name in more than one group ends with the last write. ExtendedGroup and
            // MirrorGroups must be non-null, or the calls below throw.
            DeleteDeviceMapValues();

            SaveExtendedMonitors(preset.ExtendedGroup.Monitors);
            SaveMirrorMonitors(preset.MirrorGroups.SelectMany(group => group.Monitors).ToList());
            SaveWallMonitors(preset.Walls);
        }

        /// <inheritdoc />
        public void SetMonitorIdMappingValue(WallMonitor monitor)
        {
            // A missing value leaves IdMappingValue unchanged. Otherwise it becomes the decimal
            // text of the stored number.
            var value = DeviceMap.GetValue(monitor.ScreenName);
            if (value != null)
            {
                var idMappingValue = Convert.ToInt64(value).ToString();
                monitor.IdMappingValue = idMappingValue;
            }
        }

        /// <inheritdoc />
        public void DeleteAllRegistrySubKeyValues(RegistryKey registryKey)
        {
            // Both name lists are read up front, before any deletion changes the key. Values are
            // deleted at each level. Subkeys are not deleted but visited recursively, and the one
            // named LicenseKeysRegistryName is skipped with everything below it. The tree
            // therefore survives with its values cleared, except under that subkey.
            var subKeyNames = registryKey.GetSubKeyNames();
            var valueNames = registryKey.GetValueNames();

            // Delete values
            foreach (var valueName in valueNames)
            {
                registryKey.DeleteValue(valueName);
            }

            // Delete subkeys
            foreach (var subkeyName in subKeyNames)
            {
                if (subkeyName != ValueConstants.LicenseKeysRegistryName)
                {
                    // Open the subkey for writing
                    var subKey = registryKey.OpenSubKey(subkeyName, true);
                    if (subKey != null)
                    {
                        DeleteAllRegistrySubKeyValues(subKey);
                    }
                }
            }
        }

        /// <inheritdoc />
        public int GetMonitorsCountFromRegistry()
        {
            // Reopens IDisplay and DeviceMap and replaces the shared static handles. If IDisplay
            // is missing, DeviceMap keeps its earlier handle. The count is of DeviceMap subkeys
            // (the per-monitor geometry keys), not of its screen-name values.
            IDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.IDisplayKeyName, true);

            if (IDisplay != null)
            {
                DeviceMap = IDisplay.OpenSubKey(OsBaseConstants.DeviceMapKeyName, true);
            }

            return DeviceMap.SubKeyCount;
        }

        #region Private methods
        /// <summary>
        /// A fixed span set by StartCharLetter and EndCharLetter is removed first. If the rest
        /// parses to ZeroType, that value is used. Otherwise the same span keeps being removed
        /// while the character at the current position is '0', and index-- holds the loop on that
        /// position as the string shrinks. Convert.ToInt32 throws FormatException if what remains
        /// is not a number.
        /// </summary>
        private static int GetMirrorGroupNumber(string monitorTypeIdentifier)
        {
            monitorTypeIdentifier = monitorTypeIdentifier.Remove(
                OsBaseConstants.StartCharLetter,
                OsBaseConstants.EndCharLetter);
            int.TryParse(monitorTypeIdentifier, out var parsedValue);

            if (parsedValue == OsBaseConstants.ZeroType)
            {
                monitorTypeIdentifier = OsBaseConstants.ZeroType.ToString();
            }
            else
            {
                for (var index = 0; index < monitorTypeIdentifier.Length; index++)
                {
                    if (monitorTypeIdentifier[index] == '0')
                    {
                        monitorTypeIdentifier = monitorTypeIdentifier.Remove(
                            OsBaseConstants.StartCharLetter,
                            OsBaseConstants.EndCharLetter);
                        index--;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return Convert.ToInt32(monitorTypeIdentifier);
        }

        private void AddMonitorToWalls(
            Preset preset,
            string monitorTypeIdentifier,
            KeyValuePair<int, string> screen,
            string idMappingValue)
        {
            // The identifier is read as hex from its end: the last digit is the group, and the two
            // digits before it are the screen index. For "80000051", as CreateWallDisplayNames
            // writes it, groupId is 1 and screenIndex is 5.
            var groupId = Convert.ToInt32(monitorTypeIdentifier.Substring(monitorTypeIdentifier.Length - 1), 16);
            var screenIndex = Convert.ToInt32(monitorTypeIdentifier.Substring(monitorTypeIdentifier.Length - 3, 2), 16);

            var groupWall = preset.Walls.FirstOrDefault(wall => wall.GroupId == groupId);
            if (groupWall == null)
            {
                _logger.WarnFormat("wDisplay group ({0}) not found for screen index {1}!", groupId, screenIndex);
                return;
            }

            // Column and row come from screenIndex in row-major order, and both are null when the
            // wall has zero columns. With screenIndex 5 and 3 columns, column is 5 % 3 = 2 and row
            // is ceil(6 / 3) - 1 = 1, undoing the column + row * Columns used on save.
            var column = groupWall.Columns == 0 ? null : (int?)(screenIndex % groupWall.Columns);
            var row = groupWall.Columns == 0 ? null : (int?)(Math.Ceiling((double)(screenIndex + 1) / groupWall.Columns) - 1);
            // The text is "W-", then 'A' advanced by groupId modulo MonitorsInGroupCount, then the
            // one-based index. Group 0 with screenIndex 5 gives "W-A6".
            var displayText = $"W-{(char)('A' + (groupId % OsBaseConstants.MonitorsInGroupCount))}{screenIndex + 1}";
            var isRotated = monitorTypeIdentifier[OsBaseConstants.RotationCharacterIndex] == OsBaseConstants.RotationCharacter;

            var monitor = new WallMonitor
            {
                DisplayText = displayText,
                MonitorHandler = screen.Key.ToString(),
                ScreenName = screen.Value,
                FunctionType = FunctionType.Wall,
                IdMappingValue = idMappingValue,
                GroupId = groupId,
                IsRotated = isRotated,
                Column = column,
                Row = row,
                IsActive = true
            };

            // Geometry read here may clear the wall's IsAligned flag before the monitor joins the
            // wall. Single throws if two walls share the group id.
            SetWallMonitorPropertiesFromRegistry(monitor, groupWall);
            preset.Walls.Single(wall => wall.GroupId == groupId).Monitors.Add(monitor);
        }

        private void SetWallMonitorPropertiesFromRegistry(WallMonitor monitor, Wall wallForTheMonitor)
        {
            // The geometry subkey is found by exact screen name. Without one, the monitor keeps
            // its defaults and the wall keeps its alignment.
            var monitorSubKeyName = DeviceMap.GetSubKeyNames()
                .SingleOrDefault(key => key == monitor.ScreenName);
            if (monitorSubKeyName != null)
            {
                var monitorKey = DeviceMap.OpenSubKey(monitorSubKeyName);
                ValidationHelper.ValidateDoesItemIsNotNull(
                    monitorKey,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitorSubKeyName),
                    nameof(SetWallMonitorPropertiesFromRegistry));

                // Each of the five values is parsed as hex. Any one that parses marks the wall as
                // not aligned, which makes SaveWallMonitors write geometry for every monitor of
                // that wall instead of deleting it.
                var isModified = false;
                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(monitorKey, OsBaseConstants.Width),
                        System.Globalization.NumberStyles.HexNumber, null, out var widthInteger))
                {
                    monitor.Width = widthInteger;
                    isModified = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(monitorKey, OsBaseConstants.Height),
                        System.Globalization.NumberStyles.HexNumber, null, out var heightInteger))
                {
                    monitor.Height = heightInteger;
                    isModified = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(monitorKey, OsBaseConstants.Rotation),
                        System.Globalization.NumberStyles.HexNumber, null, out var angleInteger))
                {
                    monitor.Angle = angleInteger;
                    isModified = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(monitorKey, OsBaseConstants.OriginX),
                        System.Globalization.NumberStyles.HexNumber, null, out var leftPositionInteger))
                {
                    monitor.LeftPosition = leftPositionInteger;
                    isModified = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(monitorKey, OsBaseConstants.OriginY),
                        System.Globalization.NumberStyles.HexNumber, null, out var topPositionInteger))
                {
                    monitor.TopPosition = topPositionInteger;
                    isModified = true;
                }

                if (isModified)
                {
                    wallForTheMonitor.IsAligned = false;
                }

                monitorKey.Close();
            }
        }

        private void AddMonitorToMirrorGroup(
            Preset preset,
            int groupId,
            KeyValuePair<int, string> screen,
            string idMappingValue)
        {
            // The dictionary lives for this call only. It ends up holding the existing group's
            // monitor count plus one, or 1 for a new group or one with null Monitors. A group 0
            // already holding two monitors gives the new one "M-A3".
            var monitorsCountDict = new Dictionary<int, int>();
            var existingMirrorGroup = preset.MirrorGroups.FirstOrDefault(mirrorGroup => mirrorGroup.GroupId == groupId);
            if (existingMirrorGroup?.Monitors != null)
            {
                monitorsCountDict[groupId] = existingMirrorGroup.Monitors.Count;
            }

            if (!monitorsCountDict.ContainsKey(groupId))
            {
                monitorsCountDict[groupId] = 1;
            }
            else
            {
                monitorsCountDict[groupId] += 1;
            }

            var displayText = $"M-{(char)('A' + (groupId % OsBaseConstants.MonitorsInGroupCount))}{monitorsCountDict[groupId]}";
            var monitor = new WallMonitor
            {
                DisplayText = displayText,
                MonitorHandler = screen.Key.ToString(),
                ScreenName = screen.Value,
                FunctionType = FunctionType.Duplicate,
                IdMappingValue = idMappingValue,
                GroupId = groupId,
                IsActive = true
            };

            // The group is created on first use. Single afterwards throws if more than one group
            // shares the id.
            if (preset.MirrorGroups.All(mirrorGroup => mirrorGroup.GroupId != groupId))
            {
                preset.MirrorGroups.Add(new MirrorGroup { GroupId = groupId });
            }

            preset.MirrorGroups.Single(mirrorGroup => mirrorGroup.GroupId == groupId).Monitors.Add(monitor);
        }

        private void AddMonitorToExtendedGroup(Preset preset, string screenId, KeyValuePair<int, string> screen)
        {
            // Extended monitors use the screen id as both display text and handler, and carry no
            // group or mapping value.
            var monitor = new WallMonitor
            {
                DisplayText = screenId,
                MonitorHandler = screenId,
                ScreenName = screen.Value,
                FunctionType = FunctionType.Extended,
                IsActive = true
            };

            preset.ExtendedGroup.Monitors.Add(monitor);
        }

        private int GetDeviceIndex(string screenName, IList<string> deviceNames)
        {
            // The exact screen name is tried first, then the name with TRAILING_ZEROS appended.
            // NotExistingIndex comes back when neither is a DeviceMap value name.
            var deviceIndex = deviceNames.IndexOf(screenName);
            if (deviceIndex == OsBaseConstants.NotExistingIndex)
            {
                deviceIndex = deviceNames.IndexOf(screenName + OsBaseConstants.TRAILING_ZEROS);
            }

            return deviceIndex;
        }

        private void AddWallsToPreset(Preset preset)
        {
            var wallPropertiesList = GetWallsProperties();
            // GroupId is the position in the returned list. When a wall subkey was skipped as
            // missing, the walls after it get ids one lower than their registry index. Each wall
            // starts aligned, and monitor geometry read later may clear that.
            for (var i = 0; i < wallPropertiesList.Count; i++)
            {
                var wallProperties = wallPropertiesList.ElementAt(i);
                // The indexer throws KeyNotFoundException for any of these names that is not in
                // WallPropertyNames, since the dictionary holds only those names.
                var wall = new Wall
                {
                    BeselCorrectionHeight = wallProperties[OsBaseConstants.BezelHeight],
                    BeselCorrectionWidth = wallProperties[OsBaseConstants.BezelWidth],
                    ResolutionHeight = wallProperties[OsBaseConstants.WallDisplayHeight],
                    ResolutionWidth = wallProperties[OsBaseConstants.WallDisplayWidth],
                    Columns = wallProperties[OsBaseConstants.WallDisplayCol],
                    Rows = wallProperties[OsBaseConstants.WallDisplayRow],
                    GroupId = i,
                    IsAligned = true
                };

                preset.Walls.Add(wall);
            }
        }

        private static List<Dictionary<string, int>> GetWallsProperties()
        {
            var wallProperties = new List<Dictionary<string, int>>();
            var wallCount = 0;

            // Without WDisplay, or with a count that is missing or not hex, wallCount stays 0 and
            // the list is empty.
            if (WDisplay != null)
            {
                var wallCountFromRegistry = GetValueFromRegistryByKeyAndSubKeyName(
                    WDisplay,
                    OsBaseConstants.WallCountKeyName);

                int.TryParse(wallCountFromRegistry, System.Globalization.NumberStyles.HexNumber, null, out wallCount);
            }

            for (var i = 0; i < wallCount; i++)
            {
                // Names come from the WallKeyName format with indexes 0 to count - 1, as
                // SaveWallMonitors writes them. A missing subkey is logged and skipped, so the
                // list can be shorter than the count.
                var wallSubKeyName = string.Format(OsBaseConstants.WallKeyName, i);
                var wallSubKey = WDisplay?.OpenSubKey(wallSubKeyName);

                if (wallSubKey != null)
                {
                    var wallSubKeyDict = new Dictionary<string, int>();

                    foreach (var wallPropertyName in OsBaseConstants.WallPropertyNames)
                    {
                        var property = GetValueFromRegistryByKeyAndSubKeyName(wallSubKey, wallPropertyName);
                        // A missing or unparsable property is stored as 0, since TryParse sets its
                        // out value to zero on failure.
                        int.TryParse(property, System.Globalization.NumberStyles.HexNumber, null, out var propertyValue);
                        wallSubKeyDict.Add(wallPropertyName, propertyValue);
                    }

                    wallProperties.Add(wallSubKeyDict);
                }
                else
                {
                    _logger.WarnFormat("Subkey {0} not exist!", wallSubKeyName);
                }
            }

            return wallProperties;
        }

        private static string GetValueFromRegistryByKeyAndSubKeyName(RegistryKey registryKey, string name)
        {
            // A missing value gives null, which no TryParse takes, so absent properties read as
            // zero where the callers default them and are not taken as values of their own.
            var value = registryKey.GetValue(name);
            // A present value goes through Int64 and DwordToStringFormat, and every caller parses
            // the text with NumberStyles.HexNumber.
            return value == null ? null : Convert.ToInt64(value).ToString(OsBaseConstants.DwordToStringFormat);
        }

        private void CreateRegistryKeys()
        {
            CreateOsBaseRegistryKey();

            // IDisplay and DeviceMap are created when missing, since quality and every mapping go
            // through them. MDisplay and WDisplay are only opened and stay null until
            // SaveMirrorMonitors or SaveWallMonitors create them.
            IDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.IDisplayKeyName, true);
            if (IDisplay == null)
            {
                IDisplay = OsBaseRegistryKey.CreateSubKey(OsBaseConstants.IDisplayKeyName);
            }

            DeviceMap = IDisplay.OpenSubKey(OsBaseConstants.DeviceMapKeyName, true);
            if (DeviceMap == null)
            {
                DeviceMap = IDisplay.CreateSubKey(OsBaseConstants.DeviceMapKeyName);
            }

            MDisplay = OpenOsBaseRegistrySubKey(OsBaseConstants.MDisplayKeyName);
            WDisplay = OpenOsBaseRegistrySubKey(OsBaseConstants.WDisplayKeyName);
        }

        private void ValidateScreenListIsNotEmpty()
        {
            // The shared screen list is refreshed before it is checked, so the result reflects the
            // screens present now.
            USBWallScreensHelper.RetrieveScreens();
            var isScreenListEmpty = !USBWallScreensHelper.ScreensList.Any();

            if (isScreenListEmpty)
            {
                throw new InvalidOperationException(ErrorMessageConstants.NoActiveDevices);
            }
        }

        private void CreateOsBaseRegistryKey()
        {
            RegistryKey registryKey;
            if (Environment.Is64BitOperatingSystem)
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            // The base subkey is opened writable, or created when absent, so OsBaseRegistryKey is
            // set after this call.
            OsBaseRegistryKey = registryKey.OpenSubKey(OsBaseConstants.BaseRegistryKey, true);
            if (OsBaseRegistryKey == null)
            {
                OsBaseRegistryKey = registryKey.CreateSubKey(OsBaseConstants.BaseRegistryKey);
            }
        }

        private RegistryKey OpenOsBaseRegistrySubKey(string subKeyName)
        {
            // Returns null when the subkey does not exist. Callers handle that with null checks or
            // by creating the key when saving.
            return OsBaseRegistryKey.OpenSubKey(subKeyName, true);
        }

        private void SetQualityFromRegistry()
        {
            // QualityDefaultValue is used when IDisplay lacks the value. Convert.ToInt32 throws if
            // the stored value is not numeric.
            Quality = Convert.ToInt32(IDisplay.GetValue(OsBaseConstants.QualityKeyName, OsBaseConstants.QualityDefaultValue));
        }

        private void SaveWallMonitors(IList<Wall> walls)
        {
            // The write path runs when at least one wall has monitors. WallCount is then
            // walls.Count, with empty walls included. Otherwise, geometry keys and wall subkeys
            // are removed, and the count is rewritten as the number of groups that have monitors.
            if (walls != null && walls.Any(wall => wall.Monitors.Any()))
            {
                WDisplay = OsBaseRegistryKey.CreateSubKey(OsBaseConstants.WDisplayKeyName);
                ValidationHelper.ValidateDoesItemIsNotNull(
                    WDisplay,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError,
                        OsBaseConstants.WDisplayKeyName),
                    nameof(SaveWallMonitors));

                WDisplay.SetValue(OsBaseConstants.WallCountKeyName, walls.Count, RegistryValueKind.DWord);

                var wallDisplayNames = CreateWallDisplayNames(walls);

                // For wall i, subkey i gets its sizes, DeviceMap gets a type identifier for each
                // of its monitors, and its monitors' geometry is written or cleared. Geometry keys
                // of screens no longer on any wall are deleted afterwards.
                for (var i = 0; i < wallDisplayNames.Count; i++)
                {
                    var wallSubKeyName = string.Format(OsBaseConstants.WallKeyName, i);

                    SetWallSubKeyValues(wallSubKeyName, walls[i]);
                    SetScreenNameValues(wallDisplayNames[i]);
                    SaveWallMonitors(walls[i]);
                }

                DeleteNotExistingMonitorsFromRegistry(walls);
            }
            else
            {
                DeleteNotExistingMonitorsFromRegistry(walls);
                DeleteNotExistingWallsFromRegistry(walls);
            }
        }

        /// <summary>
        /// Removes the existing WDisplay keys. This can happen after adjusting the walls (there will be modifications
        /// in the WDisplay keys and to avoid inheriting the old ones, they are deleted and recreated again bases on
        /// the current wall information in the client memory.
        /// </summary>
        private void DeleteNotExistingWallsFromRegistry(IEnumerable<Wall> walls)
        {
            // Subkeys are matched after lowercasing, then WallCount becomes the number of distinct
            // group ids among walls that have monitors. Without a WDisplay key nothing changes.
            var wDisplayKey = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.WDisplayKeyName, true);
            if (wDisplayKey != null)
            {
                var existingWallsSubkeys = wDisplayKey.GetSubKeyNames()
                    .Where(keyName => keyName.ToLower().StartsWith(OsBaseConstants.WallKeyPrefix));

                foreach (var wallSubkeyName in existingWallsSubkeys)
                {
                    wDisplayKey.DeleteSubKey(wallSubkeyName);
                }

                var wallsCount = walls
                    .Where(wall => wall.Monitors.Any())
                    .GroupBy(wall => wall.GroupId)
                    .Count();

                wDisplayKey.SetValue(OsBaseConstants.WallCountKeyName, wallsCount);
                wDisplayKey.Close();
            }
        }

        private void DeleteNotExistingMonitorsFromRegistry(IList<Wall> walls)
        {
            IEnumerable<string> monitorKeysToDelete;
            // A geometry subkey stays only while some wall monitor has its screen name. With a
            // null list every DeviceMap subkey is deleted. The filter is lazy, but it runs over
            // the array GetSubKeyNames already returned.
            if (walls != null)
            {
                monitorKeysToDelete = DeviceMap.GetSubKeyNames()
                    .Where(keyName => walls.SelectMany(wall => wall.Monitors)
                                              .All(monitor => monitor.ScreenName != keyName));
            }
            else
            {
                monitorKeysToDelete = DeviceMap.GetSubKeyNames();
            }

            foreach (var monitorKeyToDelete in monitorKeysToDelete)
            {
                DeviceMap.DeleteSubKey(monitorKeyToDelete);
            }
        }

        private void SaveWallMonitors(Wall wall)
        {
            foreach (var monitor in wall.Monitors)
            {
                // An aligned wall stores no geometry: an existing key has its five values deleted,
                // and no key is created. A non-aligned wall gets a key for each monitor, created
                // if needed.
                var monitorKey = DeviceMap.OpenSubKey(monitor.ScreenName, true);
                if (monitorKey == null && !wall.IsAligned)
                {
                    monitorKey = DeviceMap.CreateSubKey(monitor.ScreenName);
                }

                if (monitorKey != null)
                {
                    if (wall.IsAligned)
                    {
                        DeleteMonitorValues(monitorKey);
                    }
                    else
                    {
                        SetMonitorValues(monitorKey, monitor);
                    }

                    monitorKey.Close();
                }
            }
        }

        private void SetMonitorValues(RegistryKey monitorKey, WallMonitor monitor)
        {
            // The five values are written as DWORDs under the names
            // SetWallMonitorPropertiesFromRegistry reads back.
            monitorKey.SetValue(OsBaseConstants.Width, monitor.Width, RegistryValueKind.DWord);
            monitorKey.SetValue(OsBaseConstants.Height, monitor.Height, RegistryValueKind.DWord);
            monitorKey.SetValue(OsBaseConstants.Rotation, monitor.Angle, RegistryValueKind.DWord);
            monitorKey.SetValue(OsBaseConstants.OriginX, monitor.LeftPosition, RegistryValueKind.DWord);
            monitorKey.SetValue(OsBaseConstants.OriginY, monitor.TopPosition, RegistryValueKind.DWord);
        }

        private void DeleteMonitorValues(RegistryKey monitorKey)
        {
            // Passing false makes a missing value no error, so clearing an already clean key
            // succeeds.
            monitorKey.DeleteValue(OsBaseConstants.Width, false);
            monitorKey.DeleteValue(OsBaseConstants.Height, false);
            monitorKey.DeleteValue(OsBaseConstants.Rotation, false);
            monitorKey.DeleteValue(OsBaseConstants.OriginX, false);
            monitorKey.DeleteValue(OsBaseConstants.OriginY, false);
        }

        private void SetWallSubKeyValues(string wallSubKeyName, Wall wall)
        {
            // The wall subkey is opened writable or created with read-write permission.
            // ValidateDoesItemIsNotNull then reports a failure by subkey name before any value is
            // written.
            var wallSubKey = WDisplay.OpenSubKey(wallSubKeyName, true);
            if (wallSubKey == null)
            {
                wallSubKey = WDisplay.CreateSubKey(wallSubKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }

            ValidationHelper.ValidateDoesItemIsNotNull(
                wallSubKey,
                string.Format(ErrorMessageConstants.OpeningRegistryKeyError, wallSubKeyName),
                nameof(SetWallSubKeyValues));

            wallSubKey.SetValue(OsBaseConstants.WallDisplayHeight, wall.ResolutionHeight, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallDisplayWidth, wall.ResolutionWidth, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallDisplayCol, wall.Columns, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallDisplayRow, wall.Rows, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.BezelWidth, wall.BeselCorrectionWidth, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.BezelHeight, wall.BeselCorrectionHeight, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallWidth, wall.Width, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallAngle, wall.WallAngle, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallHeight, wall.Height, RegistryValueKind.DWord);
        }

        private void SetScreenNameValues(IEnumerable<KeyValuePair<string, uint>> screenNameValues)
        {
            foreach (var screenName in screenNameValues)
            {
                // The unchecked cast keeps the same 32 bits as a negative int, so 0x80000051 is
                // stored as -2147483567 and the DWORD holds the identifier's bit pattern.
                DeviceMap.SetValue(screenName.Key, (int)screenName.Value, RegistryValueKind.DWord);
            }
        }

        private static List<List<KeyValuePair<string, uint>>> CreateWallDisplayNames(IEnumerable<Wall> walls)
        {
            List<List<KeyValuePair<string, uint>>> wallDisplayNames = new List<List<KeyValuePair<string, uint>>>();
            try
            {
                foreach (var wall in walls.Where(wall => wall.Monitors != null))
                {
                    var monitorValueParams = new List<KeyValuePair<string, uint>>();
                    foreach (var monitor in wall.Monitors)
                    {
                        // GroupId.Value throws InvalidOperationException for a monitor without a
                        // group. The screen index is column + row * Columns when both are set,
                        // else the monitor's position in the list.
                        uint groupnum = (uint)monitor.GroupId.Value;
                        var screenIndex = monitor.Column.HasValue && monitor.Row.HasValue
                            ? monitor.Column.Value + monitor.Row.Value * wall.Columns
                            : wall.Monitors.IndexOf(monitor);
                        uint screennum = (uint)screenIndex;
                        string s = screennum.ToString("X2");
                        // The result is eight hex digits: "8000", then "2" if rotated or "0", then
                        // the two-digit screen index, then the one-digit group. Group 1, column 2,
                        // row 1 on a 3-column wall gives index 5 and "80000051", or "80002051"
                        // rotated. An index above 255 or a group above 15 adds a digit, and
                        // ToUInt32 then throws OverflowException.
                        string monitorTypeIdentifier =
                            $"{"8"}" +
                            $"{"0"}" +
                            $"{"0"}" +
                            $"{"0"}" +
                            $"{(monitor.IsRotated ? "2" : "0")}" +
                            $"{s[0]}" +
                            $"{s[1]}" +
                            $"{groupnum:X1}";

                        monitorValueParams.Add(new KeyValuePair<string, uint>(monitor.ScreenName,
                            Convert.ToUInt32(monitorTypeIdentifier, 16)));
                    }

                    wallDisplayNames.Add(monitorValueParams);
                }
            }
            catch (Exception exception)
            {
                // The error is logged and rethrown with throw, so the original stack trace is
                // kept.
                _logger.Error(exception.Message, exception);
                throw;
            }

            return wallDisplayNames;
        }

        private void SaveMirrorMonitors(IList<WallMonitor> monitors)
        {
            if (monitors != null && monitors.Any())
            {
                MDisplay = OsBaseRegistryKey.CreateSubKey(OsBaseConstants.MDisplayKeyName);
                ValidationHelper.ValidateDoesItemIsNotNull(
                    MDisplay,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError,
                        OsBaseConstants.MDisplayKeyName),
                    nameof(SaveMirrorMonitors));

                // MDisplay is created if needed, and ScreenCount is set to the number of distinct
                // group ids among the monitors.
                var mirrorCount = monitors.GroupBy(monitor => monitor.GroupId).Count();
                MDisplay.SetValue(OsBaseConstants.ScreenCountKeyName, mirrorCount, RegistryValueKind.DWord);

                foreach (var monitor in monitors)
                {
                    if (monitor.GroupId != null)
                    {
                        // Each grouped monitor gets BaseGroupId plus its group id under its screen
                        // name. A monitor without a group gets no value, so after
                        // DeleteDeviceMapValues it is unmapped unless another save writes that
                        // name.
                        var groupIdHex = GetMirrorGroupNumberFormat(monitor.GroupId.Value);
                        DeviceMap.SetValue(monitor.ScreenName, groupIdHex, RegistryValueKind.DWord);
                    }
                    else
                    {
                        _logger.Error("Failed to retrieve group id of monitor " + monitor.ScreenName);
                    }
                }
            }
            else
            {
                // With no mirror monitors, only MDisplay's screen count value is removed.
                DeleteNotExistingMirrorGroupsFromRegistry();
            }
        }

        private void DeleteNotExistingMirrorGroupsFromRegistry()
        {
            // Nothing happens when MDisplay was never opened. Otherwise the key is reopened
            // writable, and ScreenCount is removed only when present.
            if (MDisplay != null)
            {
                var mDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.MDisplayKeyName, true);

                ValidationHelper.ValidateDoesItemIsNotNull(
                    mDisplay,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError,
                        OsBaseConstants.MDisplayKeyName),
                    nameof(DeleteNotExistingMirrorGroupsFromRegistry));

                if (mDisplay.GetValue(OsBaseConstants.ScreenCountKeyName) != null)
                {
                    mDisplay.DeleteValue(OsBaseConstants.ScreenCountKeyName);
                }

                mDisplay.Close();
            }
        }

        private uint GetMirrorGroupNumberFormat(int groupId)
        {
            // The group id is offset by BaseGroupId, and GetMirrorGroupNumber undoes this when the
            // value is read back.
            return OsBaseConstants.BaseGroupId + (uint)groupId;
        }

        private void SaveExtendedMonitors(IList<WallMonitor> monitors)
        {
            if (monitors != null && monitors.Any())
            {
                // Each extended monitor gets value 0 under its screen name. GetDeviceIndex finds
                // that name on the next read, and AddMonitorToGroup decides its group from the 0.
                foreach (var monitor in monitors)
                {
                    DeviceMap.SetValue(monitor.ScreenName, 0, RegistryValueKind.DWord);
                }
            }
        }

        private void AddMonitorsToPreset(Preset preset)
        {
            // Key is the windows Id
            var positionsAndWindowsIds = Win32ApiHelper.GetPositionsAndWindowsIdsByScreenNumber();

            // Screens are refreshed, and the DeviceMap value names are read once into a list used
            // for every screen.
            USBWallScreensHelper.RetrieveScreens();
            var screens = USBWallScreensHelper.ScreensList;
            var deviceNames = DeviceMap.GetValueNames().ToList();

            foreach (var screen in screens)
            {
                var device = screen.Key.ToString();
                var screenName = screen.Value;
                var deviceIndex = GetDeviceIndex(screenName, deviceNames);

                // A screen with no DeviceMap value goes to the extended group, with its screen key
                // as text.
                if (deviceIndex == OsBaseConstants.NotExistingIndex)
                {
                    _logger.Info("errror for screen " + device);
                    AddMonitorToExtendedGroup(preset, device, screen);
                }
                else
                {
                    // A DWORD comes back as Int32, so a wall identifier whose top digit is 8 reads
                    // as a negative number here. Whether its decimal text is found among the
                    // Windows ids only affects the log.
                    var idMappingValue = Convert.ToInt64(DeviceMap.GetValue(deviceNames[deviceIndex])).ToString();
                    if (positionsAndWindowsIds.ContainsKey(idMappingValue))
                    {
                        _logger.InfoFormat("Windows ID {0} is set for {1}.", device, idMappingValue);
                    }
                    else
                    {
                        _logger.WarnFormat("Windows ID not found for {0}!", idMappingValue);
                    }

                    // The same value is narrowed to int and formatted with DwordToStringFormat,
                    // giving the identifier whose first character chooses the group.
                    var monitorTypeIdentifier = ((int)Convert.ToInt64(DeviceMap.GetValue(deviceNames[deviceIndex]))).ToString(OsBaseConstants.DwordToStringFormat);
                    AddMonitorToGroup(preset, monitorTypeIdentifier, screen, idMappingValue);
                }
            }
        }

        private void AddMonitorToGroup(
            Preset preset,
            string monitorTypeIdentifier,
            KeyValuePair<int, string> screen,
            string idMappingValue)
        {
            // The two type checks below are independent, and an identifier whose first character
            // matches neither puts the screen in no group at all.
            if (monitorTypeIdentifier.Length < OsBaseConstants.MinWallOrMirrorGroupLength)
            {
                // Special case: the values from the Wall registry can be bit, hence we need to map
                // to a dec value. In this case, we take the value, retrieve dec value, set it as maweIdMappings value
                // but we need to increase so it starts with 2 instead of 0 (0 is extended and we will interpret it as wall, hence we map to 2
                AddMonitorToExtendedGroup(preset, (int.Parse(idMappingValue) + 2).ToString(), screen);
            }
            else
            {
                if (monitorTypeIdentifier[0] == OsBaseConstants.MirrorTypeCharacter)
                {
                    var groupId = GetMirrorGroupNumber(monitorTypeIdentifier);
                    AddMonitorToMirrorGroup(preset, groupId, screen, idMappingValue);
                }

                if (monitorTypeIdentifier[0] == OsBaseConstants.WallTypeCharacter)
                {
                    AddMonitorToWalls(preset, monitorTypeIdentifier, screen, idMappingValue);
                }
            }
        }

        /// <summary>
        /// Removes the existing MappingValues keys. All Monitors and their groups are added afterwards
        /// (AddMonitorsToPreset method: based on the ids in MAWEMAP groups).
        /// This approach ensures that no remaining ids from maped groups that no longer exists will not occur.
        /// </summary>
        private void DeleteDeviceMapValues()
        {
            // Names are copied to a list before deleting. Only values are removed, while geometry
            // subkeys stay for SaveWallMonitors to update or prune.
            var deviceNames = DeviceMap.GetValueNames().ToList();
            foreach (var deviceName in deviceNames)
            {
                DeviceMap.DeleteValue(deviceName);
            }
        }
        #endregion
    }
}
