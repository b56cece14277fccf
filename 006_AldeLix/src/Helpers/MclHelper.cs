/*
 * Turns an object into a quoted, escaped JSON command-line argument. Also polls processes named
 * SelraRen for a window whose title contains a screen id, and writes that process and window
 * handle into the caller's ApplicationInfo. Polling stops on a match or after
 * DesktopConstants.MaxLoopCountForFixBrowserProcess rounds, sleeping between misses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using Newtonsoft.Json;

namespace AldeLix.Helpers
{
    public static class MclHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string FormJsonArguments(object data)
        {
            // Example: an object with Name "a" serializes to {"Name":"a"} and leaves as
            // "{\"Name\":\"a\"}", one argument with its inner quotes escaped. Backslashes already
            // in the JSON are not doubled.
            return "\"" + JsonConvert.SerializeObject(data, Formatting.None).Replace("\"", "\\\"") + "\"";
        }

        public static void FixChromeLauncherProcess(ref ApplicationInfo currentApplicationInfo, string screenId)
        {
            log.Info("FixChromeLauncherProcess called for screen: " + screenId);
            if (currentApplicationInfo == null)
            {
                log.Info("Application info for screen " + screenId + " is null.");
            }
            else
            {
                try
                {
                    var loopCounter = 0;
                    // The default pair has key IntPtr.Zero and a null value, which the loop reads
                    // as not found.
                    KeyValuePair<IntPtr, string> necessaryWindow = new KeyValuePair<IntPtr, string>();

                    while ((necessaryWindow.Value == null || necessaryWindow.Key == IntPtr.Zero) && loopCounter < DesktopConstants.MaxLoopCountForFixBrowserProcess)
                    {
                        loopCounter++;

                        var windows = new Dictionary<IntPtr, string>();

                        try
                        {
                            var chromeInstances = Process.GetProcessesByName("SelraRen");
                            
                            foreach (Process procInstance in chromeInstances)
                            {
                                // Each process overwrites windows and necessaryWindow, so after
                                // the loop they hold either the match or the last process's miss.
                                windows = ScreenManager.GetOpenWindowsFromPID(procInstance.Id);
                                                              
                                necessaryWindow = windows.FirstOrDefault(window => window.Value.Contains(screenId));

                                if (necessaryWindow.Value != null)
                                {
                                    // The process is recorded even when the window's handle is
                                    // zero, but the outer loop then keeps searching and may
                                    // replace it.
                                    currentApplicationInfo.proc = procInstance;
                                    currentApplicationInfo.PID = procInstance.Id;
                                    currentApplicationInfo.PName = procInstance.ProcessName;
                                    break;
                                }
                            }
                            if (necessaryWindow.Value == null || necessaryWindow.Key == IntPtr.Zero)
                            {
                                // Only misses sleep; a Win32Exception, such as access denied on a
                                // process, skips the sleep and retries at once.
                                Thread.Sleep(DesktopConstants.LoopDelayToFixBrowserProcess);
                            }
                        }
                        catch (Win32Exception ex)
                        {
                            log.Error(string.Format("Chrome Launcher issue Error: Win32Exception. loopCounter: {0}, and Access is denied",
                                loopCounter));
                            log.Error("Error: " + ex.Message);
                        }

                        log.Info("Chrome Launcher issue INFO: process windows: " +
                                 string.Join(",", windows.Values));
                    }

                    log.Info(string.Format("Sum loop counter when fix MCl process: {0}", loopCounter));
                    log.Info(string.Format("necessaryWindow.Key - necessaryWindow.Value: {0} - {1}", necessaryWindow.Key,
                                                                                                     necessaryWindow.Value));
                    log.Info("currentApplicationInfo.PName: " + currentApplicationInfo.PName);
                    log.Info(string.Format("currentApplicationInfo.proc: {0}", currentApplicationInfo.proc));
                    // Set even when nothing was found, in which case Hwnd becomes IntPtr.Zero
                    // while proc, PID and PName are left as they were.
                    currentApplicationInfo.Hwnd = necessaryWindow.Key;
                }
                catch (Exception ex)
                {
                    // Any other exception ends the search and is logged, leaving Hwnd unchanged.
                    log.Error("FixChromeLauncherProcess", ex);
                }
            }
        }
    }
}
