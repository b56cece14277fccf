using System.Management;
using System.Windows.Forms;
using Zenlelin.Common;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Common.Extensions;
using Zenlelin.Domain.Core.Constants;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using AldeLix.Constants;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Walls.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ApplicationException = System.ApplicationException;
using log4net;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        public static void FixBrowserProcess(ref ApplicationInfo myapp, string screenId = null, int iterationCnt = 0, [CallerMemberName] string caller = "")
        {
            try
            {
                // Recursion guard: each retry raises iterationCnt, so there are at most seven
                // calls (iterations 0 to 6). The final one clears LockChromeOperations before
                // giving up, which leaves myapp unchanged.
                if (iterationCnt > 5)
                {
                    _log.ErrorFormat("FixBrowserProcess iteration > 5. Exiting. Caller is {0}.", caller);
                    LockChromeOperations = false;

                    return;
                }

                // A short pause gives the freshly started browser time to create its window or
                // hand off to another process before it is inspected.
                Thread.Sleep(100);

                Process proc = myapp.proc;

                // A browser process can exit right after launch and leave its window to another
                // process with the same name. In that case the most recently started process with
                // that name that has a main window is adopted.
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

                // This loop has no iteration limit of its own; it ends only when the process owns
                // a window, or when a process exit or a failed lookup hands off to a recursive
                // call that raises iterationCnt.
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
                    Thread.Sleep(100);
                    openWindows = GetOpenWindowsFromPID(myapp.proc.Id);
                }

                // Getting Chrome window handle
                IntPtr windowHandle;
                string titleFromWeb;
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
                    // proc still refers to myapp.proc unless the exited-process branch or the Edge
                    // branch found a newer process, in which case it refers to that one. Its main
                    // window is preferred, and otherwise the first listed handle is taken.
                    // openWindows cannot be empty here, because the loop above only ends once it
                    // holds at least one entry.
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
                _log.Error(nameof(FixBrowserProcess), ex);
            }
        }

        public static void ChangeScreenImageResolution(UpdateMonitorImageResolution updateMonitorImageResolution, bool isToDecreaseResolutionForScreensExceptFullScreen = true)
        {
            ScreenInfo1 screenForUpdate = null;
            try
            {
                // SingleOrDefault throws when several entries share a ScreenID. The catch removes
                // the duplicates from the list itself, keeping the first of each, and then repeats
                // the lookup.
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

                // Each dimension is limited to the screen's scaled bounds; a request at or above
                // the bound is set to the bound. For example, with scaled bounds of 1920x1080, a
                // request for 2560x900 gives 1920x900.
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
        /// This restores the default preview size of 220x140. Ids that match no screen are ignored.
        /// </summary>
        public static void ResetScreensImageResolution(IEnumerable<string> screenIds)
        {
            var screens = ScreenInfoList.Where(screen => screenIds.Any(screenId => screenId == screen.ScreenID));
            foreach (var screenInfo1 in screens)
            {
                screenInfo1.ImageResolutionWidth = 220;
                screenInfo1.ImageResolutionHeight = 140;
            }
        }

        public static void ChangeImageRefreshRateInterval(string screenId, int? refreshRate)
        {
            var screen = ScreenInfoList.FirstOrDefault(screenInfo => screenInfo.ScreenID == screenId);

            // A null rate stops the snapshots. Nothing happens if the screen or its manager is
            // missing.
            if (refreshRate == null)
            {
                screen?.SnapshotManager?.Dispose();
            }
            else
            {
                // A request equal to the configured default (SnapshotInterval seconds times 1000
                // ms) only disposes the snapshot manager, and only when the screen's stored rate
                // differs from it; RefreshRateInMiliSeconds is left unchanged. Any other rate is
                // stored, and the snapshot manager is re-initialised with the image hidden.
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
        /// The screen with the largest preview area (width times height) is treated as the full
        /// screen, and the first one wins a tie. Its preview shrinks by one default step of
        /// 220x140, with no lower bound. Max throws if ScreenInfoList is empty.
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

        public static bool CheckIsPlaylistsRunning()
        {
            var result =
                _screenInfoList.Where(x => x.ContentManager.IsContentRunning).Any();
            return result;
        }

        public static void StopAllContent()
        {
            foreach (var screenInfo in _screenInfoList)
            {
                screenInfo.ContentManager.StopContent(false);
            }
        }

        public static async Task RenameMainScreenToLocationNameAsync()
        {
            var mainScreen = GetMainScreen();
            if (mainScreen == null) return;
            var schema = SettingsService.Instance.Config.UseHttpsConnection ? "https" : "http";
            // The scheme, gateway address and port come from the settings at the time of the call.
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
            RECT rct = new RECT();
            var rctInit = GetWindowRect(Hwnd, ref rct);
            // The cursor is placed at the centre of the window's rectangle. For example, left 1920
            // and right 3840 give x = 2880.
            SetCursorPos((rct.left + rct.right) / 2, (rct.bottom + rct.top) / 2);
        }

        private static void DeleteObsoleteScreens(IEnumerable<ScreenInfo1> newScreenInfoList)
        {
            foreach (var screenInfo in newScreenInfoList)
            {
                // Any current screen whose id appears in the given list is removed, so the list
                // passed in names the screens to drop.
                _screenInfoList.RemoveAll(actualScreen => actualScreen.ScreenID == screenInfo.ScreenID);
            }
        }

        private static void FireStartOptions(bool isRestart = false)
        {
            var runNewScreens = _screenInfoList
                .Where(x => x.StartOptions == StartOptions.AutoStart && x.AssignedPlaylist != null).ToList();
            // Files for every auto-start playlist are synchronised before anything starts.
            // Afterwards, links to files that are still missing from the data folder are pruned,
            // and then items left with no links at all are pruned. Items whose link list is null
            // are kept.
            var items = runNewScreens.SelectMany(x => x.AssignedPlaylist.PlaylistItems).ToList();
            SynchService.SynchFiles(items);
            RefreshScreensInfoListWithSynchData();
            var folder = DirectoryHelper.GetPlaylistDataFilesPath();
            DirectoryHelper.EnsurePath(folder);
            foreach (ScreenInfo1 screenInfo in runNewScreens)
            {
                screenInfo.AssignedPlaylist.PlaylistItems.ForEach(pi => pi.PlaylistItemLinks?.RemoveAll(pil => pil?.File != null && !File.Exists(Path.Combine(folder, pil?.File?.FileName))));
                screenInfo.AssignedPlaylist.PlaylistItems.RemoveAll(pi => pi.PlaylistItemLinks != null && !pi.PlaylistItemLinks.Any());
                // On restart the playlists are emptied rather than started.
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

        private static bool BelongToScreenByIndex(int pid, int allScreenIndex, IntPtr? handle = null, string caller = "")
        {
            // A negative index means no expected screen, so the process is treated as not
            // belonging to it.
            if (allScreenIndex < 0) return false;
            try
            {                
                if (handle == null)
                {
                    var proc = Process.GetProcessById(pid);
                    handle = proc.MainWindowHandle;
                }
                // Screens are matched by hash code. If the lookup throws, the window is taken to
                // belong to the expected screen, so callers keep the app instead of dropping it.
                var actualScreen = Screen.FromHandle((IntPtr)handle);
                var expectedScreen = Screen.AllScreens[allScreenIndex];
                var result = expectedScreen.GetHashCode() == actualScreen.GetHashCode();
                return result;
            }
            catch (Exception exc)
            {
                _log.Error($"{nameof(BelongToScreenByIndex)} called from " + caller ?? "", exc);
                return true;
            }
        }

        private static int GetScreenInfoIndexByScreenID(string screenID)
        {
            int indexCounter = 0;
            foreach (ScreenInfo1 screenInfo in _screenInfoList)
            {
                if (screenInfo.ScreenID == screenID)
                {
                    return indexCounter;
                }
                indexCounter++;
            }

            // An unknown id throws instead of returning -1. GetScreenInfoByScreenID relies on this
            // to avoid indexing out of range.
            throw new Exception(string.Format(ExceptionMessagesDesktopConstants.ScreenIDNotExist, screenID));
        }

        private static ScreenInfo1 GetScreenInfoByScreenID(string screenID)
        {
            int screenIndex = GetScreenInfoIndexByScreenID(screenID);

            return _screenInfoList[screenIndex];
        }

        private static void AddRunningApps()
        {
            foreach (var screenAppData in _screenAppDataList)
            {
                var appInfoInScreen = screenAppData.ApplicationsData;
                AddScreenAppRunning(ref appInfoInScreen, screenAppData.ScreenInfo.ScreenID);
            }
        }

        private static void ClearNotRunningApps()
        {
            var indexCounter = 0;
            foreach (var screenAppData in _screenAppDataList)
            {
                var appInfoInScreen = screenAppData.ApplicationsData;
                var appInfoToRemove = new List<ApplicationInfo>();
                foreach (var applicationInfo in appInfoInScreen)
                {
                    // An app whose process has gone or has moved to another screen is removed when
                    // it has no ID. A configured app (one with an ID) keeps its entry, but its PID
                    // and Title are cleared so it can be relaunched.
                    if (applicationInfo.PID != null)
                    {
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
                        // indexCounter is set to 0 once, before the outer loop, and is never reset
                        // for each screen. An ID-less entry with no process is removed unless it
                        // sits at a position the counter treats as the last one; that entry is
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

                // Removal is deferred to a second loop because changing appInfoInScreen while it
                // is being enumerated would throw.
                foreach (var applicationInfo in appInfoToRemove)
                {
                    appInfoInScreen.Remove(applicationInfo);
                }
            }
        }

        private static void FillMyRegisteredScreens()
        {
            _myRegisteredScreens = GetActualScreens();
        }

        private static string GetDisplayName(string fullPathScreen)
        {
            var patternString = GeneralConstants.PatternForGettingClearDisplayName;
            var pattern = new Regex(patternString);
            var match = pattern.Match(fullPathScreen);
            // The last character of the regex match is dropped. Substring throws if nothing
            // matched, because Length - 1 is then -1.
            string displayName = match.Value.Substring(0, match.Value.Length - 1);

            return displayName;
        }

    }
}
