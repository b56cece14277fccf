using Ionic.Zip;
using log4net;
using log4net.Config;
using AldeLix.Forms;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.DraroLio.Util;
using Zenlelin.Common.Domain.Constants;
using Zenlelin.Domain.Core.Constants.Desktop;
using AldeLix.Walls;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Managers;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using static AldeLix.Constants.GeneralConstants;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Timers.Timer;

namespace AldeLix
{
    static class Program
    {
        static Mutex mutex;
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static object lockObject = new Object();

        static Program()
        {
            XmlConfigurator.Configure();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            _logger.Info("Program:Main");
            Application.ThreadException += new ThreadExceptionEventHandler(ExceptionHandler.HandleMainThreadException);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Covers exceptions from non-UI threads, which the ThreadException handler above never
            // sees.
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(ExceptionHandler.HandleNotMainThreadException);

            bool single;
            // Holding the mutex for the process lifetime is what lets a second launch find single
            // false.
            mutex = new Mutex(true, DesktopConstants.ClientMutexName, out single);

            // Configures log4net a second time; the static constructor has already run it before
            // Main.
            XmlConfigurator.Configure();

            ClientService.OnClient();

            _logger.Info("Renmemex server restarting :)");

            try
            {
                // A failed restart is only logged, so the agent still starts without the service.
                WindowsServiceHelper.RestartService("RenmeMex Service");
                _logger.Info("Renmemex server restarted");
            }
            catch (Exception e)
            {
                _logger.Info("Renmemex server couldn't restarted: " + e.Message);
            }


            // A restarted copy is let through even when the first copy still holds the mutex.
            bool isRestarted = args.Contains(RestartArgument);

            if (isRestarted)
            {
                // args[1] is read whenever the restart argument appears anywhere, so fewer than
                // two arguments throws.
                WallsServerInteractionManager.SendIsClientWasRestartedAsync(args[1], true)
                    .ContinueWith(task => { _logger.Info("Agent restarted with admin rights"); });
            }

            if (!single && !isRestarted)      // работает только одна копия приложения
            {
                MessageBox.Show(DesktopConstants.DesktopClientName + " is already working");
            }
            else
            {
                _logger.Info((DesktopConstants.DesktopClientName + " starting"));

                TokenManager _tokenManager = new TokenManager();

                if (_tokenManager.Token == null)
                {
                    _logger.Info("Show login form");
                    DialogResult? result = LoginBox.Show();
                    // A null result ends Main before the service setup runs.
                    if (result == null) return;
                    if (result != DialogResult.OK)
                    {
                        _logger.Info("Login form closing without being logined");
                        // The token is re-read from a fresh manager in case the login form stored
                        // one anyway.
                        if (new TokenManager().Token == null) { Application.Exit(); return; }
                    }
                }

                // Blocks the UI thread for 15 seconds before initialisation.
                System.Threading.Thread.Sleep(15000);
                SetupService.Instance.Init(isRestarted);
                // Runs a message loop with no main form, so the process stays alive until
                // Application.Exit.
                Application.Run();
            }
        }
    }
}
