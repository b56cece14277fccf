namespace BRINENIA.Utilities.Enums
{
    /// <summary>
    /// Whether the installer installs the web server or uses the one already there.
    /// </summary>
    public enum IisInstallationType
    {
        None,
        Install
    }
}
