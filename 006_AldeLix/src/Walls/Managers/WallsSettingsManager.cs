/*
 * Chooses the wall services for this machine from the drivers found in the registry, checking
 * OSBase first so it wins when both are installed. The registry service is created once and
 * cached, and the preset service is built on top of it and cached too. Screen identifier services
 * are made afresh on every call. While no driver is found nothing is cached, so a driver installed
 * later is picked up on the next call.
 */
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Services.SpaceWallServices;
using AldeLix.Walls.Services.UsbWallServices;
using Microsoft.Win32;

namespace AldeLix.Walls.Managers
{
    /// <summary>
    /// The Walls services of the wall driver installed here: OSBase (USB walls) or spacedesk; none without a driver.
    /// </summary>
    public static class WallsSettingsManager
    {
        /// <summary>
        /// Set on the first successful lookup and never reset, so the chosen service stays in use
        /// for the rest of the process.
        /// </summary>
        private static IRegistryService _registryService;
        private static IPresetService _presetService;

        /// <summary>
        /// Reads the registry on every access; the result is not cached.
        /// </summary>
        public static bool IsOsBaseInstalled => OsBaseHelper.CheckIsAppInstalled();

        public static bool IsSpacedeskInstalled
        {
            get
            {
                using (var serviceKey = Registry.LocalMachine.OpenSubKey(SpacedeskConstants.ServiceKey))
                {
                    return serviceKey != null;
                }
            }
        }

        public static IRegistryService GetRegistryService()
        {
            if (_registryService == null)
            {
                if (IsOsBaseInstalled)
                {
                    _registryService = new USBWallRegistryService();
                }
                else if (IsSpacedeskInstalled)
                {
                    _registryService = new SpaceWallRegistryService();
                }
            }
            return _registryService;
        }

        /// <summary>
        /// The preset service; a spacedesk wall's service is started (driver keys, re-enabling) once, when first made.
        /// </summary>
        public static IPresetService GetPresetService()
        {
            if (_presetService == null)
            {
                var registryService = GetRegistryService();
                // The type of the cached registry service decides which preset service is built. A
                // registry service matching neither interface leaves the result null.
                if (registryService is IUSBWallRegistryService)
                {
                    _presetService = new UsbWallPresetService(registryService);
                }
                else if (registryService is ISpaceWallRegistryService)
                {
                    var spaceWallPresetService = new SpaceWallPresetService(registryService);
                    // OnStart runs before the service is cached and returned, so callers never
                    // receive an unstarted spacedesk service. If OnStart throws, nothing is cached
                    // and the next call tries again.
                    new StartSpaceWallService(spaceWallPresetService).OnStart();
                    _presetService = spaceWallPresetService;
                }
            }
            return _presetService;
        }

        public static IScreenIdentifierService GetScreenIdentifierService()
        {
            var registryService = GetRegistryService();
            if (registryService is IUSBWallRegistryService)
            {
                return new UsbWallScreenIdentifierService();
            }
            return registryService is ISpaceWallRegistryService ? new SpaceWallScreenIdentifierService() : null;
        }
    }
}
