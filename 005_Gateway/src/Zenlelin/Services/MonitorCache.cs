using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// The monitors that sent a snapshot lately, by monitor key. A machine's monitors stay active for three of its
    /// snapshot intervals (ChangeCachePolicy; DefaultIntervalSeconds until it says) after its last snapshot.
    /// </summary>
    public class MonitorCache : IMonitorCache
    {
        private const int DefaultIntervalSeconds = 30;
        private readonly ConcurrentDictionary<string, CachedMonitor> _monitors = new ConcurrentDictionary<string, CachedMonitor>();
        private readonly ConcurrentDictionary<string, int> _intervals = new ConcurrentDictionary<string, int>();
        private readonly IUnitOfWork _unitOfWork;
        private readonly IHubContext _hubContext;

        public MonitorCache(IUnitOfWork unitOfWork, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _hubContext = hubContext;
        }

        /// <summary>
        /// The machine's snapshot: its screens replace those cached for it.
        /// </summary>
        public void SetAll(List<ClientScreen> screens, string machinePhysicalAddress)
        {
            foreach (var gone in _monitors.Where(m => m.Value.Key.PhysicalAddress == machinePhysicalAddress).Select(m => m.Key).ToList())
            {
                _monitors.TryRemove(gone, out _);
            }

            foreach (var screen in screens)
            {
                _monitors[MonitorKey.CreateFormattedString(machinePhysicalAddress, screen.ScreenId)] = new CachedMonitor
                {
                    Key = new MonitorKey { PhysicalAddress = machinePhysicalAddress, MonitorHandler = screen.ScreenId },
                    Updated = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Whether the image under the key (a monitor key) may be seen without signing in: the monitor is cached and
        /// its anonymous view is allowed.
        /// </summary>
        public Task<bool> IsAnonymousAllowedAsync(string key)
        {
            return Task.FromResult(key != null && _monitors.TryGetValue(key, out var monitor)
                && _unitOfWork.MonitorsRepository.IsAllowedAnonymousHandler(monitor.Key.PhysicalAddress, monitor.Key.MonitorHandler));
        }

        public void ChangeCachePolicy(int interval, string physicalAddress)
        {
            _intervals[physicalAddress] = interval;
        }

        public void OnCacheChanged(string groupName)
        {
            _hubContext.Clients.Group(groupName).ScreenCacheChanged();
        }

        /// <summary>
        /// The active monitors of the machines.
        /// </summary>
        public IEnumerable<MonitorKey> FilterActiveMachines(IEnumerable<Machine> machines)
        {
            var addresses = new HashSet<string>(machines.Select(m => m.PhysicalAddress));
            return _monitors.Values.Where(m => addresses.Contains(m.Key.PhysicalAddress) && IsActive(m)).Select(m => m.Key).ToList();
        }

        private bool IsActive(CachedMonitor monitor)
        {
            var interval = _intervals.TryGetValue(monitor.Key.PhysicalAddress, out var seconds) ? seconds : DefaultIntervalSeconds;
            return DateTime.UtcNow - monitor.Updated <= TimeSpan.FromSeconds(3 * interval);
        }

        private class CachedMonitor
        {
            public MonitorKey Key { get; set; }

            public DateTime Updated { get; set; }
        }
    }
}
