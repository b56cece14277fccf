/*
 * Gives unhandled exceptions from worker threads and from the UI thread the same treatment. It
 * logs the error, shows a critical-error tray notification and forces the setup service to reload.
 * The two public methods are attached to the matching unhandled-exception events. They differ only
 * in where they read the exception from and in what happens to the thread afterwards.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using Zenlelin.Domain.Core.Constants.Desktop;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    ///     Handles the exceptions
    /// </summary>
    public static class ExceptionHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     Handles the case  an exeption is thrown by a thread is the problematic one
        ///     i.e. not the main thread.
        /// </summary>
        /// <param name="sender"> irrelevant value</param>
        /// <param name="arguments"> the arguments having details for the UnhandledException type event</param>
        public static void HandleNotMainThreadException(object sender, UnhandledExceptionEventArgs arguments)
        {
            var exception = (Exception)arguments.ExceptionObject;
            HandleException(exception);

            // After handling, the failing worker thread is suspended instead of being allowed to
            // continue.
            Thread.CurrentThread.Suspend();
        }

        /// <summary>
        ///     Handles the case an exeption is thrown by the thread we are intereseted about i.e. the main thread.
        /// </summary>
        /// <param name="sender"> irrelevant value</param>
        /// <param name="arguments"> the arguments having details for the ThreadException type event</param>
        public static void HandleMainThreadException(object sender, ThreadExceptionEventArgs arguments)
        {
            var exception = arguments.Exception;
            // The UI thread keeps running after this returns, since the thread-exception event
            // lets the message loop go on.
            HandleException(exception);
        }

        private static void HandleException(Exception exception)
        {
            _logger.Error(exception);

            TrayIconService.Instance.ShowNotification(
                TrayIconNotificationConstants.CriticalError, 
                TrayIconNotificationConstants.CriticalErrorReloadMessage,
                3, 
                ToolTipIcon.Error);

            // Reload is forced last, after the error is logged and the user has been notified.
            SetupService.Instance.ForceReload();
        }
    }
}
