/*
 * Holds the settings for one application: its executable path and arguments, target screen,
 * process and window handles, playlist position, display options and linked settings objects. The
 * FullPath setter swaps null or empty input for a default text. IsChrome, IsChromeLauncher and
 * IsEdge classify the application by how the trimmed path ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using AldeLix.Constants;

namespace AldeLix.DraroLio.Info_classes
{
    public class ApplicationInfo
    {
        public int? ID { get; set; }

        private string fullPath = GeneralConstants.FUL_PATH_DEFAULT_TEXT;

        public string FullPath
        {
            get => fullPath;
            // Only null or empty input falls back to the default. A whitespace-only string such as
            // "  " is stored as given.
            set => fullPath = string.IsNullOrEmpty(value) ? GeneralConstants.FUL_PATH_DEFAULT_TEXT : value;

        }

        public List<string> Parameters { get; set; } = null;
        public string ScreenID { get; set; }

        /// <summary>
        /// PID, proc and Hwnd start as null until a caller assigns them.
        /// </summary>
        public int? PID { get; set; } = null;
        public string PName { get; set; }
        public string Title { get; set; }
        public string SchedulerTitle { get; set; }
        public bool HideIconInTaskbar { get; set; }
        public TimeSpan TimeDuration { get; set; }
        public Process proc { get; set; } = null;

        public bool AvoidSendingToScreen { get; set; } = false;
        public IntPtr? Hwnd {
            get;
            set;
        } = null;

        public int PositionInPlaylist { get; set; }

        public bool SkipIfNoInternet { get; set; }

        public bool IncognitoMode { get; set; }
        public bool IsMuted { get; set; }
        /// <summary>
        /// Windows are maximized by default, and the watchdog flag below is also on by default.
        /// </summary>
        public bool WindowStateMaximized { get; set; } = true;
        public bool IsContentStretched { get; set; }
        public bool IsAppWatchdogEnabled { get; set; } = true;
        public LayoutSplitViewType LayoutSplitViewType { get; set; }
        public RssTickerSettings RssConfigs { get; set; }
        public BordersSettings BordersSettings { get; set; }
        public List<PlaylistItemLink> PlaylistItemLinks { get; set; }

        private bool skipIfNoInternet = true;

        public bool IsChrome()
        {
            // Only the ending is compared, case-sensitively and after trimming. So
            // "D:\\x\\chrome.exe " matches, "xchrome.exe" also matches, and "CHROME.EXE" does not.
            return !string.IsNullOrWhiteSpace(fullPath) && fullPath.Trim().EndsWith("chrome" + ".exe");
        }

        public bool IsChromeLauncher()
        {
            // "SelraRen.exe" does not end with "chrome.exe" because of the capital C, so
            // the two checks never both pass.
            return !string.IsNullOrWhiteSpace(fullPath) && fullPath.Trim().EndsWith("SelraRen" + ".exe");

        }

        public bool IsEdge()
        {
            // This follows the same rule as IsChrome, so any trimmed path ending in lower-case
            // "msedge.exe" passes.
            return !string.IsNullOrWhiteSpace(fullPath) && fullPath.Trim().EndsWith("msedge" + ".exe");
        }
    }
}
