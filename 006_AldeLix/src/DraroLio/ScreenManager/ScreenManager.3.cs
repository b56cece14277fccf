using DisplayDevInformation;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.Forms;
using AldeLix.Helpers;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.DraroLio.Info_classes;
using Zenlelin.Common.Domain.Models;
using Zenlelin.Common.Domain.Models.ApplicationModels;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Common.Domain.Models.ScreenModels;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.HardwareInfo;
using Zenlelin.Window;
using AldeLix.Services.Singletones;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        #region Fields
        private static List<ScreenInfo1> _myRegisteredScreens;
        private static List<ProcessInfo> _processesData;
        private static List<ScreenAppData> _screenAppDataList;
        private static List<ScreenInfo1> _screenInfoList;

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, Int32 hWndInsertAfter, Int32 x, Int32 Y, Int32 cx, Int32 cy, Int32 wFlags);
        [DllImport("User32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly UnitOfWork _unitOfWork = new UnitOfWork();
        public static dynamic Splash { get; set; }
        public static bool IsSplashFinished { get; set; }
        public static List<ScreenInfo1> ScreenInfoList
        {
            get { return _screenInfoList; }
        }
        #endregion Fields

        #region Methods

        #region FillSomeThings
        private static void FillApplications()
        {
            _screenAppDataList = new List<ScreenAppData>();
            foreach (ScreenInfo1 si in _screenInfoList)
            {
                // The splash is touched only while it exists and has not finished. AdvancePG is
                // marshalled with Invoke because this may run off the splash's UI thread.
                if (!IsSplashFinished && Splash != null)
                {
                    Splash.Tag = "Loading Screens ";
                    Splash.Invoke(new Action(() => 
                    { 
                        Splash.AdvancePG(Splash.Tag.ToString()); }));
                }

                // Screens without an ID are skipped. Screens that already have an application list
                // are also skipped, so calling this again does not add duplicate entries.
                if (si.ScreenID != null && (GetApplicationsData(si.ScreenID) == null))
                {
                    AddScreenApplications(si.ScreenID);
                }
            }
        }

        private static void AddScreenAppRunning(ref List<ApplicationInfo> appInfoList, string screenID)
        {
            var bIsDuplicatePid = false;
            if ((_processesData != null) && (appInfoList != null))
            {
                foreach (ProcessInfo processInfo in _processesData)
                {
                    if (processInfo.ScreenID == screenID)
                    {
                        foreach (ApplicationInfo appInfo in appInfoList)
                        {
                            var bIsDuplicatePName = false;
                            if (appInfo.ID != null)
                            {
                                bIsDuplicatePName = ((processInfo.PName == appInfo.FullPath || processInfo.FullPath == appInfo.FullPath) &&
                                                     (processInfo.PTitle == appInfo.Title));
                            }
                            if ((appInfo.PID == processInfo.PID) || bIsDuplicatePName)
                            {
                                // A process matches an entry either by PID or, for entries that
                                // have an ID, by the same path and window title. A stored entry
                                // without a PID takes the running process's PID and title.
                                bIsDuplicatePid = true;
                                if (appInfo.PID == null)
                                {
                                    appInfo.PID = processInfo.PID;
                                    appInfo.Title = processInfo.PTitle;
                                }

                                appInfo.Hwnd = processInfo.WindowHandle;
                            }
                            else
                            {
                                bIsDuplicatePid = false;
                            }
                            // This check runs once per existing entry, so a process that differs
                            // from several entries is built and inserted once for each of them.
                            // The flag only reflects the last entry compared.
                            if (bIsDuplicatePid == false)
                            {
                                Process process = null;
                                try
                                {
                                    process = Process.GetProcessById(processInfo.PID);
                                }
                                catch
                                {
                                    // If any process listed for this screen has already exited,
                                    // the whole scan stops here, so later processes on the same
                                    // screen are not added on this call.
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

                                    if (appInfoList.Count == 0)
                                    {
                                        appInfoList.Add(app);
                                    }
                                    else
                                    {
                                        // When the list already has entries, the new app goes just
                                        // before the last one, so whatever entry is last stays
                                        // last.
                                        appInfoList.Insert(appInfoList.Count - 1, app);
                                    }
                                }
                                catch (System.ComponentModel.Win32Exception e)
                                {
                                    _log.Error($"AddScreenAppRunning error. Trying to access {process.ProcessName}. Exception: {e.Message}.");
                                }
                            }
                        }
                    }
                }
            }
            // If _processesData or appInfoList is null, this log line throws, even though the loop
            // above was skipped for that case.
            _log.Info($"Inside AddScreenAppRunning - processesData count: {_processesData.Count}, isDuplicatePid: {bIsDuplicatePid}, appInfoList count: {appInfoList.Count}");
        }

        private static string GetMainModuleFilepath(int processId)
        {
            // The WHERE clause uses the integer process ID, so only one process row can match. The
            // result is null when the process has exited or WMI does not report its path.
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

        private static void AddScreenApplications(string screenID)
        {
            var si = GetScreenInfoByScreenID(screenID);
            var appData = new ScreenAppData(si);
            // The blank ApplicationInfo is added before the stored and running apps are filled in,
            // so it is the entry that AddScreenAppRunning keeps at the end of the list.
            appData.ApplicationsData.Add(new ApplicationInfo());
            // This runs before AddScreenAppRunning so the running processes are matched against
            // the stored applications for this screen.
            _unitOfWork.ApplicationsRepository.GetApplicationsByScreenID(ref appData.ApplicationsData, appData.ScreenInfo.ScreenID);
            AddScreenAppRunning(ref appData.ApplicationsData, appData.ScreenInfo.ScreenID);
            _screenAppDataList.Add(appData);
        }

        #endregion

        #region Getters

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
        private static ScreenInfo1 GetScreenInfo(List<ScreenInfo1> dbScreensDataList, string screenUniqueId)
        {
            foreach (ScreenInfo1 si in dbScreensDataList)
            {
                // The comparison throws if a stored record has a null ScreenUniqueID.
                if (si.ScreenUniqueID.Equals(screenUniqueId))
                {
                    return si;
                }
            }
            return null;
        }

        private static ScreenInfo1 GetScreenInfo(int windowsIndex)
        {
            var i = FindRelevantIndexInScreenInfoList(windowsIndex);
            return _screenInfoList.ElementAt(i);//get screen info by windows index
        }

        private static ScreenInfo1 GetScreenInfoByScreenInfoIndex(int screenIndex)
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
        private static void SetBackgroundScreen(ref ScreenInfo1 screenInfo)
        {
            // The image path is saved even when the background is turned off, so the stored path
            // always matches screenInfo.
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
                // Reading Handle forces the window handle to be created, so SetWindowPos can
                // position the form before it is shown.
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
                    // Only the monitor-change error from SendWindowToScreen is passed on to the
                    // caller. Other failures, such as a missing or unreadable image file, are
                    // swallowed, and the form is left created but not shown.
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
            int index = GetAllScreensIndexByScreenId(screenID);
            // A negative index means this screen ID no longer maps to a connected display. The
            // message text must match PluggedMonitorsHasChanged for SetBackgroundScreen to rethrow
            // it.
            if (index < 0)
            {
                string msg = "Plugged monitors has changed";
                throw new Exception(msg);
            }

            Screen s = Screen.AllScreens[index];
            // The flags 0x0044 combine SWP_NOZORDER (0x4) and SWP_SHOWWINDOW (0x40), so the window
            // is moved and sized to the screen bounds without changing its z-order.
            SetWindowPos(handle, 0, s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, 0x0044);
            // nCmdShow 3 is SW_SHOWMAXIMIZED, which maximizes the window on the screen it was just
            // moved to.
            ShowWindowAsync(handle, 3);
        }

        #endregion SetScreenBackground

        private static int FindRelevantIndexInScreenInfoList(int windowsIndex)
        {
            // When no screen has this Windows index, IndexOf(null) returns -1, and GetScreenInfo
            // then throws from ElementAt.
            var relevantS = _screenInfoList.FirstOrDefault(s => s.WindowsScreenIndex == windowsIndex);
            var i = _screenInfoList.IndexOf(relevantS);
            return i;
        }

        private static void FillScreensInfoList()
        {
            // Screens whose splash forms are open are captured before the list is rebuilt, so that
            // state can be passed on to the new entries.
            IEnumerable<ScreenInfo1> splashes = _screenInfoList?.Where(s => s.SplashIsOpen) ?? new List<ScreenInfo1>();
            IEnumerable<ScreenInfo1> simplifiedSplashes = _screenInfoList?.Where(s => s.SimplifiedSplashIsOpen) ?? new List<ScreenInfo1>();// A simplified version of the splash.

            List<ScreenInfo1> dbScreensDataList = _unitOfWork.ScreensRepository.GetAllScreensFromDB();

            _screenInfoList = new List<ScreenInfo1>();
            var allScreens = SynchService.Instance.SynchronizedScreens;
            SetUpScreenInfoList(_myRegisteredScreens, dbScreensDataList, allScreens, splashes, simplifiedSplashes);
            
            // The list is passed by ref, so the repository may replace it. It is sorted by
            // IndexByUID only after the insert.
            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);
            _screenInfoList = _screenInfoList.OrderBy(s => s.IndexByUID).ToList();
        }
        
        #endregion

        #region Event Handlers

        /// <summary>
        /// This is async void, so exceptions are not returned to the event source. Disconnected
        /// monitors are removed before new ones are registered, and the server sync runs last.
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
        private static List<ScreenInfo1> GetActualScreens()
        {
            #region Collecting Screens Data From PC

            // Using Windows class and DisplayDevInformation Class we get amount of monitors connected to PC and their information respectively. 
            var windowsDisplays = Screen.AllScreens.OrderBy(monitor => monitor.DeviceName).ToList();
            // Both lists are sorted by device name, so Windows displays and registry monitors come
            // in a comparable order.
            var displayDevInformation = new DisplayDevInformation.DisplayDevInformation();
            var monitorInfosFromRegistry = displayDevInformation.AllMonitors.OrderBy(monitor => monitor.Device_Name).ToList();
            var duplicates = new List<string>();

            // Registry entries are trimmed only when there are more of them than Windows reports.
            // Duplicates are removed first, and inactive displays only if the list is still too
            // long.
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
            // The counter is incremented inside Select, so each display gets its position in the
            // name-sorted list as its index, starting at 0. ToList makes this run exactly once.
            var actualScreenInfoList = windowsDisplays.Select(display => new ScreenInfo1(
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

            // The request is not awaited, so the screens are returned without waiting for the
            // server, and any failure of this request is not seen here.
            HttpManager.AddActualMonitorsRequest(monitors).ConfigureAwait(false);
            
            #endregion Collecting Screens Data From PC

            // Duplicate device IDs found earlier are applied only after the screen list has been
            // built.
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
            // A registry device name counts as active only when it begins with a Windows display
            // name followed by a backslash, for example "\\.\DISPLAY1\Monitor0" for
            // "\\.\DISPLAY1". The backslash keeps DISPLAY1 from also matching DISPLAY10.
            monitorInfosFromRegistry = monitorInfosFromRegistry
                .Where(monitor => windowsDisplays
                .Any(display => monitor.Device_Name.StartsWith(display.DeviceName + "\\")))
                .ToList();
        }

        #endregion Event Handlers
    }
}
