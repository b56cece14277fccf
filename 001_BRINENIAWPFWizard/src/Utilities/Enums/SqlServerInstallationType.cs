namespace BRINENIA.Utilities.Enums
{
    /// <summary>
    /// Where the server's database comes from.
    /// </summary>
    public enum SqlServerInstallationType
    {
        None,
        External,
        SQLExpress12Install,
        SQLExpress14Install,
        RemoteServer
    }
}
