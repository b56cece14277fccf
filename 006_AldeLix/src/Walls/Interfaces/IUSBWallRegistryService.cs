/*
 * Extends the registry preset contract with USB wall upkeep: id mapping, extended groups, full
 * deletion and monitor counts.
 */
using Zenlelin.Common.Domain.Models.WallsModels;
using Microsoft.Win32;
using System.Collections.Generic;

namespace AldeLix.Walls.Interfaces
{
    public interface IUSBWallRegistryService : IRegistryService
    {
        void SetMonitorIdMappingValue(WallMonitor monitor);

        /// <summary>
        /// Two members share this line: clearing a key's values and setting display text for
        /// extended monitors.
        /// </summary>
        void DeleteAllRegistrySubKeyValues(RegistryKey registryKey); void SetDisplayTextForExtendedMonitors(IReadOnlyList<WallMonitor> wallMonitors);

        void SaveExtendedGroup(List<WallMonitor> extendedMonitors);

        void DeleteAllDevicesAndWalls();

        int GetMonitorsCountFromRegistry();
    }
}
