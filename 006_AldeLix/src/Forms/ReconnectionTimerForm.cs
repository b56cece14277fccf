using System.Drawing;
using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>
    /// Asks, while the Gateway cannot be reached, whether to try again now (OK), keep waiting (No) or quit (Abort).
    /// </summary>
    public class ReconnectionTimerForm : Form
    {
        public ReconnectionTimerForm(int secondsLeft)
        {
            Text = "Gateway not reachable";
            ClientSize = new Size(360, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = $"The Gateway could not be reached. Next try in {secondsLeft} s.", Left = 15, Top = 15, Width = 330, Height = 35 });
            Controls.Add(new Button { Text = "Reconnect now", DialogResult = DialogResult.OK, Left = 15, Top = 65, Width = 110 });
            Controls.Add(new Button { Text = "Wait", DialogResult = DialogResult.No, Left = 135, Top = 65, Width = 90 });
            Controls.Add(new Button { Text = "Exit", DialogResult = DialogResult.Abort, Left = 235, Top = 65, Width = 110 });
        }

        public static DialogResult? Show(int secondsLeft)
        {
            using (var form = new ReconnectionTimerForm(secondsLeft))
            {
                var result = form.ShowDialog();
                return result == DialogResult.Cancel ? (DialogResult?)null : result;
            }
        }
    }
}
