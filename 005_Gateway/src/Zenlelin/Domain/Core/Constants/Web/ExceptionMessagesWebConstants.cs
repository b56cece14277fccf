/*
 * Fixed texts for error replies of the web API, kept as compile-time constants so every reply that
 * uses one carries the same wording.
 */
namespace Zenlelin.Domain.Core.Constants.Web
{
    /// <summary>
    /// Messages of the errors the web API answers with.
    /// </summary>
    public static class ExceptionMessagesWebConstants
    {
        public const string CertificateDoesNotExists = "A client certificate is required";

        public const string AuthenticationExpired = "Authentication expired";

        public const string AccountChanged = "The account has changed, sign in again";

        public const string ApiKeyRevoked = "The API key has been revoked";

        public const string YouHaveNotPermissionToPerformAction = "You have not permission to perform this action";

        public const string YouHaveNotPermissionToAccessMachine = "You have not permission to access this machine";

        /// <summary>
        /// The not-found texts name the kind of thing that was looked up and include none of its
        /// identifiers.
        /// </summary>
        public const string ClientInstallationNotFound = "Client installation not found";
        public const string MachineNotFound = "Machine not found";
        public const string MonitorNotFound = "Monitor not found";
        public const string DeviceCategoryNotFound = "Device category not found";
    }
}
