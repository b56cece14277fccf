/*
 * Pairs an asynchronous Assign, which yields a TemporarySessionViewModel for a device id, with a
 * synchronous bool check on a key.
 */
using System.Threading.Tasks;
using Zenlelin.Domain.Core.ViewModels.AndroidViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Android devices.
    /// </summary>
    public interface IAndroidService
    {
        Task<TemporarySessionViewModel> Assign(string deviceId);

        bool IsSessionKey(string key);
    }
}
