using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels.PlaylistItemViewModels.PlaylistItemLinkViewModel;
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.DraroLio.Content_manager.ScheduleFactory;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Enums;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using Zenlelin.Domain.Core.Entities;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using static AldeLix.DraroLio.ScreenManager.ScreenManager;

namespace AldeLix.DraroLio.Content_manager
{
    /// <summary>
    /// Each instance serves the ScreenInfo passed to its constructor; the statics below are shared
    /// by the managers of all screens.
    /// </summary>
    public class ContentManager
    {
        /// <summary>
        /// Static, so every screen's manager reads and writes schedules through this one unit of
        /// work, filtered by screen ID.
        /// </summary>
        private static readonly UnitOfWork _unitOfWork = new UnitOfWork();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static lock held by StartAndMoveToScreen for the whole launch-and-place sequence, so
        /// across all screens only one app is being started and positioned at a time.
        /// </summary>
        private static object _lockAppStart = new object();

        /// <summary>
        /// Comma-separated setting; a missing or empty value gives an empty list, and entries are
        /// trimmed, so " a, b " becomes ["a","b"]. Make_sure_app_on_screen tests whether an entry
        /// contains the lower-cased process name, so entries only match when written in lower case.
        /// </summary>
        private readonly List<string> AppsNeedingSync = 
            string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppsNeedingSync"]) ? 
            new List<string>() 
            : ConfigurationManager.AppSettings["AppsNeedingSync"].Split(',').Select(s => s.Trim()).ToList();
        /// <summary>
        /// Parsed the same way; for a matching process in automatic mode, Make_sure_app_on_screen
        /// pauses one extra second after sending the window to the screen.
        /// </summary>
        private readonly List<string> AppsNeeding1SecDelay = 
            string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppsNeeding1SecDelay"]) ?
            new List<string>() 
            : ConfigurationManager.AppSettings["AppsNeeding1SecDelay"].Split(',').Select(s => s.Trim()).ToList();
        /// <summary>
        /// Parsed the same way, but matched by exact equality with the lower-cased process name;
        /// listed apps are accepted as placed after five tries even when the bounds check never
        /// succeeds.
        /// </summary>
        private readonly List<string> AppsWithScreenWorkingAreaIgnore =
            string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppsWithScreenWorkingAreaIgnore"]) ? 
            new List<string>() 
            : ConfigurationManager.AppSettings["AppsWithScreenWorkingAreaIgnore"].Split(',').Select(s => s.Trim()).ToList();
        /// <summary>
        /// Start of the current app's time slot. It is set by StartApp, GetNextApp and
        /// setAppByIndex, read by TimeLeft, PerecentProgress and the rotation checks, and reset to
        /// null after Stop.
        /// </summary>
        private DateTime? lastAppStartedSnapshot;
        /// <summary>
        /// The current worker thread. Workers compare it with Thread.CurrentThread to tell whether
        /// they still belong to the active run or were given up by Stop.
        /// </summary>
        private Thread threadRef = null;
        /// <summary>
        /// The app currently shown. The playlist worker replaces it only after the switch has
        /// completed, so while the next app is launching it still refers to the previous one.
        /// </summary>
        private ApplicationInfo app = null;
        protected List<ApplicationInfo> Applications;
        /// <summary>
        /// The first app chosen in a run. CurrentApp, TimeLeft and Stop fall back to it when app is
        /// null, and Start waits on it in playlist mode.
        /// </summary>
        private ApplicationInfo firstapp = null;
        /// <summary>
        /// ID of the entry whose time slot is running. While it is null, GetNextApp starts the
        /// rotation at index 0.
        /// </summary>
        private int? currentAppId = null;
        /// <summary>
        /// IDs whose removal RemoveApp postponed because that entry was on screen; GetNextApp
        /// removes them from Applications at the next rotation.
        /// </summary>
        private List<int> procrastinatedDeleting = new List<int>();
        /// <summary>
        /// A new source is created on each Start, and Stop cancels it; the workers poll the token
        /// between sleeps.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationToken cancellationToken;
        private Schedule currentSchedule;
        /// <summary>
        /// Ticks every second (set in the constructor) and drives the schedule triggers through
        /// CalendarTimer_Elapsed.
        /// </summary>
        private readonly System.Timers.Timer CalendarTimer = new System.Timers.Timer();
        /// <summary>
        /// Schedules whose playlist was replaced by a later start trigger; OnStopScheduledPlaylist
        /// pops them to resume the most recent one.
        /// </summary>
        private Stack<Schedule> InterruptedSchedulesStack = new Stack<Schedule>();
        /// <summary>
        /// Every trigger currently known; OnStopScheduledPlaylist searches it for the stop trigger
        /// of an interrupted schedule.
        /// </summary>
        private List<ScheduleTrigger> ScheduleTriggers = new List<ScheduleTrigger>();
        /// <summary>
        /// The triggers still waiting to fire, kept sorted by TriggerTime before each use; the
        /// timer always acts on its head.
        /// </summary>
        private Queue<ScheduleTrigger> ScheduleTriggersQueue = new Queue<ScheduleTrigger>();
        /// <summary>
        /// Loop condition for both workers. Start sets it before the worker thread starts, and Stop
        /// clears it before cancelling.
        /// </summary>
        public bool IsContentRunning { get; protected set; } = false;
        protected ScreenInfo screen = null;
        /// <summary>
        /// Since the application will crash due GC or when we remove assets we need an answer to see
        /// if scheduler is alive still and if it doesn't onstart event should be triggered - and kill the process
        /// </summary>
        private bool kill_app_on_start = false;
        /// <summary>
        /// Ends a process at once with exit code 0, without asking its window to close;
        /// TerminateApp and Start use it for apps that have no gentler branch.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);
        [DllImport("USER32.DLL")]
        private static extern bool EnumWindows(EnumWindowsProc enumFunc, int lParam);
        [DllImport("USER32.DLL")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("USER32.DLL")]
        private static extern IntPtr GetShellWindow();
        [DllImport("USER32.DLL")]
        private static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        /// <summary>
        /// Exposes the playlist set by StartContent or SetAndConfigurePlaylist; Stop resets it to
        /// null.
        /// </summary>
        public Playlist Playlist => currentPlaylist;
        public int? PdfPlaylistId => currentPdfPlaylist;

        /// <summary>
        /// Errors while copying the screen settings are logged, shown in the tray and reported, but
        /// construction still continues, so the schedules are loaded and the timer is started
        /// either way.
        /// </summary>
        public ContentManager(ScreenInfo screen)
        {
            try
            {
                IsAutomatic = screen.AutomaticMode;
                this.screen = screen;
                Applications = new List<ApplicationInfo>();
            }
            catch (Exception e)
            {
                log.Error(e);

                TrayIconService.Instance.ShowNotification(
                    TrayIconNotificationConstants.Error,
                    TrayIconNotificationConstants.CannotInitializeScheduler + e.Message,
                    5,
                    ToolTipIcon.Error);

                ServerInteractionProvider.ReportErrorAsync(
                    string.Format(ReportErrorMessages.CannotInitializeScheduler, e.Message),
                    screen);
            }

            // Schedules are loaded before the timer is enabled, so the first tick already sees a
            // filled trigger queue.
            SynchSchedulesWithLocalData();

            CalendarTimer.Interval = 1000;
            CalendarTimer.Elapsed += CalendarTimer_Elapsed;
            CalendarTimer.Enabled = true;
        }

        /// <summary>
        /// Only stores the playlist reference; nothing is started or stopped.
        /// </summary>
        public void SetAndConfigurePlaylist(Playlist pl)
        {
            currentPlaylist = pl;
        }

        /// <summary>
        /// When true the manager launches and restarts apps itself; when false it attaches to
        /// processes already running (see update_scheduler_apps) and only brings their windows
        /// forward.
        /// </summary>
        public bool IsAutomatic { get; set; }

        /// <summary>
        /// Remaining time of the current slot, truncated to whole seconds. For example, a 30-second
        /// app started 12.7 s ago gives 00:00:17; the result is zero once the duration has passed
        /// or when nothing has started.
        /// </summary>
        public TimeSpan TimeLeft
        {
            get
            {
                ApplicationInfo current = app ?? firstapp;

                if (!lastAppStartedSnapshot.HasValue || current == null)
                    return new TimeSpan();

                TimeSpan elapsed = DateTime.Now - lastAppStartedSnapshot.Value;
                TimeSpan left = current.TimeDuration < elapsed ? new TimeSpan(0, 0, 0) : current.TimeDuration - elapsed;

                // Rebuilding from Hours, Minutes and Seconds drops milliseconds and any whole
                // days.
                return new TimeSpan(left.Hours, left.Minutes, left.Seconds);
            }
        }

        /// <summary>
        /// Elapsed share of the current slot as a percentage, rounded to two decimals before
        /// scaling: 12 s of 30 s gives 0.40, so 40. It is not capped, so 45 s of 30 s gives 150;
        /// with no slot started it reports 100.
        /// </summary>
        public int PerecentProgress
        {
            get
            {
                ApplicationInfo current = app ?? firstapp;

                if (!lastAppStartedSnapshot.HasValue)
                    return 100;

                if (current == null)
                    return 0;

                return (int)(Math.Round((double)(DateTime.Now - lastAppStartedSnapshot.Value).Ticks / current.TimeDuration.Ticks, 2) * 100);
            }
        }

        /// <summary>
        /// Falls back to firstapp, so before the first switch has finished the first chosen entry
        /// is reported.
        /// </summary>
        public ApplicationInfo CurrentApp => app ?? firstapp;

        /// <summary>
        /// Check if manager contain process with provided procId.
        /// </summary>
        /// <param name="procID"></param>
        /// <returns></returns>
        public bool ContainsProc(int procID)
        {
            // Entries without a process never match.
            return Applications.Any(a => a.proc != null && a.proc.Id == procID);
        }

        /// <summary>
        /// Set for the duration of Stop; StartContent sleeps while it is true, so a new start
        /// cannot overlap a stop in progress.
        /// </summary>
        private bool _isThreadInStopMethod = false;

        /// <summary>
        /// Main Thread Function for single app
        /// </summary>
        private void StartPlayingSingleApplication(bool startOpt = false)
        {
            try
            {
                // Each pass launches the single app, keeps it for its slot, then ends it. The
                // do-while repeats only while the playlist is marked IsRepeated and content is
                // running, so a non-repeated playlist makes one pass.
                do
                {
                    // Passed by ref because launching fills in proc, PID and PName and may replace
                    // the ApplicationInfo's process.
                    StartAndMoveToScreen(ref app, startOpt);

                    // For browser apps one process can own several windows, so the handle kept is
                    // the first window of the process that BelongToScreen accepts for this screen;
                    // when none qualifies, FirstOrDefault yields IntPtr.Zero, which later checks
                    // treat as no handle.
                    if ((app.IsChrome() || app.IsEdge()) && app.proc != null)
                    {
                        var chrOpenWindows = ScreenManager.ScreenManager.GetOpenWindowsFromPID(app.proc.Id);

                        var firstMainOrFirstLeftFirstTopChromeHandle = chrOpenWindows.Keys.FirstOrDefault(h => BelongToScreen(app.proc.Id, screen.ScreenID, h));

                        app.Hwnd = firstMainOrFirstLeftFirstTopChromeHandle;
                    }

                    // Precedence groups this as ((elapsed < duration && repeated) || !repeated) &&
                    // running && playlist set. A repeated playlist leaves the loop after
                    // TimeDuration and relaunches the app; a non-repeated one stays here until
                    // Stop or cancellation. Example: IsRepeated with a 60 s duration relaunches
                    // roughly every 60 s plus the launch pauses.
                    while (((DateTime.Now - lastAppStartedSnapshot < app.TimeDuration) && currentPlaylist.IsRepeated || !currentPlaylist.IsRepeated)
                        && IsContentRunning && currentPlaylist != null)
                    {
                        Thread.Sleep(100);

                        if (app.IsAppWatchdogEnabled)
                        {
                            // The watchdog relaunches an app that has exited or lost its window,
                            // without forcing a restart.
                            RestartAppIfNeeded(false);
                        }

                        // Returning here skips TerminateApp; Stop ends the app itself after the
                        // cancel.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            log.Info("Thread was canceled.");
                            return;
                        }
                    }

                    try
                    {
                        // A failure to end the app is only logged, so the repeat loop can still
                        // start the next pass.
                        TerminateApp(ref app);
                    }
                    catch (Exception e)
                    {
                        log.Error("terminateApp error: " + e.Message);
                    }
                }
                while (currentPlaylist != null && currentPlaylist.IsRepeated && IsContentRunning);
            }
            catch (Exception exception)
            {
                // Stop aborts this thread when Join times out, so ThreadAbortException is the
                // expected way out and is not reported; nor is the error of a worker Stop gave up on,
                // which leaves the newer run alone.
                if (exception is ThreadAbortException || threadRef != Thread.CurrentThread)
                {
                    // do nothing, it's an expected excetption
                }
                else
                {
                    // Only the active run reports the error and stops the content.
                    TrayIconService.Instance.ShowNotification(
                        TrayIconNotificationConstants.UnexpectedError,
                          exception.Message + Environment.NewLine + TrayIconNotificationConstants.PlaylistWillStop,
                          5,
                          ToolTipIcon.Error);

                    ServerInteractionProvider.ReportErrorAsync(
                        string.Format(ReportErrorMessages.StartingSingleAppPlaylist, exception.Message),
                        this.screen,
                        exception);

                    // Stop runs on this worker thread here, and does not join or abort it.
                    Stop();
                }

                // Logged for every exception, including the aborts that are otherwise ignored.
                log.ErrorFormat("exception in Scheduler , {0}. Trace: {1}",
                    exception.Message, exception);
            }
        }

        /// <summary>
        /// Main Thread Function to function as a scheduler
        /// </summary>
        private void StartPlayingPlaylist()
        {
            try
            {
                // restart_anyway carries a same-app restart request into the next
                // IsTimeoutOrNextAppReady call, which passes it on to RestartAppIfNeeded; it is
                // cleared after that first poll, so it applies once.
                bool restart_anyway = false;
                while (IsContentRunning)
                {
                    ApplicationInfo nextApplicationInfo = null;

                    // Polls about once per second until GetNextApp hands over the next entry, or
                    // until content has stopped, in which case the call returns true with a null
                    // entry.
                    while (!(IsTimeoutOrNextAppReady(ref nextApplicationInfo, restart_anyway)))
                    {
                        restart_anyway = false;
                        Thread.Sleep(1000);

                        if (cancellationToken.IsCancellationRequested)
                        {
                            log.Info("Thread was canceled.");
                            return;
                        }
                    }

                    restart_anyway = false;
                    // A null entry means content stopped; the outer while then ends because
                    // IsContentRunning is false.
                    if (nextApplicationInfo != null)
                    {
                        // Set once per run; this releases the wait in Start for playlist mode.
                        if (firstapp == null)
                            firstapp = nextApplicationInfo;

                        if (IsAutomatic)
                        {
                            // Entries count as the same app when their IDs match or they share an
                            // executable path, e.g. two items that both run the same browser
                            // executable.
                            bool same_app = app != null && (app.ID == nextApplicationInfo.ID || (app.FullPath == nextApplicationInfo.FullPath));

                            if (same_app)
                            {
                                // A launcher app keeps its running process; only the per-screen
                                // link file is rewritten for the new entry, under a lock shared
                                // with other switches of this manager.
                                if (nextApplicationInfo.IsChromeLauncher())
                                {
                                    lock (_againstChromeStucking)
                                    {
                                        MclHelper.FixChromeLauncherProcess(ref nextApplicationInfo, screen.ScreenID);
                                        WriteUrlForNextSelraRenApplication(nextApplicationInfo);
                                    }
                                }
                                else if (app != null && app.proc != null)
                                {
                                    // For a browser app the old window is hidden or asked to
                                    // close, and the flag makes the next poll's RestartAppIfNeeded
                                    // show the stored window or relaunch it, provided the watchdog
                                    // is enabled for the entry.
                                    restart_anyway = true;

                                    if (app.IsChrome() || app.IsEdge())
                                    {
                                        if (app.Hwnd.HasValue && app.Hwnd.Value != IntPtr.Zero)
                                        {
                                            ScreenManager.ScreenManager.ShowWindow(app.Hwnd.Value, ShowWindowEnum.Hide);
                                        }
                                        else
                                        {
                                            // Maybe we could kill the process
                                            app.proc.CloseMainWindow();
                                        }
                                    }
                                    else if (app.PName.Contains("iexplore"))
                                    {
                                        app.proc.CloseMainWindow();
                                    }
                                    else
                                    {
                                        // Any other app with the same path is ended and started
                                        // again straight away, so no restart is requested from the
                                        // next poll.
                                        restart_anyway = false;
                                        TerminateApp(ref app, same_app);
                                        StartAndMoveToScreen(ref nextApplicationInfo);
                                    }
                                }
                            }
                            else
                            {
                                // The new app is placed before the old one is ended, so the screen
                                // is not left empty between them; TerminateApp still receives the
                                // previous entry because app is replaced only below.
                                StartAndMoveToScreen(ref nextApplicationInfo);
                                if (app != null)
                                {
                                    TerminateApp(ref app, false);
                                }
                            }

                            try
                            {
                                log.Info("Update GUI before Refresh process");
                                RefreshProcesses();
                            }
                            catch (Exception e)
                            {
                                // Errors from the refresh are swallowed, so a failing refresh
                                // never stops the rotation.
                                string message = e.Message;
                                string stackTrace = e.StackTrace;
                                string errorMessage = message;
                            }
                        }
                        else
                        {
                            // In non-automatic mode nothing is launched: the entry's existing
                            // process is maximized, moved to this screen and focused, and the
                            // other windows on the screen are minimized.
                            if (nextApplicationInfo.proc != null)
                            {
                                try
                                {
                                    ScreenManager.ScreenManager.ShowWindowAsync(nextApplicationInfo.proc.MainWindowHandle, (int)ShowWindowEnum.ShowMaximized);
                                }
                                catch { }

                                try
                                {
                                    ScreenManager.ScreenManager.SendWindowToScreen(nextApplicationInfo.PID.Value, screen, nextApplicationInfo.HideIconInTaskbar, nextApplicationInfo.WindowStateMaximized, nextApplicationInfo.Hwnd);
                                }
                                catch
                                { }

                                ScreenManager.ScreenManager.setFocusOfRunningApp(nextApplicationInfo.PID.Value);
                                Thread.Sleep(500);

                                // Selects processes whose main window lies on the monitor with
                                // this screen's working-area rectangle; the rectangle includes its
                                // position, so other monitors do not match.
                                var windows = Process.GetProcesses().Where(p => Screen.FromHandle(p.MainWindowHandle).WorkingArea == screen.ScreenWorkingArea);

                                // The entry's own process and one named process are left as they
                                // are.
                                foreach (var proc in windows.Where(p => p.Id != nextApplicationInfo.PID.Value && p.ProcessName != "GOM"))
                                {
                                    try
                                    {
                                        ScreenManager.ScreenManager.ShowWindowAsync(proc.MainWindowHandle, (int)ShowWindowEnum.Minimize);
                                    }
                                    catch
                                    { }
                                }
                                // Restoring and forcing the stored window to the foreground is
                                // tried first. If that throws, Hwnd is cleared so later placements
                                // use the process main window, and focus is set by PID instead.
                                bool success = false;
                                if (nextApplicationInfo.Hwnd != null)
                                {
                                    try
                                    {
                                        ScreenManager.ScreenManager.ShowWindow(nextApplicationInfo.Hwnd.Value, ShowWindowEnum.Restore);
                                        ScreenManager.ScreenManager.ForceForegroundWindow(nextApplicationInfo.Hwnd.Value);
                                        success = true;
                                    }
                                    catch (Exception e)
                                    {
                                        log.WarnFormat("Unable to maximize window handle {0} of proccess {1} ({2}). App's window handle set to Null.", nextApplicationInfo.Hwnd.Value, nextApplicationInfo.PID.Value, nextApplicationInfo.PName);
                                        string s = e.Message;
                                        nextApplicationInfo.Hwnd = null;
                                    }
                                }

                                if (!success)
                                { 
                                    ScreenManager.ScreenManager.setFocusOfRunningApp(nextApplicationInfo.PID.Value);
                                }

                                log.InfoFormat("App {0} was sent to screen {1} for duration of {2} from non automatic playlist",
                                                               nextApplicationInfo.PName, screen.WindowsScreenIndex, nextApplicationInfo.TimeDuration);
                            }
                        }

                        // Only now does the chosen entry become the shown app, which is what
                        // RestartAppIfNeeded and TerminateApp act on next.
                        app = nextApplicationInfo;
                    }

                    // Yields briefly before the next wait cycle.
                    Thread.Sleep(1);
                }
            }
            catch (Exception exception)
            {
                // Aborts from Stop and errors of a worker that is no longer current are not
                // reported.
                if (exception is ThreadAbortException || threadRef != Thread.CurrentThread)
                {
                    // do nothing, it's an expected excetption
                }
                else
                {
                    TrayIconService.Instance.ShowNotification(
                        TrayIconNotificationConstants.UnexpectedError,
                          exception.Message + Environment.NewLine + TrayIconNotificationConstants.PlaylistWillStop,
                          5,
                          ToolTipIcon.Error);

                    ServerInteractionProvider.ReportErrorAsync(
                        string.Format(ReportErrorMessages.StartingPlaylist, exception.Message),
                        this.screen,
                        exception);

                    // Stop runs on this worker thread here, and does not join or abort it.
                    Stop();
                }

                log.ErrorFormat("exception in Scheduler , {0}. Trace: {1}",
                    exception.Message, exception.StackTrace);
            }
        }

        /// <summary>
        /// Json Data is written to file<br />
        /// No return<br />
        /// </summary>
        /// <param name="nextApplicationInfo">Next application</param>
        public void WriteUrlForNextSelraRenApplication(ApplicationInfo nextApplicationInfo)
        {
            try
            {
                log.Info("Starting to write url for next app");

                // The file is one per screen under the common application data folder, named by
                // the entry's ScreenID; TerminateApp writes "stop" to the same path when a
                // launcher app ends.
                var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DesktopConstants.GreenwareFolderName, DesktopConstants.ChromeLauncherFilesFolderName);
                // Link i is paired with Parameters[i] (surrounding quotes trimmed) as its URL, so
                // Parameters needs at least as many entries as PlaylistItemLinks; otherwise the
                // indexer throws, the error is logged and no file is written.
                var items = nextApplicationInfo.PlaylistItemLinks.Select((link, index) => new ItemLinkViewModel
                {
                    Link = nextApplicationInfo.Parameters[index].Trim('\"'),
                    ZoomLevel = link.ZoomLevel,
                    Duration = link.Duration,
                    RefreshInterval = link.RefreshInterval,
                    InnerItemDuration = link.InnerItemDuration
                }).ToList();
                // Serialized on one line, together with the display options the launcher app
                // reads.
                var jsonData = JsonConvert.SerializeObject(new
                {
                    items,
                    nextApplicationInfo.IncognitoMode,
                    nextApplicationInfo.IsMuted,
                    nextApplicationInfo.IsContentStretched,
                    nextApplicationInfo.LayoutSplitViewType,
                    nextApplicationInfo.RssConfigs,
                    nextApplicationInfo.BordersSettings
                }, Formatting.None);

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                var completeFilePath = Path.Combine(filePath, nextApplicationInfo.ScreenID);

                // A new file is written and the method returns before the log line. An existing
                // file is overwritten (append is false) with a trailing newline added, so both
                // paths replace the whole content.
                if (!File.Exists(completeFilePath))
                {
                    File.WriteAllText(completeFilePath, jsonData);
                    return;
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(completeFilePath, false))
                    {
                        sw.WriteLine(jsonData);
                        sw.Close();
                    }
                }

                log.Info($"Data written to file: {completeFilePath}");
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers cannot tell whether the file was written.
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Check for next app to be used
        /// </summary>
        private bool IsTimeoutOrNextAppReady(ref ApplicationInfo next_app, bool restart_anyway = false)
        {
            try
            {
                // Returning true with next_app untouched lets the worker leave its wait loop; the
                // caller then sees a null entry.
                if (!IsContentRunning)
                    return true;

                Thread.Sleep(30);

                // Each poll also lets the watchdog check the shown app.
                if (app != null  && app.IsAppWatchdogEnabled)
                {
                    RestartAppIfNeeded(restart_anyway);
                }

                // GetNextApp returns null until the current slot has expired, so this method
                // reports false and the caller keeps waiting.
                ApplicationInfo new_next_app = GetNextApp();

                if (new_next_app != null)
                {
                    next_app = new_next_app;
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                log.Error(String.Format("is_timeout_or_next_app_ready method error: {0}", e));
                // An error counts as not ready, so the worker simply tries again on its next poll.
                return false;
            }
        }

        /// <summary>
        /// Get parent process
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        private Process getProcParent(int PID)
        {
            string query = String.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", PID);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);

            ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();
            if (!enumerator.MoveNext())
                throw new Exception("Huh?");

            ManagementBaseObject queryObj = enumerator.Current;
            UInt32 parentId = (UInt32)queryObj["ParentProcessId"];

            return Process.GetProcessById((int)parentId);
        }

        /// <summary>
        /// Starts the app and moves it to the screen
        /// </summary>
        private void StartAndMoveToScreen(ref ApplicationInfo appInfo, bool startOpt = false)
        {
            // freeze thread 1 sec
            Thread.Sleep(1000);

            log.Info($"Full path is {appInfo.FullPath}. Parameters: {appInfo.Parameters}.");

            // check if we are starting an app that needs extra freeze time
            List<String> FreezeProcessName = new List<string>() { "mawpowerpointlauncher", "vncviewer", "excel", "msedge", "vlc", "SelraRen" };
            // Lower-cased so the list entries, also lower-cased in the search, match regardless of
            // case.
            String applicationPath = appInfo.FullPath.ToLower();

            try
            {
                // The first list entry found anywhere in the path decides the extra pauses; for
                // example a path containing "vlc" selects "vlc".
                var findRealVnc = FreezeProcessName.FirstOrDefault(x => applicationPath.Contains(x.ToLower()));

                if (findRealVnc != null && applicationPath.Contains(findRealVnc))
                {
                    // Names without a case in the lookup methods give 0 ms, e.g. "msedge" has no
                    // before-start pause and "vlc" no after-start pause.
                    var beforeOpenFreezeTime = GetFreezeTimeBeforeStartApp(findRealVnc);
                    var afterOpenFreezeTime = GetFreezeTimeAfterStartApp(findRealVnc);
                    // The static lock is held across launching, pausing and placing, so with
                    // several screens these sequences queue behind one another.
                    lock (_lockAppStart)
                    {
                        if (findRealVnc == "msedge")
                            Thread.Sleep(1000);
                        StartApp(ref appInfo);
                        Thread.Sleep(beforeOpenFreezeTime);
                        // Parameters is a list, so full-screen mode is recognized only when one
                        // parameter entry equals this exact text.
                        var isMsEdgeFullScreenMode = findRealVnc == "msedge" && appInfo.Parameters.Contains("--start-fullscreen --edge-kiosk-type=fullscreen");
                        if (isMsEdgeFullScreenMode)
                        {
                            FixEdgeFullScreenElements(appInfo);
                        }

                        // The empty loop retries placement with a growing tryCount and ends only
                        // when Make_sure_app_on_screen returns true: the window landed, content
                        // stopped, sending is turned off for the app, the process is gone, or an
                        // ignore-listed app reached its fifth try.
                        for (var tryCount = 1; !Make_sure_app_on_screen(ref appInfo, false, tryCount); tryCount++)
                        {
                        }

                        Thread.Sleep(afterOpenFreezeTime);

                        if (findRealVnc == "msedge")
                        {
                            // Runs for every "msedge" launch; the first refocus inside it only
                            // happens in full-screen mode.
                            FixEdgeFullScreenMode(appInfo, isMsEdgeFullScreenMode);
                        }

                        // This app type gets an extra pause and a second placement pass after the
                        // first one succeeded.
                        if (findRealVnc == "vncviewer")
                        {
                            Thread.Sleep(DesktopConstants.FreezeBetweenStartingBigRealVNC);

                            for (var tryCount = 1; !Make_sure_app_on_screen(ref appInfo, false, tryCount); tryCount++)
                            {
                            }
                            Thread.Sleep(DesktopConstants.FreezeThreadTimeToRunRealVNC);
                        }
                    }
                }
                else
                {
                    lock (_lockAppStart)
                    {
                        // No list entry matched, so findRealVnc is null here and the switch falls
                        // through to its default of 0 ms.
                        var afterOpenFreezeTime = GetFreezeTimeAfterStartApp(findRealVnc);
                        StartApp(ref appInfo);
                        for (var tryCount = 1; !Make_sure_app_on_screen(ref appInfo, false, tryCount); tryCount++)
                        {
                        }
                        Thread.Sleep(afterOpenFreezeTime);
                    }
                }
            }
            catch (Exception e)
            {
                // The path is logged separately so the failing launch can be identified.
                log.Error("Error in StartAndMoveToScreen method:", e);
                log.Error("applicationPath was: '" + applicationPath + "'");
                // Clears the running flag before rethrowing, so the playing loops exit (a newer run's is left alone).
                if (threadRef == Thread.CurrentThread)
                {
                    this.IsContentRunning = false;
                }
                throw e;
            }
        }

        /// <summary>
        /// Brings the entry's main window to the foreground and focuses the screen it is on; a
        /// failure is only logged.
        /// </summary>
        private static void FixEdgeFullScreenElements(ApplicationInfo appInfo)
        {
            try
            {
                if (appInfo.proc != null)
                {
                    ScreenManager.ScreenManager.SetForegroundWindow(appInfo.proc.MainWindowHandle);
                    ScreenManager.ScreenManager.FocusOnTheScreen(appInfo.proc.MainWindowHandle, 100);
                }
            }
            catch (Exception e)
            {
                log.Error("Error in StartAndMoveToScreen method:", e);
            }
        }

        /// <summary>
        /// Refocuses the given app's window once more for every screen whose current app is a
        /// browser process running in the same full-screen mode, reading the other screens'
        /// managers through ScreenInfoList.
        /// </summary>
        private static void FixEdgeFullScreenMode(ApplicationInfo appInfo, bool setCursorOnTargetScreen)
        {
            try
            {
                if (setCursorOnTargetScreen)
                {
                    FixEdgeFullScreenElements(appInfo);
                }

                foreach (var screenInfo in ScreenManager.ScreenManager.ScreenInfoList)
                {
                    var isEdgeApp = screenInfo?.ContentManager?.CurrentApp?.proc != null &&
                                    screenInfo.ContentManager.CurrentApp.IsEdge() &&
                                    screenInfo.ContentManager.CurrentApp.Parameters.Contains("--start-fullscreen --edge-kiosk-type=fullscreen");
                    if (isEdgeApp)
                    {
                        FixEdgeFullScreenElements(appInfo);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error($"Exception in FixEdgeFullScreenMode: {e}");
            }
        }

        /// <summary>
        /// Case labels match the FreezeProcessName entries exactly, including the mixed-case
        /// "SelraRen", because the original list entry is passed in, not its lower-cased form.
        /// </summary>
        private int GetFreezeTimeBeforeStartApp(string appName)
        {
            switch (appName)
            {
                case "mawpowerpointlauncher":
                    return DesktopConstants.FreezeThreadTimeToRunPowerPoint;
                case "vncviewer":
                    return DesktopConstants.FreezeThreadTimeToRunRealVNC;
                case "excel":
                    return DesktopConstants.FreezeThreadTimeToRunExcel;
                case "vlc":
                    return DesktopConstants.FreezeThreadTimeToRunVLC;
                case "SelraRen":
                    return DesktopConstants.FreezeThreadTimeToRunMCL;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Any other name, including null, yields 0 ms.
        /// </summary>
        private int GetFreezeTimeAfterStartApp(string appName)
        {
            switch (appName)
            {
                case "chrome":
                    return DesktopConstants.FreezeThreadTimeToLoadChromeProcess;
                case "mawpowerpointlauncher":
                case "excel":
                    return DesktopConstants.FreezeBetweenStartingBigPpt;
                case "msedge":
                    return DesktopConstants.FreezeThreadTimeToLoadEdgeProcess;  
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Does nothing once content has stopped, so a launch that races with Stop never starts a
        /// new process.
        /// </summary>
        private void StartApp(ref ApplicationInfo appInfo, bool startOpt = false)
        {
            if (!IsContentRunning)
                return;

            GC.Collect();

            List<IntPtr> listOfChromesHandles = null;

            // For a browser launch, the main-window handles of every app on every screen are
            // gathered and passed to StartProcess with the entry.
            if (appInfo.IsEdge())
            {
                listOfChromesHandles = ScreenInfoList?.SelectMany(sil => sil?.ContentManager?.Applications?.Select(a => a?.proc?.MainWindowHandle)).Where(handle => handle != null).Select(handle => handle.Value).ToList();
            }

            ExecProcess execProcess = ScreenManager.ScreenManager.StartProcess(appInfo, startOpt, listOfChromesHandles);
            Thread.Sleep(100); // fix for iexplore restart issue
            // If the started process exited within the 100 ms wait, the last running process with
            // the executable's file name is used instead; for a path ending in foo.exe the name
            // searched is "foo".
            if (execProcess.Process != null)
            { // fix for iexplore* if process were exited - we looking for another process

                if (execProcess.Process.HasExited)
                {
                    execProcess.Process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appInfo.FullPath)).LastOrDefault();
                }
            }
            else
            {
                // Without a process the entry keeps its previous proc and PID and the slot start
                // is not moved.
                return;
            }

            // The time slot starts at launch, which GetNextApp, TimeLeft and the single-app loop
            // measure against.
            lastAppStartedSnapshot = DateTime.Now;
            appInfo.proc = execProcess.Process;
            // When StartProcess reports that the window must not be moved, Make_sure_app_on_screen
            // accepts the entry at once.
            appInfo.AvoidSendingToScreen = !execProcess.SendToScreen;
            appInfo.PID = execProcess.Process.Id;

            // when refreshing process we won't have app info
            // the name of the app in the playlist.. so we set the process name here
            // this will mostly be used to know the app we're using
            if (execProcess.Process != null)
            {
                // if process starts but hanging on processname, we go into exception:
                //System.InvalidOperationException: Process has exited, so the requested information is not available.
                //This is due to the process window might not ready yet.
                if (appInfo.PName.Contains("msedge"))
                {
                    Thread.Sleep(1000);
                }

                // A process that exited during the wait is replaced as above, and the app tracks the
                // replacement (the exited one stays when there is none).
                if (execProcess.Process.HasExited)
                {
                    execProcess.Process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appInfo.FullPath)).LastOrDefault() ?? execProcess.Process;
                    appInfo.proc = execProcess.Process;
                    appInfo.PID = execProcess.Process.Id;
                }
                else
                {
                    try
                    {
                        // PName is refreshed from the live process, so later name checks (the
                        // delay and sync lists, the ignore list) use the real process name rather
                        // than the configured one.
                        appInfo.PName = appInfo.proc.ProcessName;
                    }
                    catch (Exception e)
                    {
                        log.Error(e);
                    }
                }
            }
        }

        private static bool IsApplicationRunning(ApplicationInfo appInfo)
        {
            try
            {
                Process.GetProcessById(appInfo.proc.Id);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// This functions terminates a scheduler app.
        /// </summary>
        /// <param name="myapp">an application info</param>
        /// <param name="isSameApp">if this is true we flag the process as hidden</param>
        private void TerminateApp(ref ApplicationInfo myapp, bool isSameApp = false, bool stopProcess = false)
        {
            // Each kind of app is ended in its own way; entries without a process are left alone.
            if (myapp?.proc != null)
            {
                if (myapp.FullPath.ToLower().Contains("mawpowerpointlauncher"))
                {
                    // Only asks the main window to close, so the process may keep running.
                    myapp.proc.CloseMainWindow();
                }
                else if (myapp.IsChromeLauncher())
                {
                    // The launcher process is looked up again for this screen before the stop
                    // command is written to its file.
                    MclHelper.FixChromeLauncherProcess(ref app, screen.ScreenID);
                    var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DesktopConstants.GreenwareFolderName, DesktopConstants.ChromeLauncherFilesFolderName);

                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }

                    var completeFilePath = Path.Combine(filePath, screen.ScreenID);
                    // The launcher's per-screen file is the same one
                    // WriteUrlForNextSelraRenApplication writes. Its content is replaced
                    // with the word "stop".
                    File.WriteAllText(completeFilePath, "stop");
                }
                else if (myapp.IsEdge())
                {
                    if (Applications != null)
                    {
                        // Handling multiple MsEdge browsers case when 
                        // we have MsEdge browser in several playlist items
                        foreach (var item in Applications)
                        {
                            if (item.proc != null && item.proc.MainWindowHandle != IntPtr.Zero)
                            {
                                item.proc.CloseMainWindow();
                            }
                        }
                    }

                    myapp.proc.CloseMainWindow();
                }
                else if (myapp.IsChrome())
                {
                    // For a browser the shown window is handled through the stored handle of the
                    // current app field.
                    var openWindows = ScreenManager.ScreenManager.GetOpenWindowsFromPID(myapp.proc.Id);

                    Thread.Sleep(100);

                    if (app.Hwnd.HasValue && app.Hwnd.Value != IntPtr.Zero)
                    {
                        // For the same app the window is only hidden and its process is kept, so
                        // it can be shown again by RestartAppIfNeeded.
                        if (isSameApp)
                        {
                            ScreenManager.ScreenManager.ShowWindow(app.Hwnd.Value, ShowWindowEnum.Hide);
                        }
                        else
                        {
                            //we need to be sure that it is closed
                            while (ScreenManager.ScreenManager.LockChromeOperations)
                            {
                                Thread.Sleep(1);
                            }
                            ScreenManager.ScreenManager.LockChromeOperations = true;

                            // WM_CLOSE is posted and the process's windows are listed again; if
                            // the post failed or the handle is still listed, the failure is only
                            // logged.
                            var resultPostClose = ScreenManager.ScreenManager.PostMessage(app.Hwnd.Value, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            
                            openWindows = ScreenManager.ScreenManager.GetOpenWindowsFromPID(myapp.proc.Id);

                            if ((!resultPostClose || openWindows.Any(w => w.Key == app.Hwnd.Value)))
                                log.ErrorFormat("Cannot close '{0}'!", app.FullPath);
                            // The flag is released whether or not the window closed.
                            ScreenManager.ScreenManager.LockChromeOperations = false;
                        }
                    }
                    else
                        app.proc.CloseMainWindow();
                }
                else
                    TerminateProcess(myapp.proc.Handle, 0);

                // A short pause after ending, longer for one process name, before the caller
                // starts another app.
                Thread.Sleep(100);

                if (myapp != null && myapp.PName.Contains("iexplore"))
                    Thread.Sleep(900);
            }
        }

        /// <summary>
        ///  Utilizing singleton pattern to simulate multithreading - each thread calls the function once
        ///  Then gets the next app in out internal list
        /// </summary>
        /// <returns>Apps one per thread call</returns>
        private ApplicationInfo GetNextApp()
        {
            ApplicationInfo nextApp = null;

            try
            {
                if (!IsContentRunning)
                    return null;

                // An empty list yields null, so the worker keeps waiting.
                if (Applications.Any())
                {
                    if (currentAppId != null)
                    {
                        // numOfApps is the last valid index, and the next index wraps: with 3
                        // entries and the current one at index 2, the next is 0.
                        int numOfApps = Applications.Count - 1;
                        ApplicationInfo myCurrentApp = Applications.FirstOrDefault(x => x.ID == currentAppId);
                        // The slot ends only once the elapsed time is strictly greater than the
                        // entry's duration; until then null is returned.
                        if (DateTime.Now - lastAppStartedSnapshot > myCurrentApp.TimeDuration)
                        {
                            int index = Applications.IndexOf(myCurrentApp);
                            int nextApplicationIndex = (index == numOfApps) ? 0 : index + 1;

                            // Entries marked SkipIfNoInternet are passed over while offline, but
                            // only when at least one entry lacks the flag, so the scan cannot
                            // cycle forever through flagged entries. The connection is checked
                            // again on each step.
                            while (Applications[nextApplicationIndex].SkipIfNoInternet && !HttpManager.CheckForInternetConnection() && Applications.Any(app => !app.SkipIfNoInternet))
                            {
                                nextApplicationIndex = (nextApplicationIndex == numOfApps) ? 0 : nextApplicationIndex + 1;
                            }

                            nextApp = Applications[nextApplicationIndex];

                            // Postponed removals take effect here, after the next index was chosen
                            // on the old list.
                            Applications.RemoveAll(x => procrastinatedDeleting.Contains(x.ID.Value));

                            // If the removal left the chosen index past the end, the old index is
                            // used: with 3 entries, index 1 shown and removed and index 2 chosen,
                            // only 2 remain, so index 1 is used, which now holds the former third
                            // entry.
                            if (Applications.Count <= nextApplicationIndex) {
                                nextApplicationIndex = index;
                            }

                            currentAppId = Applications[nextApplicationIndex].ID;
                            // A new slot starts here, not when the window has landed, so a slow
                            // launch uses up part of the slot.
                            lastAppStartedSnapshot = DateTime.Now;

                            nextApp = Applications[nextApplicationIndex];

                            // RSS and border settings are refreshed from the screen's assigned
                            // playlist item with the same ID; they become null when no item
                            // matches.
                            var playlistItem = screen.AssignedPlaylist?.PlaylistItems?.FirstOrDefault(pi => pi.Id == nextApp?.ID);

                            nextApp.RssConfigs = playlistItem?.RssConfigs;

                            nextApp.BordersSettings = playlistItem?.BordersSettings;
                        }
                    }
                    else
                    {
                        // First call of a run: entry 0 starts the rotation and its ID becomes the
                        // current one.
                        int numOfApps = Applications.Count - 1;
                        int index = numOfApps > 0 ? 1 : 0;

                        currentAppId = Applications[0].ID;
                        lastAppStartedSnapshot = DateTime.Now;
                        nextApp = Applications[0];

                        while (nextApp.SkipIfNoInternet && !HttpManager.CheckForInternetConnection() && Applications.Any(app => !app.SkipIfNoInternet))
                        {
                            index = index == numOfApps ? 0 : index + 1;
                            nextApp = Applications[index];
                        }
                    }

                    // Non-browser entries get the access time of their parameter files updated
                    // each time they are chosen.
                    if(nextApp != null && !nextApp.IsEdge() && !nextApp.IsChrome())
                        UpdateLastAccessTime(nextApp.Parameters);
                }

                return nextApp;
            }
            catch (Exception e)
            {
                log.Error("GetNextApp method exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each parameter that contains no "http" is treated as a quoted file path: the text up to
        /// its last quote, with quotes removed, is the file, so "\"C:\\a\\b.pdf\"" gives
        /// C:\a\b.pdf. Each entry is put back after use. A parameter without a quote makes
        /// Substring throw, which is logged and ends the scan.
        /// </summary>
        private void UpdateLastAccessTime(List<String> parameters)
        { // then we want to update file access time, so system will not clear it with clear trash tool
            try
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (parameters[i].Contains("http")) // we don't need links, only files
                        continue;

                    String file = parameters[i];

                    parameters[i] = parameters[i].Substring(0, parameters[i].LastIndexOf("\""));
                    parameters[i] = parameters[i].Replace("\"", "");

                    string directoryName = Path.GetDirectoryName(parameters[i]);
                    string fileName = Path.GetFileName(parameters[i]);
                    string fullPath = Path.Combine(directoryName, fileName);

                    if (fullPath != null)
                    {
                        File.SetLastAccessTime(fullPath, DateTime.Now);
                    }

                    parameters[i] = file;
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// This is not in use, I leave it for test purposes.
        /// To emulate different user moves, emulate user clicks, emulate user keybord input blocking
        /// </summary>
        private void IEInputBlock()
        {
            ScreenManager.ScreenManager.BlockInput(true);
            Thread.Sleep(1800);
            ScreenManager.ScreenManager.BlockInput(false);
        }

        /// <summary>
        /// Makes up to five placement attempts, 50 ms apart. It returns true when content has
        /// stopped, sending is turned off for the app, the process is gone, or the window's monitor
        /// matches this screen. It returns false after an exception, after five attempts that did
        /// not land, or early for ignore-listed apps so the caller retries with tryCount raised.
        /// </summary>
        private bool Make_sure_app_on_screen(ref ApplicationInfo myapp, bool bring_to_front = false, int tryCount = 1)
        {
            bool r = false;

            for (int i = 0; i < 5; i++)
            {
                if (!IsContentRunning || myapp.AvoidSendingToScreen)
                {
                    r = true;
                    break;
                }

                Thread.Sleep(50);
                
                var isChromeApp = myapp.IsChrome();
                var isChromeLauncherApp = myapp.IsChromeLauncher();
                var isEdgeApp = myapp.IsEdge();

                if (isChromeApp || isEdgeApp)
                {
                    // May replace the entry's process or handle by ref, since a browser's windows
                    // can belong to another process than the one started.
                    ScreenManager.ScreenManager.FixBrowserProcess(ref myapp, screen.ScreenID);
                }

                if (isChromeLauncherApp)
                {
                    log.Info("Chrome launcher process INFO: Call fix process in make sure app on screen.");
                    var validParameters = ScreenManager.ScreenManager.ParametersValidate(myapp.Parameters);
                    var items = myapp.PlaylistItemLinks.Select((link, index) => new ItemLinkViewModel
                    {
                        Link = validParameters[index].Trim('\"'),
                        ZoomLevel = link.ZoomLevel,
                        Duration = link.Duration,
                        RefreshInterval = link.RefreshInterval,
                        InnerItemDuration = link.InnerItemDuration
                    }).ToList();
                    var parameters = $"{items} {DesktopConstants.FilePrefix}{myapp.ScreenID}";
                    var truePath = ScreenManager.ScreenManager.GetSafeFullPath(myapp.FullPath);
                    var procStartInfo = new ProcessStartInfo(truePath, parameters)
                    {
                        UseShellExecute = false
                    };
                    MclHelper.FixChromeLauncherProcess(ref myapp, myapp.ScreenID);
                }

                // Two named processes first wait for a main window handle, which is then stored as
                // Hwnd.
                if (myapp.PName == "FoxitReader" || myapp.PName == "ZENLELINPowerPointlauncher")
                {
                    Thread.Sleep(DesktopConstants.FreezeThreadTime);
                    WaitForMainWindowHandle(myapp);
                    log.Error($"Process main window handle has value: {myapp.proc.MainWindowHandle} after loops.");
                }

                // A missing or exited process returns true so the callers stop retrying; one
                // path-named app is first looked up again by its executable name.
                if (!myapp.PID.HasValue || myapp.proc == null || myapp.proc.HasExited)
                {
                    if (myapp.FullPath.Contains("Novisign Player"))
                    {
                        // The name comes from the path, as the tracked process is missing or has
                        // exited.
                        Process[] novisign = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(myapp.FullPath));

                        if (novisign.Any())
                        {
                            try
                            {
                                myapp.proc = novisign.First();
                            }
                            catch (Exception e)
                            {
                                String message = e.Message;
                            }
                        }
                    }
                    if (isChromeApp || isEdgeApp)
                    {
                        // The shared browser flag is released on this early exit too.
                        ScreenManager.ScreenManager.LockChromeOperations = false;
                    }
                    log.ErrorFormat("Inside make_sure_app_on_screen - Process not availbale in screen {0}", screen.WindowsScreenIndex);
                    r = true;
                    break;
                }

                try
                {
                    var pname = myapp.PName;
                    // In automatic mode, processes on the sync list signal SendingEvent and wait
                    // on it for up to 3 s before their window is sent.
                    if (IsAutomatic && !string.IsNullOrEmpty(pname) && AppsNeedingSync.Any(a => a.Contains(pname.ToLower())))
                    {
                        ScreenManager.ScreenManager.SendingEvent.Set();
                        ScreenManager.ScreenManager.SendingEvent.WaitOne(3000);
                    }

                    log.Info("Chrome issue INFO: before send window to screen.");
                    SendWindowToScreen(myapp.PID.Value, screen, myapp.HideIconInTaskbar, myapp.WindowStateMaximized, myapp.Hwnd);
                    log.InfoFormat("App {0} was sent to screen {1} for duration of {2}", myapp.PName, screen.WindowsScreenIndex, myapp.TimeDuration);

                    // Extra pauses after sending: an app on both lists waits 1.5 s in total.
                    if (IsAutomatic && !string.IsNullOrEmpty(pname))
                    {                        
                        if (AppsNeeding1SecDelay.Any(a => a.Contains(pname.ToLower())))
                        {
                            Thread.Sleep(1000);
                        }
                        if (AppsNeedingSync.Any(a => a.Contains(pname.ToLower())))
                        {
                            Thread.Sleep(500);
                        }
                    }

                    if (bring_to_front)
                    {
                        ScreenManager.ScreenManager.SetForegroundWindow(myapp.proc.Handle);
                    }

                    // The shared browser flag is released once the window has been sent.
                    if (isChromeApp || isEdgeApp)
                    {
                        ScreenManager.ScreenManager.LockChromeOperations = false;
                    }

                    // GetBounds returns the full bounds of the monitor that holds the window, so
                    // this checks that the window is on the target monitor, not the window's own
                    // size.
                    Rectangle appWorkingArea = GetBounds(myapp);

                    // A reported monitor height equal to the screen's height minus
                    // DefaultTaskPanelHeight is also accepted as landed.
                    bool hasSystemSentWrongHeight = DoesTheSystemSendWrongData(appWorkingArea.Height, screen.ScreenBounds.Height);

                    if ((appWorkingArea == screen.ScreenBounds) || hasSystemSentWrongHeight)
                    {
                        // Signals SendingEvent once a window has landed.
                        ScreenManager.ScreenManager.SendingEvent.Set();
                        if (isChromeLauncherApp)
                            log.Info($"ChromeLauncher sent and recognized as succesfully landed on screen. Title is {myapp.Title}. ScreenId is {myapp.ScreenID}. Process Id is {myapp.proc.Id}. MaindWindowHandle is {myapp.proc.MainWindowHandle}. app Hwnd is {(myapp.Hwnd != null ? myapp.Hwnd.Value.ToString() : "NoValue")}. appWorkingArea.X is {appWorkingArea.X}, appWorkingArea.Y is {appWorkingArea.Y}. Screen.ScreenWorkingArea.X is {screen.ScreenWorkingArea.X}. Screen.ScreenWorkingArea.Y is {screen.ScreenWorkingArea.Y}. Screen.ScreenBounds.X is {screen.ScreenBounds.X}. Screen.ScreenBounds.Y is {screen.ScreenBounds.Y}.");

                        r = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Exception has been thrown in make_sure_app_on_screen function while handling App {0}. Exception detailes: {1}", myapp.PName, e.Message);
                    // An exception ends the attempts with false, so the caller's retry loop tries
                    // again with the next tryCount.
                    r = false;
                    break;
                }

                log.InfoFormat("make_sure_app_on_screen is false without exceptions for app {0}", myapp.PName);
                var appName = myapp.PName.ToLower();

                // Ignore-listed apps make one attempt per call: calls with tryCount 1 to 4 return
                // false and the fifth returns true, so the caller's loop stops after five calls.
                if (AppsWithScreenWorkingAreaIgnore.Any(a => appName == a))
                {
                    const int MAX_COUNT = 5;
                    if (tryCount == MAX_COUNT)
                    {
                        log.InfoFormat("App is in AppsWithScreenWorkingAreaIgnore list. Tried to send {0} times without sucess. Return true.", MAX_COUNT);
                        r = true;
                        break;
                    }
                    else
                    {
                        log.InfoFormat("App is in AppsWithScreenWorkingAreaIgnore list. Trying to resend. Attempt #{0}.", tryCount);
                        break;
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Process caches MainWindowHandle, so Refresh is called before each check. The loop ends
        /// when a handle appears or after MaxLoopCountForFixHandle rounds, and Hwnd is set even
        /// when it is still zero.
        /// </summary>
        private void WaitForMainWindowHandle(ApplicationInfo currentApplication)
        {
            int counter = 0;
            do
            {
                Thread.Sleep(DesktopConstants.WaitingForHandleTime);
                currentApplication.proc.Refresh();
                counter++;
            } while (currentApplication.proc.MainWindowHandle == IntPtr.Zero && counter < DesktopConstants.MaxLoopCountForFixHandle);
            currentApplication.Hwnd = currentApplication.proc.MainWindowHandle;
            log.Error($"Counter value: {counter}");
        }

        /// <summary>
        /// Compares a monitor height with the screen height minus the task panel height; for a
        /// screen of height H, a reported height of H minus DefaultTaskPanelHeight returns true.
        /// </summary>
        private bool DoesTheSystemSendWrongData(int appWorkingAreaHeight, int screenWorkingAreaHeight)
        {
            bool result = appWorkingAreaHeight == screenWorkingAreaHeight - GeneralConstants.DefaultTaskPanelHeight;
            log.Info($"DoesTheSystemSendWrongData returned {result}. screenWorkingAreaHeight: {screenWorkingAreaHeight}. appWorkingAreaHeight: {appWorkingAreaHeight}");
            return result;
        }

        private Rectangle GetWorkingArea(ApplicationInfo myapp)
        {
            Rectangle appWorkingArea;
            appWorkingArea = Screen.FromHandle(myapp.Hwnd ?? myapp.proc.MainWindowHandle).WorkingArea;
            log.Info($"GetWorkingArea returned {appWorkingArea}");

            return appWorkingArea;
        }

        /// <summary>
        /// Screen.FromHandle picks the monitor holding most of the window; the stored Hwnd is
        /// preferred over the process main window.
        /// </summary>
        private Rectangle GetBounds(ApplicationInfo myapp)
        {
            Rectangle appWorkingArea;
            appWorkingArea = Screen.FromHandle(myapp.Hwnd ?? myapp.proc.MainWindowHandle).Bounds;
            log.Info($"GetWorkingArea returned {appWorkingArea}");

            return appWorkingArea;
        }

        /// <summary>
        /// Non-browser processes are refreshed first and the method returns while they are still
        /// running. Browser apps always reach the checks below, so a hung browser or a missing main
        /// window can also trigger a restart.
        /// </summary>
        private void RestartAppIfNeeded(bool restart_anyway)
        {
            if (app.proc != null)
            {
                if (!app.IsEdge() && !app.IsChrome())
                {
                    app.proc.Refresh();
                }

                if (!app.proc.HasExited && (!app.IsChrome() && !app.IsEdge()))
                    return;
            }

            // Restarts only in automatic mode once a run has a first app: when forced, when there
            // is no process, when it has exited, when a browser has stopped responding, or when
            // the main window is gone.
            if (IsAutomatic && firstapp != null && app != null
                && (restart_anyway ||
                (app.proc == null) ||
                (app.proc.HasExited) ||
                ((app.IsChrome() || app.IsEdge()) && !app.proc.Responding) ||
                (app.proc.MainWindowHandle == IntPtr.Zero)
                ))
            {
                log.Info($"RestartAppIfNeeded triggered, inside if statement");
                log.Info($"some info: restart_anyway - {restart_anyway}, IsAutomatic - {IsAutomatic}");
                if (app.proc != null)
                {
                    log.Info($"process not null. app.proc.HasExited - {app.proc.HasExited}");
                }
                // A forced restart of a browser with a stored handle only shows the window hidden
                // during the switch; anything else clears the handle and launches again.
                if (restart_anyway && (app.IsChrome() || app.IsEdge()) && app.Hwnd != null)
                {
                    ScreenManager.ScreenManager.ShowWindow(app.Hwnd.Value, ShowWindowEnum.Show);
                }
                else
                {
                    app.Hwnd = null;
                    StartAndMoveToScreen(ref app);
                }

                try
                {
                    // Refresh errors are logged and do not stop the caller's loop.
                    RefreshProcesses();
                }
                catch(Exception e)
                {
                    log.Error(e);
                }
            }
        }

        /// <summary>
        /// Handles are pushed in enumeration order, so popping hands them out from the last one
        /// back.
        /// </summary>
        private Stack<IntPtr> GetOpenWindowsStack(int processID)
        {
            var result = new Stack<IntPtr>();

            Dictionary<IntPtr, string>.KeyCollection hWnds = ScreenManager.ScreenManager.GetOpenWindowsFromPID(processID).Keys;

            foreach (var hWnd in hWnds)
            {
                result.Push(hWnd);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds Applications from the given list for the current ContentMode. Start sets
        /// ContentMode before calling this, so the mode of the new run decides which branch
        /// applies.
        /// </summary>
        private void update_scheduler_apps(List<ApplicationInfo> applist, bool jump_to_next_app = true)
        {
            Applications.Clear();
            TimeSpan? totalTimeDuration = null;
            TimeSpan timeDuration = new TimeSpan();
            var tempApplications = applist;

            // Application mode takes exactly one entry: more throw, and an empty list makes First
            // throw. Only app and firstapp are set, so Applications stays empty in this mode.
            if (this.ContentMode == ScreenContentMode.Application)
            {
                if (tempApplications.Skip(1).Any())
                {
                    throw new Exception(ExceptionMessagesDesktopConstants.StartingSingleAppSchedulerWithMoreThanOneApp);
                }

                app = tempApplications.First();
                firstapp = app;
            }
            else
            {
                if (app != null)
                {
                    // When the shown entry is still in the new list, the list is rotated so play
                    // continues from there: for [A,B,C,D] with B shown, jumping gives [C,D,A,B]
                    // and not jumping gives [B,C,D,A]; with D shown and jumping, max is 0 and the
                    // order is unchanged.
                    var existing_current_app = applist.FirstOrDefault(a => a.ID == app.ID);

                    // if current app is missing, then we use the entire list
                    if (existing_current_app != null)
                    {
                        tempApplications = new List<ApplicationInfo>();

                        // now with max will keep the closest app instead of first one from the list
                        int index = applist.IndexOf(existing_current_app);

                        // change app quickly from which we should start
                        int max = jump_to_next_app ? (index == applist.Count - 1) ? 0 : index + 1 : index;

                        for (int i = max; i < applist.Count; i++)
                            tempApplications.Add(applist[i]);

                        for (int i = 0; i < max; i++)
                            tempApplications.Add(applist[i]);
                    }
                }

                foreach (ApplicationInfo application in tempApplications)
                {
                    ApplicationInfo myapp = application;

                    /* we need to recognize the thread and db entry for both scheduler and refresh functionality */
                    if (!IsAutomatic && myapp.proc == null)
                    {
                        Process m_process = null;

                        // The stored app-to-process mapping is tried first; a process that has
                        // exited, or an ID that no longer exists (GetProcessById throws
                        // ArgumentException), removes the mapping entry.
                        if (ScreenManager.ScreenManager.AppToProcIDMapping != null && myapp.ID.HasValue && ScreenManager.ScreenManager.AppToProcIDMapping.ContainsKey(myapp.ID.Value))
                        {
                            try
                            {
                                Process mProc = Process.GetProcessById(ScreenManager.ScreenManager.AppToProcIDMapping[myapp.ID.Value]);
                                if (!mProc.HasExited)
                                {
                                    m_process = mProc;
                                }
                                else
                                {
                                    throw new ArgumentException();
                                }
                            }
                            catch (ArgumentException)
                            {
                                ScreenManager.ScreenManager.AppToProcIDMapping.Remove(myapp.ID.Value);
                            }
                        }

                        if (m_process == null)
                        { // Process in Mapping has exited, or Mapping does not contains info about Process
                            // Otherwise a process with the executable's name is searched,
                            // preferring one whose window title contains any of the entry's
                            // parameters, and falling back to the first one found.
                            Process[] ms_process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(myapp.FullPath));
                            m_process = ms_process.FirstOrDefault(proc => !string.IsNullOrEmpty(proc.MainWindowTitle) && myapp.Parameters.Any(param => proc.MainWindowTitle.Contains(param)));

                            if (m_process == null)
                            {
                                m_process = ms_process.FirstOrDefault();
                            }
                        }

                        if (m_process != null)
                        {
                            myapp.proc = m_process; // Since it is report generated app we must explicitly update local process refference with actual running one
                            myapp.PID = m_process.Id;
                            myapp.PName = m_process.ProcessName;
                            myapp.Title = m_process.MainWindowTitle;
                        }
                        else
                        {
                            // Entries with no running process are left out of Applications.
                            continue;
                        }
                    }

                    // Only Scheduler and Playlist modes add entries to Applications.
                    if (this.ContentMode == ScreenContentMode.Scheduler)
                    {
                        Applications.Add(myapp);
                    }
                    else if (this.ContentMode == ScreenContentMode.Playlist)
                    {
                        var sum = totalTimeDuration ?? new TimeSpan();
                        timeDuration.Add(myapp.TimeDuration);

                        Applications.Add(myapp);

                        totalTimeDuration = sum.Add(myapp.TimeDuration);
                    }
                }

                // Entries sharing one PID are given separate window handles: for each PID used by
                // more than one entry, the process's open windows are collected once.
                var groupedPIDStack = new Dictionary<int, Stack<IntPtr>>();

                try
                {
                    groupedPIDStack = tempApplications
                    .Where(ai => ai.PID != null && ai.PID > 0)
                    .GroupBy(ai => ai.PID)
                    .Where(g => g.Skip(1).Any())
                    .ToDictionary(g => g.First().PID.Value, g => GetOpenWindowsStack(g.First().PID.Value));
                }
                catch (Exception e)
                {
                    // A failure while grouping leaves the dictionary empty, so no handles are
                    // handed out.
                    var m = e.Message;
                }

                // Each entry with a shared PID pops the next unused handle; once a stack is empty,
                // the remaining entries keep their Hwnd.
                if (groupedPIDStack.Any())
                {
                    foreach (var app in Applications)
                    {
                        if (app.PID.HasValue && groupedPIDStack.ContainsKey(app.PID.Value) && groupedPIDStack[app.PID.Value].Any())
                        {
                            app.Hwnd = groupedPIDStack[app.PID.Value].Pop();
                        }
                    }
                }
            }
        }

        public bool Start(List<ApplicationInfo> apps, StartContentOption startOption, ScreenContentMode mode, bool startOpt = false)
        {
            log.Info("Start triggered on " + screen.Name + ".");

            // Refuses while content is running or an older worker is still alive, so two workers
            // never serve one screen.
            if (IsContentRunning ||
                (threadRef != null && threadRef.IsAlive) ||
                screen == null)
            {
                log.Error($"Start truncated on {screen.Name}. IsContentRunning = {IsContentRunning}");
                return false;
            }

            IsAutomatic = screen.AutomaticMode;

            // The setter stops running content on a mode change, but content is not running here,
            // so it only stores the mode.
            ContentMode = mode;

            // kill_app_on_start is set by Stop; the app left over from the previous run is ended
            // before the new run starts.
            if ((app != null) && kill_app_on_start) // if somebody killed currently showed application we need to kill it here, otherwise ignore it on...
            {
                try
                {
                    if (app.FullPath.ToLower().Contains("chrome"))
                    {
                        app.proc?.CloseMainWindow();
                    }
                    else
                        TerminateProcess(app.proc.Handle, 0);

                    // small fix for mcl
                    if (app.IsChromeLauncher())
                    {
                        // A launcher app gets an extra pause after being ended.
                        Thread.Sleep(1100);
                    }
                }
                catch
                { }

                app = null; // to reset app info
            }

            // With a null or empty list the previous Applications are kept as they are.
            if (apps != null && apps.Any())
            {
                this.update_scheduler_apps(apps);

                // Non-automatic content needs at least one running process to attach to; with
                // none, the start is refused and reported.
                if (!IsAutomatic && Applications.Count == 0)
                {
                    TrayIconService.Instance.ShowNotification(
                        TrayIconNotificationConstants.Error,
                        TrayIconNotificationConstants.NotAutomaticSchedulerMustHaveAtLeastOneRunningApp,
                        3,
                        ToolTipIcon.Error);

                    ServerInteractionProvider.ReportErrorAsync(
                        ReportErrorMessages.NotAutomaticSchedulerMustHaveAtLeastOneRunningApp,
                        screen);

                    return false;
                }
            }

            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;

            // Any other option leaves threadRef unchanged.
            switch (startOption)
            {
                case StartContentOption.Playlist:
                    threadRef = new Thread(() => StartPlayingPlaylist());
                    break;
                case StartContentOption.SingleApp:
                    threadRef = new Thread(() => StartPlayingSingleApplication(startOpt));
                    break;
            }

            // Set before the worker starts, so its first loop check already passes.
            this.IsContentRunning = true;
            var worker = threadRef;
            worker.Start();
            // Playlist starts block until the worker thread has chosen its first app, or has ended without one.
            if (mode == ScreenContentMode.Playlist)
            {
                while ((firstapp == null) && (app == null) && worker.IsAlive) Thread.Sleep(1);
            }
            log.Info("Start ended on " + screen.Name + ".");
            return true;
        }

        /// <summary>
        /// The order matters: the schedule is marked completed, the running flag cleared and the
        /// token cancelled before the worker is joined, so the worker can leave its loops on its
        /// own before the app is ended.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (currentSchedule != null)
                {
                    currentSchedule.ScheduleStatus = ScheduleState.Completed;
                }

                _isThreadInStopMethod = true;

                log.Info("Stop triggered on " + screen.Name + ".");

                // IsPending stays true until ResetValuesAfterStop runs in the finally block.
                screen.IsPending = true;

                // The shared browser flag is cleared in case a worker was stopped while holding
                // it.
                ScreenManager.ScreenManager.LockChromeOperations = false;

                this.IsContentRunning = false;
                // Cancel first, then wait up to 3 s for the thread to end before aborting it. The
                // worker stopping itself after an error is neither waited for nor aborted, so the
                // app is still ended below.
                cancellationTokenSource.Cancel();

                // The wait is skipped when Stop runs on the worker itself; otherwise a worker
                // still running after 3 s is aborted. With no worker, Abort is skipped by the null
                // check.
                var shouldJoin = threadRef != null && (threadRef == Thread.CurrentThread || threadRef.Join(3000));

                if (!shouldJoin)
                {
                    threadRef?.Abort();
                }

                threadRef = null;

                // The shown app wins; firstapp covers a stop before the first switch completed.
                ApplicationInfo firstApp = app ?? firstapp;

                if (firstApp != null)
                {
                    try
                    {

                        this.TerminateApp(ref firstApp, false, true);
                    }
                    catch (Exception e)
                    {
                        log.Error("Killing ap on scheduler close: " + e.Message);
                    }
                }

                // Start will end this app next time when there was one and the mode is Scheduler
                // or every entry has its ID. In Application mode Applications is empty, so All
                // returns true and the flag is set.
                kill_app_on_start = (firstApp != null) && (this.ContentMode == ScreenContentMode.Scheduler || Applications.All(k => k.ID == firstApp.ID));

                if (firstApp != null && !firstApp.IsChromeLauncher() && !firstApp.IsEdge())
                {
                    // Only PID and window handle are copied into a new entry, so the clearing
                    // below does not affect the kill on the other thread.
                    var applicationToBeStoppedInfo = new ApplicationInfo()
                    {
                        PID = firstApp.PID,
                        Hwnd = firstApp.Hwnd
                    };
                    // Runs on its own thread, so Stop does not wait for the process to die.
                    var killAppOps = new Thread(() => ScreenManager.ScreenManager.killProcess(applicationToBeStoppedInfo));
                    killAppOps.Start();
                }

                // Clears the run state so CurrentApp, Playlist and the schedule lookups report
                // nothing until the next start.
                firstapp = null;
                app = null;
                currentSchedule = null;
                currentPlaylist = null;
                currentPdfPlaylist = null;

                GC.Collect();

                log.Info("Scheduler at screen " + (screen != null && screen.ScreenID != null ? screen.ScreenID : "NO SCREEN") + string.Format(" ended - Memory cleaned [{0}]", DateTime.Now));
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            finally
            {
                // Runs even when an earlier step threw, so the running flag, the pending flag and
                // the mode are always reset.
                ResetValuesAfterStop();
            }
        }

        /// <summary>
        /// ContentMode is set through its setter; IsContentRunning is cleared first, so the setter
        /// does not call Stop again.
        /// </summary>
        private void ResetValuesAfterStop()
        {
            IsContentRunning = false;
            lastAppStartedSnapshot = null;
            currentAppId = null;
            screen.IsPending = false;
            ContentMode = ScreenContentMode.NoContent;

            log.Info("Stop ended on " + screen.Name + ".");
            _isThreadInStopMethod = false;
        }

        /// <summary>
        /// Copies the editable settings onto the entry with the same ID; an unknown ID changes
        /// nothing. The title is stored as SchedulerTitle. A new TimeDuration already affects the
        /// running slot, because GetNextApp reads it on every poll.
        /// </summary>
        public void UpdateAppSettings(ApplicationInfo updatedApp)
        {
            var myapp = Applications.FirstOrDefault(ap => ap.ID == updatedApp.ID);

            if (myapp != null)
            {
                myapp.TimeDuration = updatedApp.TimeDuration;
                myapp.HideIconInTaskbar = updatedApp.HideIconInTaskbar;
                myapp.Parameters = updatedApp.Parameters;
                myapp.FullPath = updatedApp.FullPath;
                myapp.SchedulerTitle = updatedApp.Title;
                myapp.WindowStateMaximized = updatedApp.WindowStateMaximized;
                myapp.SkipIfNoInternet = updatedApp.SkipIfNoInternet;
                myapp.IncognitoMode = updatedApp.IncognitoMode;
                myapp.IsMuted = updatedApp.IsMuted;
                myapp.IsContentStretched = updatedApp.IsContentStretched;
                myapp.RssConfigs = updatedApp.RssConfigs;
                myapp.BordersSettings = updatedApp.BordersSettings;
            }
        }

        #region Schedules

        /// <summary>
        /// The schedule that currently owns the screen content, or null.
        /// </summary>
        public Schedule _Schedule => currentSchedule;

        /// <summary>
        /// Rebuilds both trigger collections from the stored schedules of this screen; schedules
        /// that have no next occurrence are removed from storage by SetNextScheduleTriggers.
        /// </summary>
        public void SynchSchedulesWithLocalData()
        {
            log.Info("SynchSchedulesWithLocalData triggered for screen " + screen.Name);

            // Without a screen ID it returns before the collections are replaced, so the previous
            // triggers stay.
            if (screen.ScreenID == null) return;

            // Both collections are replaced, not appended, so triggers of removed or changed
            // schedules disappear.
            List<Schedule> schedules = _unitOfWork.SchedulesRepository.GetByScreen(screen.ScreenID);

            ScheduleTriggers = new List<ScheduleTrigger>();
            ScheduleTriggersQueue = new Queue<ScheduleTrigger>();

            foreach (Schedule item in schedules)
            {
                SetNextScheduleTriggers(item);
            }

            ScheduleTriggers = ScheduleTriggers.Distinct().ToList();

            // Sorting triggers

            ScheduleTriggers
                .OrderBy(x => x.TriggerTime.Day)
                .OrderBy(x => x.TriggerTime.Hour)
                .OrderBy(x => x.TriggerTime.Minute)
                .OrderBy(x => x.TriggerTime.Second);

            // Queued triggers are ordered by time, so the timer only ever needs to look at the
            // head.
            ScheduleTriggersQueue = new Queue<ScheduleTrigger>(ScheduleTriggersQueue.OrderBy(x => x.TriggerTime));

            log.Info("Some info about triggers in queue:");
            foreach(var item in ScheduleTriggersQueue)
            {
                log.Info($"TokenEvent - {item.TokenEvent}, TriggerTime - {item.TriggerTime}, MonitorHandler - {item.Schedule.MonitorHandler}");
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so triggers run outside the worker
        /// thread that plays content.
        /// </summary>
        private void CalendarTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // If there are no trigger in queue
            if (ScheduleTriggersQueue.Count == 0) { return; }

            // The timer is paused while a trigger runs, because starting or stopping content can
            // take longer than the 1 s interval. It starts again even when the trigger fails.
            CalendarTimer.Stop();

            try
            {
                // Triggers queued since the last tick (a stopped schedule's next occurrence) join the
                // queue at its end, so it is sorted by trigger time again before its head is taken.
                ScheduleTriggersQueue = new Queue<ScheduleTrigger>(ScheduleTriggersQueue.OrderBy(x => x.TriggerTime));

                // Take the first trigger in queue
                var trigger = RemoveNotNeededTriggers(ScheduleTriggersQueue.Peek());

                // A head not yet due stays queued for a later tick.
                if (trigger != null && trigger.TriggerTime <= DateTime.Now)
                {
                    log.Info($"Trigger is ready. From overall {ScheduleTriggersQueue.Count} triggers");
                    log.Info($"Trigger to be launched: TokenEvent - {trigger.TokenEvent}, TriggerTime - {trigger.TriggerTime}, MonitorHandler - {trigger.Schedule.MonitorHandler}");

                    if (ScheduleTriggersQueue != null && ScheduleTriggersQueue.Any())
                    {
                        // The returned trigger is always the current head, so this removes exactly
                        // it.
                        ScheduleTriggersQueue.Dequeue();
                    }
                
                    if (trigger.TokenEvent == TokenEvent.Start)
                    {
                        OnStartScheduledPlaylist(trigger);
                    }
                    else if (trigger.TokenEvent == TokenEvent.Stop)
                    {
                        OnStopScheduledPlaylist(trigger);
                    }
                }
            }
            finally
            {
                CalendarTimer.Start();
            }
        }

        /// <summary>
        /// The queue is sorted, so lastPastTrigger is the latest trigger already due. Every earlier
        /// head is passed to OnStopScheduledPlaylist and dequeued, whatever its event. Example at
        /// 11:00:30 with [Start 9:00, Stop 10:00, Start 11:00]: the first two are handled as stops
        /// and Start 11:00 stays as the head.
        /// </summary>
        private ScheduleTrigger RemoveNotNeededTriggers(ScheduleTrigger trigger)
        {
            DateTime targetTime = DateTime.Now;
            var lastPastTrigger = ScheduleTriggersQueue.Where(x => x.TriggerTime <= targetTime).LastOrDefault();

            if (lastPastTrigger != null)
            {
                // The loop always ends at lastPastTrigger, because it is itself in the queue, so
                // trigger is not null afterwards.
                while (trigger.TriggerTime < lastPastTrigger.TriggerTime)
                {
                    OnStopScheduledPlaylist(trigger);
                    ScheduleTriggersQueue.Dequeue();
                    if (ScheduleTriggersQueue != null && ScheduleTriggersQueue.Any())
                    {
                        trigger = ScheduleTriggersQueue.Peek();
                    }
                    else
                    {
                        trigger = null;
                    }
                }
            }

            // At most one further head is dropped per tick: a due start while a schedule is
            // already in progress, or a due stop when the current schedule is already completed.
            bool isTriggerTimeToStart = (trigger.TokenEvent == TokenEvent.Start && trigger.TriggerTime <= DateTime.Now);
            bool isTriggerTimeToStop = (trigger.TokenEvent == TokenEvent.Stop && trigger.TriggerTime <= DateTime.Now);
            if (isTriggerTimeToStart && currentSchedule?.ScheduleStatus == ScheduleState.InProccess)
            {
                log.Info($"cleaned up {trigger.TokenEvent} trigger");
                ScheduleTriggersQueue.Dequeue();
                if (ScheduleTriggersQueue != null && ScheduleTriggersQueue.Any())
                {
                    trigger = ScheduleTriggersQueue.Peek();
                }
                else
                {
                    trigger = null;
                }
            }
            else if (isTriggerTimeToStop && currentSchedule?.ScheduleStatus == ScheduleState.Completed)
            {
                log.Info($"cleaned up {trigger.TokenEvent} trigger");
                ScheduleTriggersQueue.Dequeue();
                if (ScheduleTriggersQueue != null && ScheduleTriggersQueue.Any())
                {
                    trigger = ScheduleTriggersQueue.Peek();
                }
                else
                {
                    trigger = null;
                }
            }

            return trigger;
        }

        /// <summary>
        /// Starting content stops whatever is playing; the new schedule is marked in progress even
        /// when its playlist yields no apps.
        /// </summary>
        private void OnStartScheduledPlaylist(ScheduleTrigger trigger)
        {
            // Only a schedule-driven run (content still playing its schedule's playlist) is saved
            // for resuming. A manually started playlist is replaced.
            if (this.ContentMode != ScreenContentMode.NoContent && currentPlaylist == currentSchedule?.Playlist)
            {
                if (currentSchedule != null)
                {
                    InterruptedSchedulesStack.Push(currentSchedule);
                }
            }

            StartContent(trigger.Schedule.Playlist);
            currentSchedule = trigger.Schedule;

            currentSchedule.ScheduleStatus = ScheduleState.InProccess;
        }

        /// <summary>
        /// The next occurrence of the schedule is queued first, so a stop always reschedules its
        /// schedule even when nothing is playing.
        /// </summary>
        private void OnStopScheduledPlaylist(ScheduleTrigger trigger)
        {
            SetNextScheduleTriggers(trigger.Schedule);

            if (currentSchedule == null)
            {
                log.Info("The schedule was stopped manually");
                return;
            }

            currentSchedule.ScheduleStatus = ScheduleState.Completed;

            // Content is stopped only when this schedule is the one currently playing.
            if (IsContentRunning && currentSchedule.Id == trigger.Schedule.Id)
            {
                StopContent();
            }

            var rerun = true;

            // Interrupted schedules are popped newest first. One whose stop time has already
            // passed is dropped (its next triggers are queued) and the next one is tried; the
            // first one still inside its window has its playlist started again in Scheduler mode.
            do
            {
                var latest = InterruptedSchedulesStack.Count == 0 ? null : InterruptedSchedulesStack.Pop();

                if (latest != null)
                {
                    var stopTrigger = ScheduleTriggers.FirstOrDefault(x => x.TokenEvent == TokenEvent.Stop && x.Schedule.Id == latest.Id);
                    if (stopTrigger != null && stopTrigger.TriggerTime < DateTime.Now)
                    {
                        // Removal compares references, so only that trigger object goes.
                        ScheduleTriggers.RemoveAll(x => x == stopTrigger);
                        SetNextScheduleTriggers(stopTrigger.Schedule);
                    }
                    else
                    {
                        List<ApplicationInfo> apps = latest.Playlist.PlaylistItems.Select(a => NativizeApp.Nativize(a, this.screen)).Where(x => x != null).OrderBy(x => x.PositionInPlaylist).ToList();
                        if (apps.Count == 0)
                        {
                            // A resumed playlist with no usable items ends the method here,
                            // skipping the assignment at the end.
                            return;
                        }

                        Start(apps, StartContentOption.Playlist, ScreenContentMode.Scheduler);
                        currentPlaylist = latest.Playlist;
                        currentSchedule = latest;
                        currentSchedule.ScheduleStatus = ScheduleState.InProccess;
                        rerun = false;
                    }
                }
                else
                {
                    rerun = false;
                }
            }
            while (rerun);

            // Whatever happened above, currentSchedule ends as the Schedule of the earliest queued
            // trigger.
            trigger = new ScheduleTrigger();

            if (ScheduleTriggersQueue != null && ScheduleTriggersQueue.Any())
            {
                trigger = ScheduleTriggersQueue.Peek();
            }

            currentSchedule = trigger?.Schedule;
        }

        /// <summary>
        /// The factory picks the scheduler for the schedule's kind. A null result means the
        /// schedule has no further occurrences and it is removed from storage; otherwise each
        /// non-null trigger of the pair is added to the list and to the end of the queue, which is
        /// sorted again on the next tick.
        /// </summary>
        private void SetNextScheduleTriggers(Schedule item)
        {
            IScheduler sheduler = ScheduleFactory.ScheduleFactory.Create(item);
            var nextTriggers = sheduler.CreateNextTriggers(item);

            if (nextTriggers == null)
            {
                _unitOfWork.SchedulesRepository.Remove(item);
            }
            else
            {
                if (nextTriggers.Item1 != null)
                {
                    ScheduleTriggers.Add(nextTriggers.Item1);
                    ScheduleTriggersQueue.Enqueue(nextTriggers.Item1);
                }

                if (nextTriggers.Item2 != null)
                {
                    ScheduleTriggers.Add(nextTriggers.Item2);
                    ScheduleTriggersQueue.Enqueue(nextTriggers.Item2);
                }
            }
        }

        #endregion

        #region ContentLaunchServices

        private ScreenContentMode _contentMode = ScreenContentMode.NoContent;

        /// <summary>
        /// Changing the mode while content runs stops it first; Stop sets NoContent through this
        /// setter before the new value is stored.
        /// </summary>
        public ScreenContentMode ContentMode
        {
            get
            {
                return _contentMode;
            }
            set
            {
                if (value != _contentMode)
                {
                    if (IsContentRunning)
                    {
                        log.Info("SchedulerType changed - Stopping scheduler.");
                        Stop();
                    }
                    _contentMode = value;
                }
            }
        }

        /// <summary>
        /// Each change is saved first and then the triggers are rebuilt from storage, so the queue
        /// matches the stored schedules.
        /// </summary>
        public void CreateSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Update(schedule);
            SynchSchedulesWithLocalData();
        }

        public void UpdateSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Update(schedule);
            SynchSchedulesWithLocalData();
        }

        /// <summary>
        /// Forgetting the current schedule does not stop the content it started.
        /// </summary>
        public void TurnOffSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Remove(schedule);
            SynchSchedulesWithLocalData();

            if (currentSchedule?.Id == schedule.Id)
            {
                currentSchedule = null;
            }
        }

        public void TurnOnSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Update(schedule);
            SynchSchedulesWithLocalData();
        }

        /// <summary>
        /// Taken by the playlist worker while the launcher file is rewritten for a same-app switch.
        /// </summary>
        private object _againstChromeStucking = new object();

        public void StartContent(Playlist playlist, bool startOption = false)
        {
            // Waits for a stop in progress to finish, so the mode check below sees its result.
            while (_isThreadInStopMethod)
            {
                Thread.Sleep(DesktopConstants.StartContentFreezingTime);
            }

            // Any active mode is stopped with force, which includes content whose worker has
            // already ended.
            if (ContentMode != ScreenContentMode.NoContent)
            {
                StopContent(true);
            }

            if (this.ContentMode != ScreenContentMode.NoContent)
            {
                throw new ContentRuntimeInterruptionExceptiion(ExceptionMessagesDesktopConstants.CanNotStartRequestWhileOtherPlaylistRunning);
            }

            currentPlaylist = playlist;

            // Items that NativizeApp cannot convert are dropped and the rest are ordered by
            // PositionInPlaylist; with nothing left the method returns, keeping the playlist
            // reference set above.
            List<ApplicationInfo> apps = playlist.PlaylistItems.Select(a => NativizeApp.Nativize(a, screen)).Where(x => x != null).OrderBy(x => x.PositionInPlaylist).ToList();
            if (apps.Count == 0)
            {
                return;
            }

            // A single app is shown in single-app mode, more rotate as a playlist: 3 items of
            // which one converts to null leave 2, which run as a playlist.
            var startContentOption = apps.Count == 1 ? StartContentOption.SingleApp : StartContentOption.Playlist;
            var screenContentMode = apps.Count == 1 ? ScreenContentMode.Application : ScreenContentMode.Playlist;

            this.Start(apps, startContentOption, screenContentMode, startOption);
        }

        public void RefreshContent(Playlist target)
        {
            // Only a single-app playlist can be refreshed; any other mode shows a warning and
            // returns.
            if (ContentMode != ScreenContentMode.Application)
            {
                TrayIconService.Instance.ShowNotification(
                    TrayIconNotificationConstants.Warning,
                    TrayIconNotificationConstants.RefreshOnclyCanOnPlaylistWithSingleApp,
                    3,
                    ToolTipIcon.Warning);
                return;
            }

            var currPlaylist = currentPlaylist;

            this.StopContent();
            // Stop clears currentPlaylist, so the saved reference is put back before starting
            // again.
            currentPlaylist = currPlaylist;

            this.StartContent(target);
        }

        private Playlist currentPlaylist;
        private int? currentPdfPlaylist;

        /// <summary>
        /// Function for handling stop procedure on schudeler and single app
        /// </summary>
        /// <param name="forceStop">In case of schedule the scheduler might be stopped
        /// so to make sure that the playlist item will be stopped we need to set true</param>
        public void StopContent(bool forceStop = false)
        {
            // Stops running content, and with forceStop also Playlist or Application content whose
            // running flag is already clear; Scheduler mode is only stopped while it runs.
            if (IsContentRunning || (forceStop && (ContentMode == ScreenContentMode.Playlist || ContentMode == ScreenContentMode.Application)))
            {
                Stop();
            }
        }

        #endregion
        //in case when the scheduler is running and a user presses move next button : screen.ContentManager.MoveNext();
        public void MoveNext()
        {
            // Only works while a slot is running, and does nothing when the current ID is no
            // longer in the list.
            if (currentAppId != null)
            {
                var currentApp = Applications.FirstOrDefault(x => x.ID == currentAppId);
                int indexOfCurrentApp = Applications.IndexOf(currentApp);
                if (indexOfCurrentApp < 0)
                    return;
                indexOfCurrentApp = (indexOfCurrentApp == Applications.Count - 1) ? 0 : indexOfCurrentApp + 1;

                setAppByIndex(indexOfCurrentApp);
            }
        }
        //in case when the scheduler is running and a user presses move previous button : screen.ContentManager.MovePrevious();
        public void MovePrevious()
        {
            // Moves to the previous entry by the same route as MoveNext: with entries 0 to 3 and 0
            // shown, index 3 is requested.
            if (currentAppId != null)
            {
                var currentApp = this.Applications.FirstOrDefault(x => x.ID == currentAppId);
                int indexOfCurrentApp = Applications.IndexOf(currentApp);
                if (indexOfCurrentApp < 0)
                    return;
                indexOfCurrentApp = (indexOfCurrentApp == 0) ? Applications.Count - 1 : indexOfCurrentApp - 1;

                setAppByIndex(indexOfCurrentApp);
            }
        }

        /// <summary>
        /// Marks the entry before the requested one as current with a slot that has just expired,
        /// so the worker's next GetNextApp call advances to the requested index. Example: with 4
        /// entries and index 2 requested, entry 1 is marked and GetNextApp then picks 2; index 0
        /// marks the last entry, which wraps to 0.
        /// </summary>
        private void setAppByIndex(int index)
        {
            int indx = (index == 0) ? Applications.Count - 1 : index - 1;
            ApplicationInfo nextApp = Applications[indx];
            currentAppId = nextApp.ID;
            lastAppStartedSnapshot = DateTime.Now - nextApp.TimeDuration;
        }

        /// <summary>
        /// The new entry is appended and reached in rotation order.
        /// </summary>
        public void AddApp(ApplicationInfo myapp)
        {
            Applications.Add(myapp);
        }

        public void RemoveApp(int appID)
        {

            // The entry on screen is not removed at once; its ID is kept until GetNextApp rotates
            // away from it, and a warning is shown and reported.
            if (currentAppId == appID)
            {
                this.procrastinatedDeleting.Add(appID);
                TrayIconService.Instance.ShowNotification(
                    TrayIconNotificationConstants.Warning,
                    TrayIconNotificationConstants.AttemptDeleteAppOnScreen,
                    3,
                    ToolTipIcon.Warning);

                ServerInteractionProvider.ReportErrorAsync(
                    ReportErrorMessages.AttemptDeleteAppOnScreen,
                    screen);
            }
            else
            {
                Applications.RemoveAll(x => x.ID == appID);
            }

            // Content stops once the list is empty; a postponed removal keeps the entry in the
            // list, so removing the only shown entry does not stop content here.
            if (Applications.Count == 0)
            {
                log.Info("Last scheduler app removed. Stopping scheduler.");
                Stop();
            }
        }

        public void RemoveProc(int pID)
        {
            // Maps a process ID to its entry; no match, or an entry without an ID, changes
            // nothing.
            ApplicationInfo app = Applications.FirstOrDefault(a => a.proc != null && a.proc.Id == pID);
            if (app == null || !app.ID.HasValue) return;

            RemoveApp(app.ID.Value);
        }



        public void UpdateRssConfigs()
        {
            // Files of the assigned playlist's items are synced first.
            var syncFilesList = screen.AssignedPlaylist?.PlaylistItems?.ToList();

            SynchService.SynchFiles(syncFilesList);

            if (screen.ContentManager.CurrentApp == null)
                return;

            // The current app's RSS settings are copied from the matching item of the assigned
            // playlist, or cleared when none matches, and the per-screen launcher file is
            // rewritten with them.
            var playlistItem = screen.AssignedPlaylist?.PlaylistItems?.FirstOrDefault(pi => pi.Id == screen.ContentManager.CurrentApp?.ID);

            screen.ContentManager.CurrentApp.RssConfigs = playlistItem?.RssConfigs;

            screen.ContentManager.WriteUrlForNextSelraRenApplication(screen.ContentManager.CurrentApp);
        }
    }
}
