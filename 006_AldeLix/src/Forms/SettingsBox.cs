using System;
using System.Drawing;
using System.Windows.Forms;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Forms
{
    /// <summary>
    /// The tray's Settings dialog: the Gateway's address, port and protocol, the location name and the snapshot
    /// interval. Saving them has the client reload against the Gateway once the dialog is closed.
    /// </summary>
    public class SettingsBox : Form
    {
        public static bool IsFormLoaded { get; private set; }

        private readonly TextBox gatewayIpBox = new TextBox { Left = 150, Top = 15, Width = 180 };
        private readonly NumericUpDown gatewayPortBox = new NumericUpDown { Left = 150, Top = 45, Width = 180, Maximum = 65535 };
        private readonly CheckBox httpsBox = new CheckBox { Text = "Use HTTPS", Left = 150, Top = 75, Width = 180 };
        private readonly TextBox locationNameBox = new TextBox { Left = 150, Top = 105, Width = 180 };
        private readonly NumericUpDown snapshotIntervalBox = new NumericUpDown { Left = 150, Top = 135, Width = 180, Minimum = 1, Maximum = 3600 };

        public SettingsBox()
        {
            var config = SettingsService.Instance.Config;
            Text = "Settings";
            ClientSize = new Size(350, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            gatewayIpBox.Text = config.GatewayIp;
            gatewayPortBox.Value = config.GatewayPort;
            httpsBox.Checked = config.UseHttpsConnection;
            locationNameBox.Text = config.LocationName;
            snapshotIntervalBox.Value = Math.Max(1, config.SnapshotInterval);
            var saveBtn = new Button { Text = "Save", Left = 250, Top = 170, Width = 80 };
            saveBtn.Click += saveBtn_Click;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Gateway address", Left = 15, Top = 18, Width = 130 }, gatewayIpBox,
                new Label { Text = "Gateway port", Left = 15, Top = 48, Width = 130 }, gatewayPortBox, httpsBox,
                new Label { Text = "Location name", Left = 15, Top = 108, Width = 130 }, locationNameBox,
                new Label { Text = "Snapshot interval (s)", Left = 15, Top = 138, Width = 130 }, snapshotIntervalBox, saveBtn
            });
        }

        public static new void Show()
        {
            IsFormLoaded = true;
            try
            {
                using (var form = new SettingsBox())
                {
                    form.ShowDialog();
                }
            }
            finally
            {
                IsFormLoaded = false;
            }
        }

        private void saveBtn_Click(object sender, EventArgs e)
        {
            var config = SettingsService.Instance.Config;
            config.GatewayIp = gatewayIpBox.Text;
            config.GatewayPort = (int)gatewayPortBox.Value;
            config.UseHttpsConnection = httpsBox.Checked;
            config.LocationName = locationNameBox.Text;
            config.SnapshotInterval = (int)snapshotIntervalBox.Value;
            SettingsService.SendDataToServer(config).Wait();
            SetupService.Instance.PendingChangeHost = true;
            Close();
        }
    }
}
