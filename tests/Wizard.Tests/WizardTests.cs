/*
 * Runs the wizard's bootstrapper application in silent mode through BurnEngine and checks what it
 * plans, installs and returns as exit code. Install builds an engine over the fixed package Chain,
 * puts "/s" before the given settings and waits up to 30 seconds; Wizard reaches the
 * WizardViewModel of the application created. Later tests act on that view model directly, closing
 * it, setting its page and Status, or running page commands. They read the outcome back from the
 * engine's ExitCode, PlannedPackages, InstalledPackages and LogLines.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BRINENIA.WPFWizard;
using BRINENIA.WPFWizard.Constants;
using BRINENIA.WPFWizard.Views;
using BRINENIA.WPFWizard.Views.Pages.DesktopSettings;
using BRINENIA.WPFWizard.Views.Pages.FinishErrorPage;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Forms;
using Xunit;

namespace Wizard.Tests
{
    // The wizard runs silently ("/s", as 004 starts it) under the Burn engine stand-in, which creates it through
    // BootstrapperCore's factory and plans the bundle's chain; no WPF type is touched.
    public class WizardTests
    {
        /// <summary>
        /// Every package id the engine can plan. InstalledPackages is compared against subsets of
        /// it in this order.
        /// </summary>
        private static readonly string[] Chain =
        {
            PackageConfiguration.SQLServerLocalDBPackage64Id, PackageConfiguration.Sql2014ExpressPackage86Id,
            PackageConfiguration.Sql2014ExpressUpgradePackage86Id, PackageConfiguration.Sql2022ExpressPackage64Id,
            PackageConfiguration.Netfx462RedistPackageId, PackageConfiguration.VCRedistPackage64Id,
            PackageConfiguration.VLCInstallerIdx86Id, PackageConfiguration.VLCInstallerIdx86ReservedId,
            PackageConstants.UninstallVlcInstallerIdx86ReservedId, PackageConfiguration.BrineniaInstallerMsi
        };

        private static BurnEngine.BurnEngine Install(params string[] args)
        {
            var engine = new BurnEngine.BurnEngine(Chain);
            // Arguments after "/s" are Name=Value settings the wizard reads as Burn variables, as
            // the round-trip test shows for ServerPortNumber and InstallationType.
            engine.Run(new[] { "/s" }.Concat(args).ToArray(), TimeSpan.FromSeconds(30));
            return engine;
        }

        private static WizardViewModel Wizard(BurnEngine.BurnEngine engine) => ((WixBootstrapper)engine.Application).WizardViewModel;

        [Fact]
        public void SilentClientInstallPlansTheClientPackagesAndQuitsWithTheStatus()
        {
            var engine = Install("InstallationType=Client", "ServerDomain=127.0.0.1", "ServerPortNumber=18700");

            Assert.Equal(0, engine.ExitCode);
            // A plain client install is expected to install only the .NET Framework
            // redistributable and the main MSI, in chain order.
            Assert.Equal(new[] { PackageConfiguration.Netfx462RedistPackageId, PackageConfiguration.BrineniaInstallerMsi }, engine.InstalledPackages);
        }

        [Fact]
        public void SilentInstallQuitsWithTheFailedApplyStatus()
        {
            // ApplyStatus makes the engine report this status from apply. The silent wizard must
            // return it unchanged as the exit code.
            var engine = new BurnEngine.BurnEngine(Chain) { ApplyStatus = unchecked((int)0x80070643) };
            engine.Run(new[] { "/s", "InstallationType=Client" }, TimeSpan.FromSeconds(30));

            Assert.Equal(unchecked((int)0x80070643), engine.ExitCode);
        }

        // The window's close (WPF cannot show it here) during planning, on the application a silent run left.
        [Fact]
        public void ClosingTheWindowWhilePlanningCancelsAndQuitsWithTheStatus()
        {
            var engine = Install("InstallationType=Client");
            var wizard = Wizard(engine);
            ((WixBootstrapper)engine.Application).PlanPackageBegin += (sender, e) => wizard.Close();

            wizard.GoToNextPage();
            wizard.GoToNextPage();
            wizard.GoToNextPage();

            // ExitCode stays 0 until the wizard quits, so this polls for up to 10 seconds.
            for (var i = 0; i < 100 && engine.ExitCode == 0; i++) Thread.Sleep(100);
            Assert.Equal(unchecked((int)0x80070642), engine.ExitCode);
            Assert.Empty(engine.PlannedPackages);
        }

        // The window's close on a finish page quits with the status, as the page's button does, but not after it.
        [Fact]
        public void ClosingTheWindowOnAFinishPageQuitsWithTheStatusOnce()
        {
            // Two separate installs: one closed on the Finish page with status 3010, the other
            // quit through the FinishError page's Next command with 1603.
            var closed = Install("InstallationType=Client");
            var wizard = Wizard(closed);
            var quitByButton = Install("InstallationType=Client");
            var buttonWizard = Wizard(quitByButton);

            wizard.CurrentPage = WizardPage.Finish;
            wizard.Status = 3010;
            wizard.Close();
            buttonWizard.CurrentPage = WizardPage.FinishError;
            buttonWizard.Status = 1603;
            new FinishErrorPageViewModel(buttonWizard).NextPageCommand.Execute(null);
            // Changing Status and closing after the button has quit must not change the exit code,
            // so it stays 1603 rather than 1602.
            buttonWizard.Status = 1602;
            buttonWizard.Close();

            Assert.Equal(3010, closed.ExitCode);
            Assert.Equal(1603, quitByButton.ExitCode);
        }

        [Fact]
        public void ServerConfigurationPicksSqlExpressAndClientOptionsPickTheirPackages()
        {
            // SQLExpress14Install picks the 2014 Express package alone, and adding
            // IsInstallLocalDBChecked swaps it for LocalDB. IsInstallVLCChecked adds the VC++
            // redistributable and VLC to a client install.
            var express = Install("InstallationType=Server, Client", "SqlServerInstallationType=SQLExpress14Install");
            var localDb = Install("InstallationType=Server, Client", "SqlServerInstallationType=SQLExpress14Install", "IsInstallLocalDBChecked=True");
            var vlc = Install("InstallationType=Client", "IsInstallVLCChecked=True", "IsRemoteWebsiteAvailable=True");

            Assert.Equal(RequestState.Present, express.PlannedPackages[PackageConfiguration.Sql2014ExpressPackage86Id]);
            Assert.Equal(RequestState.None, express.PlannedPackages[PackageConfiguration.Sql2022ExpressPackage64Id]);
            Assert.Equal(RequestState.None, express.PlannedPackages[PackageConfiguration.Sql2014ExpressUpgradePackage86Id]);
            Assert.Equal(RequestState.None, express.PlannedPackages[PackageConfiguration.SQLServerLocalDBPackage64Id]);
            Assert.Equal(RequestState.Present, localDb.PlannedPackages[PackageConfiguration.SQLServerLocalDBPackage64Id]);
            Assert.Equal(RequestState.None, localDb.PlannedPackages[PackageConfiguration.Sql2014ExpressPackage86Id]);
            Assert.Equal(new[] { PackageConfiguration.Netfx462RedistPackageId, PackageConfiguration.VCRedistPackage64Id,
                PackageConfiguration.VLCInstallerIdx86Id, PackageConfiguration.BrineniaInstallerMsi }, vlc.InstalledPackages);
        }

        [Fact]
        public void WizardStateRoundTripsThroughBurnVariables()
        {
            var wizard = Wizard(Install("InstallationType=Client", "ServerDomain=127.0.0.1", "ServerPortNumber=18700"));
            var configuration = wizard.PackageCombinationConfiguration;

            // Setting IsServerInstallation writes the InstallationType variable as "Server,
            // Client". A variable set on the wizard is read back through the configuration
            // property of the same name. LocationName was never given, so it stays null.
            configuration.IsServerInstallation = true;
            wizard.SetBootstrapperStringVariable("UserEmailHelper", "admin@localhost");

            Assert.Equal("127.0.0.1", configuration.DesktopSettingsDomain);
            Assert.Equal("18700", wizard.GetBootstrapperStringVariable("ServerPortNumber"));
            Assert.Equal("Server, Client", wizard.GetBootstrapperStringVariable("InstallationType"));
            Assert.Equal("admin@localhost", configuration.UserEmailHelper);
            Assert.Null(configuration.LocationName);
        }

        [Fact]
        public void ErrorPageTitlesTheStatusAndQuitsWithIt()
        {
            var engine = Install("InstallationType=Client");
            var wizard = Wizard(engine);

            // This status gets the localised cancelled title. Any other status, such as 1603, gets
            // the numbered message, and Next quits with that status.
            wizard.Status = unchecked((int)0x80070642);
            Assert.Equal(Localisation.FinishErrorPage_FinishErrorCanceled, new FinishErrorPageViewModel(wizard).ErrorTitle);
            wizard.Status = 1603;
            var page = new FinishErrorPageViewModel(wizard);
            Assert.Equal("Installation failed with error 1603.", page.ErrorTitle);
            page.NextPageCommand.Execute(null);
            Assert.Equal(1603, engine.ExitCode);
        }

        [Fact]
        public void DesktopSettingsCheckConnectsToTheServerAndLogsAFailure()
        {
            var engine = Install("InstallationType=Client", "ServerDomain=127.0.0.1", "ServerPortNumber=18700");
            var configuration = Wizard(engine).PackageCombinationConfiguration;
            var page = new DesktopSettingsPageViewModel(Wizard(engine));
            // The listener on 18700 makes the first check succeed with no Error line. Port 18701
            // has no listener and "port" is not a number, so each of those two checks logs one
            // line starting "Error: Error: ".
            var listener = new TcpListener(IPAddress.Loopback, 18700);
            listener.Start();
            try
            {
                ConfirmMessageBox(() => page.ConnectToRemoteServer.Execute(null));
                Assert.DoesNotContain(engine.LogLines, line => line.StartsWith("Error"));

                configuration.DesktopSettingsPort = "18701";
                ConfirmMessageBox(() => page.ConnectToRemoteServer.Execute(null));
                configuration.DesktopSettingsPort = "port";
                ConfirmMessageBox(() => page.ConnectToRemoteServer.Execute(null));
                Assert.Equal(2, engine.LogLines.Count(line => line.StartsWith("Error: Error: ")));
            }
            finally
            {
                listener.Stop();
            }
        }

        // The page reports with a WinForms message box; this presses its button once it shows.
        private static void ConfirmMessageBox(Action action)
        {
            // The command blocks on its message box, so it runs on its own thread. Every 100 ms
            // until that thread ends, the first open form is closed on its own thread through
            // Invoke.
            var thread = new Thread(() => action());
            thread.Start();
            while (!thread.Join(100))
            {
                var messageBox = Application.OpenForms.Cast<Form>().FirstOrDefault();
                messageBox?.Invoke(new Action(messageBox.Close));
            }
        }
    }
}
