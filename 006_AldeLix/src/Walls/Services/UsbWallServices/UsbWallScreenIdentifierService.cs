/*
 * Shows an identification splash on each USB wall screen in ScreenManager.ScreenInfoList that is
 * not the primary screen and has no splash open yet, and closes those splashes on request. Each
 * splash is labelled with the screen's name and IndexByUID and is given the screen's bounds. It
 * runs as a modal dialog on its own thread. The locking follows the same session scheme as the
 * space wall version: a turn-on closes the old splashes, installs a new list, and splash threads
 * join only while that list is still current. Turning off here posts Close to each splash without
 * waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AldeLix.Walls.Forms;
using System.Windows.Forms;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;

namespace AldeLix.Walls.Services.UsbWallServices
{
    public class UsbWallScreenIdentifierService : IScreenIdentifierService
    {
        private static readonly object _lockIdentifyOn = new object();
        private static readonly object _lockIdentifyOff = new object();
        private static List<WallSplashNameId> _wallSplashes;

        public void TurnOnIdentifyScreens()
        {
            lock (_lockIdentifyOn)
            {
                TurnOffIdentifyScreens();
                var registryService = WallsSettingsManager.GetRegistryService() as IUSBWallRegistryService;
                var currentPreset = registryService.GetPresetFromRegistry();
                var splashes = _wallSplashes = new List<WallSplashNameId>();

                foreach (var screenInfo in ScreenManager.ScreenInfoList)
                {
                    var screens = Screen.AllScreens.ToList();
                    // The primary screen and screens already marked as showing a splash are
                    // skipped.
                    if (!screenInfo.SplashIsOpen && !screenInfo.IsPrimaryScreen)
                    {
                        var fScreen = screens.FirstOrDefault(s => s.DeviceName == screenInfo.WindowsName);
                        new Thread(delegate ()
                        {
                            // The bounds passed here come from ScreenManager, and no further
                            // placement is done in this method.
                            var wallSplash = new WallSplashNameId(screenInfo.Name, screenInfo.IndexByUID.ToString(), screenInfo.ScreenBounds);
                            try
                            {
                                // The window handle is made first, so TurnOffIdentifyScreens can
                                // post the close to this thread at once.
                                _ = wallSplash.Handle;
                                lock (_lockIdentifyOff)
                                {
                                    // Added under the off lock so TurnOffIdentifyScreens never
                                    // walks the list while it changes; a list that identification
                                    // turned off (or on anew) meanwhile is gone, and no splash shows.
                                    if (_wallSplashes != splashes)
                                        return;
                                    _wallSplashes.Add(wallSplash);
                                }
                                wallSplash.WindowState = FormWindowState.Normal;
                                wallSplash.BringToFront();
                                wallSplash.TopLevel = true;
                                wallSplash.Focus();
                                // This call blocks the thread until the splash closes, and the
                                // finally block then disposes it.
                                wallSplash.ShowDialog();
                            }
                            finally
                            {
                                wallSplash?.Dispose();
                            }
                        }).Start();
                    }
                }
            }
        }

        public void TurnOffIdentifyScreens()
        {
            lock (_lockIdentifyOff)
            {
                if (_wallSplashes != null)
                {
                    foreach (var form in _wallSplashes)
                    {
                        if (form != null && !form.IsDisposed)
                        {
                            // Close is only posted to the splash's thread, so this method can
                            // return, and a new turn-on can begin, while the old splashes are
                            // still closing.
                            form.BeginInvoke((Action) form.Close);
                        }
                    }
                    // Splash threads that have not registered yet find the list gone and exit
                    // without showing.
                    _wallSplashes = null;
                }
            }
        }
    }
}
