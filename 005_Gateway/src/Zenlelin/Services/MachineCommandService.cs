using Microsoft.AspNet.SignalR;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Commands a web user sends to a machine's client through its hub group (the physical address, once the user
    /// may act on the machine), most with the user's id for the client's answer; answers go to a user's web group
    /// (the user id).
    /// </summary>
    public abstract class MachineCommandService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        protected MachineCommandService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        protected string UserId => _currentUser.UserId.Value;

        protected dynamic Machine(string physicalAddress)
        {
            MachineAccess.EnsureMachine(_unitOfWork, UserId, physicalAddress);
            return _hubContext.Clients.Group(physicalAddress);
        }

        protected dynamic User(string userId) => _hubContext.Clients.Group(userId);
    }
}
