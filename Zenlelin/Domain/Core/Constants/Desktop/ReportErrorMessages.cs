namespace Zenlelin.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Error messages reported to clients.
    /// </summary>
    public static class ReportErrorMessages
    {
        public const string UnableToConnectToDatabaseEngine = "Unable to connect to the database engine";
    }
}
