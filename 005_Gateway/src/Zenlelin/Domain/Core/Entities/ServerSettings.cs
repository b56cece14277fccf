namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// Settings of the server that the web client reads and sets.
    /// </summary>
    public class ServerSettings
    {
        public string UpdateFileName { get; set; }

        public string UpdateApkFileName { get; set; }

        public string SpacedeskAPKVersion { get; set; }
    }
}
