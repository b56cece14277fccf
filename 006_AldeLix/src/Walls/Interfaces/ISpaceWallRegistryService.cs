/*
 * Extends the registry preset contract with wall operations: deleting a monitor, saving monitor
 * and extended groups, writing a value under a named monitor, and reading wall identifiers, screen
 * details and a display's client IP.
 */
using Zenlelin.Common.Domain.Models.WallsModels;
using AldeLix.Walls.Models;
using AldeLix.Walls.WinApi.Structs;
using Microsoft.Win32;
using System.Collections.Generic;

namespace AldeLix.Walls.Interfaces
{
    public interface ISpaceWallRegistryService : IRegistryService
    {
        void DeleteMonitorFromWall(string monitorName);

        void SaveMonitorGroups(IEnumerable<AdjustedMonitorsGroup> monitorGroups);

        void SetDwordToMonitor(string monitorName, string valueName, object value);

        List<WallIdentifier> GetVideoWallIdentifiers();

        List<IdentityScreenModel> GetScreensDetails();

        string GetClientIpByDisplayName(string displayName);

        void SaveExtendedGroup(List<WallMonitor> extendedMonitors);

        /// <summary>
        /// Hands the caller a RegistryKey, which is IDisposable, for direct registry access.
        /// </summary>
        RegistryKey GetHLocalRegisteryKey();
    }
}
