using System;
using System.Linq;
using System.Windows.Forms;
using Zenlelin;
using Zenlelin.Services;
using WindowsDisplayAPI.DisplayConfig;
using WindowsDisplayAPI;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zenlelin.Common.Domain.Enums.Licensing;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Common;
using AldeLix.DraroLio.Applications_management;
using log4net;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Info_classes;
using Zenlelin.Common.Constants;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels.PlaylistItemViewModels.PlaylistItemLinkViewModel;
using Zenlelin.Domain.Core.Enumerations;
using AldeLix.Helpers;
using Zenlelin.Common.Extensions;
using AldeLix.Services.Singletones;
using Zenlelin.Common.Registry;
using AldeLix.DraroLio.Screen_management;
using DisplayDevInformation;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        #region Screen Registration Methods

        private static List<string> RemoveDuplicatedMonitors(ref List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> monitorInfosFromRegistry)
        {
            // Group registry entries by display name and sort each group by Device_ID. With
            // entries A and B both named the same display, the group is [A, B] when A sorts first.
            var duplicatedMonitorNames = monitorInfosFromRegistry
                .GroupBy(monitor => GetDisplayName(monitor.Device_Name))
                .Select((monitors => monitors.OrderBy(monitor => monitor.Device_ID)))
                .ToList();

            var duplicatedDisplayNames = new List<string>();
            duplicatedDisplayNames.AddRange(duplicatedMonitorNames
                .Where(monitors => monitors.Count() > 1)
                .Select(monitors => GetDisplayName(monitors.First().Device_Name)));

            // Only the lowest Device_ID of each name survives in the caller's list. Names that had
            // more than one entry are returned so SetDuplicatedScreenDeviceId can tell identical
            // monitors apart.
            monitorInfosFromRegistry = duplicatedMonitorNames
                .Select(monitors => monitors.First())
                .ToList();

            return duplicatedDisplayNames;
        }

        private static void RemoveChangedOrDisconnectedMonitors(List<ScreenInfo1> actualScreens)
        {
            // Changed screens are collected first and removed afterwards, because removing from
            // _screenInfoList while iterating over it would throw.
            var screensToBeRemoved = new List<ScreenInfo1>();
            foreach (var oldScreen in _screenInfoList)
            {
                var actualScreenMonitorIsDisconnected = IsMonitorChangedOrDisconnected(oldScreen, actualScreens);
                if (actualScreenMonitorIsDisconnected)
                {
                    screensToBeRemoved.Add(oldScreen);
                }
            }
            if (screensToBeRemoved.Any())
            {
                foreach (var screenToBeRemoved in screensToBeRemoved)
                {
                    // The scheduler is stopped while the screen is still registered, before the
                    // screen is dropped from both lists.
                    StopPlaylistAppsScheduler(screenToBeRemoved);
                    _screenInfoList?.Remove(screenToBeRemoved);
                    _myRegisteredScreens.Remove(screenToBeRemoved);
                }
            }
        }

        private static void SetDuplicatedScreenDeviceId(List<string> duplicatedDisplayNames, IEnumerable<ScreenInfo1> actualScreens)
        {
            var areThereDuplicatedDisplayNames = duplicatedDisplayNames.Any();
            if (!areThereDuplicatedDisplayNames)
            {
                return;
            }

            var displayDevInformation = new DisplayDevInformation.DisplayDevInformation();
            var monitorInfosFromRegistry = displayDevInformation.AllMonitors;
            foreach (var actualScreen in actualScreens)
            {
                if (duplicatedDisplayNames.Contains(actualScreen.WindowsName))
                {
                    var duplicatedMonitorInfosForDuplicatedScreen = monitorInfosFromRegistry
                        .Where((monitor) => GetDisplayName(monitor.Device_Name) == actualScreen.WindowsName).ToList();

                    // For a duplicated name there must be an entry whose Device_ID is not the tail
                    // of this screen's ScreenUniqueID. If every entry matches, First throws
                    // InvalidOperationException.
                    var otherMonitorInfoThatHasNameOfOneOfTheDuplicatedScreens = duplicatedMonitorInfosForDuplicatedScreen
                        .First((monitor) => !actualScreen.ScreenUniqueID.EndsWith(monitor.Device_ID));

                    // Identical monitors get different DuplicatedScreenDeviceId values, so backup
                    // and server lookups that match on both ID fields can find the right record.
                    actualScreen.DuplicatedScreenDeviceId = otherMonitorInfoThatHasNameOfOneOfTheDuplicatedScreens.Device_ID;
                }
            }
        }

        /// <summary>
        /// Any difference in identity, name, bounds, working area or duplicate ID counts as a
        /// change. The screen is then removed and registered again as new.
        /// </summary>
        private static bool IsMonitorChangedOrDisconnected(ScreenInfo1 oldScreen, IEnumerable<ScreenInfo1> actualScreens)
        {
            var actualScreen =
                actualScreens.FirstOrDefault(
                    screen => screen.ScreenUniqueID == oldScreen.ScreenUniqueID);

            if (actualScreen == null)
            {
                return true; //monitor has been disconnected
            }

            if (actualScreen.WindowsName != oldScreen.WindowsName)
            {
                return true; //Windows Name has been changed
            }

            if (actualScreen.ScreenBounds != oldScreen.ScreenBounds)
            {
                return true; //Orientation has been changed; Maybe the other screen has been connected
            }

            if (actualScreen.ScreenWorkingArea != oldScreen.ScreenWorkingArea)
            {
                return true; //Resolution has been changed
            }

            if (actualScreen.DuplicatedScreenDeviceId != oldScreen.DuplicatedScreenDeviceId)
            {
                return true;//Monitor identical to another one has been connected
            }

            return false;
        }

        private static async Task RegisterNewScreensAsync(IEnumerable<ScreenInfo1> actualScreens)
        {
            SynchService.SynchWithServer();
            var synchData = SynchService.Instance.SynchronizedScreens; //local list if the server registered monitors
            var dbScreensBackup = _unitOfWork.ScreensRepository.GetAllScreensFromDB();
            // These are captured before new screens are added, so splash state from the current
            // list can be carried over to re-registered screens by ScreenID.
            var splashOpenScreens = _screenInfoList?.Where(s => s.SplashIsOpen) ?? new List<ScreenInfo1>();
            var simplifiedSplashOpenScreens = _screenInfoList?.Where(s => s.SimplifiedSplashIsOpen) ?? new List<ScreenInfo1>();
            var licensedMonitorsCount = LicenseRegistryManager.GetLicensedMonitorsCount(SoftwareTypes.Mcp);

            // A screen is new only when neither its WindowsName nor its ScreenUniqueID matches any
            // registered screen. A match on either one alone excludes it.
            var screensToBeAdded = actualScreens.Where(oldScreen => _screenInfoList.All(newScreen =>
                    newScreen.WindowsName != oldScreen.WindowsName &&
                    newScreen.ScreenUniqueID != oldScreen.ScreenUniqueID)
            )
            .ToList();

            if (licensedMonitorsCount.HasValue)
            {
                // Example: 4 licensed and 3 registered leaves 1 slot. If _screenInfoList is null
                // the result is null and Take gets 0. A negative count also takes nothing. Sorting
                // by ScreenUniqueID makes the choice of which screens fit the same on every run.
                var allowedMonitorsCount = licensedMonitorsCount - _screenInfoList?.Count();
                screensToBeAdded = screensToBeAdded
                    .OrderBy(x => x.ScreenUniqueID)
                    .DistinctBy(x => x.ScreenUniqueID)
                    .Take(allowedMonitorsCount ?? 0)
                    .ToList();
            }

            if (screensToBeAdded.Any())
            {
                _log.Info($"Screen to be added count is {screensToBeAdded.Count}");
                SetUpScreenInfoList(screensToBeAdded, dbScreensBackup, synchData, splashOpenScreens, simplifiedSplashOpenScreens);
                _myRegisteredScreens.AddRange(screensToBeAdded);
                await SetupService.AddNewMonitorsAsync(screensToBeAdded);
            }

            // This runs even when nothing was added, so the stored screens follow the current list
            // after removals. The list is then re-sorted by IndexByUID.
            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);
            _screenInfoList = _screenInfoList?.OrderBy(s => s.IndexByUID).ToList();
        }

        private static void SetUpScreenInfoList(
            IEnumerable<ScreenInfo1> screenInfos,
            List<ScreenInfo1> dbScreensBackup,
            List<Zenlelin.Domain.Core.Entities.Monitor> synchData,
            IEnumerable<ScreenInfo1> splashOpenScreens,
            IEnumerable<ScreenInfo1> simplifiedSplashOpenScreens)
        {
            foreach (var screenToBeAdded in screenInfos)
            {
                // A match needs both ScreenUniqueID and DuplicatedScreenDeviceId, so one of two
                // identical monitors never picks up the other's record.
                var screenFromClientBackup = dbScreensBackup.Find(
                    oldScreen =>
                        oldScreen.ScreenUniqueID == screenToBeAdded.ScreenUniqueID &&
                        oldScreen.DuplicatedScreenDeviceId == screenToBeAdded.DuplicatedScreenDeviceId);

                var screenSynchronizedWithServer = synchData?.Find(
                        monitorFromDb =>
                            monitorFromDb.ScreenUniqueId == screenToBeAdded.ScreenUniqueID &&
                            monitorFromDb.DuplicatedDeviceId == screenToBeAdded.DuplicatedScreenDeviceId);

                SetScreenName(screenFromClientBackup, screenSynchronizedWithServer, screenToBeAdded);

                // Server data takes precedence over the local backup. StartOptions falls back to 0
                // when neither has the screen, and AssignedPlaylist falls back to null.
                screenToBeAdded.StartOptions = screenSynchronizedWithServer != null ? screenSynchronizedWithServer.StartOptions : screenFromClientBackup?.StartOptions ?? 0;
                screenToBeAdded.AssignedPlaylist = screenSynchronizedWithServer == null ? screenFromClientBackup?.AssignedPlaylist : screenSynchronizedWithServer.AssignedPlaylist;

                if (screenFromClientBackup != null)
                {
                    screenToBeAdded.ScreenID = screenFromClientBackup.ScreenID;
                    screenToBeAdded.BackgroundImage = screenFromClientBackup.BackgroundImage;
                    screenToBeAdded.ContainerLocation = screenFromClientBackup.ContainerLocation;
                    screenToBeAdded.PercentSizeContainerLayout = screenFromClientBackup.PercentSizeContainerLayout;
                    screenToBeAdded.DisplayBackgroundImage = screenFromClientBackup.DisplayBackgroundImage;
                    screenToBeAdded.TimePeriod = screenFromClientBackup.TimePeriod;
                    screenToBeAdded.AutomaticMode = screenFromClientBackup.AutomaticMode;

                    // ScreenID was only just copied from the backup, so splash state carries over
                    // only for screens the backup already knew.
                    var splashedScreen = splashOpenScreens.FirstOrDefault(s => s.ScreenID == screenToBeAdded.ScreenID);
                    var simplifiedSplashedScreen = simplifiedSplashOpenScreens.FirstOrDefault(s => s.ScreenID == screenToBeAdded.ScreenID);
                    screenToBeAdded.SplashIsOpen = splashedScreen != null;
                    screenToBeAdded.SimplifiedSplashIsOpen = simplifiedSplashedScreen != null;
                    screenToBeAdded.Splash = splashedScreen?.Splash;
                    screenToBeAdded.SplashThread = splashedScreen?.SplashThread;
                }
                else
                {
                    // A screen unknown to the backup gets its ID from the server handler when
                    // there is one; otherwise a new ID is made.
                    screenToBeAdded.ScreenID = GetScreenId(screenSynchronizedWithServer?.MonitorHandler);
                    _log.InfoFormat("New screen registred. ScreenId = {0}. ScreenUniqueID = {1}. WindowsScreenIndex = {2}. ScreenName = {3}.",
                        screenToBeAdded.ScreenID,
                        screenToBeAdded.ScreenUniqueID,
                        screenToBeAdded.WindowsScreenIndex,
                        screenToBeAdded.Name);
                }

                screenToBeAdded.InitContentManager();
                _screenInfoList.Add(screenToBeAdded);
            }
        }

        private static string GetScreenId(string monitorHandler)
        {
            if (SettingsService.Instance.Config.UseUserIdAsScreenId)
            {
                return CurrentUserHelper.GetCurrentUserId();
            }
            else if (monitorHandler != null && monitorHandler != CurrentUserHelper.GetCurrentUserId())
            {
                return monitorHandler;
            }
            else
            {
                return Guid.NewGuid().ToString();
            }
        }

        private static void SetScreenName(ScreenInfo1 screenFromClientBackup, Zenlelin.Domain.Core.Entities.Monitor screenSynchronizedWithServer, ScreenInfo1 screenToBeAdded)
        {
            // In a remote session the name is always the user name. It overrides any name from the
            // server or the backup.
            var isRemote = GetSystemMetrics(REMOTE_SESSION); //Remote Desktop Services: TS sessions

            if (isRemote)
            {
                screenToBeAdded.Name = Environment.UserName;
            }
            else if (string.IsNullOrEmpty(screenToBeAdded.Name))
            {
                if (screenSynchronizedWithServer != null)
                {
                    screenToBeAdded.Name = screenSynchronizedWithServer.MonitorTitle;
                }
                else if (screenFromClientBackup != null)
                {
                    screenToBeAdded.Name = screenFromClientBackup.Name;
                }
                else
                {
                    // For example, a non-primary screen with IndexByUID 2 becomes "Untitled-2".
                    // The primary screen uses LocationName, or "Main" when that is null.
                    screenToBeAdded.Name = !screenToBeAdded.IsPrimaryScreen
                        ? "Untitled-" + screenToBeAdded.IndexByUID
                        : SettingsService.Instance.Config.LocationName ?? "Main";
                }
            }
        }
        #endregion

        #region Playlist Applications Start Helpers

        private static void MclStartNewProcess(
            ApplicationInfo appInfo,
            List<string> validParameters,
            string safePath)
        {
            var itemLinks = GetItemLinksFromParams(appInfo, validParameters);
            var config = new
            {
                ItemLinks = itemLinks,
                MutexName = DesktopConstants.FilePrefix + appInfo.ScreenID,
                IncognitoMode = appInfo.IncognitoMode,
                IsMuted = appInfo.IsMuted,
                IsContentStretched = appInfo.IsContentStretched,
                LayoutSplitViewType = appInfo.LayoutSplitViewType,
                RssConfigs = appInfo.RssConfigs,
                BordersSettings = appInfo.BordersSettings
            };
            var jsonConfig = MclHelper.FormJsonArguments(config);
            var myinfo = new ProcessStartInfo(safePath, jsonConfig) { UseShellExecute = false };

            Process.Start(myinfo);
            // A short pause after each launch, so starts for several screens are spread out.
            Thread.Sleep(100);
        }

        private static List<ItemLinkViewModel> GetItemLinksFromParams(ApplicationInfo appInfo, List<string> validParameters)
        {
            // validParameters is read by the same index as PlaylistItemLinks. It needs at least as
            // many entries, or indexing throws.
            return appInfo.PlaylistItemLinks
                    .Select((link, index) => new ItemLinkViewModel
                    {
                        Link = validParameters[index].Trim('\"').EndsWith("\\") && !validParameters[index].Trim('\"').EndsWith(@"\\")
                            ? validParameters[index].Trim('\"') + @"\"
                            : validParameters[index].Trim('\"'),
                        ZoomLevel = link.ZoomLevel,
                        Duration = link.Duration,
                        RefreshInterval = link.RefreshInterval,
                        InnerItemLinks = link.InnerItemLinks,
                        InnerItemDuration = link.InnerItemDuration
                    })
                    .ToList();
        }
        #endregion

        #region Playlist Applications Terminate Helpers

        private static bool IsMclProcessInvalid(Process[] processes)
        {
            // && binds tighter than ||. The result is invalid for null, for an empty array, or for
            // exactly one process with no main window. Two or more processes always count as
            // valid.
            return processes == null
                || processes.Length == 0
                || processes.Length == 1
                && processes.FirstOrDefault()?.MainWindowHandle == IntPtr.Zero;
        }

        private static void WaitForProcessExit(Process process)
        {
            // Polls every 100 ms with no timeout, so this blocks until the process exits.
            while (!process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
        #endregion

        #region Set Desktop Helpers
        private static void SendBackgoundToScreens()
        {
            foreach (var screenInfo in _screenInfoList)
            {
                var screenId = screenInfo.ScreenID;
                // WindowsScreenIndex must be a valid index into Screen.AllScreens, or this throws.
                var isPrimary = Screen.AllScreens[screenInfo.WindowsScreenIndex].Primary;

                // The primary screen is skipped. Only non-primary screens with an ID and an image
                // get a background.
                if (screenId != null && !string.IsNullOrEmpty(screenInfo.BackgroundImage) && !isPrimary)
                {
                    // A foreach variable cannot be passed by ref, so a local copy is used. If the
                    // callee reassigns it, the list entry does not change.
                    var screenInfoCopy = screenInfo;
                    SetBackgroundScreen(ref screenInfoCopy);
                }
            }
        }
        #endregion

        private static void SetPersistenceMode(IntPtr pMainWindow, bool setPersistenceMode)
        {
            _log.InfoFormat("___Start SetPersistenceMode___");

            _log.InfoFormat($"pMainWindow: {pMainWindow}, setPersistenceMode: {setPersistenceMode}");

            
            // The lock serializes taskbar changes across callers. The 250 ms wait runs inside it,
            // so concurrent calls queue up.
            lock (_lockingVar)
            {
                Thread.Sleep(250);
                _log.InfoFormat($"Sleep(250)");

                if (setPersistenceMode)
                {
                    HideWindowFromTaskbar(pMainWindow, true);
                }
                else
                {
                    ShowWindowInTaskbar(pMainWindow);
                }
            }

            _log.InfoFormat($"___Finish SetPersistenceMode___");

        }

        private static void ShowWindowInTaskbar(IntPtr pMainWindow)
        {
            _log.InfoFormat($"Start ShowWindowInTaskbar, pMainWindow: {pMainWindow}");


            SetWindowLong(pMainWindow, GWL_EXSTYLE, 0x00000008); //changes window in order to be shown in taskbar
            // The window is hidden and then shown again, so the taskbar picks up the new extended
            // style.
            ShowWindow(pMainWindow, 0);
            ShowWindow(pMainWindow, 5);
            RefreshWindowsExplorer();
            
            _log.InfoFormat($"Finish ShowWindowInTaskbar");
        }

        private static void RefreshWindowsExplorer()
        {
            // The lock stops overlapping kill and restart cycles from several threads.
            lock (_lockExplorerRefresh)
            {

                _log.InfoFormat("Start refreshWindowsExplorer");

                // Only the first explorer process is killed. After a 2 s wait, a new one is
                // started only if none came back on its own, so two shells do not run at once.
                var procWindowsExplorer = Process.GetProcessesByName("explorer");
                if (procWindowsExplorer.Length != 0)
                    procWindowsExplorer[0].Kill();
                Thread.Sleep(2000);
                var procWindowsExplorer2 = Process.GetProcessesByName("explorer");
                if (procWindowsExplorer2.Length == 0)
                    Process.Start("explorer");


                _log.InfoFormat("Finish refreshWindowsExplorer");
            }
        }

        /// <summary>
        /// If no screen is marked primary, this returns Screen.AllScreens.Length, which is not a
        /// valid index.
        /// </summary>
        private static int GetPrimaryScreenIndex()
        {
            var primaryScreenIndex = 0;
            for (; primaryScreenIndex < Screen.AllScreens.Length; primaryScreenIndex++)
            {
                if (Screen.AllScreens[primaryScreenIndex].Primary) break;
            }
            return primaryScreenIndex;
        }
    }
}
