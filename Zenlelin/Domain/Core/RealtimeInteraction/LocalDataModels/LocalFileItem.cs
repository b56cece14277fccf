namespace Zenlelin.Domain.Core.RealtimeInteraction.LocalDataModels
{
    /// <summary>
    /// A file found on the machine.
    /// </summary>
    public class LocalFileItem
    {
        public string FileName { get; set; }

        public string Path { get; set; }
    }
}
