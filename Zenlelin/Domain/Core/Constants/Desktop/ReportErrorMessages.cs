/*
 * Full-sentence error texts with no placeholders, sorted by member name except the last entry.
 * Unlike the tray constants of the same names, these are not the member name split into words.
 */
namespace Zenlelin.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Error messages reported to clients.
    /// </summary>
    public static class ReportErrorMessages
    {
        public const string AddingAppToOngoingPlaylist = "Adding an application to the ongoing playlist failed";
        /// <summary>
        /// TrayIconNotificationConstants has a member of the same name with a shorter text; the two
        /// are independent.
        /// </summary>
        public const string AttemptDeleteAppOnScreen = "Attempt to delete an application that is showing on the screen";
        public const string CannotInitializeScheduler = "Cannot initialize the scheduler";
        public const string Initialization = "Initialization failed";
        /// <summary>
        /// Same text as ExceptionMessagesDesktopConstants.InternalServerErrorOccured; the two are
        /// separate constants.
        /// </summary>
        public const string InternalServerErrorOccured = "Internal server error occured";
        public const string NotAutomaticSchedulerMustHaveAtLeastOneRunningApp = "A scheduler that is not automatic must have at least one running application";
        public const string RemovingAppFromOngoingPlaylist = "Removing an application from the ongoing playlist failed";
        public const string StartingPlaylist = "Starting the playlist failed";
        public const string StartingSingleAppPlaylist = "Starting the single application playlist failed";
        public const string UnableConnectToRemoteServer = "Unable to connect to the remote server";
        public const string UnknownError = "Unknown error";
        public const string UpdatingPlaylist = "Updating the playlist failed";
        public const string UnableToConnectToDatabaseEngine = "Unable to connect to the database engine";
    }
}
