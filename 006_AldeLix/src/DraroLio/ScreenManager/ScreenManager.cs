/*
 * Keeps an in-memory model of the connected monitors and their applications, and places windows on
 * those monitors through Win32 calls. Init fills it in a fixed order. Detected monitors go into
 * _myRegisteredScreens and are merged with local database and server-synchronized records into
 * _screenInfoList. Windowed processes are then snapshotted into _processesData and matched into
 * per-screen lists in _screenAppDataList before auto-start playlists run. A DisplaySettingsChanged
 * handler later drops changed or vanished monitors and registers new ones within the licensed
 * count. Other helpers find browser and player windows, set snapshot image sizes, and end
 * processes or process trees, all through static fields that most methods expect Init to have
 * filled.
 */
using AldeLix.Properties;
using Zenlelin.Common;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Web.UI;
using System.Windows.Forms;
using log4net;
using System.Management;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Common.Extensions;
using Zenlelin.Domain.Core.Constants;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using AldeLix.Constants;
using AldeLix.Walls.Helpers;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ApplicationException = System.ApplicationException;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using DisplayDevInformation;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using AldeLix.Forms;
using AldeLix.Helpers;
using AldeLix.DraroLio.Data_management;
using Zenlelin.Common.Domain.Models;
using Zenlelin;
using Zenlelin.Services;
using Zenlelin.Common.Domain.Enums.Licensing;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels.PlaylistItemViewModels.PlaylistItemLinkViewModel;
using Zenlelin.Common.Registry;
using System.Net;
using System.Text;
using AldeLix.Services.UIworkers;
using IO = System.IO;
using AldeLix.DraroLio.Util.Enums;
using System.Collections.Concurrent;
using System.Reflection;
using Zenlelin.Common.Domain;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        /// <summary>
        /// Runs the startup sequence on the calling thread and blocks it for StartPlayingDelay
        /// seconds right after boot. The steps are ordered by data dependency. The screen list must
        /// exist before backgrounds, process matching and application lists, and _processesData
        /// must exist before FillApplications merges running processes into those lists.
        /// isForcedRestart reaches only FireStartOptions, where it empties auto-start playlists
        /// instead of starting them.
        /// </summary>
        public static void Init(bool isForcedRestart = false)
        {
            // UpTimeMinutes truncates, so the delay applies while the machine has been up for less
            // than three minutes: 179,999 ms gives 2 and waits, while 180,000 ms gives 3 and does
            // not. StartPlayingDelay is in seconds, hence the factor of 1000, so a setting of 30
            // becomes a 30,000 ms sleep.
            if (UpTimeMinutes() <= 2)
                Thread.Sleep(SettingsService.Instance.Config.StartPlayingDelay * 1000);
            // Splash is dynamic, so Invoke, AdvanceVersion, AdvancePG and Tag are bound at run
            // time, and a splash object lacking one of them fails only when that line runs. Every
            // splash step is skipped when no splash was given or once IsSplashFinished is set.
            if (Splash != null && !IsSplashFinished)
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceVersion();
                }));


            if (Splash != null && !IsSplashFinished)
            {
                // Tag is written on this thread and read back inside the delegate, so AdvancePG
                // receives the label set just before the call.
                Splash.Tag = "Loading From Database ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));



            }



            // Monitors are detected before content is stopped, and at this point ScreenInfoList
            // still points at the list from an earlier Init call, or is null on the first run.
            FillMyRegisteredScreens();
            
            if (ScreenInfoList != null)
            {
                // On a repeated Init the schedulers of the previous screen objects are stopped
                // here, because FillScreensInfoList is about to replace the list and these objects
                // will no longer be reachable through ScreenInfoList.
                foreach (var screen in ScreenInfoList)
                    if (screen.IsSchedulerRunning()) screen.ContentManager.StopContent(false);
            }


            if (Splash != null && !IsSplashFinished)
            {
                Splash.Tag = "Loading Info ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));
                
            }


            // FillScreensInfoList gives each screen its database ID, and SendBackgoundToScreens
            // relies on those IDs and on each WindowsScreenIndex to place the background forms.
            FillScreensInfoList();
            SendBackgoundToScreens();



            if (Splash != null && !IsSplashFinished)
            {
                Splash.Tag = "Loading Processes";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));


            }
            // The handler is attached only after _screenInfoList is filled, because
            // UpdateScreenInfo enumerates the field directly.
            SystemEvents.DisplaySettingsChanged += UpdateScreenInfo;
            // GetAllRelevantRunningProcesses reads _screenInfoList to map browser windows to
            // screens. FillApplications then merges the resulting _processesData into each
            // screen's application list, so these two calls must stay in this order and after
            // FillScreensInfoList.
            GetAllRelevantRunningProcesses();
            FillApplications();

            if (Splash != null && !IsSplashFinished)
            {
                Splash.Tag = "Loading Events ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));
                
            }

            // Auto-start playlists are started last, once every screen has its ID, content manager
            // and application list.
            FireStartOptions(isForcedRestart);
        }

        /// <summary>
        /// Settles myapp on the browser process and window that actually show the content, because
        /// the started process may exit and leave another process of the same name running. When
        /// needed it replaces myapp.proc and PID with the newest windowed process of that name. It
        /// then waits for open windows and real titles and picks a handle through
        /// GetChromeWindowHandle. Retries are recursive calls with iterationCnt + 1, and caller
        /// only feeds the log messages.
        /// </summary>
        public static void FixBrowserProcess(ref ApplicationInfo myapp, string screenId = null, int iterationCnt = 0, [CallerMemberName] string caller = "")
        {
            try
            {
                // Recursion guard: calls with iterationCnt 0 to 5 do work, and the call with 6
                // logs, releases LockChromeOperations and returns. So at most six working passes
                // happen per top-level call.
                if (iterationCnt > 5)
                {
                    _log.ErrorFormat("FixBrowserProcess iteration > 5. Exiting. Caller is {0}.", caller);
                    LockChromeOperations = false;

                    return;
                }

                Thread.Sleep(100);

                Process proc = myapp.proc;

                // When the launched process is gone, ordering by StartTime makes the most recently
                // started still-running process with the same name and a main window the
                // replacement.
                if (myapp.proc.HasExited)
                {
                    _log.WarnFormat("Chrome exited after execution (current iteration of FixBrowserProcess is {0}). Checking if new process has been created. Caller is {1}.", iterationCnt, caller);

                    var processes = Process.GetProcessesByName(myapp.PName).Where(pr => pr.MainWindowHandle != IntPtr.Zero);
                    proc = processes.OrderByDescending(pr => pr.StartTime).FirstOrDefault();
                    if (proc == null)
                    {
                        _log.ErrorFormat("Cannot locate new chrome process, after process exit immediately after execution. Current iteration of FixBrowserProcess is {0}. Making Recursive call. Caller is {1}.", iterationCnt, caller);

                        // Call this method recursively
                        FixBrowserProcess(ref myapp, screenId, iterationCnt: iterationCnt + 1, caller: caller);

                        return;
                    }

                    myapp.proc = proc;
                    myapp.PID = proc.Id;
                }

                Dictionary<IntPtr, string> openWindows = GetOpenWindowsFromPID(myapp.proc.Id);

                // Loops until the process owns at least one window. On each pass the Process
                // object is refreshed so its cached data is reread, or the method recurses when
                // the process has exited. For Edge, the newest windowed process of that name is
                // reselected first on every pass.
                while (!openWindows.Any())
                {
                    if (myapp.IsEdge())
                    {
                        var processes = Process.GetProcessesByName(myapp.PName).Where(pr => pr.MainWindowHandle != IntPtr.Zero);
                        proc = processes.OrderByDescending(pr => pr.StartTime).FirstOrDefault();
                        if (proc == null)
                        {
                            _log.ErrorFormat("Cannot locate new chrome process, after process exit immediately after execution. Current iteration of FixBrowserProcess is {0}. Making Recursive call. Caller is {1}.", iterationCnt, caller);

                            // Call this method recursively
                            FixBrowserProcess(ref myapp, screenId, iterationCnt: iterationCnt + 1, caller: caller);

                            return;
                        }

                        myapp.proc = proc;
                        myapp.PID = proc.Id;
                    }

                    if (myapp.proc.HasExited)
                    {
                        _log.InfoFormat("FixBrowserProcess (current iteration is {0}): Chrome exited after getting open windows. Making Recursive call. Caller is {1}.", iterationCnt, caller);

                        FixBrowserProcess(ref myapp, screenId, iterationCnt: iterationCnt + 1, caller: caller);

                        return;
                    }
                    else
                    {
                        myapp.proc.Refresh();
                    }

                    openWindows = GetOpenWindowsFromPID(myapp.proc.Id);
                }

                // Wait until Chrome refresh title with the new content 
                while (openWindows.Values.Contains(GeneralConstants.UntitleWindowTitle))
                {
                    // This wait has no counter. It polls every 100 ms until no window of the
                    // process carries the untitled title, so the title used below reflects the
                    // loaded content.
                    Thread.Sleep(100);
                    openWindows = GetOpenWindowsFromPID(myapp.proc.Id);
                }

                // Getting Chrome window handle
                IntPtr windowHandle;
                string titleFromWeb;
                // GetChromeWindowHandle returns IntPtr.Zero when no window that has not already
                // been handed out matches the process title. titleFromWeb is used only in the log
                // message below.
                windowHandle = GetChromeWindowHandle(
                    myapp,
                    screenId,
                    openWindows,
                    out titleFromWeb);

                if (windowHandle != IntPtr.Zero)
                {
                    myapp.Title = openWindows[windowHandle];
                    myapp.Hwnd = windowHandle;
                }
                else
                {
                    IntPtr tempWindowHandle = IntPtr.Zero;
                    // The fallback prefers proc.MainWindowHandle when it is among the open
                    // windows. openWindows cannot be empty here, because the loop above exits only
                    // once it has entries. Unlike the matched case, myapp.Title is left unchanged.
                    if (openWindows.Keys.Contains(proc.MainWindowHandle))
                    {
                        tempWindowHandle = proc.MainWindowHandle;
                    }
                    else
                    {
                        tempWindowHandle = openWindows.First().Key;

                        _log.ErrorFormat("FixBrowserProcess (current iteration is {0}): Cannot locate MainWindowHandle ({1}) in windows list. Taking the first handle from the list: {2}. MainWindowHandle title is {3}. Parameters are {4}. titleFromWeb is {5}. Caller is {6}.",
                            iterationCnt, proc.MainWindowHandle, tempWindowHandle, proc.MainWindowTitle,
                            myapp.Parameters, titleFromWeb,
                            caller);
                    }

                    myapp.Hwnd = tempWindowHandle;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the method after logging, and the fields of myapp that were
                // already set keep their new values.
                _log.Error(nameof(FixBrowserProcess), ex);
            }
        }

        /// <summary>
        /// Sets the snapshot image size of one screen to the requested size, capped by the screen's
        /// ScaledBounds. By default it then sets every other screen to 110 by 70 through
        /// DecreaseResolutionForScreensExceptFullScreen. An unknown screen ID is only logged.
        /// </summary>
        public static void ChangeScreenImageResolution(UpdateMonitorImageResolution updateMonitorImageResolution, bool isToDecreaseResolutionForScreensExceptFullScreen = true)
        {
            ScreenInfo screenForUpdate = null;
            try
            {
                // SingleOrDefault throws when two entries share the ScreenID. The catch then
                // removes duplicates from _screenInfoList, keeping the first entry of each ID, and
                // searches again.
                screenForUpdate = ScreenInfoList.SingleOrDefault(screen =>
                    screen.ScreenID == updateMonitorImageResolution.ScreenId);
            }
            catch (Exception e)
            {
                _log.ErrorFormat(e.Message);
                _screenInfoList = _screenInfoList.DistinctBy(screen => screen.ScreenID).ToList();
                screenForUpdate = ScreenInfoList.SingleOrDefault(screen =>
                    screen.ScreenID == updateMonitorImageResolution.ScreenId);
            }

            if (screenForUpdate != null)
            {
                _log.Info($"Current screen resolution: ({screenForUpdate.ImageResolutionWidth}" +
                          $":{screenForUpdate.ImageResolutionHeight})");
                _log.Info($"New screen resolution: ({updateMonitorImageResolution.ImageResolutionWidth}" +
                          $":{updateMonitorImageResolution.ImageResolutionHeight})");
                _log.Info($"Screen bounds: ({screenForUpdate.ScreenBounds.Width}" +
                          $":{screenForUpdate.ScreenBounds.Height})");
                _log.Info($"Working area: ({screenForUpdate.ScreenWorkingArea.Width}" +
                          $":{screenForUpdate.ScreenWorkingArea.Height})");

                // Each dimension is capped on its own. With ScaledBounds of 1280 by 720, a request
                // of 1920 by 600 gives width 1280 and height 600, and a request of 640 by 360 is
                // kept as is. A request equal to the bound also ends up as the bound.
                if (updateMonitorImageResolution.ImageResolutionHeight <
                    screenForUpdate.ScaledBounds.Height)
                {
                    screenForUpdate.ImageResolutionHeight = updateMonitorImageResolution
                        .ImageResolutionHeight;
                }
                else
                {
                    screenForUpdate.ImageResolutionHeight = screenForUpdate.ScaledBounds.Height;
                }

                if (updateMonitorImageResolution.ImageResolutionWidth <
                    screenForUpdate.ScaledBounds.Width)
                {
                    screenForUpdate.ImageResolutionWidth =
                        updateMonitorImageResolution.ImageResolutionWidth;
                }
                else
                {
                    screenForUpdate.ImageResolutionWidth = screenForUpdate.ScaledBounds.Width;
                }

                _log.Info($"Current screen resolution after changes: ({screenForUpdate.ImageResolutionWidth}" +
                          $":{screenForUpdate.ImageResolutionHeight})");

                if (isToDecreaseResolutionForScreensExceptFullScreen)
                {
                    DecreaseResolutionForScreensExceptFullScreen(updateMonitorImageResolution.ScreenId);
                }
            }
            else
            {
                _log.ErrorFormat("Failed to find monitor with id {0} when updating resolution.",
                    updateMonitorImageResolution.ScreenId);
            }
        }

        /// <summary>
        /// Sets the listed screens back to 220 by 140. IDs that are not in ScreenInfoList are
        /// ignored, and an empty screenIds changes nothing.
        /// </summary>
        public static void ResetScreensImageResolution(IEnumerable<string> screenIds)
        {
            var screens = ScreenInfoList.Where(screen => screenIds.Any(screenId => screenId == screen.ScreenID));
            foreach (var screenInfo in screens)
            {
                screenInfo.ImageResolutionWidth = 220;
                screenInfo.ImageResolutionHeight = 140;
            }
        }

        /// <summary>
        /// The screen's image is sent in the snapshots, or left out (the Gateway's web user asked).
        /// </summary>
        public static void ShowImageInSnapshot(string screenId, bool isToShowImage)
        {
            var screen = ScreenInfoList.FirstOrDefault(screenInfo => screenInfo.ScreenID == screenId);
            if (screen != null)
            {
                screen.ShowImageInSnapshot = isToShowImage;
            }
        }

        /// <summary>
        /// A null rate disposes the screen's snapshot manager. A rate equal to the configured
        /// SnapshotInterval in milliseconds (seconds times 1000) also only disposes it, leaves the
        /// stored rate unchanged, and does nothing when the screen already has that rate. Any other
        /// rate is stored, hides the image in snapshots and calls InitSnapshotManager. For example,
        /// with SnapshotInterval 5, a refreshRate of 5000 disposes, while 1000 stores 1000 and
        /// reinitializes.
        /// </summary>
        public static void ChangeImageRefreshRateInterval(string screenId, int? refreshRate)
        {
            var screen = ScreenInfoList.FirstOrDefault(screenInfo => screenInfo.ScreenID == screenId);

            if (refreshRate == null)
            {
                screen?.SnapshotManager?.Dispose();
            }
            else
            {
                if (screen == null || (refreshRate == SettingsService.Instance.Config.SnapshotInterval * 1000 &&
                    screen.RefreshRateInMiliSeconds == refreshRate)) return;
                if (refreshRate == SettingsService.Instance.Config.SnapshotInterval * 1000)
                {
                    screen.SnapshotManager?.Dispose();
                    return;
                }
                screen.RefreshRateInMiliSeconds = (int)refreshRate;
                screen.ShowImageInSnapshot = false;
                screen.InitSnapshotManager();
            }
        }

        /// <summary>
        /// Finds the screen with the largest image area, taking the first one on ties, and shrinks
        /// it by 220 by 140, so 1280 by 720 becomes 1060 by 580. Max throws on an empty
        /// ScreenInfoList.
        /// </summary>
        public static void DecreaseResolutionOfTheFullScreen()
        {
            var maxResolution = ScreenInfoList.Max(screen => screen.ImageResolutionHeight * screen.ImageResolutionWidth);
            var fullScreenInfo = ScreenInfoList.FirstOrDefault(
                screen => screen.ImageResolutionHeight *
                          screen.ImageResolutionWidth == maxResolution);
            if (fullScreenInfo != null)
            {
                fullScreenInfo.ImageResolutionHeight -= 140;
                fullScreenInfo.ImageResolutionWidth -= 220;
            }
        }

        /// <summary>
        /// Reads _screenInfoList directly, so Init must have run first. Returns true when any
        /// screen's content manager reports running content.
        /// </summary>
        public static bool CheckIsPlaylistsRunning()
        {
            return _screenInfoList.Where(x => x.ContentManager.IsContentRunning).Any();
        }

        public static void StopAllContent()
        {
            foreach (var screenInfo in _screenInfoList)
            {
                screenInfo.ContentManager.StopContent(false);
            }
        }

        /// <summary>
        /// Does nothing without a primary screen. Otherwise it sends the primary screen's ScreenID
        /// with the configured LocationName as its new title, keyed by this machine's physical
        /// address.
        /// </summary>
        public static async Task RenameMainScreenToLocationNameAsync()
        {
            var mainScreen = GetMainScreen();
            if (mainScreen == null) return;
            var schema = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";
            var apiUrl = $"{schema}://{SettingsService.Instance.Config.GatewayIp}:{SettingsService.Instance.Config.GatewayPort}/api/Monitor/UpdateMonitorTitle";
            var model = new UpdateMonitorTitleViewModel()
            {
                MachinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                MonitorHandler = mainScreen.ScreenID,
                Title = SettingsService.Instance.Config.LocationName,
            };
            await HttpManager.SendRequestToWebClient(apiUrl, model);
        }

        /// <summary>
        /// The function changes the cursor position based on the handle of the window on a specific monitor
        /// </summary>
        private static void SetCursorOnSpecificScreen(IntPtr Hwnd)
        {
            // Moves the cursor to the center of the window's rectangle, which lies on the window's
            // monitor. For example, left 1920, right 3840, top 0 and bottom 1080 put the cursor at
            // 2880, 540.
            RECT rct = new RECT();
            var rctInit = GetWindowRect(Hwnd, ref rct);
            SetCursorPos((rct.left + rct.right) / 2, (rct.bottom + rct.top) / 2);
        }

        /// <summary>
        /// Removes from _screenInfoList every entry whose ScreenID appears in the given list,
        /// including all entries that share that ID.
        /// </summary>
        private static void DeleteObsoleteScreens(IEnumerable<ScreenInfo> newScreenInfoList)
        {
            foreach (var screenInfo in newScreenInfoList)
            {
                _screenInfoList.RemoveAll(actualScreen => actualScreen.ScreenID == screenInfo.ScreenID);
            }
        }

        /// <summary>
        /// Starts playlists on screens set to AutoStart that have one assigned. Files for all their
        /// items are synchronized first. Then links whose file is missing from the playlist data
        /// folder are dropped, and items left with an empty link list are dropped; items whose link
        /// list is null stay. For example, an item with two file links, one missing on disk, keeps
        /// one link, and with both missing the item is removed.
        /// </summary>
        private static void FireStartOptions(bool isRestart = false)
        {
            var runNewScreens = _screenInfoList
                .Where(x => x.StartOptions == StartOptions.AutoStart && x.AssignedPlaylist != null).ToList();
            var items = runNewScreens.SelectMany(x => x.AssignedPlaylist.PlaylistItems).ToList();
            // RefreshScreensInfoListWithSynchData runs after the file synchronization and before
            // the on-disk check below, which looks in the folder returned by
            // GetPlaylistDataFilesPath.
            SynchService.SynchFiles(items);
            RefreshScreensInfoListWithSynchData();
            var folder = DirectoryHelper.GetPlaylistDataFilesPath();
            DirectoryHelper.EnsurePath(folder);
            foreach (ScreenInfo screenInfo in runNewScreens)
            {
                // Links without a File are kept, so only links that point at a file name are
                // tested for existence on disk.
                screenInfo.AssignedPlaylist.PlaylistItems.ForEach(pi => pi.PlaylistItemLinks?.RemoveAll(pil => pil?.File != null && !File.Exists(Path.Combine(folder, pil?.File?.FileName))));
                screenInfo.AssignedPlaylist.PlaylistItems.RemoveAll(pi => pi.PlaylistItemLinks != null && !pi.PlaylistItemLinks.Any());
                // On a forced restart the playlists are emptied and StartContent is not called for
                // them.
                if (isRestart)
                {
                    screenInfo.AssignedPlaylist.PlaylistItems.Clear();
                }
                else
                {
                    screenInfo.ContentManager.StartContent(screenInfo.AssignedPlaylist, true);
                }
            }
        }

        /// <summary>
        /// Scans a fresh snapshot of all processes, so a PID that has been reused by another
        /// program also counts as existing.
        /// </summary>
        private static bool ProcessExists(int iProcessID)
        {
            foreach (var process in Process.GetProcesses())
            {
                if (process.Id == iProcessID)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tells whether a window lies on the monitor at position allScreenIndex of
        /// Screen.AllScreens. It compares the Screen found for the handle with that entry by hash
        /// code, and without a handle it uses the main window of pid. A negative index gives false.
        /// Any exception, such as a pid that no longer exists or an index past the end, is logged
        /// and answered with true.
        /// </summary>
        private static bool BelongToScreenByIndex(int pid, int allScreenIndex, IntPtr? handle = null, string caller = "")
        {
            if (allScreenIndex < 0) return false;
            try
            {                
                if (handle == null)
                {
                    var proc = Process.GetProcessById(pid);
                    handle = proc.MainWindowHandle;
                }
                var actualScreen = Screen.FromHandle((IntPtr)handle);
                var expectedScreen = Screen.AllScreens[allScreenIndex];
                return expectedScreen.GetHashCode() == actualScreen.GetHashCode();
            }
            catch (Exception exc)
            {
                _log.Error($"{nameof(BelongToScreenByIndex)} called from " + caller ?? "", exc);
                return true;
            }
        }

        /// <summary>
        /// Returns the position of the first entry with the ID. An unknown ID throws, and so
        /// GetScreenInfoByScreenID throws as well.
        /// </summary>
        private static int GetScreenInfoIndexByScreenID(string screenID)
        {
            int indexCounter = 0;
            foreach (ScreenInfo screenInfo in _screenInfoList)
            {
                if (screenInfo.ScreenID == screenID)
                {
                    return indexCounter;
                }
                indexCounter++;
            }

            throw new Exception(string.Format(ExceptionMessagesDesktopConstants.ScreenIDNotExist, screenID));
        }

        private static ScreenInfo GetScreenInfoByScreenID(string screenID)
        {
            int screenIndex = GetScreenInfoIndexByScreenID(screenID);

            return _screenInfoList[screenIndex];
        }

        /// <summary>
        /// ApplicationsData is copied into a local so it can be passed by ref. AddScreenAppRunning
        /// only adds to or inserts into the list and never assigns the parameter, so the new
        /// entries reach screenAppData's own list.
        /// </summary>
        private static void AddRunningApps()
        {
            foreach (var screenAppData in _screenAppDataList)
            {
                var appInfoInScreen = screenAppData.ApplicationsData;
                AddScreenAppRunning(ref appInfoInScreen, screenAppData.ScreenInfo.ScreenID);
            }
        }

        /// <summary>
        /// Brings each screen's application list in line with the running processes. An entry whose
        /// process is gone or no longer on its screen is removed if it has no ID; if it has a
        /// database ID it stays, with PID and Title cleared. An entry whose process is still
        /// running gets its current main window title.
        /// </summary>
        private static void ClearNotRunningApps()
        {
            var indexCounter = 0;
            foreach (var screenAppData in _screenAppDataList)
            {
                indexCounter = 0;
                var appInfoInScreen = screenAppData.ApplicationsData;
                var appInfoToRemove = new List<ApplicationInfo>();
                foreach (var applicationInfo in appInfoInScreen)
                {
                    if (applicationInfo.PID != null)
                    {
                        // BelongToScreen runs only while the process still exists, because ||
                        // stops at the first true operand.
                        if (!ProcessExists((int)applicationInfo.PID) || !BelongToScreen((int)applicationInfo.PID, applicationInfo.ScreenID, caller: "ClearNotRunningApps"))
                        {
                            if (applicationInfo.ID == null)
                            {
                                appInfoToRemove.Add(applicationInfo);
                            }
                            else
                            {
                                applicationInfo.PID = null;
                                applicationInfo.Title = string.Empty;
                            }
                        }
                        else
                        {
                            // Update Title
                            var actualProcess = Process.GetProcessById((int)applicationInfo.PID);
                            applicationInfo.Title = actualProcess.MainWindowTitle;
                        }
                    }
                    else if (applicationInfo.ID == null)
                    {
                        // indexCounter is the entry's position in this screen's list. An ID-less
                        // entry with no process is removed unless it is the last one; that entry is
                        // kept and reset to the default path text to act as a blank slot.
                        if (indexCounter + 1 < appInfoInScreen.Count)
                        {
                            appInfoToRemove.Add(applicationInfo);
                        }
                        else
                        {
                            applicationInfo.FullPath = GeneralConstants.FUL_PATH_DEFAULT_TEXT;
                            applicationInfo.Parameters = null;
                        }
                    }

                    indexCounter++;
                }

                // Removal happens after the loop because changing a list while foreach enumerates
                // it throws.
                foreach (var applicationInfo in appInfoToRemove)
                {
                    appInfoInScreen.Remove(applicationInfo);
                }
            }
        }

        /// <summary>
        /// Replaces the detected monitor list on every call. The objects it holds become the
        /// _screenInfoList entries in FillScreensInfoList.
        /// </summary>
        private static void FillMyRegisteredScreens()
        {
            _myRegisteredScreens = GetActualScreens();
        }

        /// <summary>
        /// Returns the regex match without its last character. The pattern must match at least one
        /// character; otherwise match.Value is empty and Substring(0, -1) throws.
        /// </summary>
        private static string GetDisplayName(string fullPathScreen)
        {
            var patternString = GeneralConstants.PatternForGettingClearDisplayName;
            var pattern = new Regex(patternString);
            var match = pattern.Match(fullPathScreen);
            string displayName = match.Value.Substring(0, match.Value.Length - 1);

            return displayName;
        }


        #region Fields
        /// <summary>
        /// Monitors detected by GetActualScreens and accepted as registered.
        /// RegisterNewScreensAsync adds to it, and RemoveChangedOrDisconnectedMonitors removes the
        /// same objects it removes from _screenInfoList.
        /// </summary>
        private static List<ScreenInfo> _myRegisteredScreens;
        /// <summary>
        /// Snapshot of windowed processes with their screens, rebuilt by
        /// GetAllRelevantRunningProcesses and read by AddScreenAppRunning.
        /// </summary>
        private static List<ProcessInfo> _processesData;
        /// <summary>
        /// One ScreenAppData per screen ID, built by FillApplications. GetScreenAppData and
        /// GetApplicationsData return null while this field is unset.
        /// </summary>
        private static List<ScreenAppData> _screenAppDataList;
        /// <summary>
        /// The working screen list, sorted by IndexByUID after each rebuild or registration.
        /// </summary>
        private static List<ScreenInfo> _screenInfoList;

        /// <summary>
        /// The two SetWindowPos imports differ only in the type of hWndInsertAfter. A literal 0
        /// binds to the Int32 import, which is declared with SetLastError, so
        /// Marshal.GetLastWin32Error right after it reads that call's error.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, Int32 hWndInsertAfter, Int32 x, Int32 Y, Int32 cx, Int32 cy, Int32 wFlags);
        [DllImport("User32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A single unit of work shared by every repository call in this class.
        /// </summary>
        private static readonly UnitOfWork _unitOfWork = new UnitOfWork();
        /// <summary>
        /// Kept dynamic so that any splash object with Invoke, Tag, AdvancePG and AdvanceVersion
        /// can be used. Setting IsSplashFinished turns off every splash update in this class.
        /// </summary>
        public static dynamic Splash { get; set; }
        public static bool IsSplashFinished { get; set; }
        /// <summary>
        /// Returns the field itself rather than a copy. A caller that keeps the reference keeps the
        /// old list after FillScreensInfoList or RegisterNewScreensAsync assigns a new one.
        /// </summary>
        public static List<ScreenInfo> ScreenInfoList
        {
            get { return _screenInfoList; }
        }
        #endregion Fields

        #region Methods

        #region FillSomeThings
        /// <summary>
        /// Rebuilds _screenAppDataList from scratch, with one entry per screen that has a non-null
        /// ID. The GetApplicationsData check skips a second screen with the same ID.
        /// </summary>
        private static void FillApplications()
        {
            _screenAppDataList = new List<ScreenAppData>();
            foreach (ScreenInfo si in _screenInfoList)
            {
                if (!IsSplashFinished && Splash != null)
                {
                    Splash.Tag = "Loading Screens ";
                    Splash.Invoke(new Action(() => 
                    { 
                        Splash.AdvancePG(Splash.Tag.ToString()); }));
                }

                if (si.ScreenID != null && (GetApplicationsData(si.ScreenID) == null))
                {
                    AddScreenApplications(si.ScreenID);
                }
            }
        }

        /// <summary>
        /// Merges the processes recorded for screenID in _processesData into appInfoList. A process
        /// matches an entry with the same PID, or a saved entry (ID set) with the same path or name
        /// and the same title. A match fills an empty PID and title and refreshes Hwnd. An
        /// unmatched process becomes a new entry built from the live process, with its path read
        /// through WMI. If such a process can no longer be opened, the method returns and skips the
        /// remaining processes.
        /// </summary>
        private static void AddScreenAppRunning(ref List<ApplicationInfo> appInfoList, string screenID)
        {
            var bIsDuplicatePid = false;
            if ((_processesData != null) && (appInfoList != null))
            {
                foreach (ProcessInfo processInfo in _processesData)
                {
                    if (processInfo.ScreenID == screenID)
                    {
                        bIsDuplicatePid = false;
                        foreach (ApplicationInfo appInfo in appInfoList)
                        {
                            var bIsDuplicatePName = false;
                            if (appInfo.ID != null)
                            {
                                // processInfo.PName is compared with appInfo.FullPath as well as
                                // path with path, so a saved entry that holds only a process name
                                // also matches.
                                bIsDuplicatePName = ((processInfo.PName == appInfo.FullPath || processInfo.FullPath == appInfo.FullPath) &&
                                                     (processInfo.PTitle == appInfo.Title));
                            }
                            if ((appInfo.PID == processInfo.PID) || bIsDuplicatePName)
                            {
                                bIsDuplicatePid = true;
                                if (appInfo.PID == null)
                                {
                                    appInfo.PID = processInfo.PID;
                                    appInfo.Title = processInfo.PTitle;
                                }

                                appInfo.Hwnd = processInfo.WindowHandle;
                                break;
                            }
                            else
                            {
                                bIsDuplicatePid = false;
                            }
                        }
                        // A process that matches no entry is built and inserted once. The flag
                        // is reset for each process and set by the first entry it matches.
                        if (bIsDuplicatePid == false)
                        {
                            Process process = null;
                            try
                            {
                                process = Process.GetProcessById(processInfo.PID);
                            }
                            catch
                            {
                                return;
                            }
                            try
                            {
                                ApplicationInfo app = new ApplicationInfo
                                {
                                    FullPath = GetMainModuleFilepath(process.Id),
                                    ScreenID = processInfo.ScreenID,
                                    PID = processInfo.PID,
                                    PName = process.ProcessName,
                                    Title = process.MainWindowTitle,
                                    HideIconInTaskbar = false,
                                    TimeDuration = new TimeSpan(0, 0, 0, 60),
                                    WindowStateMaximized = true,
                                    Hwnd = processInfo.WindowHandle
                                };
                                if (app.IsChromeLauncher())
                                {
                                    MclHelper.FixChromeLauncherProcess(ref app, processInfo.ScreenID);
                                }

                                // New entries are inserted before the current last element, so
                                // that element stays last, and ClearNotRunningApps treats an
                                // ID-less last entry as the blank slot. For example, [A, blank]
                                // becomes [A, new, blank], and an empty list simply gets the new
                                // entry.
                                if (appInfoList.Count == 0)
                                {
                                    appInfoList.Add(app);
                                }
                                else
                                {
                                    appInfoList.Insert(appInfoList.Count - 1, app);
                                }
                            }
                            catch (System.ComponentModel.Win32Exception e)
                            {
                                // Only Win32Exception is caught here, the exception Process
                                // members raise when another process cannot be accessed. Any other
                                // exception leaves the method.
                                _log.Error($"AddScreenAppRunning error. Trying to access {process.ProcessName}. Exception: {e.Message}.");
                            }
                        }
                    }
                }
            }
            // _processesData or appInfoList may be null here, as the loop above was skipped for that
            // case.
            _log.Info($"Inside AddScreenAppRunning - processesData count: {_processesData?.Count}, isDuplicatePid: {bIsDuplicatePid}, appInfoList count: {appInfoList?.Count}");
        }

        /// <summary>
        /// Reads a process's executable path through WMI's Win32_Process class and returns null
        /// when no row matches the ID, for example after the process has exited.
        /// </summary>
        private static string GetMainModuleFilepath(int processId)
        {
            string wmiQuery = "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
            using (var searcher = new ManagementObjectSearcher(wmiQuery))
            using (var results = searcher.Get())
            {
                ManagementObject mo = results.Cast<ManagementObject>().FirstOrDefault();
                if (mo != null)
                {
                    return (string)mo["ExecutablePath"];
                }
            }
            return null;
        }

        #endregion

        #region create application

        /// <summary>
        /// Creates the application list of one screen. A blank ApplicationInfo is added first, the
        /// screen's saved applications are loaded from the database into the same list, and then
        /// running processes are merged in by AddScreenAppRunning. Throws through
        /// GetScreenInfoByScreenID when the ID is not in _screenInfoList.
        /// </summary>
        private static void AddScreenApplications(string screenID)
        {
            var si = GetScreenInfoByScreenID(screenID);
            var appData = new ScreenAppData(si);
            appData.ApplicationsData.Add(new ApplicationInfo());
            _unitOfWork.ApplicationsRepository.GetApplicationsByScreenID(ref appData.ApplicationsData, appData.ScreenInfo.ScreenID);
            AddScreenAppRunning(ref appData.ApplicationsData, appData.ScreenInfo.ScreenID);
            _screenAppDataList.Add(appData);
        }

        #endregion

        #region Getters

        /// <summary>
        /// Linear search that returns the first match. Returns null before FillApplications has run
        /// or when the ID is unknown.
        /// </summary>
        private static ScreenAppData GetScreenAppData(string screenID)
        {
            if (_screenAppDataList != null)
            {
                foreach (ScreenAppData appData in _screenAppDataList)
                {
                    if (appData.ScreenInfo.ScreenID == screenID)
                    {
                        return appData;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets applications metadata by screen ID and indicator wether to ignore screen application groups or not.
        /// </summary>
        /// <param name="screenID">Screen ID</param>
        /// <param name="ignore_groups">Ignore or not screen groups of appliactions</param>
        /// <returns>ScreenAppData list</returns>
        private static List<ApplicationInfo> GetApplicationsData(string screenID, bool ignore_groups = true)
        {
            // The list returned is the one stored in _screenAppDataList, so changes made to it by
            // the caller are seen there too.
            if (_screenAppDataList != null)
            {
                foreach (ScreenAppData appData in _screenAppDataList)
                {
                    if (appData.ScreenInfo.ScreenID == screenID)
                    {
                        return appData.ApplicationsData;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds in database screen data by screen's unique id.
        /// </summary>
        /// <param name="dbScreensDataList">List of database screens data.</param>
        /// <param name="screenUniqueId">Screen's unique id received from Windows.</param>
        /// <returns>Windows according screen data if found in database, else return null.</returns>
        private static ScreenInfo GetScreenInfo(List<ScreenInfo> dbScreensDataList, string screenUniqueId)
        {
            foreach (ScreenInfo si in dbScreensDataList)
            {
                // Equals is called on each stored ScreenUniqueID, so an entry with a null ID
                // throws. The first match wins.
                if (si.ScreenUniqueID.Equals(screenUniqueId))
                {
                    return si;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a WindowsScreenIndex to its entry. When no entry has that index the position is -1,
        /// and ElementAt throws ArgumentOutOfRangeException.
        /// </summary>
        private static ScreenInfo GetScreenInfo(int windowsIndex)
        {
            var i = FindRelevantIndexInScreenInfoList(windowsIndex);
            return _screenInfoList.ElementAt(i);//get screen info by windows index
        }

        private static ScreenInfo GetScreenInfoByScreenInfoIndex(int screenIndex)
        {
            return _screenInfoList.ElementAt(screenIndex); //get screen info by internal index
        }

        #endregion Getters


        #region SetScreenBackground

        /// <summary>
        /// Sets the background of the screen.
        /// First it updates the screen background image file path
        /// If the variable that indicates whether display the background image or not is being true,
        /// a process of background image screen display begins.
        /// </summary>
        /// <param name="screenInfo">Screen Info.</param>
        private static void SetBackgroundScreen(ref ScreenInfo screenInfo)
        {
            // The background path is saved to the database before any form work, so it is stored
            // even if showing the form fails. Any existing form is closed first, so the screen
            // does not keep two background forms open.
            _unitOfWork.ScreensRepository.UpdateScreenBackgoundImagePath(screenInfo);
            //before we show the background image, let's close if is there a former background image form is still on
            if (screenInfo.BckgImageFrm != null)
            {
                screenInfo.BckgImageFrm.Close();
                screenInfo.BckgImageFrm = null;
            }
            if (screenInfo.DisplayBackgroundImage)
            {
                screenInfo.BckgImageFrm = new BackgroundImageForm();
                // The handle is read before Show so that SendWindowToScreen can position the form
                // while it is still hidden.
                IntPtr handle = screenInfo.BckgImageFrm.Handle; //creates the WinForm's handle
                try
                {
                    System.Drawing.Image img = System.Drawing.Image.FromFile(screenInfo.BackgroundImage);
                    screenInfo.BckgImageFrm.BackgroundImage = img;
                    SendWindowToScreen(screenInfo.ScreenID, handle); //sends the WinForm to the relevant Screen
                    try
                    {
                        screenInfo.BckgImageFrm.Show();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                    }
                }
                catch (Exception e)
                {
                    // Only a failure whose message equals PluggedMonitorsHasChanged is passed on,
                    // as a new exception with that message. Other failures, such as a missing
                    // image file, are dropped, and the created form stays in BckgImageFrm unshown.
                    if (e.Message == ExceptionMessagesDesktopConstants.PluggedMonitorsHasChanged)
                    {
                        throw new Exception(ExceptionMessagesDesktopConstants.PluggedMonitorsHasChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the WinForm object into the relevant screen.
        /// </summary>
        /// <param name="screenID">ID of screen in database.</param>
        /// <param name="handle">WinForm's handle.</param>
        private static void SendWindowToScreen(string screenID, IntPtr handle)
        {
            // Finds the monitor's position through the screen's stored unique ID. A result of -1
            // means the monitor is not among Screen.AllScreens, which is reported as an exception.
            int index = GetAllScreensIndexByScreenId(screenID);
            if (index < 0)
            {
                string msg = "Plugged monitors has changed";
                throw new Exception(msg);
            }

            Screen s = Screen.AllScreens[index];
            SetWindowPos(handle, 0, s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, 0x0044);
            ShowWindowAsync(handle, WindowAPIconstants.ShowWindowMaximized);
        }

        #endregion SetScreenBackground

        /// <summary>
        /// Returns the position in _screenInfoList of the first entry with the given
        /// WindowsScreenIndex, or -1 when there is none.
        /// </summary>
        private static int FindRelevantIndexInScreenInfoList(int windowsIndex)
        {
            var relevantS = _screenInfoList.FirstOrDefault(s => s.WindowsScreenIndex == windowsIndex);
            return _screenInfoList.IndexOf(relevantS);
        }

        /// <summary>
        /// Rebuilds _screenInfoList from _myRegisteredScreens, merging database and server data in
        /// SetUpScreenInfoList. It then stores the result and sorts the list by IndexByUID.
        /// </summary>
        private static void FillScreensInfoList()
        {
            // Where is deferred, but it has already captured the old list object. After
            // _screenInfoList is reassigned below, these queries still read splash state from the
            // previous screens, and on the first run they are empty.
            IEnumerable<ScreenInfo> splashes = _screenInfoList?.Where(s => s.SplashIsOpen) ?? new List<ScreenInfo>();
            IEnumerable<ScreenInfo> simplifiedSplashes = _screenInfoList?.Where(s => s.SimplifiedSplashIsOpen) ?? new List<ScreenInfo>();// A simplified version of the splash.

            List<ScreenInfo> dbScreensDataList = _unitOfWork.ScreensRepository.GetAllScreensFromDB();

            _screenInfoList = new List<ScreenInfo>();
            var allScreens = SynchService.Instance.SynchronizedScreens;
            SetUpScreenInfoList(_myRegisteredScreens, dbScreensDataList, allScreens, splashes, simplifiedSplashes);
            
            // Sorting happens after the database insert, on the list the insert leaves in the
            // field.
            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);
            _screenInfoList = _screenInfoList.OrderBy(s => s.IndexByUID).ToList();
        }
        
        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs on each display settings change. Changed or vanished screens are removed before
        /// registration, so a monitor whose bounds or name changed is registered again as a new
        /// entry, and server data is synchronized at the end.
        /// </summary>
        private static async void UpdateScreenInfo(Object sender, EventArgs e)
        {
            _log.Info("UpdateScreenInfo has been triggered");
            var actualScreenInfoList = GetActualScreens();
            _log.Info("Some info about screens in actualScreenInfoList:");
            foreach (var scr in actualScreenInfoList)
            {
                _log.InfoFormat("Screen Id is {0}. Screen Index is {1}. Screen name is '{2}'. Screen X = {3}. Screen Y = {4}.",
                    scr.ScreenID, scr.WindowsScreenIndex, scr.Name, scr.ScreenBounds.X, scr.ScreenBounds.Y);
            }
            RemoveChangedOrDisconnectedMonitors(actualScreenInfoList);
            await RegisterNewScreensAsync(actualScreenInfoList);
            _log.Info("Some info about screens in _screenInfoList:");
            foreach (var scr in _screenInfoList)
            {
                _log.InfoFormat("Screen Id is {0}. Screen Index is {1}. Screen name is '{2}'. Screen X = {3}. Screen Y = {4}.",
                    scr.ScreenID, scr.WindowsScreenIndex, scr.Name, scr.ScreenBounds.X, scr.ScreenBounds.Y);
            }
            SynchService.SynchWithServer();
        }
        
        /// <summary>
        /// Gets monitors currently connected to PC.
        /// </summary>
        ///
        /// <returns>List of screens information.</returns>
        private static List<ScreenInfo> GetActualScreens()
        {
            #region Collecting Screens Data From PC

            // Using Windows class and DisplayDevInformation Class we get amount of monitors connected to PC and their information respectively. 
            var windowsDisplays = Screen.AllScreens.OrderBy(monitor => monitor.DeviceName).ToList();
            var displayDevInformation = new DisplayDevInformation.DisplayDevInformation();
            var monitorInfosFromRegistry = displayDevInformation.AllMonitors.OrderBy(monitor => monitor.Device_Name).ToList();
            var duplicates = new List<string>();

            // Windows may list more monitors than active displays. First, entries that share a
            // display name are reduced to one, and the names that had duplicates are kept. If
            // there are still more entries than displays, those not attached to an active display
            // are dropped.
            if (monitorInfosFromRegistry.Count > windowsDisplays.Count)
            {
                duplicates = RemoveDuplicatedMonitors(ref monitorInfosFromRegistry);
            }
            if (monitorInfosFromRegistry.Count > windowsDisplays.Count)
            {
                RemoveNotActiveDisplays(ref monitorInfosFromRegistry, windowsDisplays);
            }

            //display device index with all monitors connected to PC (windows index).
            var windowsScreenIndex = 0;
            // windowsScreenIndex++ runs once per display as ToList enumerates, so the indices are
            // 0, 1, 2 and so on in DeviceName order. The primary flag comes from comparing names,
            // and every entry takes the primary screen's BitsPerPixel.
            var actualScreenInfoList = windowsDisplays.Select(display => new ScreenInfo(
                display.DeviceName,
                Screen.PrimaryScreen.BitsPerPixel,
                Screen.PrimaryScreen.DeviceName == display.DeviceName,
                display.Bounds,
                display.WorkingArea,
                windowsScreenIndex++)).ToList();

            var monitors = actualScreenInfoList.Select(i => new AddActualMonitorsInput
            {
                MonitorUniqueKey = i.ScreenUniqueID,
                BoundX = i.ScreenBounds.X.ToString(),
                BoundY = i.ScreenBounds.Y.ToString(),
            });

            // The returned task is not awaited, so the monitor list is reported to the server
            // while this method continues, and a failure of that request does not surface here.
            HttpManager.AddActualMonitorsRequest(monitors).ConfigureAwait(false);
            
            #endregion Collecting Screens Data From PC

            // Uses the duplicate display names found above, and does nothing when there were none.
            SetDuplicatedScreenDeviceId(duplicates, actualScreenInfoList);
            return actualScreenInfoList;
        }
        
        /// <summary>
        /// Removes monitors which are turned off or disconnected.
        /// </summary>
        /// 
        /// <param name="monitorInfosFromRegistry">Monitors data based on Windows Registry</param>
        /// <param name="windowsDisplays">Monitors data from Display Device</param>
        private static void RemoveNotActiveDisplays(ref List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> monitorInfosFromRegistry, IEnumerable<Screen> windowsDisplays)
        {
            // Keeps registry monitors whose device name starts with an active display's name plus
            // a backslash. The backslash keeps \\.\DISPLAY1 from matching \\.\DISPLAY10\Monitor0,
            // while \\.\DISPLAY1\Monitor0 matches.
            monitorInfosFromRegistry = monitorInfosFromRegistry
                .Where(monitor => windowsDisplays
                .Any(display => monitor.Device_Name.StartsWith(display.DeviceName + "\\")))
                .ToList();
        }

        #endregion Event Handlers

        #region Screen Registration Methods

        /// <summary>
        /// Groups registry monitors by display name, keeps the first monitor of each group in
        /// Device_ID order, and returns the names of groups that had more than one entry. For
        /// example, two entries for one display with IDs B and A leave only A, and that display's
        /// name is returned.
        /// </summary>
        private static List<string> RemoveDuplicatedMonitors(ref List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> monitorInfosFromRegistry)
        {
            var duplicatedMonitorNames = monitorInfosFromRegistry
                .GroupBy(monitor => GetDisplayName(monitor.Device_Name))
                .Select((monitors => monitors.OrderBy(monitor => monitor.Device_ID)))
                .ToList();

            var duplicatedDisplayNames = new List<string>();
            duplicatedDisplayNames.AddRange(duplicatedMonitorNames
                .Where(monitors => monitors.Count() > 1)
                .Select(monitors => GetDisplayName(monitors.First().Device_Name)));

            monitorInfosFromRegistry = duplicatedMonitorNames
                .Select(monitors => monitors.First())
                .ToList();

            return duplicatedDisplayNames;
        }

        /// <summary>
        /// Collects affected screens first and removes them afterwards, because the foreach over
        /// _screenInfoList would throw if the list changed during it. Each removed screen has its
        /// content stopped and is dropped from both lists by reference.
        /// </summary>
        private static void RemoveChangedOrDisconnectedMonitors(List<ScreenInfo> actualScreens)
        {
            var screensToBeRemoved = new List<ScreenInfo>();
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
                    StopPlaylistAppsScheduler(screenToBeRemoved);
                    _screenInfoList?.Remove(screenToBeRemoved);
                    _myRegisteredScreens.Remove(screenToBeRemoved);
                }
            }
        }

        /// <summary>
        /// For each screen whose display name is shared by several monitors, stores the Device_ID
        /// of another monitor with that name. That is the first registry entry whose Device_ID is
        /// not the end of this screen's ScreenUniqueID, so entries X and Y with a unique ID ending
        /// in X give Y. The full registry list is read again here, unfiltered, and First throws if
        /// no other entry exists.
        /// </summary>
        private static void SetDuplicatedScreenDeviceId(List<string> duplicatedDisplayNames, IEnumerable<ScreenInfo> actualScreens)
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

                    var otherMonitorInfoThatHasNameOfOneOfTheDuplicatedScreens = duplicatedMonitorInfosForDuplicatedScreen
                        .First((monitor) => !actualScreen.ScreenUniqueID.EndsWith(monitor.Device_ID));

                    actualScreen.DuplicatedScreenDeviceId = otherMonitorInfoThatHasNameOfOneOfTheDuplicatedScreens.Device_ID;
                }
            }
        }

        /// <summary>
        /// Reports a change when the monitor's unique ID is missing, or when its name, bounds,
        /// working area or duplicate device ID differ. Any one of these is enough to re-register
        /// the screen.
        /// </summary>
        private static bool IsMonitorChangedOrDisconnected(ScreenInfo oldScreen, IEnumerable<ScreenInfo> actualScreens)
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

        /// <summary>
        /// Registers monitors that are not yet in _screenInfoList. Server data is synchronized
        /// first so the matching in SetUpScreenInfoList sees current records, and splash state is
        /// taken from the existing screens. New screens are merged, added to _myRegisteredScreens
        /// and reported to SetupService. The whole list is then saved and sorted, even when nothing
        /// was added.
        /// </summary>
        private static async Task RegisterNewScreensAsync(IEnumerable<ScreenInfo> actualScreens)
        {
            SynchService.SynchWithServer();
            var synchData = SynchService.Instance.SynchronizedScreens; //local list if the server registered monitors
            var dbScreensBackup = _unitOfWork.ScreensRepository.GetAllScreensFromDB();
            var splashOpenScreens = _screenInfoList?.Where(s => s.SplashIsOpen) ?? new List<ScreenInfo>();
            var simplifiedSplashOpenScreens = _screenInfoList?.Where(s => s.SimplifiedSplashIsOpen) ?? new List<ScreenInfo>();
            var licensedMonitorsCount = LicenseRegistryManager.GetLicensedMonitorsCount(SoftwareTypes.Mcp);

            // An actual screen counts as new only if its WindowsName and its ScreenUniqueID both
            // differ from those of every registered screen. Sharing either one with a registered
            // screen keeps it out.
            var screensToBeAdded = actualScreens.Where(oldScreen => _screenInfoList.All(newScreen =>
                    newScreen.WindowsName != oldScreen.WindowsName &&
                    newScreen.ScreenUniqueID != oldScreen.ScreenUniqueID)
            )
            .ToList();

            // With a license limit, new screens are ordered by unique ID, deduplicated and cut to
            // the free slots. Licensed 3 with 2 registered leaves 1, so only the first new screen
            // by unique ID is added. A limit at or below the current count adds none, and without
            // a limit all new screens are added.
            if (licensedMonitorsCount.HasValue)
            {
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

            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);
            _screenInfoList = _screenInfoList?.OrderBy(s => s.IndexByUID).ToList();
        }

        /// <summary>
        /// Completes and appends each given screen. Settings come from the local database backup,
        /// matched by unique ID and duplicate device ID, with server data preferred for start
        /// options and playlist. A screen found in the backup keeps its ScreenID, layout,
        /// background and splash state, while one without gets an ID from GetScreenId. The screen
        /// objects themselves are added, so the lists passed in and _screenInfoList share them.
        /// </summary>
        private static void SetUpScreenInfoList(
            IEnumerable<ScreenInfo> screenInfos,
            List<ScreenInfo> dbScreensBackup,
            List<Zenlelin.Domain.Core.Entities.Monitor> synchData,
            IEnumerable<ScreenInfo> splashOpenScreens,
            IEnumerable<ScreenInfo> simplifiedSplashOpenScreens)
        {
            foreach (var screenToBeAdded in screenInfos)
            {
                var screenFromClientBackup = dbScreensBackup.Find(
                    oldScreen =>
                        oldScreen.ScreenUniqueID == screenToBeAdded.ScreenUniqueID &&
                        oldScreen.DuplicatedScreenDeviceId == screenToBeAdded.DuplicatedScreenDeviceId);

                var screenSynchronizedWithServer = synchData?.Find(
                        monitorFromDb =>
                            monitorFromDb.ScreenUniqueId == screenToBeAdded.ScreenUniqueID &&
                            monitorFromDb.DuplicatedDeviceId == screenToBeAdded.DuplicatedScreenDeviceId);

                SetScreenName(screenFromClientBackup, screenSynchronizedWithServer, screenToBeAdded);

                // The server value comes first, then the backup, then 0 when neither exists. The
                // playlist below follows the same order but stays null when neither exists.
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

                    // Splash state is matched by ScreenID, which is only restored for screens
                    // found in the backup, so a screen missing from the backup does not inherit a
                    // splash.
                    var splashedScreen = splashOpenScreens.FirstOrDefault(s => s.ScreenID == screenToBeAdded.ScreenID);
                    var simplifiedSplashedScreen = simplifiedSplashOpenScreens.FirstOrDefault(s => s.ScreenID == screenToBeAdded.ScreenID);
                    screenToBeAdded.SplashIsOpen = splashedScreen != null;
                    screenToBeAdded.SimplifiedSplashIsOpen = simplifiedSplashedScreen != null;
                    screenToBeAdded.Splash = splashedScreen?.Splash;
                    screenToBeAdded.SplashThread = splashedScreen?.SplashThread;
                }
                else
                {
                    screenToBeAdded.ScreenID = GetScreenId(screenSynchronizedWithServer?.MonitorHandler);
                    _log.InfoFormat("New screen registred. ScreenId = {0}. ScreenUniqueID = {1}. WindowsScreenIndex = {2}. ScreenName = {3}.",
                        screenToBeAdded.ScreenID,
                        screenToBeAdded.ScreenUniqueID,
                        screenToBeAdded.WindowsScreenIndex,
                        screenToBeAdded.Name);
                }

                // InitContentManager is called before the screen is listed, so each entry added
                // here has a content manager for the StopContent and StartContent calls elsewhere.
                screenToBeAdded.InitContentManager();
                _screenInfoList.Add(screenToBeAdded);
            }
        }

        /// <summary>
        /// Chooses a new screen's ID. It uses the current user's ID when configured, otherwise the
        /// server's monitor handler if set and different from the user ID, otherwise a fresh GUID.
        /// For example, a handler equal to the user ID with the setting off yields a GUID instead.
        /// </summary>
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

        /// <summary>
        /// In a remote desktop session the name is always the Windows user name. Otherwise a screen
        /// that already has a name keeps it, and an unnamed one takes the server title, then the
        /// backup name, then a default.
        /// </summary>
        private static void SetScreenName(ScreenInfo screenFromClientBackup, Zenlelin.Domain.Core.Entities.Monitor screenSynchronizedWithServer, ScreenInfo screenToBeAdded)
        {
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
                    // For example, a non-primary screen with IndexByUID 2 becomes Untitled-2, and
                    // the primary screen takes LocationName, or Main when that is null.
                    screenToBeAdded.Name = !screenToBeAdded.IsPrimaryScreen
                        ? "Untitled-" + screenToBeAdded.IndexByUID
                        : SettingsService.Instance.Config.LocationName ?? "Main";
                }
            }
        }
        #endregion

        #region Playlist Applications Start Helpers

        /// <summary>
        /// Starts the executable at safePath with one argument, the JSON form of the item links and
        /// display settings. MutexName joins FilePrefix with the ScreenID, giving one name per
        /// screen. The 100 ms pause only delays the return, and no handle or exit status of the
        /// started process is kept.
        /// </summary>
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
            Thread.Sleep(100);
        }

        /// <summary>
        /// Pairs each playlist link with the parameter at the same index, so validParameters needs
        /// at least as many entries as there are links, or indexing throws. Quotes are trimmed, and
        /// a value ending in a single backslash gets a second one. For example, a quoted C:\media\
        /// becomes C:\media\\, while C:\media\\ is kept as is.
        /// </summary>
        private static List<ItemLinkViewModel> GetItemLinksFromParams(ApplicationInfo appInfo, List<string> validParameters)
        {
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

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the result is true for null, for an empty array, or
        /// for exactly one process without a main window. Two or more processes count as valid
        /// whatever their windows.
        /// </summary>
        private static bool IsMclProcessInvalid(Process[] processes)
        {
            return processes == null
                || processes.Length == 0
                || processes.Length == 1
                && processes.FirstOrDefault()?.MainWindowHandle == IntPtr.Zero;
        }

        /// <summary>
        /// Polls every 100 ms with no time limit, so it blocks until the process exits.
        /// </summary>
        private static void WaitForProcessExit(Process process)
        {
            while (!process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
        #endregion

        #region Set Desktop Helpers
        /// <summary>
        /// Shows background forms on every non-primary screen that has an ID and a background path.
        /// Screen.AllScreens must have an entry at each WindowsScreenIndex, or indexing throws.
        /// </summary>
        private static void SendBackgoundToScreens()
        {
            foreach (var screenInfo in _screenInfoList)
            {
                var screenId = screenInfo.ScreenID;
                var isPrimary = Screen.AllScreens[screenInfo.WindowsScreenIndex].Primary;

                if (screenId != null && !string.IsNullOrEmpty(screenInfo.BackgroundImage) && !isPrimary)
                {
                    // A foreach variable cannot be passed by ref, hence the local copy. It refers
                    // to the same ScreenInfo, so the BckgImageFrm set inside is seen on the list
                    // entry.
                    var screenInfoCopy = screenInfo;
                    SetBackgroundScreen(ref screenInfoCopy);
                }
            }
        }
        #endregion

        /// <summary>
        /// The lock serializes taskbar changes across threads, and the 250 ms pause inside it
        /// spaces consecutive changes apart.
        /// </summary>
        private static void SetPersistenceMode(IntPtr pMainWindow, bool setPersistenceMode)
        {
            _log.InfoFormat("___Start SetPersistenceMode___");

            _log.InfoFormat($"pMainWindow: {pMainWindow}, setPersistenceMode: {setPersistenceMode}");

            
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

        /// <summary>
        /// Sets the extended style, then hides and shows the window so the style is applied. It
        /// then restarts Explorer through RefreshWindowsExplorer, which takes more than two
        /// seconds.
        /// </summary>
        private static void ShowWindowInTaskbar(IntPtr pMainWindow)
        {
            _log.InfoFormat($"Start ShowWindowInTaskbar, pMainWindow: {pMainWindow}");


            SetWindowLong(pMainWindow, GWL_EXSTYLE, 0x00000008); //changes window in order to be shown in taskbar
            ShowWindow(pMainWindow, ShowWindowEnum.Hide);
            ShowWindow(pMainWindow, ShowWindowEnum.Show);
            RefreshWindowsExplorer();
            
            _log.InfoFormat($"Finish ShowWindowInTaskbar");
        }

        /// <summary>
        /// Kills the first explorer process found, waits two seconds, and starts explorer only if
        /// none is running by then. The lock keeps two refreshes from overlapping.
        /// </summary>
        private static void RefreshWindowsExplorer()
        {
            lock (_lockExplorerRefresh)
            {

                _log.InfoFormat("Start refreshWindowsExplorer");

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
        /// Returns the index of the primary monitor in Screen.AllScreens, or the array length when
        /// no monitor is flagged primary.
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

        /// <summary>
        /// Replaces _processesData with one entry per windowed process of interest, tagged with the
        /// screen its window is on. Browser processes are expanded to one entry per window found on
        /// an active screen, since one process can show windows on several monitors. Other
        /// processes need a readable main module path. This process and Internet Explorer processes
        /// without a title are skipped.
        /// </summary>
        private static void GetAllRelevantRunningProcesses()
        {
            _processesData = new List<ProcessInfo>();

            Process[] processes = System.Diagnostics.Process.GetProcesses();

            foreach (Process process in processes)
            {
                // Ignore our own process.
                if (process.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;

                if (process.ProcessName == Constants.GeneralConstants.PPTViewProcessName)
                {
                    try
                    {
                        GetParentProcessId(process);
                    }
                    catch (Exception e)
                    {
                        _log.InfoFormat("Exception in GetAllRelevantRunningProcesses: {0}", e.Message);
                    }
                }

                // Ignore IExplorer processes without windows, that we do not need to track (such as background process of IE apps).
                if (process.ProcessName == GeneralConstants.IExplorerProcessName)
                {
                    if (process.ProcessName == GeneralConstants.IExplorerProcessName
                        && string.IsNullOrEmpty(process.MainWindowTitle)) continue;
                }

                String screenID = null;

                // Processes without a main window are not recorded at all.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    Screen processHandleScreen = Screen.FromHandle(process.MainWindowHandle);
                    Screen[] screens = Screen.AllScreens;

                    int? windowsScreenIndex = null;

                    // The loop has no break, so if several monitors share a device name the last
                    // index wins.
                    for (int index = 0; index < screens.Length; index++)
                    {
                        if (processHandleScreen.DeviceName == screens[index].DeviceName)
                        {
                            windowsScreenIndex = index;
                        };
                    }

                    // Get screen ID from synergy identification (if we've been managing the process), else - use screen ID of the screen, where the window was detected.
                    screenID = ProcScreenOverride != null && ProcScreenOverride.ContainsKey(process.Id) ? ProcScreenOverride[process.Id]
                                : _unitOfWork.ScreensRepository.GetIDByScreenUniqueID(IdentifyScreens.GetUniqueIdByScreenName(processHandleScreen.DeviceName));
                    var screenName = _unitOfWork.ScreensRepository.GetScreenNamebyID(screenID);

                    string mainModuleName = "";
                    try
                    {
                        mainModuleName = process.MainModule.FileName;
                    }
                    catch (Exception e)
                    {
                        mainModuleName = "";
                        _log.InfoFormat("Exception in GetAllRelevantRunningProcesses: {0}", e.Message);
                    }

                    // Fix chrome process name bug when chrome is in edit mode or fixed web app. In the first case process name becomes like that: SelraRen - Control SelraRen
                    // In the second case process name is Mojo test
                    if ((process.ProcessName == GeneralConstants.ChromeProcessName || process.ProcessName == GeneralConstants.ChromeZENLELINLauncherProcessName))
                    {
                        // Screens are compared through the hash code of their Screen object. Each
                        // window's monitor hash is matched against the hash of Screen.AllScreens
                        // at each active screen's WindowsScreenIndex. ToDictionary throws if two
                        // active screens share a ScreenID.
                        var activeScreens = _screenInfoList.Where(s => s.ScreenID != null);

                        // Get all browser windows for this process.
                        Dictionary<IntPtr, string> wnds = GetOpenWindowsFromPID(process.Id);

                        // Get dictionary of window - screen IDs hashes.
                        var wndScreenHashDic = wnds.Keys.ToDictionary(x => x, y => Screen.FromHandle(y).GetHashCode());

                        // Get dictionary of screen IDs - screen IDs hashes.
                        var scrHashDic = activeScreens.ToDictionary(x => x.ScreenID, y => Screen.AllScreens[y.WindowsScreenIndex].GetHashCode());

                        foreach (var wnd in wnds.Keys)
                        {
                            if (wnds[wnd] == Constants.GeneralConstants.ControlSelraRenWindowTitle) continue;

                            var screen = activeScreens.FirstOrDefault(s => scrHashDic[s.ScreenID] == wndScreenHashDic[wnd]);
                            if (screen != null)
                            {
                                _processesData.Add(new ProcessInfo(process.Id, process.ProcessName, wnds[wnd], mainModuleName, screen.Name, screen.ScreenID, screen.WindowsScreenIndex, wnd));
                            }
                        }
                    }
                    else if (process.MainWindowTitle != null && mainModuleName != "")
                    {
                        // mainModuleName is empty when reading MainModule failed, so such
                        // processes are left out.
                        _processesData.Add(new ProcessInfo(process.Id, process.ProcessName, process.MainWindowTitle, mainModuleName, screenName, screenID, windowsScreenIndex, null));
                    }
                }
            }
        }

        /// <summary>
        /// Places a started window on scr. Maximized mode applies ScaledBounds and asks for
        /// maximize; for PotPlayer the real player window is searched first and its handle returned
        /// through windowHandle. Normal mode positions the window with the no-activate flags and
        /// the presentation show mode.
        /// </summary>
        private static void OpenWindowAccordingToSettings(IntPtr handle, ScreenInfo scr, Guid uniqeLogGuid, Process myProcess, ref IntPtr? windowHandle, bool windowStateMaximized = true)
        {
            if (windowStateMaximized)
            {
                _log.InfoFormat("SPECIAL LOG {0}: Open maximized. Handle is {1}. Screen X = {2}. Screen Y = {3}.", uniqeLogGuid, handle, scr.ScreenBounds.X, scr.ScreenBounds.Y);

                if (myProcess.ProcessName.StartsWith(GeneralConstants.PotplayerMiniPrefix))
                {
                    try
                    {
                        KeyValuePair<IntPtr, string> wind;
                        var counter = 0;
                        // Makes up to 20 tries, each a 100 ms pause plus WaitForInputIdle, for a
                        // window whose title ends in one of the two player endings. When the
                        // counter reaches 20, one search with MainWindowTitleEnding follows, and
                        // failing that the handle passed in is used with the process's main window
                        // title.
                        do
                        {
                            Thread.Sleep(100);
                            myProcess.WaitForInputIdle();
                            wind = GetOpenWindowsFromPID(myProcess.Id).FirstOrDefault(w => w.Value.EndsWith(Constants.MediaPlayerConstants.PlayerMainWindowTitleEnding)
                                                                                            || w.Value.EndsWith(Constants.MediaPlayerConstants.MainWindowTitleEnding2));
                            counter++;
                        } while (wind.Key == IntPtr.Zero && counter < 20);

                        if (counter == 20)
                        {
                            _log.WarnFormat($"20 iterations for GetOpenWindowsFromPID loop. Trying to find main player window without param of the media file.");
                            wind = GetOpenWindowsFromPID(myProcess.Id).FirstOrDefault(w => w.Value.EndsWith(Constants.MediaPlayerConstants.MainWindowTitleEnding));
                            if (wind.Key == IntPtr.Zero)
                            {
                                _log.WarnFormat($"Applying support for old pot player versions.");
                                wind = new KeyValuePair<IntPtr, string>(handle, myProcess.MainWindowTitle);
                            }
                        }

                        windowHandle = wind.Key;
                        SetWindowPosition(windowHandle.Value, scr.ScaledBounds, Constants.WindowAPIconstants.SetWindowPosShowWindow);
                    }
                    catch (Exception e)
                    {
                        _log.ErrorFormat("Cannot apply SetWindowPos on PotPlayer windows. Exception: {0}.", e.Message);
                    }

                }
                else
                {
                    WallpaperHelper.Update();
                }

                // SetWindowPosition binds to the SetLastError import, so GetLastWin32Error right
                // after a false result holds this call's error code.
                var ret = SetWindowPosition(handle, scr.ScaledBounds, Constants.WindowAPIconstants.SetWindowPosShowWindow);
                if (!ret)
                {
                    var errorcode = Marshal.GetLastWin32Error();
                    _log.Error("The last Win32 Error was: " + errorcode);
                }
                _log.Info(string.Format("result is {0} and error is: ", ret) + Marshal.GetLastWin32Error());
                ShowWindowAsync(handle, Constants.WindowAPIconstants.ShowWindowMaximized); // Try to maximize the screen, if not maximized.
            }
            else
            {
                _log.ErrorFormat("SPECIAL LOG {0}: Open normal. Handle is {1}. Screen X = {2}. Screen Y = {3}.", uniqeLogGuid, handle, scr.ScreenBounds.X, scr.ScreenBounds.Y);

                SetWindowPosition(handle, scr.ScaledBounds, Constants.WindowAPIconstants.SetWindowPosShowWindowNoActivate);
                ShowWindowAsync(handle, Constants.WindowAPIconstants.ShowWindowPresentationMode);
            }

        }

        /// <summary>
        /// Checks only the left edge. If it differs from the screen's X, the window is moved again
        /// to ScreenBounds, and a background task checks once more after two seconds.
        /// </summary>
        private static void EnsureWindowIsOnCorrectScreen(IntPtr handle, ScreenInfo scr)
        {
            RECT rect = new RECT();
            GetWindowRect(handle, ref rect);
            if (scr.ScreenBounds.X != rect.left)//make sure again
            {
                _log.Info(string.Format("Application is still at {0}, trying to send it once again...", rect.left));

                SetWindowPosition(handle, scr.ScreenBounds, Constants.WindowAPIconstants.SetWindowPosShowWindow);
            }
            Task.Run(() => SendAppToCorrectScreenIfNeeded(handle, scr.ScreenBounds));
        }

        private static void MoveLogicityWindowsToScreen(Process myProcess, ScreenInfo scr)
        {
            Thread.Sleep(500);
            // Move Logicity windows. This approach very buggy, because workspace windows always keep their coordinates on primary screen and looks like dinamically updating their coordinated moves them back to original place. For now just move them once to some place.
            var windows = GetOpenWindowsFromPID(myProcess.Id);
            foreach (IntPtr wld in windows.Keys)
            {
                SetWindowPosition(wld, scr.ScreenBounds, WindowAPIconstants.SetWindowPosShowWindow);
            }
        }
        /// <summary>
        /// Passes 0 as the insert-after value, which selects the Int32 SetWindowPos import.
        /// </summary>
        private static bool SetWindowPosition(IntPtr handle, Rectangle rectangle, int flags = WindowAPIconstants.SetWindowPosShowWindow)
        {
            return SetWindowPos(handle, 0, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, flags);
        }

        /// <summary>
        /// Returns true for a real window handle, or for a process named Synergy1000 even without
        /// one.
        /// </summary>
        private static bool ShouldContinueOperation(IntPtr handle, Process myProcess)
        {
            return !handle.Equals(IntPtr.Zero) || myProcess.ProcessName == "Synergy1000";
        }

        /// <summary>
        /// Runs detached from its caller. After two seconds it compares the window's left edge with
        /// bounds.X and moves the window once more if they differ. Exceptions are logged here
        /// because no caller awaits this method.
        /// </summary>
        private static async void SendAppToCorrectScreenIfNeeded(IntPtr handle, Rectangle bounds)
        {
            try
            {

                await Task.Delay(2000);
                RECT rect = new RECT();
                GetWindowRect(handle, ref rect);
                _log.Info("Delayed task triggered");
                //Sometimes the second try to locate application on correct a screen fail, so we need to repeat it until location is correct
                if (bounds.X != rect.left)
                {
                    _log.Info(string.Format("rect.left: {0}", rect.left));

                    SetWindowPosition(handle, bounds, Constants.WindowAPIconstants.SetWindowPosShowWindow);
                    GetWindowRect(handle, ref rect);
                    _log.Info(string.Format("rect.left after setWindowPos: {0}", rect.left));

                    await Task.Delay(2000);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private static void CheckProcessExist(int? pid)
        {
            bool processRunning = true;
            Process[] pr = System.Diagnostics.Process.GetProcesses();

            if (pid != null)
            {
                foreach (Process pp in pr)
                {
                    if (pp.Id == pid)
                    {
                        processRunning = false;
                        break;
                    }
                }
            }

            if (processRunning)
            {
                throw new NullReferenceException("Process " + pid + " is not running!");
            }
        }

        /// <summary>
        /// Maps a database screen ID to its position in Screen.AllScreens. The stored unique ID
        /// gives a device name, and each monitor's name is cut at the first space or NUL before
        /// comparing. Returns -1 when nothing matches. deviceName needs at least 13 characters, or
        /// Substring throws.
        /// </summary>
        private static int GetAllScreensIndexByScreenId(String screenID)
        {
            String uniqueIDForScreen = _unitOfWork.ScreensRepository.GetScreenUniqueIDByID(screenID);

            String deviceName = IdentifyScreens.GetScreenNameByUniqueId(uniqueIDForScreen);

            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                int j = 0;
                while (j < Screen.AllScreens[i].DeviceName.Length && Screen.AllScreens[i].DeviceName[j] != ' ' &&
                       Screen.AllScreens[i].DeviceName[j] != '\0') j++;
                String allScreensDeviceName = Screen.AllScreens[i].DeviceName.Substring(0, j);

                _log.InfoFormat("GetAllScreensIndexByScreenId({0}) allScreensDeviceName: {1} deviceName: {2}", screenID, allScreensDeviceName, deviceName);
                var tempDisplay = deviceName.Substring(0, 13);


                _log.InfoFormat("allScreensDeviceName: {0} deviceName: {1}", allScreensDeviceName, deviceName);

                // For deviceName \\.\DISPLAY1\Monitor0 and monitor \\.\DISPLAY1, the name is
                // contained and index 12 holds a backslash, so it matches. For
                // \\.\DISPLAY10\Monitor0 the same monitor fails both tests, because index 12 is 0
                // and the first 13 characters are \\.\DISPLAY10, which instead equal the name of
                // monitor \\.\DISPLAY10.
                if ((deviceName.Contains(allScreensDeviceName) &&
                     deviceName[12] == '\\') || tempDisplay == allScreensDeviceName)
                {
                    _log.InfoFormat("GetAllScreensIndexByScreenId(screenID = {0}) : WindowsScreenIndex = {1}", screenID, i);
                    return i;
                }
            }
            _log.FatalFormat("GetAllScreensIndexByScreenId: Cannot find WindowsScreenIndex for screenID: {0} returning {1}", screenID, -1);
            return -1;
        }

        /// <summary>
        /// Fetches a page and returns the text of its first title element, caching it under the url
        /// string as given. A url without an http or file prefix is tried as https first and, after
        /// any failure, as http. A failure on that second try returns an empty title without
        /// caching it, while a successful read is cached even when no title was found.
        /// </summary>
        private static string GetPageTitle(string url, bool secured = true)
        {
            if (_webTitlesCache.ContainsKey(url))
            {
                return _webTitlesCache[url];
            }
            var titleFromWeb = String.Empty;
            try
            {
                string httpUrl = null;
                if (!url.ToLower().StartsWith("http") && !url.ToLower().StartsWith("file"))
                    httpUrl = "http" + (secured ? "s" : String.Empty) + "://" + url;
                else
                    httpUrl = url;

                var request = System.Net.WebRequest.Create(httpUrl) as HttpWebRequest;

                var response = request.GetResponse() as HttpWebResponse;

                using (Stream stream = response.GetResponseStream())
                {
                    Regex reg = new Regex(@"<title [^>]*?>\s*(.+?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    Regex reg2 = new Regex(@"<title>\s*(.+?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    // Reads 8092-byte blocks, appends each as UTF-8, and searches the whole text
                    // after each block. Reading stops at the first title match or once </head> has
                    // arrived, so nothing after the head needs to be read.
                    int count = 8092; //Read Block size.
                    byte[] buffer = new byte[count];
                    string data = "";
                    int i = 0;
                    while ((i = stream.Read(buffer, 0, count)) > 0)
                    {
                        data += Encoding.UTF8.GetString(buffer, 0, i);
                        var match = reg.Match(data);
                        var match2 = reg2.Match(data);
                        if (match.Success)
                        {
                            titleFromWeb = match.Groups[1].Value.ToString();
                            break;
                        }
                        else if (match2.Success)
                        {
                            titleFromWeb = match2.Groups[1].Value.ToString();
                            break;
                        }
                        else if (data.Contains("</head>"))
                        {
                            break;
                        }
                        continue;
                    }
                }
            }
            catch
            {
                if (secured)
                    return GetPageTitle(url, false);
                else
                    return titleFromWeb;
            }

            _webTitlesCache[url] = titleFromWeb;
            return titleFromWeb;
        }

        /// <summary>
        /// Loops until it finds a new parent window that is not in the snapshot or in existingHwnd,
        /// for as long as the browser fix waits (MaxLoopCountForFixBrowserProcess rounds of
        /// LoopDelayToFixBrowserProcess); if no such process appears by then, process is left as it was.
        /// </summary>
        private static void UpdateStartedProcess(string processName, ref Process process, Dictionary<int, IntPtr> browserProcessesIDsHwndBeforeStart, List<IntPtr> existingHwnd = null)
        {
            var gotProcess = false;
            var deadline = DateTime.Now.AddMilliseconds(DesktopConstants.MaxLoopCountForFixBrowserProcess * DesktopConstants.LoopDelayToFixBrowserProcess);
            while (!gotProcess && DateTime.Now < deadline)
            {
                // Candidates are new processes of that name without a main window. The parent of a
                // candidate is taken if it has the same name and a window that was present neither
                // before the start nor in existingHwnd.
                var processes = Process.GetProcessesByName(processName).Where(pr => !browserProcessesIDsHwndBeforeStart.ContainsKey(pr.Id) && pr.MainWindowHandle == IntPtr.Zero).ToList();
                if (processes != null && processes.Any())
                {
                    foreach (Process foundProc in processes)
                    {
                        // Errors for a single candidate, such as a parent that has already exited,
                        // skip only that candidate.
                        try
                        {
                            var pro = Process.GetProcessById(GetParentProcessId(foundProc));
                            if (pro.ProcessName == processName && pro.MainWindowHandle != IntPtr.Zero && !browserProcessesIDsHwndBeforeStart.ContainsValue(pro.MainWindowHandle))
                            {
                                if (existingHwnd != null && existingHwnd.Contains(pro.MainWindowHandle))
                                    continue;
                                process = pro;
                                gotProcess = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                Thread.Sleep(SW_SHOWDEFAULT);
            }
        }

        /// <summary>
        /// Maps process ID to main window handle for every process of that name, which is the
        /// before-start snapshot UpdateStartedProcess takes. The dictionary is empty when none are
        /// running.
        /// </summary>
        private static Dictionary<int, IntPtr> GetProcessesIDsWithHwndByName(string processName)
        {
            Dictionary<int, IntPtr> processHwndDict = new Dictionary<int, IntPtr>();


            var prcs = Process.GetProcessesByName(processName);
            if (prcs.Length != 0)
                processHwndDict = prcs.ToDictionary(pr => pr.Id, pr => pr.MainWindowHandle);

            return processHwndDict;
        }

        /// <summary>
        /// Try to find window handle realted to launched Chrome process.
        /// </summary>
        private static IntPtr GetChromeWindowHandle(ApplicationInfo myapp, string screenId, Dictionary<IntPtr, String> windows, out string titleFromWebRet)
        {
            string titleFromWeb = null;
            titleFromWebRet = null;
            IntPtr res = new IntPtr();
            // Candidate windows: when the process title is empty or contains the untitled marker,
            // all given windows except the restore-pages one; otherwise only windows whose title
            // equals the process title exactly.
            if (myapp != null && myapp.proc != null)
            {
                Process myProcess = Process.GetProcessById(myapp.proc.Id);
                titleFromWeb = myProcess.MainWindowTitle;

                // In a case when title cannot be retreived, just return it.
                if (string.IsNullOrEmpty(titleFromWeb))
                    titleFromWebRet = titleFromWeb;

                // Find handles that has title realted to this process.
                var titles = string.IsNullOrEmpty(titleFromWeb) || titleFromWeb.Contains(Constants.GeneralConstants.UntitleWindowTitle) ?
                                 windows.Keys.Where(h => (windows[h] != Constants.GeneralConstants.RestorePagesWindowTitle)).ToList()
                                 : windows.Keys.Where(h => windows[h] == titleFromWeb);


                // UsedChromeProcessesForSeveralScreens remembers handles already handed out, so
                // several screens showing the same title get different windows. It is reset when
                // the current title is not contained in the first recorded title, or when none of
                // the recorded handles is among the current windows.
                if (UsedChromeProcessesForSeveralScreens.Any())
                {
                    bool differentBrowserAppName = !UsedChromeProcessesForSeveralScreens.FirstOrDefault().Value.Contains(titleFromWeb);

                    // Are some of the open windows are same as opened by previous launch, compare by their Id and whether or not are not the same as previous title just in case.
                    bool doesNotContainSameWindows = !UsedChromeProcessesForSeveralScreens.Keys.Intersect(windows.Keys).Any();

                    // If title is the same, but App is not active right now, than we need to reset our dictionay to avoid false positive results.
                    if (differentBrowserAppName || doesNotContainSameWindows)
                        UsedChromeProcessesForSeveralScreens = new Dictionary<IntPtr, string>();
                }
                // When every candidate is already taken, res is IntPtr.Zero, which is not recorded.
                res = titles.FirstOrDefault(h => !UsedChromeProcessesForSeveralScreens.Keys.Contains(h));
                if (res != IntPtr.Zero)
                    UsedChromeProcessesForSeveralScreens.Add(res, titleFromWeb);
            }
            return res;
        }

        /// <summary>
        /// Sets every screen except fullScreenId to 110 by 70, whether those screens were larger or
        /// smaller before.
        /// </summary>
        private static void DecreaseResolutionForScreensExceptFullScreen(String fullScreenId)
        {
            var notFullScreens = ScreenInfoList.Where(screen => screen.ScreenID != fullScreenId).ToList();
            notFullScreens.ForEach(screen =>
            {
                screen.ImageResolutionHeight = 70;
                screen.ImageResolutionWidth = 110;
            });
        }

        /// <summary>
        /// Environment.TickCount counts milliseconds since boot, and the cast truncates, so 150,000
        /// ms gives 2.
        /// </summary>
        private static int UpTimeMinutes() => (int)TimeSpan.FromMilliseconds(Environment.TickCount).TotalMinutes;

        /// <summary>
        /// Returns the first screen flagged primary, or null when none is flagged or the list has
        /// not been built yet.
        /// </summary>
        private static ScreenInfo GetMainScreen() => _screenInfoList?.FirstOrDefault(s => s.IsPrimaryScreen);


        #region ============== Kill Process ==============
        public static void killProcess(ProcessInfo processInfo)
        {
            killProcess(processInfo.PID, processInfo.WindowHandle);
        }

        public static void killProcess(ApplicationInfo appInfo)
        {
            killProcess(appInfo.PID, appInfo.Hwnd);
        }

        /// <summary>
        /// Chooses how to end the process from what is known about it. A given window gets
        /// WM_CLOSE, Explorer is killed, the launcher gets CloseMainWindow, and anything else has
        /// its whole tree killed. First, the PID is removed from each running non-automatic
        /// scheduler that contains it. A null PID returns at once, and an unknown PID is only
        /// logged.
        /// </summary>
        private static void killProcess(int? pid, IntPtr? windowHandle = null)
        {

            if (!pid.HasValue)
                return;

            Process myProc = null;

            try
            {
                myProc = Process.GetProcessById(pid.Value);
            }
            catch
            {
                _log.WarnFormat("Process ID {0} does not exist!", pid);
            }

            try
            {
                if (myProc != null)
                {
                    var schedulers = ScreenInfoList.Where(s => s.IsSchedulerRunning()).Where(s => !s.ContentManager.IsAutomatic && s.ContentManager.ContainsProc(pid.Value)).ToList();

                    foreach (var scheduler in schedulers)
                        scheduler.RemoveProcFromScheduler(pid.Value);

                    _log.InfoFormat("Process before kill, myProc.ProcessName: {0}, myProc.Id: {1}", myProc?.ProcessName, myProc?.Id);

                    if (windowHandle != null)
                    {
                        // PostMessage only queues WM_CLOSE and returns. Its result is not checked,
                        // and this case is not waited for below.
                        var killesSucceed = PostMessage(windowHandle.Value, WM_CLOSE, new IntPtr(), new IntPtr());
                    }
                    else if (myProc.ProcessName == GeneralConstants.WindowsExplorerProcessName)
                    {
                        myProc.Kill();
                        _log.InfoFormat("Process after kill, myProc.ProcessName: {0}, myProc.Id: {1}", myProc.ProcessName, myProc.Id);
                    }
                    else if (myProc.ProcessName == Constants.GeneralConstants.ChromeZENLELINLauncherProcessName)
                    {
                        myProc.CloseMainWindow();
                        _log.InfoFormat("Process after CloseMainWindow, myProc.ProcessName: {0}, myProc.Id: {1}", myProc.ProcessName, myProc.Id);
                    }
                    else
                    {
                        KillProcessTree(myProc);
                        _log.InfoFormat("Process after kill, myProc.ProcessName: {0}, myProc.Id: {1}", myProc.ProcessName, myProc.Id);
                    }

                    // With a window handle, only that window was asked to close, so the process
                    // itself is not waited for.
                    if (windowHandle == null)
                        waitForProcessToBeKilled(pid);

                    _log.InfoFormat("Process after kill, myProc.ProcessName: {0}, myProc.Id: {1}, SpecificWindowHandle: {2}", myProc.ProcessName, myProc.Id, windowHandle != null ? windowHandle.ToString() : "none");
                }
            }
            catch
            {
                _log.WarnFormat("Process ID {0} does not exist!", pid);
            }
        }

        /// <summary>
        /// Polls every 5 ms up to 2000 times, so about ten seconds or more. It then logs, shows a
        /// tray error, and reports the failure to the server without awaiting the report.
        /// </summary>
        private static void waitForProcessToBeKilled(int? pid)
        {
            var counter = 0;
            while (ProcessExists(pid.Value))
            {
                Thread.Sleep(5);
                counter++;
                if (counter == 2000)
                {
                    _log.InfoFormat("Process was not killed with PID {0}", pid);
                    var message = "Cannot kill process with PID:" + pid;
                    TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.SomethingWentWrong, message, 5, ToolTipIcon.Error);
                    ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.UnknownError, null, null, ErrorType.Error);
                    return;
                }
            }
        }
        /// <summary>
        /// Kills the process and its descendants, children first, because GetProcessAndChildren
        /// adds each process after its subtree. Errors on single processes are ignored so the rest
        /// are still tried.
        /// </summary>
        public static void KillProcessTree(Process root)
        {
            if (root != null)
            {
                List<Process> processListOfChildren = new List<Process>();

                GetProcessAndChildren(Process.GetProcesses(), root, processListOfChildren);
                foreach (Process p in processListOfChildren)
                {
                    try
                    {
                        if (ProcessExists(p.Id))
                            p.Kill();
                    }
                    catch (Exception e)
                    {
                        string eText = e.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Walks one snapshot of all processes and asks WMI for each one's parent, so each level of
        /// the tree costs one WMI query per running process. Parent IDs that cannot be read come
        /// back as 0.
        /// </summary>
        private static void GetProcessAndChildren(Process[] plist, Process parent, List<Process> processListOfChildren)
        {
            foreach (Process p in plist)
            {
                if (GetParentProcessId(p) == parent.Id)
                {
                    GetProcessAndChildren(plist, p, processListOfChildren);
                }
            }
            processListOfChildren.Add(parent);
        }


        /// <summary>
        /// Queries WMI's Win32_Process by handle, which for that class is the process ID. Any
        /// failure is logged and gives 0.
        /// </summary>
        private static int GetParentProcessId(Process p)
        {
            int parentProcessId = 0;
            try
            {
                ManagementObject mo = new ManagementObject("win32_process.handle='" + p.Id.ToString() + "'");
                mo.Get();
                parentProcessId = Convert.ToInt32(mo["ParentProcessId"]);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                parentProcessId = 0;
            }
            return parentProcessId;
        }
        #endregion


        public static void UpdateAutomaticModeInPlaylist(string screenID, bool isAutomaticMode)
        {
            _unitOfWork.ScreensRepository.UpdateAutomaticMode(screenID, isAutomaticMode);
        }
        public static bool AutomaticModeInPlaylist(string screenID)
        {
            return _unitOfWork.ScreensRepository.IsAutomaticMode(screenID);
        }

        /// <summary>
        /// Updates the in-memory flag first and then the database, so both hold the same value
        /// afterwards unless the repository call throws.
        /// </summary>
        public static void SetAutomaticModeStatus(ScreenInfo screenInfo, bool isChecked)
        {
            screenInfo.AutomaticMode = isChecked;
            ScreenManager.UpdateAutomaticModeInPlaylist(screenInfo.ScreenID, isChecked);
        }

        public static void StopPlaylistAppsScheduler(ScreenInfo screen)
        {
            screen.ContentManager.StopContent(false);
        }

        public static List<ApplicationInfo> getAppListFromDBByScreenID(string screenID)
        {
            List<ApplicationInfo> fromDB = new List<ApplicationInfo>();
            _unitOfWork.ApplicationsRepository.GetApplicationsByScreenID(ref fromDB, screenID);
            return fromDB;
        }

        /// <summary>
        /// Builds a throwaway ScreenInfo from the ID and treats any WindowsScreenIndex other than
        /// -1 as connected.
        /// </summary>
        public static bool ScreenConnected(String screenID)
        {
            _log.InfoFormat("Start ScreenConnected with  screenID: {0}", screenID);
            var screenInfo = new ScreenInfo(screenID);
            _log.InfoFormat("ScreenConnected, screenID: {0}, screenInfo: {1} ", screenID, screenInfo);
            bool screenConnected = screenInfo.WindowsScreenIndex != -1;
            _log.ErrorFormat("End ScreenConnected,  screenID: {0}, screenInfo.WindowsScreenIndex: {1}, Connected: {2}", screenID, screenInfo.WindowsScreenIndex, screenConnected);
            return screenConnected;
        }

        #region Rs from main project
        /// <summary>
        /// Set to false by FixBrowserProcess when it gives up after its retries.
        /// </summary>
        public static bool LockChromeOperations = false;

        /// <summary>
        /// Starts unsignaled; a ManualResetEvent stays signaled after Set until Reset is called.
        /// </summary>
        public static ManualResetEvent SendingEvent = new ManualResetEvent(false);

        /// <summary>
        /// Maps window handles to page titles for browser windows already given out by
        /// GetChromeWindowHandle. It is replaced with a new empty dictionary when its entries no
        /// longer fit the current windows.
        /// </summary>
        public static Dictionary<IntPtr, string> UsedChromeProcessesForSeveralScreens = new Dictionary<IntPtr, string>();
        #endregion

        #region Fields

        /// <summary>
        /// BringWindowToTop can fail while another thread owns the foreground. So the input of the
        /// foreground window's thread is attached to this thread for the call and detached
        /// afterwards. When this thread already owns the foreground, no attach is needed.
        /// </summary>
        public static void ForceForegroundWindow(IntPtr hWnd)
        {
            uint foreThread = GetWindowThreadProcessId(
                GetForegroundWindow(), IntPtr.Zero);
            uint appThread = GetCurrentThreadId();

            if (foreThread != appThread)
            {
                AttachThreadInput(foreThread, appThread, true);
                BringWindowToTop(hWnd);
                ShowWindow(hWnd,
                    /*SW_SHOW*/5);
                AttachThreadInput(foreThread, appThread, false);
            }
            else
            {
                BringWindowToTop(hWnd);
                ShowWindow(hWnd,
                    /*SW_SHOW*/5);
            }
        }

        /// <summary>
        /// Restores the app's main window and then forces it to the foreground. GetProcessById
        /// throws when no process has that ID.
        /// </summary>
        public static void setFocusOfRunningApp(int appPID)
        {
            Process chromeProcess = Process.GetProcessById(appPID);
            IntPtr h = chromeProcess.MainWindowHandle;

            ShowWindow(h, ShowWindowEnum.Restore);
            ForceForegroundWindow(h);
        }

        private static object _mclProcessLocker = new object();
        private static readonly object _lockExplorerRefresh = new object();
        private static readonly object _againstStuckingLock = new object();
        private static readonly object _vlcOrderedLock = new object();
        private static readonly object _lockingVar = new object();
        private static readonly object _lockSendFromRefresh = new object();
        private static readonly object _lockGetMonitorsInfo = new object();
        private static readonly object _lockSelraRen = new object();
        /// <summary>
        /// Page titles keyed by url, filled by GetPageTitle, so a page that loaded successfully is
        /// fetched only once.
        /// </summary>
        private static readonly Dictionary<string, string> _webTitlesCache = new Dictionary<string, string>();

        #endregion

        #region ZENLELIN_CHROME_LAUNCHER related

        /// <summary>
        /// Window message that killProcess posts to close a given window.
        /// </summary>
        public static uint WM_CLOSE = 0x0010;

        public delegate bool EnumWindowProc(IntPtr hWnd, IntPtr parameter);

        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        public enum DeviceCap
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        public struct POINTAPI
        {
            public int x;
            public int y;
        }

        public struct CURSORINFO
        {
            public Int32 cbSize;
            public Int32 flags;
            public IntPtr hCursor;
            public POINTAPI ptScreenPos;
        }

        public static int CursorPointerSize = 70;

        #endregion

        #region MonitoringRegion

        /// <summary>
        /// A class with sequential layout, so it marshals by reference to native monitor-info
        /// calls. cbSize must hold the structure's size before such a call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MonitorInfo
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Field order matches the Win32 RECT that GetWindowRect fills: left, top, right, bottom in
        /// screen coordinates.
        /// </summary>
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        #endregion
    }
}
