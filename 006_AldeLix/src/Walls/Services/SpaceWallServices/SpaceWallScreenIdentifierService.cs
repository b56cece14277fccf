/*
 * Shows an identification splash on every screen that has a matching entry in the registry
 * service's screen details, and closes those splashes on request. Each splash runs as a modal
 * dialog on its own thread. Two static locks coordinate this work: the on-lock lets only one
 * turn-on run at a time, and the off-lock guards the shared splash list. Each turn-on first closes
 * the current splashes and then installs a fresh list. A splash thread adds itself only while that
 * list is still current. The list's identity therefore marks one identification session, and a
 * splash from an older session closes itself without showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AldeLix.Walls.Forms;
using System.Windows.Forms;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;
using AldeLix.Walls.Models;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class SpaceWallScreenIdentifierService : IScreenIdentifierService
    {
        private static readonly object _lockIdentifyOn = new object();
        private static readonly object _lockIdentifyOff = new object();
        /// <summary>
        /// Shared by all instances. It is null while no identification is active, and turning off
        /// or on again replaces or clears it.
        /// </summary>
        private static List<WallSplashNameId> _wallSplashes;

        public void TurnOnIdentifyScreens()
        {
            lock (_lockIdentifyOn)
            {
                // The locks are always taken in the order on-lock, then off-lock. Splash threads
                // take only the off-lock, so turning on cannot deadlock against them.
                TurnOffIdentifyScreens();
                var registryService = WallsSettingsManager.GetRegistryService() as ISpaceWallRegistryService;
                if (registryService == null)
                    throw new Exception("No drivers intalled");
                var screenDetails = registryService?.GetScreensDetails();
                // The local keeps a reference to this session's list so that each splash thread
                // can later check whether its session is still current.
                var splashes = _wallSplashes = new List<WallSplashNameId>();
                var screens = Screen.AllScreens;
                if (screens == null)
                    return;
                foreach (var screen in screens)
                {
                    // Screens are matched when DisplayName equals the Windows device name. A
                    // screen with no matching detail gets no splash.
                    var currentScreen = screenDetails?.FirstOrDefault(item => item.DisplayName == screen.DeviceName);
                    if (currentScreen != null)
                    {
                        // Each splash needs its own thread because ShowDialog runs a message loop
                        // and blocks until the splash closes.
                        new Thread(delegate ()
                        {
                            var wallSplash = new WallSplashNameId(currentScreen.ClientIp, currentScreen.Index.ToString(), screen.Bounds);
                            try
                            {
                                if (wallSplash == null)
                                    throw new Exception("Monitor couldn't found");
                                // The window handle is made first, so TurnOffIdentifyScreens can
                                // post the close to this thread at once.
                                _ = wallSplash.Handle;
                                lock (_lockIdentifyOff)
                                {
                                    // Identification was turned off (or on anew) meanwhile.
                                    if (_wallSplashes != splashes)
                                        return;
                                    _wallSplashes.Add(wallSplash);
                                }
                                SetFormLocation(screen, wallSplash);
                                wallSplash.WindowState = FormWindowState.Normal;
                                wallSplash.BringToFront();
                                wallSplash.TopLevel = true;
                                wallSplash.Focus();
                                // This call blocks until the splash closes. The finally block then
                                // disposes it, so a later TurnOffIdentifyScreens sees IsDisposed
                                // and skips it.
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
                        // A splash the user has closed already is skipped.
                        if (form.IsDisposed)
                            continue;
                        // EndInvoke waits until each splash has closed before the list is dropped,
                        // so this call blocks while the splash threads process the close.
                        var t = form.BeginInvoke((Action)form.Close);
                        form.EndInvoke(t);
                    }
                    // Splash threads still starting see that their list is gone and show nothing.
                    _wallSplashes = null;
                }
            }
        }

        private static void SetFormLocation(Screen screen, Form identityWindow)
        {
            // Centres the splash on its screen. For example, a screen at X=1920 with width 1920
            // and a splash 400 wide gives Left = 1920 + 960 - 200 = 2680. Top is worked out the
            // same way from Y and Height.
            identityWindow.Left = screen.Bounds.X + (int)Math.Round((double)(0.5 * screen.Bounds.Width)) -
                                  (int)Math.Round((double)(0.5 * identityWindow.Width));
            identityWindow.Top = screen.Bounds.Y + (int)Math.Round((double)(0.5 * screen.Bounds.Height)) -
                                 (int)Math.Round((double)(0.5 * identityWindow.Height));
        }
    }
}
