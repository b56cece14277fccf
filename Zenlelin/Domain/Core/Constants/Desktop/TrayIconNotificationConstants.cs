/*
 * Short balloon texts, each the member name split into words with only the first capitalized, so
 * "InternetConnectionFailedTitle" gives "Internet connection failed title". Members are sorted by
 * name and take no placeholders.
 */
namespace Zenlelin.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Titles and texts of the desktop client's tray balloons.
    /// </summary>
    public static class TrayIconNotificationConstants
    {
        public const string AddingApplicationError = "Adding application error";
        /// <summary>
        /// Shares its name with ReportErrorMessages.AttemptDeleteAppOnScreen but has a different
        /// text; the two constants are independent.
        /// </summary>
        public const string AttemptDeleteAppOnScreen = "Attempt delete app on screen";
        public const string CannotInitializeScheduler = "Cannot initialize scheduler";
        /// <summary>
        /// CriticalError and CriticalErrorReloadMessage are separate texts; the second is not built
        /// on the first.
        /// </summary>
        public const string CriticalError = "Critical error";
        public const string CriticalErrorReloadMessage = "Critical error reload message";
        /// <summary>
        /// Same text as DesktopConstants.ErrorMessage.
        /// </summary>
        public const string Error = "Error";
        public const string InitializationError = "Initialization error";
        public const string InternalServerError = "Internal server error";
        public const string InternetConnectionFailedDescription = "Internet connection failed description";
        public const string InternetConnectionFailedTitle = "Internet connection failed title";
        public const string NotAutomaticSchedulerMustHaveAtLeastOneRunningApp = "Not automatic scheduler must have at least one running app";
        public const string PlaylistWillStop = "Playlist will stop";
        public const string ProbablyConnectionRefused = "Probably connection refused";
        public const string RefreshOnclyCanOnPlaylistWithSingleApp = "Refresh oncly can on playlist with single app";
        public const string RemovingApplicationError = "Removing application error";
        public const string SomethingWentWrong = "Something went wrong";
        /// <summary>
        /// Its text differs from ReportErrorMessages.UnableConnectToRemoteServer, which adds "to"
        /// and "the".
        /// </summary>
        public const string UnableConnectToRemoteServer = "Unable connect to remote server";
        public const string UnableToGenerateClientNotificationData = "Unable to generate client notification data";
        /// <summary>
        /// Same text as DesktopConstants.Unauthorized.
        /// </summary>
        public const string Unauthorized = "Unauthorized";
        public const string UnexpectedError = "Unexpected error";
        public const string UpdatingApplicationError = "Updating application error";
        public const string Warning = "Warning";
        public const string YouShouldReLogin = "You should re login";
    }
}
