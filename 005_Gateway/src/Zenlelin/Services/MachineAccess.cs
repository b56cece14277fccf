using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Infrastructure.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Who may act on a machine or monitor: its owner and the users it is shared with; a monitor also the users it
    /// is shared with, and anyone without signing in when its anonymous view is allowed (as the hub's full-screen
    /// closing).
    /// </summary>
    public static class MachineAccess
    {
        public static void EnsureMachine(IUnitOfWork unitOfWork, string userId, string physicalAddress)
        {
            if (userId == null || !unitOfWork.MachinesRepository.CheckUserMachineAccess(userId, physicalAddress))
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
        }

        public static void EnsureMonitor(IUnitOfWork unitOfWork, string userId, string physicalAddress, string monitorHandler)
        {
            var allowed = userId == null
                ? unitOfWork.MonitorsRepository.IsAllowedAnonymousHandler(physicalAddress, monitorHandler)
                : unitOfWork.MonitorsRepository.CheckUserMonitorAccess(userId, physicalAddress, monitorHandler)
                  || unitOfWork.MachinesRepository.CheckUserMachineAccess(userId, physicalAddress);
            if (!allowed)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
        }
    }
}
