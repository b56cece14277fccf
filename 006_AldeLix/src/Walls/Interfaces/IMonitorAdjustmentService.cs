/*
 * Declares one asynchronous operation that applies a monitor adjustment, taking a token so callers
 * can request cancellation.
 */
using Zenlelin.Common.Domain.Models.WallsModels;
using System.Threading;
using System.Threading.Tasks;

namespace AldeLix.Walls.Interfaces
{
    public interface IMonitorAdjustmentService
    {
        Task ApplyMonitorAdjustmentAsync(MonitorAdjustment monitorAdjustment, CancellationToken cancellationToken);
    }
}
