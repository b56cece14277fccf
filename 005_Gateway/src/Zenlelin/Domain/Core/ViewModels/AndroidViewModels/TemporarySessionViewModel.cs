namespace Zenlelin.Domain.Core.ViewModels.AndroidViewModels
{
    /// <summary>
    /// The temporary session an Android device gets until it is assigned: the hub group it and the web meet in.
    /// </summary>
    public class TemporarySessionViewModel
    {
        public string DeviceId { get; set; }

        public string SessionKey { get; set; }
    }
}
