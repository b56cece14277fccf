namespace Zenlelin.Domain.Core.TempDataStorage
{
    /// <summary>
    /// A screen image kept in the image cache with the screen it shows.
    /// </summary>
    public class CachedImage
    {
        public string MachinePhysicalAddress { get; set; }

        public string ScreenId { get; set; }

        public int ScreenIndex { get; set; }

        public byte[] Data { get; set; }
    }
}
