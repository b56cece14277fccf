using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// The latest state of the machines' monitors, kept in memory from their snapshots.
    /// </summary>
    public interface IMonitorCache
    {
        void SetAll(List<ClientScreen> screens, string machinePhysicalAddress);

        Task<bool> IsAnonymousAllowedAsync(string key);

        void ChangeCachePolicy(int interval, string physicalAddress);

        void OnCacheChanged(string groupName);

        IEnumerable<MonitorKey> FilterActiveMachines(IEnumerable<Machine> machines);
    }
}
