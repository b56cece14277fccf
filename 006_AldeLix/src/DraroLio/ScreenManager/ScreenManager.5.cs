using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager.Applications;
using AldeLix.DraroLio.Util;
using AldeLix.ScreensContent.Scheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Management;
using AldeLix.DraroLio.Util.LogBook;
using System.Threading;
using Zenlelin.Domain.Core.Constants.Desktop;
using System.IO;
using Zenlelin.Domain.Core.Constants;
using System.Threading.Tasks;
using AldeLix.Services.UIworkers;
using Zenlelin.Domain.Core.Enumerations;
using AldeLix.Services.Singletones;
using WindowsDisplayAPI.DisplayConfig;
using AldeLix.Constants;
using AldeLix.ServerInteractions;
using AldeLix.Infrastructure.Interfaces.DatabaseModels.Interfaces;
using IO = System.IO;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        /// <summary>
        /// Rebuilds _processesData from scratch on every call. A process appears here only when it
        /// has a main window; Chrome and the launcher can add one entry per browser window that
        /// sits on an active screen.
        /// </summary>
        private static void GetAllRelevantRunningProcesses()
        {
            _processesData = new List<ProcessInfo>();

            Process[] processes = System.Diagnostics.Process.GetProcesses();

            foreach (Process process in processes)
            {
                // Ignore our own process.
                if (process.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;

                // The parent id lookup is a WMI query whose result is not kept. GetParentProcessId
                // already catches and logs its own errors, so this try only guards against errors
                // raised outside that method.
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
                    // Repeats the outer check. An IExplorer process without a main window title is
                    // skipped, because only its titled windows are tracked.
                    if (process.ProcessName == GeneralConstants.IExplorerProcessName
                        && string.IsNullOrEmpty(process.MainWindowTitle)) continue;
                }

                String screenID = null;

                // A process with no main window handle gets no entry at all, not even the browser
                // per-window entries further down.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    Screen processHandleScreen = Screen.FromHandle(process.MainWindowHandle);
                    Screen[] screens = Screen.AllScreens;

                    int? windowsScreenIndex = null;

                    // There is no break here, so if two screens report the same DeviceName, the
                    // last match wins. The index stays null when nothing matches.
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
                    // A screen that is already recorded in ProcScreenOverride keeps its stored ID
                    // even after its window moves. Other screens are resolved from the display the
                    // window sits on now.
                    var screenName = _unitOfWork.ScreensRepository.GetScreenNamebyID(screenID);

                    string mainModuleName = "";
                    // Reading MainModule can throw, for example when the process belongs to a
                    // higher-privileged or 64-bit process. An empty module name then blocks the
                    // non-browser entry below.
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
                        // This is a lazy query, so it is evaluated again each time it is
                        // enumerated inside the loop.
                        var activeScreens = _screenInfoList.Where(s => s.ScreenID != null);

                        // Get all browser windows for this process.
                        Dictionary<IntPtr, string> wnds = GetOpenWindowsFromPID(process.Id);

                        // Get dictionary of window - screen IDs hashes.
                        var wndScreenHashDic = wnds.Keys.ToDictionary(x => x, y => Screen.FromHandle(y).GetHashCode());

                        // Get dictionary of screen IDs - screen IDs hashes.
                        var scrHashDic = activeScreens.ToDictionary(x => x.ScreenID, y => Screen.AllScreens[y.WindowsScreenIndex].GetHashCode());

                        foreach (var wnd in wnds.Keys)
                        {
                            // The launcher's control window is not tracked as content.
                            if (wnds[wnd] == Constants.GeneralConstants.ControlSelraRenWindowTitle) continue;

                            var screen = activeScreens.FirstOrDefault(s => scrHashDic[s.ScreenID] == wndScreenHashDic[wnd]);
                            // Windows on a screen that is not managed are dropped.
                            if (screen != null)
                            {
                                _processesData.Add(new ProcessInfo(process.Id, process.ProcessName, wnds[wnd], mainModuleName, screen.Name, screen.ScreenID, screen.WindowsScreenIndex, wnd));
                            }
                        }
                    }
                    else if (process.MainWindowTitle != null && mainModuleName != "")
                    {
                        _processesData.Add(new ProcessInfo(process.Id, process.ProcessName, process.MainWindowTitle, mainModuleName, screenName, screenID, windowsScreenIndex, null));
                    }
                }
            }
        }

        /// <summary>
        /// The ref windowHandle is set only on the PotPlayer path. On every other path the caller's
        /// value is left as it was.
        /// </summary>
        private static void OpenWindowAccordingToSettings(IntPtr handle, ScreenInfo1 scr, Guid uniqeLogGuid, Process myProcess, ref IntPtr? windowHandle, bool windowStateMaximized = true)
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
                        // Polls every 100 ms, up to 20 times (about 2 s plus input-idle waits),
                        // for a player window whose title has one of the known endings.
                        // WaitForInputIdle throws when the process has no message loop, and the
                        // catch below handles that.
                        do
                        {
                            Thread.Sleep(100);
                            myProcess.WaitForInputIdle();
                            wind = GetOpenWindowsFromPID(myProcess.Id).FirstOrDefault(w => w.Value.EndsWith(Constants.MediaPlayerConstants.PlayerMainWindowTitleEnding)
                                                                                            || w.Value.EndsWith(Constants.MediaPlayerConstants.MainWindowTitleEnding2));
                            counter++;
                        } while (wind.Key == IntPtr.Zero && counter < 20);

                        // The loop can also end on its 20th pass with a window found, so this
                        // fallback may replace a valid hit. When the looser title search finds
                        // nothing, the handle passed in and the main title are used.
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
                        // The player window found here is positioned, and then the handle passed
                        // in is positioned again below.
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

                // SetWindowPos places the window on the scaled bounds before ShowWindowAsync
                // maximizes it. The maximize takes effect on the monitor where the window now
                // sits, so this order matters.
                var ret = SetWindowPosition(handle, scr.ScaledBounds, Constants.WindowAPIconstants.SetWindowPosShowWindow);
                if (!ret)
                {
                    var errorcode = Marshal.GetLastWin32Error();
                    _log.Error("The last Win32 Error was: " + errorcode);
                }
                // Reads the last Win32 error again even after a success, so the value logged here
                // may be stale.
                _log.Info(string.Format("result is {0} and error is: ", ret) + Marshal.GetLastWin32Error());
                ShowWindowAsync(handle, Constants.WindowAPIconstants.ShowWindowMaximized); // Try to maximize the screen, if not maximized.
            }
            else
            {
                // This is a normal event, but it is logged at error level with the same SPECIAL
                // LOG tag as the maximized case.
                _log.ErrorFormat("SPECIAL LOG {0}: Open normal. Handle is {1}. Screen X = {2}. Screen Y = {3}.", uniqeLogGuid, handle, scr.ScreenBounds.X, scr.ScreenBounds.Y);

                // NoActivate moves the window without taking focus from the window currently in
                // front.
                SetWindowPosition(handle, scr.ScaledBounds, Constants.WindowAPIconstants.SetWindowPosShowWindowNoActivate);
                ShowWindowAsync(handle, Constants.WindowAPIconstants.ShowWindowPresentationMode);
            }

        }

        private static void EnsureWindowIsOnCorrectScreen(IntPtr handle, ScreenInfo1 scr)
        {
            RECT rect = new RECT();
            GetWindowRect(handle, ref rect);
            // Only the X coordinate is checked. A window with the right left edge but the wrong Y
            // is treated as correctly placed.
            if (scr.ScreenBounds.X != rect.left)//make sure again
            {
                _log.Info(string.Format("Application is still at {0}, trying to send it once again...", rect.left));

                // This correction uses ScreenBounds, while the first placement used ScaledBounds.
                SetWindowPosition(handle, scr.ScreenBounds, Constants.WindowAPIconstants.SetWindowPosShowWindow);
            }
            // Runs without waiting, so the caller never sees whether the delayed check succeeded
            // or failed.
            Task.Run(() => SendAppToCorrectScreenIfNeeded(handle, scr.ScreenBounds));
        }

        private static void MoveLogicityWindowsToScreen(Process myProcess, ScreenInfo1 scr)
        {
            // Waits half a second so that the process has time to create its windows before they
            // are enumerated.
            Thread.Sleep(500);
            // Move Logicity windows. This approach very buggy, because workspace windows always keep their coordinates on primary screen and looks like dinamically updating their coordinated moves them back to original place. For now just move them once to some place.
            var windows = GetOpenWindowsFromPID(myProcess.Id);
            foreach (IntPtr wld in windows.Keys)
            {
                SetWindowPosition(wld, scr.ScreenBounds, WindowAPIconstants.SetWindowPosShowWindow);
            }
        }
        private static bool SetWindowPosition(IntPtr handle, Rectangle rectangle, int flags = WindowAPIconstants.SetWindowPosShowWindow)
        {
            // The second argument 0 is the insert-after handle (HWND_TOP), so the window moves to
            // the top of the z-order.
            return SetWindowPos(handle, 0, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, flags);
        }

        private static bool ShouldContinueOperation(IntPtr handle, Process myProcess)
        {
            // This process name continues even without a window handle.
            return !handle.Equals(IntPtr.Zero) || myProcess.ProcessName == "Synergy1000";
        }

        /// <summary>
        /// This is async void, so the caller cannot await it. Exceptions are caught here, because
        /// an unhandled one would escape to the synchronization context.
        /// </summary>
        private static async void SendAppToCorrectScreenIfNeeded(IntPtr handle, Rectangle bounds)
        {
            try
            {

                // Waits 2 s so the window can finish settling, then re-checks only its left edge
                // and corrects it at most once.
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

                    // This delay has nothing after it, so it has no effect.
                    await Task.Delay(2000);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Throws when pid is null, or when no running process has that id. It returns normally
        /// only when the process exists.
        /// </summary>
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

        private static int GetAllScreensIndexByScreenId(String screenID)
        {
            String uniqueIDForScreen = _unitOfWork.ScreensRepository.GetScreenUniqueIDByID(screenID);

            String deviceName = IdentifyScreens.GetScreenNameByUniqueId(uniqueIDForScreen);

            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                int j = 0;
                // Cuts the device name at the first space or NUL character, for example
                // "\\.\DISPLAY1 x" becomes "\\.\DISPLAY1".
                while (j < Screen.AllScreens[i].DeviceName.Length && Screen.AllScreens[i].DeviceName[j] != ' ' &&
                       Screen.AllScreens[i].DeviceName[j] != '\0') j++;
                String allScreensDeviceName = Screen.AllScreens[i].DeviceName.Substring(0, j);

                _log.InfoFormat("GetAllScreensIndexByScreenId({0}) allScreensDeviceName: {1} deviceName: {2}", screenID, allScreensDeviceName, deviceName);
                // Assumes deviceName is at least 13 characters long. A shorter or null name throws
                // here, and [12] below relies on the same length.
                var tempDisplay = deviceName.Substring(0, 13);


                _log.InfoFormat("allScreensDeviceName: {0} deviceName: {1}", allScreensDeviceName, deviceName);

                // The backslash check at index 12 ties a prefix match to a device name that
                // continues past the display part. The tempDisplay comparison covers exact
                // 13-character display names.
                if ((deviceName.Contains(allScreensDeviceName) &&
                     deviceName[12] == '\\') || tempDisplay == allScreensDeviceName)
                {
                    _log.InfoFormat("GetAllScreensIndexByScreenId(screenID = {0}) : WindowsScreenIndex = {1}", screenID, i);
                    return i;
                }
            }
            _log.FatalFormat("GetAllScreensIndexByScreenId: Cannot find WindowsScreenIndex for screenID: {0} returning {1}", screenID, -1);
            // Returns -1 when no screen matches. ScreenConnected treats -1 as "disconnected".
            return -1;
        }

        /// <summary>
        /// Results are cached per URL, including empty titles, so a failed lookup is not tried
        /// again. The cache is written without locking.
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
                // A URL without a scheme is first tried as https. On any failure, the catch below
                // retries it once as http.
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
                    int count = 8092; //Read Block size.
                    byte[] buffer = new byte[count];
                    string data = "";
                    int i = 0;
                    // The page is read in 8092-byte blocks and searched again after each one.
                    // Reading stops at the first title found or once </head> has appeared, so most
                    // of the body is never downloaded.
                    while ((i = stream.Read(buffer, 0, count)) > 0)
                    {
                        // A multi-byte UTF-8 character split across two blocks is decoded wrongly
                        // at the boundary.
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
                // A failure on the http fallback returns an empty title without caching it, so the
                // next call tries both schemes again.
                if (secured)
                    return GetPageTitle(url, false);
                else
                    return titleFromWeb;
            }

            _webTitlesCache[url] = titleFromWeb;
            return titleFromWeb;
        }

        /// <summary>
        /// Loops with no timeout until it finds a new parent window that is not in the snapshot or
        /// in existingHwnd. If no such process ever appears, this method never returns.
        /// </summary>
        private static void UpdateStartedProcess(string processName, ref Process process, Dictionary<int, IntPtr> browserProcessesIDsHwndBeforeStart, List<IntPtr> existingHwnd = null)
        {
            var gotProcess = false;
            while (!gotProcess)
            {
                // Looks for windowless child processes that are new since the snapshot. Their
                // parent process is the one that owns the new window.
                var processes = Process.GetProcessesByName(processName).Where(pr => !browserProcessesIDsHwndBeforeStart.ContainsKey(pr.Id) && pr.MainWindowHandle == IntPtr.Zero).ToList();
                if (processes != null && processes.Any())
                {
                    foreach (Process foundProc in processes)
                    {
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
                // SW_SHOWDEFAULT is used here as the sleep time in milliseconds.
                Thread.Sleep(SW_SHOWDEFAULT);
            }
        }

        /// <summary>
        /// Returns an empty dictionary when no process has the given name.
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
            // Returns IntPtr.Zero when there is no app or no process. GetProcessById throws if the
            // process has exited.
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


                // UsedChromeProcessesForSeveralScreens records the handles already given out, so
                // that one browser app spread over several screens gets a different window for
                // each screen.
                if (UsedChromeProcessesForSeveralScreens.Any())
                {
                    // Contains is a string check on the first stored title only. A null
                    // titleFromWeb throws here.
                    bool differentBrowserAppName = !UsedChromeProcessesForSeveralScreens.FirstOrDefault().Value.Contains(titleFromWeb);

                    // Are some of the open windows are same as opened by previous launch, compare by their Id and whether or not are not the same as previous title just in case.
                    bool doesNotContainSameWindows = !UsedChromeProcessesForSeveralScreens.Keys.Intersect(windows.Keys).Any();

                    // If title is the same, but App is not active right now, than we need to reset our dictionay to avoid false positive results.
                    if (differentBrowserAppName || doesNotContainSameWindows)
                        UsedChromeProcessesForSeveralScreens = new Dictionary<IntPtr, string>();
                }
                // When every candidate is already taken, res is IntPtr.Zero. Zero is then added as
                // a key, and a second Add of zero throws.
                res = titles.FirstOrDefault(h => !UsedChromeProcessesForSeveralScreens.Keys.Contains(h));
                UsedChromeProcessesForSeveralScreens.Add(res, titleFromWeb);
            }
            return res;
        }

        private static void DecreaseResolutionForScreensExceptFullScreen(String fullScreenId)
        {
            var notFullScreens = ScreenInfoList.Where(screen => screen.ScreenID != fullScreenId).ToList();
            notFullScreens.ForEach(screen =>
            {
                // Every screen except the full-screen one gets a 110x70 image resolution.
                screen.ImageResolutionHeight = 70;
                screen.ImageResolutionWidth = 110;
            });
        }

        /// <summary>
        /// Environment.TickCount wraps after about 24.9 days and turns negative, which makes the
        /// uptime minutes negative too.
        /// </summary>
        private static int UpTimeMinutes() => (int)TimeSpan.FromMilliseconds(Environment.TickCount).TotalMinutes;

        private static ScreenInfo1 GetMainScreen() => _screenInfoList?.FirstOrDefault(s => s.IsPrimaryScreen);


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
        /// When a window handle is given, only WM_CLOSE is posted to that window and there is no
        /// wait. Without a handle, the process is ended and this method blocks until it exits.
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
                    // Manual-mode schedulers drop the pid first, so they do not react to its exit
                    // by relaunching it.
                    var schedulers = ScreenInfoList.Where(s => s.IsSchedulerRunning()).Where(s => !s.ContentManager.IsAutomatic && s.ContentManager.ContainsProc(pid.Value)).ToList();

                    foreach (var scheduler in schedulers)
                        scheduler.RemoveProcFromScheduler(pid.Value);

                    _log.InfoFormat("Process before kill, myProc.ProcessName: {0}, myProc.Id: {1}", myProc?.ProcessName, myProc?.Id);

                    if (windowHandle != null)
                    {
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

                    // Polls every 5 ms, 2000 times, so it gives up after about 10 s plus scheduler
                    // slack. On timeout it notifies the user and reports an error.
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
        public static void KillProcessTree(Process root)
        {
            if (root != null)
            {
                List<Process> processListOfChildren = new List<Process>();

                // The list is built depth-first, so children come before their parents. This means
                // descendants are killed before the root.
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
        /// Issues one WMI query per process in each recursion level. A parent id that points back
        /// into the process's own subtree would recurse without end.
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
        /// Returns 0 when the query fails. 0 is the System Idle process id, so it never matches a
        /// real parent.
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

        public static void SetAutomaticModeStatus(ScreenInfo1 screenInfo, bool isChecked)
        {
            screenInfo.AutomaticMode = isChecked;
            ScreenManager.UpdateAutomaticModeInPlaylist(screenInfo.ScreenID, isChecked);
        }

        public static void StopPlaylistAppsScheduler(ScreenInfo1 screen)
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
        /// A screen counts as connected only when its WindowsScreenIndex is not -1.
        /// </summary>
        public static bool ScreenConnected(String screenID)
        {
            _log.InfoFormat("Start ScreenConnected with  screenID: {0}", screenID);
            var screenInfo = new ScreenInfo1(screenID);
            _log.InfoFormat("ScreenConnected, screenID: {0}, screenInfo: {1} ", screenID, screenInfo);
            bool screenConnected = screenInfo.WindowsScreenIndex != -1;
            _log.ErrorFormat("End ScreenConnected,  screenID: {0}, screenInfo.WindowsScreenIndex: {1}, Connected: {2}", screenID, screenInfo.WindowsScreenIndex, screenConnected);
            return screenConnected;
        }
    }
}
