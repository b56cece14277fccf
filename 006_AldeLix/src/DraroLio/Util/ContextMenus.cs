/*
 * Builds the tray context menu and routes its clicks. Settings closes every open form before
 * showing the settings box, and the checkable gateway item adds or removes a hosts-file entry. Log
 * out and Exit raise events for the owner, and Exit then also shuts the client down. The menu is
 * held in a static field, so a later Create call replaces the menu that the Log out handler
 * enables and disables. Create must run before any click handler, since the handlers use that
 * field.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using AldeLix.Forms;
using AldeLix.Properties;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Services.UIworkers;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    ///     Provides the context menu for the client
    /// </summary>
    internal class ContextMenus
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by all instances, so Logout_Click toggles whichever menu the last Create call
        /// built.
        /// </summary>
        private static ContextMenuStrip _menu;
        public event EventHandler LogOutClicked;
        public event EventHandler ExitClicked;

        /// <summary>
        ///     Creates the menu.
        /// </summary>
        /// <returns> the menu </returns>
        public ContextMenuStrip Create()
        {
            // Initialize Tray Context Menu
            _menu = new ContextMenuStrip();

            // Initialize Settings Menu
            var settings = new ToolStripMenuItem();
            settings.Text = "Settings";
            settings.Click += Settings_Click;
            settings.Image = Resources.baseline_settings_black_24dp;

            // Initialize Host Menu
            var hostMenu = new ToolStripMenuItem();
            hostMenu.Text = "Apply Gateway Proxy";
            hostMenu.Click += Host_Click;
            // With CheckOnClick the checkmark has already flipped when Click fires, so Host_Click
            // reads Checked as the state the user just asked for.
            hostMenu.CheckOnClick = true;
            hostMenu.Image = Resources.baseline_public_black_24dp;

            // Initialize Separator
            var separator = new ToolStripSeparator();

            // Initialize Log out Menu
            var logout = new ToolStripMenuItem();
            logout.Text = "Log out";
            logout.Click += Logout_Click;
            logout.Image = Resources.baseline_person_black_24dp;

            // Initialize Exit Menu
            var exit = new ToolStripMenuItem();
            exit.Text = "Exit";
            exit.Click += Exit_Click;
            exit.Image = Resources.baseline_close_black_24dp;

            // Items appear in this order: Settings, gateway toggle, separator, Log out, Exit.
            _menu.Items.Add(settings);
            _menu.Items.Add(hostMenu);
            _menu.Items.Add(separator);
            // Add Log out and Exit Context Menu
            _menu.Items.Add(logout);
            _menu.Items.Add(exit);

            return _menu;
        }

        /// <summary>
        ///     Handles the click event on  settings menu item.
        /// </summary>
        private void Settings_Click(object sender, EventArgs e)
        {
            // Runs only when the settings box is not already loaded, so a second click while it is
            // open does nothing.
            if (!SettingsBox.IsFormLoaded)
            {
                // From the last form down, as closing one takes it out of the collection.
                for (var i = Application.OpenForms.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var form = Application.OpenForms[i];
                        form.Hide();
                        form.Close();
                    }
                    catch (ArgumentOutOfRangeException ex) // Count changed while closing forms
                    {
                        _logger.Info(ex);
                    }
                }

                // Shown only after every other form has been closed, and the pending-reload check
                // follows it.
                SettingsBox.Show();
                SetupService.CheckPendingReload();
            }
        }

        /// <summary>
        ///     Handles the click on use gateway configuration proxy -> on / off
        /// </summary>
        private void Host_Click(object sender, EventArgs e)
        {
            try
            {
                // Both values are read from the current config at click time, so a changed setting
                // applies to the next toggle.
                var hostname = SettingsService.Instance.Config.HostName;
                var ip = SettingsService.Instance.Config.GatewayIp;

                if (((ToolStripMenuItem)sender).Checked)
                    HostChange.AppendGatewayToHostsFile(hostname, ip);
                else
                    HostChange.RemoveGatewayFromHostsFile(hostname);
            }
            catch (Exception ex)
            {
                // The hosts file is unchanged, so the checkmark goes back to what it showed.
                _logger.Error(ex);
                ((ToolStripMenuItem)sender).Checked = !((ToolStripMenuItem)sender).Checked;
            }
        }

        /// <summary>
        ///     Handles the click event on the exit menu item.
        /// </summary>
        private void Exit_Click(object sender, EventArgs e)
        {
            // Subscribers are notified first, while the client and tray icon still exist. Then the
            // client is turned off, the tray icon is disposed and the message loop is ended.
            ExitClicked?.Invoke(sender, e);

            ClientService.OffClient();
            TrayIconService.Instance.Dispose();

            Application.Exit();
        }

        private void Logout_Click(object sender, EventArgs e)
        {
            // Disabled while the LogOutClicked handlers run synchronously, so the menu cannot be
            // used again until they return.
            _menu.Enabled = false;

            LogOutClicked?.Invoke(sender, e);

            _menu.Enabled = true;
        }
    }
}
