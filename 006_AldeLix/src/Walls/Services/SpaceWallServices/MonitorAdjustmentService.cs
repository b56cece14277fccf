/*
 * Applies a monitor adjustment in two places at once: each public property of the
 * MonitorAdjustment, other than MonitorHandler, is written to the registry for that monitor and
 * also copied onto the matching monitor in the last saved preset. Reflection links the two by
 * name, so an adjustment property's name is used both as the registry value name and as the preset
 * monitor's property name. The preset is read once, changed in memory property by property, and
 * written back only after every property has been applied.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Zenlelin.Common.Domain.Models.WallsModels;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class MonitorAdjustmentService : IMonitorAdjustmentService
    {
        private readonly ISpaceWallRegistryService _registryService;

        public MonitorAdjustmentService(ISpaceWallRegistryService registryService)
        {
            _registryService = registryService;
        }

        public async Task ApplyMonitorAdjustmentAsync(MonitorAdjustment monitorAdjustment, CancellationToken cancellationToken)
        {
            // MonitorHandler is left out because its value is passed as the monitor id to every
            // call rather than applied as a setting.
            var propertiesToApply = monitorAdjustment.GetType().GetProperties().Where(p => p.Name != "MonitorHandler");
            var lastPreset = PresetReaderWriter.ReadLastPreset();
            foreach (var propertyInfo in propertiesToApply)
            {
                // If cancelled partway, the properties already handled stay in the registry, but
                // the preset changes are lost because WriteLastPreset is never reached.
                cancellationToken.ThrowIfCancellationRequested();
                await ApplyAdjustmentAsync(lastPreset, monitorAdjustment.MonitorHandler, propertyInfo.Name,  propertyInfo.GetValue(monitorAdjustment));
            }
            PresetReaderWriter.WriteLastPreset(lastPreset);
        }

        private async Task ApplyAdjustmentAsync(Preset preset, string monitorId, string adjustmentName, object adjustment)
        {
            // The registry is written first; the preset copy below only changes the in-memory
            // preset until ApplyMonitorAdjustmentAsync writes it.
            _registryService.SetDwordToMonitor(monitorId, adjustmentName, adjustment);
            await SavePropertyToPresetAsync(preset, monitorId, adjustmentName, adjustment);
        }

        private async Task SavePropertyToPresetAsync(Preset preset, string monitorId, string adjustmentName, object adjustment)
        {
            var monitor = preset.GetMonitorByMonitorHandler(monitorId);
            await SavePropertyByPropertyNameAsync(monitor, adjustmentName, adjustment);
        }

        private async Task SavePropertyByPropertyNameAsync( object obj, string propertyName, object value)
        {
            await Task.Run(() =>
            {
                // A preset monitor without a public, writable property of the same name is skipped
                // without error, even though the registry still received the value.
                var targetPropery = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (targetPropery != null && targetPropery.CanWrite)
                {
                    targetPropery.SetValue(obj, value, null);
                }
            });
        }
    }
}
