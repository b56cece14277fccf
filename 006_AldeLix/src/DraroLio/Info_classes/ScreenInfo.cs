/*
 * Describes one display as the client sees it: its Windows device name, bounds, working area,
 * scaling and a unique id found through IdentifyScreens. It also holds per-screen settings
 * (background image, container layout, start options) that are written to JSON, while runtime
 * objects are marked JsonIgnore. It owns the screen's ContentManager and SnapshotManager, created
 * by InitContentManager and InitSnapshotManager; the scheduler methods forward to the content
 * manager and need it to exist. A splash showing the screen's name and index runs on its own
 * thread, opened by ShowSplashNameId and closed by KillSplashNameId. Index helpers map a stored
 * device name or unique id to a position in Screen.AllScreens.
 */
using DisplayDevInformation;
using log4net;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using AldeLix.Forms;
using AldeLix.Helpers.MonitorInfo;
using AldeLix.DraroLio.Content_manager;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AldeLix.DraroLio.Info_classes
{
    public class ScreenInfo
    {
        [JsonIgnore]
        public Playlist CurrentPlaylist
        {
            // Null while no content manager exists.
            get { return ContentManager?.Playlist; }
            set
            {
                // The setter only reconfigures the playlist already loaded. With current Id 7,
                // assigning a playlist with Id 7 calls SetAndConfigurePlaylist. Assigning Id 8, or
                // assigning while there is no manager or no playlist, throws ArgumentException. A
                // null value throws before this check is reached.
                if (ContentManager?.Playlist?.Id == value.Id)
                {
                    ContentManager.SetAndConfigurePlaylist(value);
                }
                else
                {
                    throw new ArgumentException(ExceptionMessagesDesktopConstants.PlaylistAccessViolation);
                }
            }
        }

        public BackgroundImageForm BckgImageFrm;

        [JsonIgnore]
        public SnapshotManager SnapshotManager;

        [JsonIgnore]
        public ContentManager ContentManager;

        /// <summary>
        /// Created with every instance, including those built by Clone and by the parameterless
        /// constructor, though only the id constructor uses it.
        /// </summary>
        [JsonIgnore]
        private readonly UnitOfWork unitOfWork = new UnitOfWork();

        /// <summary>
        /// A 1-based screen number. It is WindowsScreenOneIndex when there is no monitor
        /// information, 1 for a primary screen at index 0, and otherwise WindowsName's position in
        /// Screen.AllScreens plus one.
        /// </summary>
        public int IndexByUID
        {
            get
            {
                int index;

                if(ScreenManager.ScreenManager.MonitorsInfo.Any() == false)
                {
                    index = WindowsScreenOneIndex;
                }
                else if (this.WindowsScreenIndex == 0 && this.IsPrimaryScreen)
                {
                    index = 1;
                }
                else
                {
                    try
                    {
                        var screens = Screen.AllScreens.ToList();

                        var screen = screens.FirstOrDefault(s => s.DeviceName == this.WindowsName);

                        // A name missing from Screen.AllScreens is thrown here and caught below,
                        // so it ends in the same fallback as any other failure.
                        if (screen == null)
                        {
                            throw new Exception(string.Format(ExceptionMessagesDesktopConstants.MonitorNameIsNotPresentInMonitorsInfo, this.WindowsName));
                        }

                        // Example: if WindowsName is the second entry of Screen.AllScreens,
                        // IndexOf gives 1 and the result is 2.
                        index = Screen.AllScreens.ToList().IndexOf(screen) + 1;
                    }
                    catch (Exception ex)
                    {
                        // The log lists every device name in MonitorsInfo, with (null) for missing
                        // ones.
                        var monitors = string.Join(",", ScreenManager.ScreenManager.MonitorsInfo.Select(m => m.Device_Name ?? "(null)"));
                        log.Warn($"Exception at IndexByUID. Exception message: {ex.Message}. MonitorsInfo listing: {monitors}. Returning this.WindowsScreenOneIndex.");
                        index = this.WindowsScreenOneIndex;
                    }
                }

                return index;
            }
        }

        public bool ShowImageInSnapshot { get; set; } = true;

        [JsonIgnore]
        public int ImageResolutionWidth { get; set; } = 220;

        [JsonIgnore]
        public int ImageResolutionHeight { get; set; } = 140;

        public string ScreenID { get; set; }

        public string Name { get; set; }

        public int Resolution { get; set; }

        /// <summary>
        /// Zero-based position in Screen.AllScreens; -1 after a failed device name lookup.
        /// </summary>
        public int WindowsScreenIndex { get; set; }

        public string DuplicatedScreenDeviceId { get; set; }

        public bool IsPrimaryScreen { get; set; }

        public int RefreshRateInMiliSeconds { get; set; }

        /// <summary>
        /// String form of IsPrimaryScreen. Exactly "True" or "False" is taken directly, and any
        /// other text goes to Convert.ToBoolean. So "true" is accepted, "yes" throws
        /// FormatException, and null throws before any conversion.
        /// </summary>
        public string IsPrimaryScreenSerialize
        {
            get { return IsPrimaryScreen ? "True" : "False"; }
            set
            {
                if (value.Equals("True")) IsPrimaryScreen = true;
                else if (value.Equals("False")) IsPrimaryScreen = false;
                else IsPrimaryScreen = Convert.ToBoolean(value);
            }
        }

        public string WindowsName { get; set; }

        public Rectangle ScreenBounds { get; set; }

        public Rectangle ScreenWorkingArea { get; set; }

        public Rectangle ScaledBounds { get; set; }

        public string ScreenUniqueID { get; set; }

        public string ScreenClientIp { get; set; }

        public string BackgroundImage { get; set; }

        public bool DisplayBackgroundImage { get; set; }

        /// <summary>
        /// The constructors set this to WindowsScreenIndex + 1, and it is not updated when the
        /// index later changes.
        /// </summary>
        public int WindowsScreenOneIndex { get; set; }

        public double TimePeriod { get; set; }

        public bool AutomaticMode { get; set; }

        public float ScalingFactor { get; set; }

        public Playlist AssignedPlaylist { get; set; }

        public StartOptions StartOptions { get; set; }

        private Point containerLocation;

        public Point ContainerLocation
        {
            get { return containerLocation; }

            set
            {
                containerLocation.X = value.X;
                containerLocation.Y = value.Y;
            }
        }

        public int PercentSizeContainerLayout { get; set; }

        public SplashNameId Splash { get; set; }

        public bool SplashIsOpen { get; set; }

        public bool SimplifiedSplashIsOpen { get; set; }

        public Thread SplashThread { get; set; }

        public bool IsPending { get; set; }

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Top-left corner of this screen's bounds, read from Screen.AllScreens at
        /// WindowsScreenIndex. The index must be in range, so a -1 throws.
        /// </summary>
        private Point SplashNameIDLocation()
        {
            int x = Screen.AllScreens[WindowsScreenIndex].Bounds.Location.X;
            int y = Screen.AllScreens[WindowsScreenIndex].Bounds.Location.Y;
            return new Point(x, y);
        }

        /// <summary>
        /// Leaves everything at defaults apart from the initializers; Clone builds on it.
        /// </summary>
        public ScreenInfo() { }

        /// <summary>
        /// The id only serves the unique id lookup. ScreenID stays null, and only the unique id and
        /// WindowsScreenIndex are set.
        /// </summary>
        public ScreenInfo(string id)
        {
            this.ScreenUniqueID = unitOfWork.ScreensRepository.GetScreenUniqueIDByID(id);
            SetAllScreensIndexByScreenUniqueId();
        }

        public ScreenInfo(Screen scr, int windowsScreenIndex)
        {
            ScreenID = null;
            Name = null;
            Resolution = scr.BitsPerPixel;
            IsPrimaryScreen = scr.Primary;

            // Cuts the device name at the first space or NUL character, so any padding after the
            // name is dropped.
            int factor = 0;
            while (factor < scr.DeviceName.Length && scr.DeviceName[factor] != ' ' && scr.DeviceName[factor] != 0) factor++;
            string systemName = scr.DeviceName.Substring(0, factor);
            log.InfoFormat("System name of screen: {0}", systemName);

            WindowsName = systemName;
            ScreenBounds = scr.Bounds;
            ScreenWorkingArea = scr.WorkingArea;
            ScreenUniqueID = IdentifyScreens.GetUniqueIdByScreenName(systemName);
            WindowsScreenIndex = windowsScreenIndex;
            BackgroundImage = null;
            BckgImageFrm = null;
            PercentSizeContainerLayout = -999999;
            ContainerLocation = new Point(-999999, -999999);
            DisplayBackgroundImage = false;
            // One-based copy of the index, used later as the fallback in IndexByUID.
            WindowsScreenOneIndex = WindowsScreenIndex + 1;
            TimePeriod = 0;
            AutomaticMode = true;
            StartOptions = StartOptions.None;
            ScalingFactor = MonitorInfoHelper.GetScalingFactor(ScreenBounds.Width, WindowsName);
            ScaledBounds = MonitorInfoHelper.GetBounds(WindowsName);
        }

        /// <summary>
        /// Same setup as the Screen-based constructor, but from raw values, and it also fills
        /// ScreenClientIp.
        /// </summary>
        public ScreenInfo(string screenName, int bitsPerPixel, bool isPrimary, Rectangle bounds, Rectangle workingArea, int windowsScreenIndex)
        {
            ScreenID = null;
            Name = null;
            Resolution = bitsPerPixel;
            IsPrimaryScreen = isPrimary;

            int factor = 0;
            while (factor < screenName.Length && screenName[factor] != ' ' && screenName[factor] != 0) factor++;
            string systemName = screenName.Substring(0, factor);
            log.InfoFormat("System name of screen: {0}", systemName);

            WindowsName = systemName;
            ScreenBounds = bounds;
            ScreenWorkingArea = workingArea;
            ScreenUniqueID = IdentifyScreens.GetUniqueIdByScreenName(systemName);
            // The client IP is looked up with the untrimmed name, while the unique id uses the
            // trimmed one.
            ScreenClientIp = IdentifyScreens.GetClientIpByScreenName(screenName);
            WindowsScreenIndex = windowsScreenIndex;
            BackgroundImage = null;
            BckgImageFrm = null;
            PercentSizeContainerLayout = -999999;
            ContainerLocation = new Point(-999999, -999999);
            DisplayBackgroundImage = false;
            WindowsScreenOneIndex = WindowsScreenIndex + 1;
            TimePeriod = 0;
            AutomaticMode = true;
            StartOptions = StartOptions.None;
            ScalingFactor = MonitorInfoHelper.GetScalingFactor(ScreenBounds.Width, WindowsName);
            ScaledBounds = MonitorInfoHelper.GetBounds(WindowsName);
        }

        /// <summary>
        /// Disposes any previous snapshot manager before creating a new one, so repeated calls
        /// release the old one.
        /// </summary>
        public void InitSnapshotManager()
        {
            if (SnapshotManager != null)
                SnapshotManager.Dispose();

            SnapshotManager = new SnapshotManager(this);
        }

        /// <summary>
        /// Replaces any previous manager without disposing it. It must run before the scheduler
        /// methods below, which use ContentManager without a null check.
        /// </summary>
        public void InitContentManager()
        {
            ContentManager = new ContentManager(this);
        }

        public bool IsSchedulerRunning()
        {
            return ContentManager.IsContentRunning;
        }

        /// <summary>
        /// Apps are added to or removed from the content only while it runs; otherwise the call
        /// does nothing. The stored list is not touched here.
        /// </summary>
        public void AddAppToCurrentRuntime(ApplicationInfo appInfo)
        {
            if (ContentManager.IsContentRunning)
                ContentManager.AddApp(appInfo);
        }

        public void RemoveAppFromCurrentRuntime(int appID)
        {
            if (ContentManager.IsContentRunning)
                ContentManager.RemoveApp(appID);
        }

        /// <summary>
        /// IsCalendar is written only when content runs; otherwise the caller's value stays as it
        /// was.
        /// </summary>
        public bool IsSchedulerRunning(ref bool IsCalendar)
        {
            if (IsSchedulerRunning())
            {
                IsCalendar = ContentManager.ContentMode == Zenlelin.Domain.Core.Enumerations.ScreenContentMode.Calendar ? true : false;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The only scheduler method that tolerates a missing content manager; it returns null
        /// then, as it does when nothing runs.
        /// </summary>
        public TimeSpan? GetSchedulerCountDown()
        {
            if (ContentManager == null || !ContentManager.IsContentRunning)
                return null;
            else
                return ContentManager.TimeLeft;
        }

        /// <summary>
        /// Checks the database through ScreenManager by ScreenID, not the running content, so
        /// stored apps count even when nothing plays.
        /// </summary>
        public bool IsSchedulerContainApps()
        {
            List<ApplicationInfo> list = ScreenManager.ScreenManager.getAppListFromDBByScreenID(ScreenID);
            return list.Count != 0;
        }

        public void UpdateAppSetting(ApplicationInfo app)
        {
            ContentManager.UpdateAppSettings(app);
        }

        /// <summary>
        /// Invoke runs the update on the splash's own thread, which owns the form. Nothing happens
        /// while no splash is marked open.
        /// </summary>
        public void UpdateNameOnSplash(string name)
        {
            if (SplashIsOpen)
                Splash?.Invoke(new MethodInvoker(() =>
                {
                    Splash.UpdateName(name);
                }));
        }

        /// <summary>
        /// The flags are set before the thread starts. They therefore read open even when
        /// WindowsScreenIndex is beyond the current screens and no form appears.
        /// </summary>
        public void ShowSplashNameId(int index, bool showScreenNameOnly)
        {
            SplashIsOpen = true;
            SimplifiedSplashIsOpen = showScreenNameOnly;

            // ShowDialog blocks this thread in the form's own message loop until the form closes.
            // That is why the other splash methods reach the form through Invoke.
            SplashThread = new Thread(() =>
            {
                if (Screen.AllScreens.Length > WindowsScreenIndex)
                {
                    // An existing, undisposed form is reused; only a missing or disposed one is
                    // rebuilt with the current name, index and bounds.
                    if (Splash == null || Splash.IsDisposed)
                    {
                        Splash = new SplashNameId(Name, index.ToString(), ScreenBounds, ScreenClientIp, showScreenNameOnly);
                    }

                    Splash.WindowState = FormWindowState.Normal;
                    Splash.TopLevel = true;
                    Splash.TopMost = true;
                    Splash.Opacity = 0.8;
                    Splash.Shown += SplashOnShow;
                    Splash.ShowDialog();
                }
            });

            SplashThread.Start();
        }

        private void SplashOnShow(object sender, EventArgs e)
        {
            // Without a window handle, the handler throws ArgumentException on the splash thread.
            if (Splash.Handle == IntPtr.Zero)
            {
                throw new ArgumentException();
            }

            try
            {
                ScreenManager.ScreenManager.SetForegroundWindow(Splash.Handle.ToInt32());
                ScreenManager.ScreenManager.SetForegroundWindow(Splash.Handle.ToInt32());
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                // Without Windows (Mono) the splash stays where its form puts it: topmost, on its screen.
                log.Warn("Splash not brought to the foreground: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when no splash thread is alive, or when the form was disposed and the
        /// thread joined. Returns false when disposing failed, with the flags still cleared, or
        /// when anything else threw, with the flags untouched.
        /// </summary>
        public bool KillSplashNameId()
        {
            bool res = true;
            try
            {
                if (SplashThread != null && SplashThread.IsAlive)
                {
                    if (killSplashNameId())
                    {
                        // Disposing the form ends its ShowDialog, so the thread finishes and Join
                        // returns.
                        SplashThread.Join();
                    }
                    else
                    {
                        res = false;
                    }
                }

                SplashIsOpen = false;
                SimplifiedSplashIsOpen = false;

                return res;
            }
            catch (Exception e)
            {
                log.Error(DesktopConstants.ErrorMessage + " Error appeared while killing splash. Details: " + e);
                return false;
            }
        }

        private bool killSplashNameId()
        {
            bool res = false;
            try
            {
                // A null Splash throws here; the exception is caught and the method returns false.
                Splash.Invoke(new Action(() =>
                {
                    Splash.Dispose();
                }));

                res = true;
            }
            catch (Exception e)
            {
                log.Error(DesktopConstants.ErrorMessage + " Error appeared while killing splash. Details: " + e);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Builds a full ScreenInfo through the id constructor, so each call reads the database and
        /// scans the screens. Returns the zero-based index, or -1.
        /// </summary>
        public static int GetAllScreenIndex(string screenID)
        {
            ScreenInfo screen = new ScreenInfo(screenID);

            return screen.WindowsScreenIndex;
        }

        /// <summary>
        /// Finds the position in Screen.AllScreens of a screen whose trimmed device name matches
        /// the given name, stopping at the first match.
        /// </summary>
        void setAllScreensIndexByDeviceName(string deviceName)
        {
            if (!string.IsNullOrEmpty(deviceName))
            {
                for (int i = 0; i < Screen.AllScreens.Length; i++)
                {
                    int j = 0;
                    while (j < Screen.AllScreens[i].DeviceName.Length && Screen.AllScreens[i].DeviceName[j] != ' ' && Screen.AllScreens[i].DeviceName[j] != 0) j++;
                    string dev = Screen.AllScreens[i].DeviceName.Substring(0, j);

                    // length is 13, or the trimmed name's length when that is longer. deviceName
                    // must be at least that long, because Substring runs for every screen before
                    // the comparison.
                    int length = 13;
                    if (j > length)
                    {
                        length = j;
                    }
                    string deviceNameSub = deviceName.Substring(0, length);

                    // Example: \\.\DISPLAY1 has 12 characters, so \\.\DISPLAY1\Monitor0 matches it
                    // through the backslash at index 12. \\.\DISPLAY10\Monitor0 fails that test
                    // (index 12 is 0), and its 13-character prefix differs from \\.\DISPLAY1, so
                    // it matches only the screen named \\.\DISPLAY10, through the prefix test.
                    if ((deviceName.Contains(dev) && deviceName[12] == '\\') || deviceNameSub == dev)
                    {
                        WindowsScreenIndex = i;
                        return;
                    }
                }
            }

            // Reached for an empty name or when no screen matches.
            WindowsScreenIndex = -1;
            log.FatalFormat("setAllScreensIndexByDeviceName({0}) = {1}", deviceName, WindowsScreenIndex);
        }

        /// <summary>
        /// Turns the unique id back into a device name through IdentifyScreens before matching it
        /// against the current screens.
        /// </summary>
        void SetAllScreensIndexByScreenUniqueId()
        {
            string deviceName = IdentifyScreens.GetScreenNameByUniqueId(this.ScreenUniqueID);
            setAllScreensIndexByDeviceName(deviceName);
        }

        public static ScreenInfo Clone(ScreenInfo scr)
        {
            // Copies the stored settings and shares the background form reference. Content and
            // snapshot managers, splash state, client IP, scaling, assigned playlist, refresh rate
            // and the other unlisted fields keep their defaults.
            ScreenInfo ret = new ScreenInfo
            {
                ScreenID = scr.ScreenID,
                Name = scr.Name,
                Resolution = scr.Resolution,
                IsPrimaryScreen = scr.IsPrimaryScreen,
                WindowsName = scr.WindowsName,
                ScreenBounds = scr.ScreenBounds,
                ScreenWorkingArea = scr.ScreenWorkingArea,
                WindowsScreenIndex = scr.WindowsScreenIndex,
                ScreenUniqueID = scr.ScreenUniqueID,
                BackgroundImage = scr.BackgroundImage,
                BckgImageFrm = scr.BckgImageFrm,
                ContainerLocation = scr.ContainerLocation,
                PercentSizeContainerLayout = scr.PercentSizeContainerLayout,
                DisplayBackgroundImage = scr.DisplayBackgroundImage,
                WindowsScreenOneIndex = scr.WindowsScreenOneIndex,
                TimePeriod = scr.TimePeriod,
                AutomaticMode = scr.AutomaticMode,
                StartOptions = scr.StartOptions,
            };

            return ret;
        }

        /// <summary>
        /// Like the app methods, this acts only while content runs.
        /// </summary>
        public void RemoveProcFromScheduler(int procID)
        {
            if (ContentManager.IsContentRunning)
                ContentManager.RemoveProc(procID);
        }
    }
}
