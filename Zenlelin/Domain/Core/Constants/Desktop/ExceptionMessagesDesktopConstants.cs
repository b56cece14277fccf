/*
 * Fixed English exception texts. Each text is the member name split into words and lower-cased
 * after the first word, so "ScreenIDNotExist" reads "Screen idnot exist". Members are sorted by
 * name, and the texts have no format placeholders.
 */
namespace Zenlelin.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Messages of the exceptions the desktop client raises.
    /// </summary>
    public static class ExceptionMessagesDesktopConstants
    {
        /// <summary>
        /// Because these are const, their values are copied into calling assemblies at compile
        /// time. Changing a text needs those assemblies rebuilt.
        /// </summary>
        public const string CanNotStartRequestWhileOtherPlaylistRunning = "Can not start request while other playlist running";
        /// <summary>
        /// Same text as ReportErrorMessages.InternalServerErrorOccured, but a separate constant, so
        /// editing one leaves the other unchanged.
        /// </summary>
        public const string InternalServerErrorOccured = "Internal server error occured";
        /// <summary>
        /// Three sending operations each have an internal-server-error text and an
        /// unauthorized-access text; within each pair, the texts differ only before "while".
        /// </summary>
        public const string InternalServerErrorWhileSendingLocalDataPackage = "Internal server error while sending local data package";
        public const string InternalServerErrorWhileSendingMachineTitleNotification = "Internal server error while sending machine title notification";
        public const string InternalServerErrorWhileSendingNotificationPackage = "Internal server error while sending notification package";
        public const string MissingToken = "Missing token";
        public const string MonitorNameIsNotPresentInMonitorsInfo = "Monitor name is not present in monitors info";
        public const string PlaylistAccessViolation = "Playlist access violation";
        public const string PluggedMonitorsHasChanged = "Plugged monitors has changed";
        public const string ProblemsWithConnectingToServer = "Problems with connecting to server";
        public const string RequestContentLengthIsOverflowed = "Request content length is overflowed";
        public const string ScreenIDNotExist = "Screen idnot exist";
        public const string ScreenNameIsRequired = "Screen name is required";
        public const string StartingSingleAppSchedulerWithMoreThanOneApp = "Starting single app scheduler with more than one app";
        public const string UnauthorizedAccessExceptionWhileBuildingSignalRConnection = "Unauthorized access exception while building signal rconnection";
        public const string UnauthorizedAccessWhileFetchingFileFromServer = "Unauthorized access while fetching file from server";
        public const string UnauthorizedAccessWhileSendingLocalDataPackage = "Unauthorized access while sending local data package";
        public const string UnauthorizedAccessWhileSendingMachineTitleNotification = "Unauthorized access while sending machine title notification";
        public const string UnauthorizedAccessWhileSendingNotificationPackage = "Unauthorized access while sending notification package";
    }
}
