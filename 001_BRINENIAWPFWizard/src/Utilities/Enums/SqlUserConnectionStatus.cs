namespace BRINENIA.Utilities.Enums
{
    /// <summary>
    /// Result of testing a SQL login.
    /// </summary>
    public enum SqlUserConnectionStatus
    {
        Success,
        NoPermission,
        Failed
    }
}
