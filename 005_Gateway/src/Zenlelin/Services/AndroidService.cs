using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Android devices not yet assigned: each gets a temporary session, whose key names the hub group the device
    /// and the web join (RegisterToTemporaryGroup) until the device is assigned; a device asking again keeps its own.
    /// </summary>
    public class AndroidService : IAndroidService
    {
        private static readonly ConcurrentDictionary<string, TemporarySessionViewModel> Sessions = new ConcurrentDictionary<string, TemporarySessionViewModel>();

        public Task<TemporarySessionViewModel> Assign(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("deviceId not specified");
            }

            return Task.FromResult(Sessions.GetOrAdd(deviceId, id => new TemporarySessionViewModel { DeviceId = id, SessionKey = Guid.NewGuid().ToString("N") }));
        }

        /// <summary>
        /// Whether the key is one handed out by Assign, so that only a session's hub group can be joined by its key.
        /// </summary>
        public bool IsSessionKey(string key)
        {
            return Sessions.Values.Any(s => s.SessionKey == key);
        }
    }
}
