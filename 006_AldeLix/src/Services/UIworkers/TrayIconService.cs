/*
 * Owns the application's tray icon. One lazily created instance shows the icon with a version
 * tooltip and a context menu, passes the menu's log-out and exit clicks on as its own events, and
 * shows balloon notifications. A hidden Control created on the constructing thread lets other
 * threads marshal ShowNotification onto that thread. A balloon that closes before its requested
 * time is shown again: m_showUntil holds the deadline, and m_reshowing keeps the close event from
 * recursing. A left click while the server is unavailable closes every open form and offers the
 * reconnection dialog.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AldeLix.Helpers;
using AldeLix.Forms;
using AldeLix.Properties;
using AldeLix.DraroLio.Util;
using AldeLix.Services.Singletones;
using AldeLix.Services.ClientControl;
using Zenlelin.Domain.Core.Constants.Desktop;

namespace AldeLix.Services.UIworkers
{
    internal class TrayIconService : IDisposable
    {
        #region Singleton

        private static TrayIconService instance;
        private static readonly object padlock = new object();

        public static TrayIconService Instance
        {
            get
            {
                lock (padlock)
                {
                    // Created on first access under the lock, which makes the calling thread the
                    // icon's UI thread.
                    return instance ?? (instance = new TrayIconService());
                }
            }
        }

        #endregion

        #region Fields

        private readonly NotifyIcon notifyIcon;
        private readonly Control uiThread = new Control();
        private readonly ContextMenus contextMenu = new ContextMenus();
        private bool isSettingLoaded = false;

        /// <summary>
        /// Moment until which a closed balloon is shown again; DateTime.MinValue means never.
        /// </summary>
        private DateTime m_showUntil = DateTime.MinValue;
        private bool m_reshowing;

        #endregion

        #region ctor

        private TrayIconService()
        {
            notifyIcon = new NotifyIcon();

            contextMenu.LogOutClicked += (s, e) => LogOutClicked(s, e);
            contextMenu.ExitClicked += (s, e) => ExitClicked(s, e);

            notifyIcon.MouseClick += ni_MouseClick;

            notifyIcon.Icon = Resources.favicon;
            notifyIcon.Text = string.Format(
                DesktopConstants.DesktopClientNameWithVersion, ClientService.GetClientVersion());
            notifyIcon.Visible = true;

            notifyIcon.BalloonTipShown += ni_BalloonTipShown;
            notifyIcon.BalloonTipClosed += ni_BalloonTipClosed;

            notifyIcon.ContextMenuStrip = contextMenu.Create();
            // Reading Handle creates the window handle now, on this thread, so InvokeRequired and
            // BeginInvoke target it; without a handle InvokeRequired returns false on every
            // thread.
            _ = uiThread.Handle;
        }

        #region IDisposable

        public void Dispose()
        {
            notifyIcon.Dispose();
        }

        #endregion

        #endregion

        #region Events

        public event EventHandler LogOutClicked;
        public event EventHandler ExitClicked;

        #endregion

        #region Help functions

        public static void Init()
        {
            // Unlike Instance, this check runs without the lock.
            if (instance == null)
                instance = new TrayIconService();
        }

        private void ni_BalloonTipShown(object sender, EventArgs e)
        {
        }

        private void ni_BalloonTipClosed(object sender, EventArgs e)
        {
            // Mono closes the shown balloon, raising this event, inside ShowBalloonTip itself.
            if (m_showUntil > DateTime.Now && !m_reshowing)
            {
                m_reshowing = true;
                notifyIcon.ShowBalloonTip(60000);
                m_reshowing = false;
            }
        }

        public void ShowNotification(string title, string text, int delay = 1, ToolTipIcon toolTipIcon = ToolTipIcon.Info)
        {
            // The balloon is a window of the icon's thread, the one that runs the message loop: other threads (hub
            // commands, timers, a crashed thread that the exception handler then suspends) hand it over.
            if (uiThread.InvokeRequired)
            {
                uiThread.BeginInvoke(new Action(() => ShowNotification(title, text, delay, toolTipIcon)));
                return;
            }

            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = text;
            notifyIcon.BalloonTipIcon = toolTipIcon;

            notifyIcon.ShowBalloonTip(delay * 1000);
            // Set after ShowBalloonTip, so a close raised inside that call is judged against the
            // previous deadline; e.g. delay 5 shows for 5000 ms and keeps reshowing until five
            // seconds from now.
            m_showUntil = DateTime.Now.AddSeconds(delay);
        }

        public void HideNotification()
        {
            // Only clears the deadline so the next close is not reshown; a balloon already on
            // screen stays.
            m_showUntil = DateTime.MinValue;
        }

        private void ni_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (!SetupService.IsServerEnable)
                {
                    // ToList copies the collection first, because closing a form removes it from
                    // OpenForms during the loop.
                    foreach (var form in Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                    {
                        form.Hide();
                        form.Close();
                    }
                    var result = ReconnectionTimerForm.Show(ReconnectionTimerHelper.CurrentTime);
                    // A null result ends the handler; No also returns, OK reloads the client and
                    // any other result exits the process.
                    if (!result.HasValue)
                        return;

                    switch (result)
                    {
                        case DialogResult.OK:
                            ReconnectionTimerHelper.StopTimerAndReloadClient();
                            break;
                        
                        case DialogResult.No:
                            return;

                        default:
                            Environment.Exit(DesktopConstants.ExitCode1);
                            break;
                    }
                }
            }
        }

        #endregion
    }
}
