using System;

namespace BRINENIA.Utilities.Enums
{
    /// <summary>
    /// What the installer sets up; a server installation also carries the client.
    /// </summary>
    [Flags]
    public enum InstallationType
    {
        None = 0,
        Server = 1,
        Client = 2
    }
}
