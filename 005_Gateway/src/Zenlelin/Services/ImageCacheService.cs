using System.Collections.Concurrent;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.TempDataStorage;

namespace Zenlelin.Services
{
    /// <summary>
    /// The latest image of each screen, in memory; its key is the screen's monitor key.
    /// </summary>
    public sealed class ImageCacheService
    {
        private readonly ConcurrentDictionary<string, CachedImage> _images = new ConcurrentDictionary<string, CachedImage>();

        public static ImageCacheService Instance { get; } = new ImageCacheService();

        public string SetImage(string machinePhysicalAddress, string screenId, int screenIndex, byte[] image)
        {
            var key = MonitorKey.CreateFormattedString(machinePhysicalAddress, screenId);
            _images[key] = new CachedImage { MachinePhysicalAddress = machinePhysicalAddress, ScreenId = screenId, ScreenIndex = screenIndex, Data = image };
            return key;
        }

        /// <summary>
        /// The image under the key, or null.
        /// </summary>
        public byte[] GetImage(string key)
        {
            return key != null && _images.TryGetValue(key, out var image) ? image.Data : null;
        }
    }
}
