/*
 * Reads and writes monitor, wall and mirror-group settings kept as subkeys of one registry base
 * key, all through a single shared HKLM handle. GetPresetFromRegistry loads every monitor subkey
 * through GetMonitorsFromRegistry, joins it with display indexes taken from connector values by
 * GetMonitorsWithIndexes, and sorts monitors into extended, wall and mirror groups by their wall
 * index. SavePreset writes such a preset back through SaveExtendedGroup and SaveMonitorGroups,
 * which reopen each monitor subkey by its screen name. Other members match live displays from
 * WindowsDisplayAPI against registry entries by UID and target id to find client addresses and
 * indexes, and several writes are spaced out with sleeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using AldeLix.Helpers;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Models;
using AldeLix.Walls.WinApi.Structs;
using Zenlelin.Common.Domain.Models.WallsModels;
using Microsoft.Win32;
using WindowsDisplayAPI;
using System.IO;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class SpaceWallRegistryService : ISpaceWallRegistryService, IRegistryService
    {
        /// <summary>
        /// One logger for the whole type, named after the declaring class, so static and instance
        /// members write to the same log.
        /// </summary>
        private static readonly ILog _logger=LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared root for every registry access in this class, including the static members. It is
        /// opened once and never disposed here, so every method keeps working on the same handle.
        /// </summary>
        private static RegistryKey HKeyLocalMachine { get; set; }

        /// <summary>
        /// Runs before the first use of any member. It chooses the registry view and then writes
        /// the video-wall flag, so the first touch of this type performs a registry write.
        /// </summary>
        static SpaceWallRegistryService()
        {
            // On a 64-bit OS the 64-bit view is chosen so that a 32-bit process still reaches the
            // same HKLM keys as 64-bit code, not the redirected 32-bit branch.
            if (Environment.Is64BitOperatingSystem)
            {
                HKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                HKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            // Goes through the IsVideoWallEnabled setter. It writes 1 to the service key, and if
            // that key had to be created, it also restarts the service. If the write fails, the
            // type initializer fails and the type can't be used.
            IsVideoWallEnabled = true;
        }

        /// <summary>
        /// Hands out the shared handle itself. A caller that disposes it breaks every later call in
        /// this class.
        /// </summary>
        public RegistryKey GetHLocalRegisteryKey()
        {
            return HKeyLocalMachine;                
        }

        /// <summary>
        /// Builds a Preset from registry state. A null wall index puts a monitor in the extended
        /// group. An index in the wall range or the mirror range adds it to the wall or mirror
        /// group with that index, creating the group when first seen. A non-null index outside both
        /// ranges leaves the monitor out of the preset.
        /// </summary>
        public Preset GetPresetFromRegistry()
        {
            try
            {
                var monitors = GetMonitorsFromRegistry();
                var preset = new Preset();

                // Extended monitors are picked up here in one pass. The loop below skips them,
                // because a null WallIndex fails both range checks.
                var extendedMonitors = monitors.Where(monitor => monitor.WallIndex == null).ToList();
                preset.ExtendedGroup.Monitors.AddRange(extendedMonitors);

                foreach (var monitor in monitors)
                {
                    var monitorBelongToWall = CheckIfMonitorBelongToWall(monitor);
                    var monitorBelongToMirrorGroup = CheckIfMonitorBelongToMirrorGroup(monitor);

                    if (monitorBelongToWall)
                    {
                        // The lookup is keyed on WallIndex, and a wall is added only when none
                        // matches, so at most one wall has a given index and SingleOrDefault can't
                        // throw.
                        var wall = preset.Walls.SingleOrDefault(w => w.WallIndex == monitor.WallIndex);

                        if (wall != null)
                        {
                            wall.Monitors.Add(monitor);
                        }

                        else
                        {
                            // WallIndex.Value is safe here because the wall range check has
                            // already ruled out null.
                            var newWall = new Wall()
                            {
                                WallIndex = monitor.WallIndex.Value,

                                Monitors = new List<WallMonitor>() {monitor}
                            };
                            preset.Walls.Add(newWall);
                        }
                    }

                    else if (monitorBelongToMirrorGroup)
                    {
                        // Same grouping as for walls, but against the mirror range. For example,
                        // two monitors sharing one mirror index end up in a single MirrorGroup
                        // with both monitors.
                        var mirrorGroup = preset.MirrorGroups.SingleOrDefault(wall => wall.WallIndex == monitor.WallIndex);

                        if (mirrorGroup != null)
                        {
                            mirrorGroup.Monitors.Add(monitor);
                        }
               
                        else
                        {
                         var newMirrorGroup = new MirrorGroup()
                            {
                                WallIndex = monitor.WallIndex.Value,

                                Monitors = new List<WallMonitor>() {monitor}
                            };
                            preset.MirrorGroups.Add(newMirrorGroup);
                        }
                    }
                }

                return preset;
            }

            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.GetPresetError, e);

                // The inner exception is kept, so the root cause stays reachable behind the
                // generic message.
                throw new Exception(ErrorMessageConstants.GetPresetError, e);
            }
        }

        /// <summary>
        /// Writes the extended group, then the mirror groups, then the walls. A failure in any step
        /// stops the later steps, and the exception is rethrown wrapped.
        /// </summary>
        public void SavePreset(Preset preset)
        {
            _logger.Info(InfoMessageConstants.SavePresetStarted);

            try
            {
                SaveExtendedGroup(preset.ExtendedGroup.Monitors);
                SaveMonitorGroups(preset.MirrorGroups);
                SaveMonitorGroups(preset.Walls);
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.SavePresetError, e);

                throw new Exception(ErrorMessageConstants.SavePresetError, e);
            }

            _logger.Info(InfoMessageConstants.SavePresetFinished);
        }

        /// <summary>
        /// Static flag kept as a DWORD under the base settings key. A missing key or missing value
        /// reads as false. A stored value that is not a DWORD fails the int? cast.
        /// </summary>
        public static bool IsDisplaySettingsSet
        {
            get
            {
                using (var subKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, false))
                {
                    int? result = (int?) subKey?.GetValue(SpacedeskConstants.DisplaySettingsWasSet);
                    // Only the exact indicator value counts as set. Any other number reads as
                    // false.
                    return result.HasValue && result == SpacedeskConstants.DisplaySettingsWasSetIndicator;

                }
            }
            set
            {
                // Opens the key for writing, or creates it if it is missing, so the setter works
                // on a fresh machine.
                var baseSettingsKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true) ?? HKeyLocalMachine.CreateSubKey(SpacedeskConstants.BaseSettingsKey, true);
                // The bool is stored as a DWORD, 1 for true and 0 for false.
                baseSettingsKey.SetValue(SpacedeskConstants.DisplaySettingsWasSet, Convert.ToInt32(value));
                baseSettingsKey.Close();
            }
        }

        /// <summary>
        /// Writes -1 as a DWORD to the connection close delay value under the service key, creating
        /// that key first if it is missing.
        /// </summary>
        public static void SetConnectionCloseDelay()
        {
            _logger.Error("triggered SetConnectionCloseDelay method");
            var serviceKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ServiceKey, true) ?? HKeyLocalMachine.CreateSubKey(SpacedeskConstants.ServiceKey, true);
            serviceKey.SetValue(SpacedeskConstants.ConnectionCloseDelay, Convert.ToInt32(-1));
            serviceKey.Close();
        }

        /// <summary>
        /// Makes sure the connector adapter key exists, so that GetMonitorsWithIndexes, which opens
        /// that key, finds one.
        /// </summary>
        public static void CreateMainSubKeys()
        {
            _logger.Error("triggered SetConnectionCloseDelay CreateMainSubKeys");
            var sk= HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ConnectorsAdapter0Key);
            if (sk == null)
            {
                HKeyLocalMachine.CreateSubKey(SpacedeskConstants.ConnectorsAdapter0Key);
            }
        }

        /// <summary>
        /// Writes only the size, picture and compression settings of extended monitors. A null or
        /// empty list writes nothing and still logs as finished.
        /// </summary>
        public void SaveExtendedGroup(List<WallMonitor> extendedMonitors)
        {
            _logger.Info(InfoMessageConstants.SaveExtendedGroupStarted);

            try
            {
                if (extendedMonitors != null && extendedMonitors.Any())
                {
                    // The base key must already exist. It is not created here, and a missing key
                    // is reported by the validation helper.
                    using (var monitorsKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
                    {
                        ValidationHelper.ValidateDoesItemIsNotNull(monitorsKey,
                            string.Format(ErrorMessageConstants.OpeningRegistryKeyError,
                                SpacedeskConstants.BaseSettingsKey), "SaveExtendedGroup");

                        foreach (var monitor in extendedMonitors)
                        {
                            // Clearing these fields makes SaveMonitor skip the rotation and origin
                            // writes for extended monitors. This changes the caller's objects.
                            monitor.Angle = null;
                            monitor.LeftPosition = null;
                            monitor.TopPosition = null;
                            Task.Delay(10);
                            // SaveMonitor gets the already opened base key and opens the monitor's
                            // own subkey by its ScreenName.
                            SaveMonitor(monitor, monitorsKey);
                        }
                    }
                }
            }

            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.SaveExtendedGroupError, e);

                throw new Exception(ErrorMessageConstants.SaveExtendedGroupError, e);
            }

            _logger.Info(InfoMessageConstants.SaveExtendedGroupFinished);
        }

        /// <summary>
        /// Used for both walls and mirror groups through their shared AdjustedMonitorsGroup base.
        /// For each group it writes the group key first and then each monitor.
        /// </summary>
        public void SaveMonitorGroups(IEnumerable<AdjustedMonitorsGroup> monitorGroups)
        {
            _logger.Info(InfoMessageConstants.SaveMonitorGroupsStarted);
           
            try
            {
                // Total monitors across all groups. When this is zero, nothing is written, even if
                // groups exist.
                int count = 0;
                foreach (var m in monitorGroups)
                {
                    count = count + m.Monitors.Count();
                }


                // For example, two groups with no monitors give a count of 0, so no key is opened
                // or written.
                if (monitorGroups != null && monitorGroups.Any() && count!=0)
                {

                    using (var monitorsKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
                    {
                        ValidationHelper.ValidateDoesItemIsNotNull(monitorsKey,
                            string.Format(ErrorMessageConstants.OpeningRegistryKeyError,
                                SpacedeskConstants.BaseSettingsKey), "SaveMonitorGroups");

                        foreach (var monitorsGroup in monitorGroups)
                        {
                            // The waits add up. Two walls of four monitors each spend 2×300 +
                            // 8×100 = 1400 ms sleeping.
                            Thread.Sleep(300); 
                            // just wait some time to prevent refreshing issues on spacedesk drivers side

                            SaveMonitorsGroup(monitorsGroup, monitorsKey);

                            foreach (var monitor in monitorsGroup.Monitors)
                            {
                                Thread.Sleep(100);
                                // just wait some time to prevent refreshing issues on spacedesk drivers side

                                SaveMonitor(monitor, monitorsKey);
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.SaveMonitorGroupsError, e);

                throw new Exception(ErrorMessageConstants.SaveMonitorGroupsError, e);
            }

            _logger.Info(InfoMessageConstants.SaveMonitorGroupsFinished);
        }

        /// <summary>
        /// Finds wall subkeys whose number is at least the minimum wall index, then reads each
        /// wall's video present target value. Walls without that value are left out of the result.
        /// </summary>
        public List<WallIdentifier> GetVideoWallIdentifiers()
        {
         
            var wallIdentifiers = new List<WallIdentifier>();
            var wallNumbers = new List<int>();
            // Only the first run of digits in a subkey name is used, so the wall number has to be
            // the first number in the name.
            Regex f = new Regex(@"\d+");


            var baseSettingsKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, false);

            ValidationHelper.ValidateDoesItemIsNotNull(baseSettingsKey,  string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "GetVideoWallIdentifiers");

            var walls = baseSettingsKey?.GetSubKeyNames();

            if (walls != null)
            {
                // Any subkey whose name contains the wall name constant is treated as a wall.
                // Monitor subkeys don't match, as long as their names don't contain it.
                var wallsName = Array.FindAll(walls, wall => wall.Contains(SpacedeskConstants.WallName));

                foreach (var wll in wallsName)
                {
                    // The name must contain digits. With no match, Value is empty and Int32.Parse
                    // throws a FormatException.
                    int wallNumber = Int32.Parse(f.Match(wll).Value);

                    if (wallNumber >= ValueConstants.MinWallIndex)
                    {
                        wallNumbers.Add(wallNumber);
                    }

                }
            }
            _logger.Error(string.Format("wallNumbers count: {0}", wallNumbers.Count));
            foreach (var wallNumber in wallNumbers)
            {
                // On Windows, Path.Combine joins the parts with backslashes, which is the registry
                // path separator. The result is base key, then wall name plus number, then wall
                // info.
                var fullPath = Path.Combine(SpacedeskConstants.BaseSettingsKey, SpacedeskConstants.WallName + wallNumber.ToString(), SpacedeskConstants.WallInfo);

                var registryWallInfoKey =
                    HKeyLocalMachine.OpenSubKey(
                        fullPath ,
                        false);

                ValidationHelper.ValidateDoesItemIsNotNull(registryWallInfoKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, fullPath), "GetVideoWallIdentifiers");

                // Each value type is turned into its string form. A missing value gives null, and
                // that wall is skipped.
                var uId = registryWallInfoKey?.GetValue(SpacedeskConstants.VideoPresentTargetKey)
                    ?.ToString();
                

                if (uId != null)
                {

                    var identifier = new WallIdentifier
                    {
                        UID = uId,
                        WallIndex = wallNumber
                    };



                    wallIdentifiers.Add(identifier);
                }

            }

            _logger.Error(string.Format("wallIdentifiers count: {0}", wallIdentifiers.Count));
            return wallIdentifiers;
        }

        /// <summary>
        /// Lists every non-primary display that can be matched to a registry monitor. Each display
        /// gets its connector index, client IP and display name. Each IP and each display name
        /// appears at most once.
        /// </summary>
        public List<IdentityScreenModel> GetScreensDetails()
        {
            // Built once per call. Reading it can fail before any display is looked at if the
            // connector key holds no matching values.
            IDictionary<string, int> monitorsWithIndexes = GetMonitorsWithIndexes();

            List<IdentityScreenModel> spaceDScreens = new List<IdentityScreenModel>();

            // The GDI primary display is left out, so the local main screen is never reported.
            List<Display> allScreens = Display.GetDisplays().Where(d => !d.IsGDIPrimary).ToList();

            using (RegistryKey sourcesKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey))
            {
                if (sourcesKey != null)
                {
                    foreach (Display allScreen in allScreens)
                    {
                        string displayName = allScreen.DisplayName;

                        // Takes "UID" plus the digits that follow it from the device path, for
                        // example "UID260". With no match the result is empty and only a target id
                        // of "0" can match.
                        string uId = Regex.Match(allScreen.DevicePath, @"(UID)\d+").ToString();

                        // Every subkey is scanned for every display, so the work grows with
                        // displays times subkeys.
                        var monitorsNames = sourcesKey.GetSubKeyNames();

                        foreach (var m in monitorsNames)
                        {

                            using (RegistryKey monitorKey = sourcesKey.OpenSubKey(m))
                            {
                                var clientDescription =
                                    monitorKey.GetValue(MonitorFieldNamesConstants.ClientDescription)?.ToString();

                                // Split() with no arguments splits on whitespace, and the last
                                // piece is taken as the IP. For example, "abc def" gives "def".
                                // With no description the IP is null.
                                var clientIp = clientDescription?.Split()?.Last();

                                using (RegistryKey monitorVolatileKey = monitorKey.OpenSubKey(SpacedeskConstants.VolatileSubKey, false)
                                )
                                {
                                    // Subkeys without the volatile subkey are skipped. This
                                    // includes wall keys, which this loop does not filter by name.
                                    if (monitorVolatileKey != null)
                                    {
                                        var videoPresentTargetId =
                                            monitorVolatileKey.GetValue(
                                                    MonitorFieldNamesConstants.VideoPresentTargetID)
                                                ?.ToString();

                                        // The first subkey that passes the checks wins for a
                                        // display. Later matches are refused by the duplicate IP
                                        // and duplicate name checks.
                                        if (IsScreenValid(videoPresentTargetId, clientIp, spaceDScreens, displayName,
                                            uId))
                                        {
                                            try
                                            {
                                                // A subkey name missing from the connector map makes
                                                // the indexer throw KeyNotFoundException. That is
                                                // logged below and the screen is dropped.
                                                spaceDScreens.Add(new IdentityScreenModel
                                                {
                                                    Index = monitorsWithIndexes[m],
                                                    ClientIp = clientIp,
                                                    DisplayName = displayName
                                                });
                                                
                                            } catch (Exception e) 
                                            {
                                                _logger.Error(ErrorMessageConstants.GetMonitorsFromRegistryError, e);
                                                
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return spaceDScreens;
        }

        /// <summary>
        /// Returns the client IP of the first subkey whose target id matches the named display's
        /// UID, or whose target id is "0". Returns null when the display or a match can't be found.
        /// </summary>
        public string GetClientIpByDisplayName(string displayName)
        {
            // Only the first display with this exact name is used.
            Display currentDisplay = Display.GetDisplays().Where(d => d.DisplayName == displayName)
                .FirstOrDefault();
            if (currentDisplay == null)
                return null;

            string uId = Regex.Match(currentDisplay.DevicePath, @"(UID)\d+").ToString();

            using (RegistryKey sourcesKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey))
            {
                if (sourcesKey != null)
                {


                    var monitorsNames = sourcesKey.GetSubKeyNames();
                    foreach (var m in monitorsNames)
                    {
                        using (RegistryKey monitorKey = sourcesKey.OpenSubKey(m))
                        {
                            var clientDescription =
                                monitorKey.GetValue(MonitorFieldNamesConstants.ClientDescription)?.ToString();
                            var clientIp = clientDescription?.Split()?.Last();

                            using (RegistryKey monitorVolatileKey =
                                monitorKey.OpenSubKey(SpacedeskConstants.VolatileSubKey, false)
                            )
                            {
                                if (monitorVolatileKey != null)
                                {
                                    var videoPresentTargetId =
                                        monitorVolatileKey
                                            .GetValue(MonitorFieldNamesConstants.VideoPresentTargetID)
                                            ?.ToString();

                                    // Unlike GetScreensDetails, this has no duplicate checks, so
                                    // the first matching subkey in enumeration order decides the
                                    // result.
                                    if (IsScreenValid(videoPresentTargetId, uId))
                                    {
                                        return clientIp;
                                    }

                                }
                            }
                        }
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// A display matches when the target id is present, the IP and display name are not already
        /// in the list, and the UID equals "UID" plus the target id. A target id of "0" matches any
        /// display. For example, target "260" matches "UID260".
        /// </summary>
        private bool IsScreenValid(string videoPresentTargetId, string clientIp, List<IdentityScreenModel> spaceDScreens,
            string displayName, string uId)
        {


            return videoPresentTargetId != null
                   && !spaceDScreens.Any(s => s.ClientIp == clientIp) //check if currentClientIp already added
                   && !spaceDScreens.Any(s => s.DisplayName == displayName) //check if display name already added
                   && (uId == "UID" + videoPresentTargetId || videoPresentTargetId=="0"); //check if current device corresponds with PcScreen
        }

        /// <summary>
        /// The same UID and target rule as the overload above, without the duplicate checks.
        /// </summary>
        private bool IsScreenValid(string videoPresentTargetId, string uId)
        {

            return videoPresentTargetId != null
                   && (uId == "UID" + videoPresentTargetId || videoPresentTargetId == "0");
        }

        /// <summary>
        /// CreateSubKey opens the group key, or creates it if it is missing, so a new wall index
        /// gets its own key. The key name is the wall name constant plus the index, for example
        /// index 3 gives that constant followed by "3".
        /// </summary>
        private void SaveMonitorsGroup(AdjustedMonitorsGroup group, RegistryKey settingsKey)
        {
            using (RegistryKey wallKey = settingsKey.CreateSubKey(
                WallFieldNamesConstants.WallName + group.WallIndex.ToString(),
                true))
            {
                wallKey.SetValue(WallFieldNamesConstants.Width, group.Width);
                wallKey.SetValue(WallFieldNamesConstants.Height, group.Height);
            }
        }

        /// <summary>
        /// Writes one monitor's settings into its existing subkey. Nullable values fall back to
        /// defaults. Rotation and origins are written only when set, and existing ones are left in
        /// place when null.
        /// </summary>
        private void SaveMonitor(WallMonitor monitor, RegistryKey settingsKey)
        {
            using (RegistryKey monitorKey = settingsKey.OpenSubKey(monitor.ScreenName, true))
            {
                ValidationHelper.ValidateDoesItemIsNotNull(monitorKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitor.ScreenName), "SaveMonitor");

                monitorKey?.SetValue(MonitorFieldNamesConstants.Width,
                    monitor.Width ?? MonitorDefaultValuesConstants.MonitorWidth);

                monitorKey?.SetValue(MonitorFieldNamesConstants.Height,
                    monitor.Height ?? MonitorDefaultValuesConstants.MonitorHeight);

                if (monitor.Angle != null)
                {
                    // SetValue on a boxed int stores a DWORD.
                    monitorKey?.SetValue(MonitorFieldNamesConstants.Rotation, monitor.Angle);
                }

                if (monitor.LeftPosition != null)
                {
                    monitorKey?.SetValue(MonitorFieldNamesConstants.OriginX, monitor.LeftPosition);
                }
                if (monitor.TopPosition != null)
                {
                    monitorKey?.SetValue(MonitorFieldNamesConstants.OriginY, monitor.TopPosition);
                }

                monitorKey?.SetValue(MonitorFieldNamesConstants.Brightness, monitor.Brightness ?? MonitorDefaultValuesConstants.Brightness);
                monitorKey?.SetValue(MonitorFieldNamesConstants.Contrast, monitor.Contrast ?? MonitorDefaultValuesConstants.Contrast);
                monitorKey?.SetValue(MonitorFieldNamesConstants.CompressionSubSampling, monitor.CompressionSubSampling ?? MonitorDefaultValuesConstants.CompressionSubSampling);
                monitorKey?.SetValue(MonitorFieldNamesConstants.CompressionQuality, monitor.CompressionQuality ?? MonitorDefaultValuesConstants.CompressionQuality);

                // A null wall index writes nothing, so an old index stays in the registry.
                // DeleteMonitorFromWall is what removes it.
                if (monitor.WallIndex!=null)
                {
                    var wallInexRegValue = (int?)monitorKey?.GetValue(MonitorFieldNamesConstants.WallIndex);
                    // The value is written only when it differs from what is stored. A missing
                    // value reads as null, so it counts as different.
                    if (wallInexRegValue != monitor.WallIndex)
                    {
                        monitorKey?.SetValue(MonitorFieldNamesConstants.WallIndex, monitor.WallIndex);
                    }
                }

            }
        }

        /// <summary>
        /// Both bounds are inclusive. A null WallIndex compares false and is never in range.
        /// </summary>
        private bool CheckIfMonitorBelongToMirrorGroup(WallMonitor wallMonitor)
        {
            return wallMonitor.WallIndex >= ValueConstants.MinMirrorIndex &&
                   wallMonitor.WallIndex <= ValueConstants.MaxMirrorIndex;
        }

        /// <summary>
        /// Inclusive range check, like the mirror one. A monitor can't be placed both here and in a
        /// mirror group only if the two ranges don't overlap, and GetPresetFromRegistry tests walls
        /// first.
        /// </summary>
        private bool CheckIfMonitorBelongToWall(WallMonitor wallMonitor)
        {
            return wallMonitor.WallIndex >= ValueConstants.MinWallIndex &&
                   wallMonitor.WallIndex <= ValueConstants.MaxWallIndex;
        }

        /// <summary>
        /// Builds one WallMonitor per non-wall subkey of the base key. Each carries its connection
        /// state, client IP, connector index, wall index and picture settings.
        /// </summary>
        private List<WallMonitor> GetMonitorsFromRegistry()
        {
            _logger.Info(InfoMessageConstants.GetMonitorsFromRegistryStarted);

            try
            {
                IDictionary<string, int> monitorsWithIndexes = GetMonitorsWithIndexes();

                List<WallMonitor> monitors = new List<WallMonitor>();

                using (RegistryKey sourcesKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey))
                {
                    ValidationHelper.ValidateDoesItemIsNotNull(sourcesKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "GetMonitorsFromRegistry");

                    // Subkeys with the wall name in them are left out, so only monitor keys
                    // remain.
                    var monitorsNames = sourcesKey?.GetSubKeyNames().Where(subKeyName=>!subKeyName.Contains(SpacedeskConstants.WallName)).ToList();

                    ValidationHelper.ValidateCollectionFromRegistryIsNullOrEmpty(monitorsNames, "monitorsNames", "GetMonitorsFromRegistry");

                    foreach (var m in monitorsNames)
                    {
                        using (RegistryKey monitorKey = sourcesKey?.OpenSubKey(m))
                        {
                            using (RegistryKey monitorVolatileKey = monitorKey?.OpenSubKey(SpacedeskConstants.VolatileSubKey))
                            {
                                // A missing volatile key or value converts to 0 and so reads as
                                // not connected, unless the indicator itself is 0.
                                var monitorIsActive =
                                    Convert.ToInt32(monitorVolatileKey?.GetValue(MonitorFieldNamesConstants.ClientConnected))==
                                    SpacedeskConstants.MonitorConnectedIndicator;

                                // These casts require DWORD values. Any other stored type throws,
                                // and the error is wrapped and rethrown below.
                                var wallIndex = (int?) monitorKey?.GetValue(MonitorFieldNamesConstants.WallIndex);

                                var brightness = (int?) monitorKey?.GetValue(MonitorFieldNamesConstants.Brightness);
                                var contrast = (int?) monitorKey?.GetValue(MonitorFieldNamesConstants.Contrast);
                                var compressionSubSampling = (int?) monitorKey?.GetValue(MonitorFieldNamesConstants.CompressionSubSampling);
                                var compressionQuality = (int?) monitorKey?.GetValue(MonitorFieldNamesConstants.CompressionQuality);

                              
                                var clientIP = monitorKey?.GetValue(MonitorFieldNamesConstants.ClientDescription)?.ToString()?.Split()?.Last();

                                // ScreenName keeps the subkey name, which SaveMonitor later uses
                                // to reopen the same key. A monitor with no connector entry gets
                                // index -1 and display text "-1".
                                monitors.Add(new WallMonitor
                                {
                                    MonitorHandler = m,
                                    ClientIP = clientIP,
                                    IsActive = monitorIsActive,
                                    ScreenName = m,
                                    MonitorIndex = monitorsWithIndexes.ContainsKey(m) ? monitorsWithIndexes[m] : -1,
                                    DisplayText = monitorsWithIndexes.ContainsKey(m) ? monitorsWithIndexes[m].ToString() : "-1",
                                    WallIndex = wallIndex,
                                    Brightness = brightness,
                                    Contrast = contrast,
                                    CompressionSubSampling = compressionSubSampling,
                                    CompressionQuality = compressionQuality
                                });
                            }
                        }
                    }
                }

                _logger.Info(InfoMessageConstants.GetMonitorsFromRegistryFinished);

                return monitors;
            }

            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.GetMonitorsFromRegistryError, e);

                throw new Exception(ErrorMessageConstants.GetMonitorsFromRegistryError, e);
            }
        }

        /// <summary>
        /// Takes a monitor out of its wall by deleting its origin, rotation and wall index values.
        /// Only values that exist are deleted, because DeleteValue throws on a missing name by
        /// default.
        /// </summary>
        public void DeleteMonitorFromWall(string monitorName)
        {
            using (RegistryKey monitorKey =
                HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey + "\\" + monitorName, true))
            {
                // The monitor name is joined to the base key with a backslash, so it must be a
                // direct subkey name.
                ValidationHelper.ValidateDoesItemIsNotNull(monitorKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitorName), "DeleteMonitorFromWall");

                if (monitorKey?.GetValue(MonitorFieldNamesConstants.OriginX) != null)
                {
                    monitorKey.DeleteValue(MonitorFieldNamesConstants.OriginX);
                }

                if (monitorKey?.GetValue(MonitorFieldNamesConstants.OriginY) != null)
                {
                    monitorKey.DeleteValue(MonitorFieldNamesConstants.OriginY);
                }

                if (monitorKey?.GetValue(MonitorFieldNamesConstants.Rotation) != null)
                {
                    monitorKey.DeleteValue(MonitorFieldNamesConstants.Rotation);
                }

                if (monitorKey?.GetValue(MonitorFieldNamesConstants.WallIndex) != null)
                {
                    monitorKey.DeleteValue(MonitorFieldNamesConstants.WallIndex);
                    Thread.Sleep(1000);  // would be refreshed properly only if we will put more delay 
                }
               
                Thread.Sleep(10); 
            }
        }

        /// <summary>
        /// Maps each client device id stored under the connector key to a display index. For
        /// example, a value named "Connector3_ClientDeviceID" gets index 16 - 3 = 13.
        /// </summary>
        private IDictionary<string, int> GetMonitorsWithIndexes()
        {
            IDictionary<string, int> monitorsWithIndexes = new Dictionary<string, int>();

            using (RegistryKey registryKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ConnectorsAdapter0Key))
            {
                ValidationHelper.ValidateDoesItemIsNotNull(registryKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.ConnectorsAdapter0Key), "GetMonitorsWithIndexes");

                // Only value names containing "ClientDeviceID" are used. Other connector values
                // are ignored.
                var clientDeviceIds = registryKey?.GetValueNames().Where(vn => vn.Contains("ClientDeviceID"));

                ValidationHelper.ValidateCollectionFromRegistryIsNullOrEmpty(clientDeviceIds, "clientDeviceIds", "GetMonitorsWithIndexes");

                foreach (var id in clientDeviceIds)
                {
                    // The stored device id is the dictionary key. It is matched against monitor
                    // subkey names elsewhere in this class.
                    var monitor = registryKey?.GetValue(id).ToString();

                    var regex = Regex.Match(id, @"Connector(.*)_ClientDeviceID");

                    // A name whose connector part is not an integer makes int.Parse throw.
                    var index = 16 - int.Parse(regex.Groups[1].Value);

                    // Dictionary.Add throws if two connectors hold the same device id.
                    monitorsWithIndexes.Add(monitor, index);
                }
            }

            return monitorsWithIndexes;
        }

        /// <summary>
        /// Static DWORD flag under the service key. Only the exact indicator value reads as true,
        /// and a missing key or value reads as false.
        /// </summary>
        public static bool IsVideoWallEnabled
        {
            get
            {
                using (var servicekey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ServiceKey, false))
                {
                    ValidationHelper.ValidateDoesItemIsNotNull(servicekey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.ServiceKey), "IsVideoWallEnabled");

                    int? result = (int?)servicekey?.GetValue(SpacedeskConstants.VideoWallEnabled);

                    return result.HasValue && result == SpacedeskConstants.VideoWallEnabledIndicator;

                }
            }
            set
            {
                var sk = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ServiceKey, true);
                // The service is restarted only when the key had to be created, not on every
                // write, and after the value is written, so that it reads it.
                var isCreated = sk == null;
                if (sk == null)
                {
                    sk = HKeyLocalMachine.CreateSubKey(SpacedeskConstants.ServiceKey, true);
                }

                // Stored as 1 for true and 0 for false.
                sk.SetValue(SpacedeskConstants.VideoWallEnabled, Convert.ToInt32(value));

                sk.Close();
                if (isCreated)
                    WindowsServiceHelper.RestartService(ValueConstants.SpacedeskServiceName);
            }
        }

        /// <summary>
        /// True when the base settings key exists. It is opened with write access, so the check
        /// depends on having that access.
        /// </summary>
        public static bool IsSpacedeskRegistryKeyExist()
        {
            using (var baseSettingsKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
            {
                return baseSettingsKey != null;
            }
            
        }

        /// <summary>
        /// Writes any value straight into a monitor's subkey. SetValue picks the registry kind from
        /// the runtime type: an int becomes a DWORD, but a string is stored as a string.
        /// </summary>
        public void SetDwordToMonitor(string monitorName, string valueName, object value)
        {
            try
            {
                using (var monitorKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey + "\\" + monitorName, true))
                {
                    ValidationHelper.ValidateDoesItemIsNotNull(monitorKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitorName), "SetDwordToMonitor");

                    monitorKey?.SetValue(valueName, value);
                }
            }

            catch (Exception e)
            {
                _logger.Error(e.Message);
                // A bare throw keeps the original stack trace. Unlike the other methods, this one
                // does not wrap the exception.
                throw;
            }           

        }

    }
}
