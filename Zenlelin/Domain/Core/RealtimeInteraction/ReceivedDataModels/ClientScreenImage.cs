namespace Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels
{
    /// <summary>
    /// The image (base64 JPEG) of one screen shown full screen.
    /// </summary>
    public class ClientScreenImage
    {
        public string Image { get; set; }

        public string MachinePhysicalAddress { get; set; }

        public string ScreenId { get; set; }

        public int ScreenIndex { get; set; }

        public string ScreenName { get; set; }
    }
}
