/*
 * Shared client constants: the restart command-line argument, the parts of the HTTP authorization
 * header, process names and window titles, a display-name pattern and a default task panel height.
 */
namespace AldeLix.Constants
{
    public static class GeneralConstants
    {
        public const string RestartArgument = "--restarted";
        /// <summary>
        /// The Gateway's certificate thumbprint; empty: no certificate is pinned.
        /// </summary>
        public const string CertificateThumbprint = "";
        public const string AuthorizationHeaderName = "Authorization";
        /// <summary>
        /// Ends with a space, so the token is appended directly after it.
        /// </summary>
        public const string BearerPrefix = "Bearer ";
        public const string UserAgentValue = "AldeLix";
        public const string ChromeProcessName = "chrome";
        public const string ChromeZENLELINLauncherProcessName = "SelraRen";
        public const string ControlSelraRenWindowTitle = "SelraRen";
        public const string IExplorerProcessName = "iexplore";
        public const string PPTViewProcessName = "PPTVIEW";
        public const string WindowsExplorerProcessName = "explorer";
        public const string PotplayerMiniPrefix = "PotPlayerMini";
        public const string RestorePagesWindowTitle = "Restore pages";
        public const string UntitleWindowTitle = "Untitled";
        public const string FUL_PATH_DEFAULT_TEXT = "Full path";
        /// <summary>
        /// A regular expression in a verbatim string. It matches the literal prefix \\.\DISPLAY,
        /// then one or more digits and a backslash: a Windows display device name followed by a
        /// further path part.
        /// </summary>
        public const string PatternForGettingClearDisplayName = @"\\\\\.\\DISPLAY\d+\\";
        public const int DefaultTaskPanelHeight = 40;
    }
}
