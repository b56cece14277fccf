/*
 * A modal dialog that asks for a two-factor code and returns the login result to a blocking
 * caller. Show stores the credentials in static fields and opens the dialog. The submit handler
 * calls Login with the typed code. A failed result shows an error and keeps the dialog open. A
 * successful one disposes the form, which ends ShowDialog, and Show then hands out the stored
 * result.
 */
using AldeLix.Services.Auth;
using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>
    /// A dialog for entering totp during two-factor authentication.
    /// </summary>
    public partial class TwoFactorAuthenticationBox : MaterialSkin.Controls.MaterialForm
    {
        private static readonly object _lockObject = new();
        private static TwoFactorAuthenticationBox _instance;
        /// <summary>
        /// Shared between Show and the click handler. It is reset at the start of each Show.
        /// </summary>
        private static AuthenticationManager.AuthenticationResult _authenticationResult = null;
        private static string _email { get; set; }
        private static string _password { get; set; }
        public static bool IsFormLoaded { get; set; }
        public bool hasPopupClosed { get; set; } = true;

        public TwoFactorAuthenticationBox()
        {
            InitializeComponent();
        }

    
        /// <summary>
        /// Always returns null. The outcome is only in result, which is the last value Login
        /// returned in this dialog; it is null if the dialog closed before Login returned.
        /// </summary>
        public static DialogResult? Show(string email, string password, out AuthenticationManager.AuthenticationResult result)
        {
            result = null;
            // The lock is held for the whole modal session, so callers on other threads wait until
            // it ends. A nested call on the same thread finds _instance set and returns with a
            // null result.
            lock (_lockObject)
            {
                if (_instance is null)
                {
                    _instance = new();
                    _authenticationResult = null;
                    _email = email;
                    _password = password;
                    IsFormLoaded = true;
                    _instance.ShowDialog();
                    result = _authenticationResult;
                    _instance.Dispose();
                    _instance = null;
                }
            }
            return null;
        }

        private async void confirmBtn_Click(object sender, System.EventArgs e)
        {
            // If Login returns null, the dialog stays open and no message is shown.
            _authenticationResult = await AuthenticationManager.Login(_email, _password,
                _instance.codeBox.Text);
            if (_authenticationResult is not null && !_authenticationResult.Success)
            {
                errorLabel.Text = Constants.AuthenticationConstants.ErrorMessages.InvalidCode;
            }
            if(_authenticationResult is not null && _authenticationResult.Success)
            {
                // Disposing the form closes it, which makes ShowDialog in Show return so the
                // result can be copied out.
                _instance.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
