/*
 * Asks a machine's client for its wall application's name, sending the current user's id, and
 * sends the name and the running state back to a user by id.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Interfaces.Walls;

namespace Zenlelin.Services.Walls
{
    /// <summary>
    /// Which wall driver application a machine runs (its client answers with the name), and its state.
    /// </summary>
    public class WallDriversService : MachineCommandService, IWallDriversService
    {
        public WallDriversService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
            : base(unitOfWork, currentUser, hubContext)
        {
        }

        public async Task StartWallsApplicationNameRecognitionAsync(string physicalAddress) => await Machine(physicalAddress).RecognizeWallsApplication(UserId);

        /// <summary>
        /// The application name comes before the user id here, the reverse of the other notify
        /// methods. Swapping them still compiles, since both are strings.
        /// </summary>
        public async Task NotifyUserWithApplicationNameAsync(string applicationName, string userId) => await User(userId).NotifyUserWithApplicationName(applicationName);

        public async Task NotifyUserOSBaseStateAsync(string userId, bool isRunning) => await User(userId).NotifyUserOSBaseState(isRunning);
    }
}
