/*
 * Recognition starts by machine address, while both notifications are addressed by user id, one
 * carrying a name and the other a bool.
 */
using System.Threading.Tasks;

namespace Zenlelin.Services.Interfaces.Walls
{
    /// <summary>
    /// Video-wall driver applications.
    /// </summary>
    public interface IWallDriversService
    {
        Task StartWallsApplicationNameRecognitionAsync(string physicalAddress);

        Task NotifyUserWithApplicationNameAsync(string applicationName, string userId);

        Task NotifyUserOSBaseStateAsync(string userId, bool isRunning);
    }
}
