using System;
using System.Drawing;
using System.Windows.Forms;
using AldeLix.Services.Auth;

namespace AldeLix.Forms
{
    /// <summary>
    /// The sign-in dialog: e-mail and password, then the two-factor code when the user's account asks for one.
    /// The token is stored through TokenManager.
    /// </summary>
    public class LoginBox : Form
    {
        private static readonly object _lockObject = new object();
        private static LoginBox _instance;
        private readonly TextBox emailBox = new TextBox { Left = 110, Top = 20, Width = 220 };
        private readonly TextBox passwordBox = new TextBox { Left = 110, Top = 55, Width = 220, UseSystemPasswordChar = true };
        private readonly Button loginBtn = new Button { Text = "Log in", Left = 250, Top = 95, Width = 80 };
        private readonly Label errorLabel = new Label { Left = 20, Top = 130, Width = 310, Height = 40, ForeColor = Color.Firebrick };

        public LoginBox()
        {
            Text = "Log in";
            ClientSize = new Size(350, 180);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "E-mail", Left = 20, Top = 23, Width = 85 }, emailBox,
                new Label { Text = "Password", Left = 20, Top = 58, Width = 85 }, passwordBox,
                loginBtn, errorLabel
            });
            AcceptButton = loginBtn;
            loginBtn.Click += loginBtn_Click;
        }

        /// <summary>
        /// OK once signed in; null when a login dialog is already open.
        /// </summary>
        public static new DialogResult? Show()
        {
            lock (_lockObject)
            {
                if (_instance != null)
                {
                    return null;
                }
                _instance = new LoginBox();
            }
            try
            {
                return _instance.ShowDialog();
            }
            finally
            {
                _instance.Dispose();
                _instance = null;
            }
        }

        private async void loginBtn_Click(object sender, EventArgs e)
        {
            loginBtn.Enabled = false;
            errorLabel.Text = string.Empty;
            try
            {
                AuthenticationManager.AuthenticationResult result;
                if (await AuthenticationManager.IsTwoFactorEnabledForUserAsync(emailBox.Text, passwordBox.Text))
                {
                    TwoFactorAuthenticationBox.Show(emailBox.Text, passwordBox.Text, out result);
                }
                else
                {
                    result = await AuthenticationManager.Login(emailBox.Text, passwordBox.Text);
                }

                if (result != null && result.Success)
                {
                    new TokenManager().RefreshToken(result.Token);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                errorLabel.Text = result?.Error;
            }
            catch (Exception exception)
            {
                errorLabel.Text = exception.Message;
            }
            loginBtn.Enabled = true;
        }
    }
}
