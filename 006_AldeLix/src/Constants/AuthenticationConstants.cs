/*
 * User-facing messages for the client's login and token failures, grouped in the nested
 * ErrorMessages class. Each is a plain sentence except SomeErrorOccured.
 */
namespace AldeLix.Constants
{
    public static class AuthenticationConstants
    {
        public static class ErrorMessages
        {
            public const string AccountWasDeleted = "The account was deleted";
            public const string AccountWasDisabled = "The account was disabled";
            public const string AccountWasNotConfirmed = "The account was not confirmed";
            public const string EmptyTokenReceived = "The server answered with an empty token";
            public const string HttpsServerIsNotAvailable = "The server is not available over HTTPS";
            public const string InvalidCode = "Invalid code";
            public const string InvalidGrant = "The session has expired, please log in again";
            public const string InvalidUsernameOrPassword = "Invalid user name or password";
            public const string LoginSessionTimedOutOrWasCancelled = "The login session timed out or was cancelled";
            public const string PasswordShouldBeChanged = "The password should be changed";
            public const string ServerIsNotAvailable = "The server is not available";
            /// <summary>
            /// Holds a {0} item to be filled by string.Format. Used unformatted, the braces appear
            /// in the text.
            /// </summary>
            public const string SomeErrorOccured = "Some error occured: {0}";
            public const string UnknownErrorOccured = "Unknown error occured";
        }
    }
}
