using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Services.Singletones;

namespace AldeLix.DraroLio.ScreenManager
{
    /// <summary>
    /// Starting, finding and placing the processes that show content, and the Windows calls they use.
    /// </summary>
    public static partial class ScreenManager
    {
        public enum ShowWindowEnum
        {
            Hide = 0,
            ShowNormal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            Maximize = 3,
            ShowNormalNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActivate = 7,
            ShowNoActivate = 8,
            Restore = 9,
            ShowDefault = 10,
            ForceMinimized = 11
        }

        private const int REMOTE_SESSION = 0x1000;
        private const int GWL_EXSTYLE = -20;
        private const int SW_SHOWDEFAULT = 10;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowEnum flags);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(int hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Only the remote-session metric is asked for; WinForms reads it (from Windows' GetSystemMetrics there).
        /// </summary>
        private static bool GetSystemMetrics(int nIndex) => nIndex == REMOTE_SESSION && SystemInformation.TerminalServerSession;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern bool BlockInput(bool fBlockIt);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// The screen each started process was sent to, by process id.
        /// </summary>
        public static IDictionary<int, string> ProcScreenOverride = new Dictionary<int, string>();

        /// <summary>
        /// The process started for each application, by application id.
        /// </summary>
        public static Dictionary<int, int> AppToProcIDMapping = new Dictionary<int, int>();

        private static List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> _monitorsInfo;

        public static IEnumerable<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> MonitorsInfo
            => _monitorsInfo ?? (_monitorsInfo = new DisplayDevInformation.DisplayDevInformation().AllMonitors);

        public static void ClearMonitorsInfoCache()
        {
            _monitorsInfo = null;
        }

        /// <summary>
        /// The visible titled windows of a process. Without the Windows window list, its main window.
        /// </summary>
        public static Dictionary<IntPtr, string> GetOpenWindowsFromPID(int pid)
        {
            var windows = new Dictionary<IntPtr, string>();
            try
            {
                EnumWindows((hWnd, lParam) =>
                {
                    GetWindowThreadProcessId(hWnd, out uint windowPid);
                    var title = new StringBuilder(256);
                    if (windowPid == pid && IsWindowVisible(hWnd) && GetWindowText(hWnd, title, title.Capacity) > 0)
                    {
                        windows[hWnd] = title.ToString();
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch (EntryPointNotFoundException)
            {
                var process = Process.GetProcessById(pid);
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    windows[process.MainWindowHandle] = process.MainWindowTitle;
                }
            }
            return windows;
        }

        /// <summary>
        /// Whether the process's window (the given one, else its main window) lies on the screen.
        /// </summary>
        public static bool BelongToScreen(int pid, string screenId, IntPtr? hwnd = null, string caller = "")
        {
            var screen = ScreenInfoList?.FirstOrDefault(s => s.ScreenID == screenId);
            var handle = hwnd ?? Process.GetProcessById(pid).MainWindowHandle;
            if (screen == null || handle == IntPtr.Zero)
            {
                return false;
            }
            var rect = new RECT();
            GetWindowRect(handle, ref rect);
            return screen.ScreenBounds.Contains((rect.left + rect.right) / 2, (rect.top + rect.bottom) / 2);
        }

        public static void RefreshProcesses()
        {
            GetAllRelevantRunningProcesses();
        }

        /// <summary>
        /// Starts an application: the browser player with its JSON argument, any other program with its parameters.
        /// </summary>
        public static ExecProcess StartProcess(ApplicationInfo appInfo, bool startOpt, List<IntPtr> chromeHandles)
        {
            var validParameters = ParametersValidate(appInfo.Parameters);
            var safePath = GetSafeFullPath(appInfo.FullPath);
            if (appInfo.IsChromeLauncher())
            {
                var started = DateTime.Now.AddSeconds(-1);
                MclStartNewProcess(appInfo, validParameters, safePath);
                var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(safePath))
                    .Where(p => p.StartTime >= started).OrderBy(p => p.StartTime).LastOrDefault();
                return new ExecProcess(process);
            }
            var proc = Process.Start(new ProcessStartInfo(safePath, string.Join(" ", validParameters)) { UseShellExecute = false });
            ProcScreenOverride[proc.Id] = appInfo.ScreenID;
            if (appInfo.ID.HasValue)
            {
                AppToProcIDMapping[appInfo.ID.Value] = proc.Id;
            }
            return new ExecProcess(proc, !appInfo.AvoidSendingToScreen);
        }

        /// <summary>
        /// Parameters as a command line takes them: none for null, and those holding spaces quoted.
        /// </summary>
        public static List<string> ParametersValidate(List<string> parameters)
        {
            return (parameters ?? new List<string>())
                .Select(p => p ?? string.Empty)
                .Select(p => p.Contains(" ") && !p.StartsWith("\"") ? "\"" + p + "\"" : p)
                .ToList();
        }

        public static string GetSafeFullPath(string path)
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
        }

        /// <summary>
        /// Places the process's window (the given one, else its main window) on the screen as the application asks,
        /// hides its taskbar button when asked, and checks that it landed there.
        /// </summary>
        public static void SendWindowToScreen(int pid, ScreenInfo screen, bool hideIconInTaskbar, bool windowStateMaximized, IntPtr? hwnd)
        {
            var process = Process.GetProcessById(pid);
            var handle = hwnd ?? process.MainWindowHandle;
            IntPtr? windowHandle = handle;
            OpenWindowAccordingToSettings(handle, screen, Guid.NewGuid(), process, ref windowHandle, windowStateMaximized);
            SetPersistenceMode(windowHandle.Value, hideIconInTaskbar);
            EnsureWindowIsOnCorrectScreen(windowHandle.Value, screen);
            ProcScreenOverride[pid] = screen.ScreenID;
        }

        public static void FocusOnTheScreen(IntPtr hwnd, int delay)
        {
            System.Threading.Thread.Sleep(delay);
            SetCursorOnSpecificScreen(hwnd);
        }

        private static void HideWindowFromTaskbar(IntPtr hwnd, bool hide)
        {
            ShowWindow(hwnd, ShowWindowEnum.Hide);
            SetWindowLong(hwnd, GWL_EXSTYLE, hide ? WS_EX_TOOLWINDOW : 0);
            ShowWindow(hwnd, ShowWindowEnum.Show);
        }

        public static void StopContentOnScreen(string screenId)
        {
            ScreenInfoList?.FirstOrDefault(s => s.ScreenID == screenId)?.ContentManager.StopContent(true);
        }

        /// <summary>
        /// Stops the screen's content and ends every process still shown on it.
        /// </summary>
        public static void StopAllAppsOnScreen(string screenId)
        {
            StopContentOnScreen(screenId);
            foreach (var pid in ProcScreenOverride.Where(p => p.Value == screenId).Select(p => p.Key).ToList())
            {
                killProcess(pid);
                ProcScreenOverride.Remove(pid);
            }
        }

        /// <summary>
        /// Gives the registered screens the names, start options and playlists last synchronised with the Gateway, and
        /// stores them again (a logout clears the stored screens), so that they keep their ids at the next start.
        /// </summary>
        public static void RefreshScreensInfoListWithSynchData()
        {
            var synchData = SynchService.Instance.SynchronizedScreens;
            if (_screenInfoList == null)
            {
                return;
            }
            foreach (var screen in _screenInfoList)
            {
                var monitor = synchData?.Find(m => m.ScreenUniqueId == screen.ScreenUniqueID && m.DuplicatedDeviceId == screen.DuplicatedScreenDeviceId);
                if (monitor == null)
                {
                    continue;
                }
                screen.Name = monitor.MonitorTitle ?? screen.Name;
                screen.StartOptions = monitor.StartOptions;
                screen.AssignedPlaylist = monitor.AssignedPlaylist;
            }
            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);
        }
    }
}
