using DisplayDevInformation;
using DisplayDevInformation.Models.Output;
using log4net;
using Zenlelin.Domain.Core.Entities;
using AldeLix.Characteristics;
using AldeLix.Constants;
using AldeLix.Forms;
using AldeLix.Models;
using AldeLix.Persistance;
using AldeLix.Properties;
using AldeLix.DraroLio.Api;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.DisposableObjects;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Tools;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Enums;
using AldeLix.DraroLio.Util.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using Zenlelin.Common.Domain;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Infrastructure.Util.Helpers;
using Microsoft.Win32;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        #region Rs from main project
        public static bool LockChromeOperations = false;

        public static ManualResetEvent SendingEvent = new ManualResetEvent(false);

        public static Dictionary<IntPtr, string> UsedChromeProcessesForSeveralScreens = new Dictionary<IntPtr, string>();
        #endregion

        #region Fields

        /// <summary>
        /// Windows only lets the thread owning the foreground window hand focus to another window,
        /// so this borrows that thread's input state for the duration of the call.
        /// </summary>
        public static void ForceForegroundWindow(IntPtr hWnd)
        {
            uint foreThread = GetWindowThreadProcessId(
                GetForegroundWindow(), IntPtr.Zero);
            uint appThread = GetCurrentThreadId();

            // Attaching a thread's input to itself fails, so the plain path is taken when this
            // thread already owns the foreground window.
            if (foreThread != appThread)
            {
                // The detach below must always follow this attach; leaving the threads attached
                // would merge their input queues from then on.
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
        /// Throws ArgumentException if no process has this ID, and MainWindowHandle is zero when
        /// the process has no visible main window.
        /// </summary>
        public static void setFocusOfRunningApp(int appPID)
        {
            Process chromeProcess = Process.GetProcessById(appPID);
            IntPtr h = chromeProcess.MainWindowHandle;

            // Restoring first brings a minimized window back to its normal size before it is
            // raised.
            ShowWindow(h, /*SW_RESTORE*/9);
            ForceForegroundWindow(h);
        }

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly UnitOfWork _unitOfWork = new UnitOfWork();
        private static object _mclProcessLocker = new object();
        private static readonly object _lockExplorerRefresh = new object();
        private static readonly object _againstStuckingLock = new object();
        private static readonly object _vlcOrderedLock = new object();
        private static readonly object _lockingVar = new object();
        private static readonly object _lockSendFromRefresh = new object();
        private static readonly object _lockGetMonitorsInfo = new object();
        private static readonly object _lockSelraRen = new object();
        private static readonly Dictionary<string, string> _webTitlesCache = new Dictionary<string, string>();

        #endregion

        #region ZENLELIN_CHROME_LAUNCHER related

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

        /// <summary>
        /// Before this is passed to the cursor query, cbSize must be set to the struct's marshalled
        /// size or the call fails.
        /// </summary>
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
        /// A class, so it goes to native code by reference; cbSize must still hold the marshalled
        /// size before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MonitorInfo
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Same layout as MonitorInfo but a value type, for calls that take the structure by ref.
        /// </summary>
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Field order has to stay left, top, right, bottom to match the native rectangle layout.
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
