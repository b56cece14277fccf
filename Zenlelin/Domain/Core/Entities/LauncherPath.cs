namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// One place where a launcher's program may be installed.
    /// </summary>
    public class LauncherPath
    {
        public string Path { get; set; }
    }
}
