/*
 * Configures the final page after a successful run. It labels and wires Back and Next according to
 * whether a restart is required. On construction it writes a desktop Internet shortcut to the web
 * client, using the HTTPS or HTTP address depending on IsHttpsServerConnection. The remaining
 * properties derive panel visibility from the executed action and installation type, and build
 * display URLs and credentials from the shared package configuration.
 */
using BRINENIA.Utilities.Enums;
using BRINENIA.WPFWizard.Commands;
using System.IO;
using System;
using System.Net;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Input;

namespace BRINENIA.WPFWizard.Views.Pages.FinishPage
{
    public class FinishPageViewModel : PageViewModel
    {
        #region EventsHandlers

        public FinishPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            // Captured once, so later changes to RestartRequired do not alter these buttons or
            // commands.
            var restartRequired = wizardViewModel.RestartRequired;

            BackButtonText = Localisation.FinishPage_ExitButtonText;
            NextButtonText = restartRequired ? Localisation.FinishPage_RebootButtonText : Localisation.FinishPage_ExitButtonText;
            // With a restart pending, Next confirms it on the wizard view model before quitting;
            // otherwise it simply quits.
            NextPageCommand = new ExecuteCommands(_ =>
            {
                if (restartRequired)
                {
                    wizardViewModel.RestartConfirmed = true;
                    wizardViewModel.Quit();
                }
                else
                {
                    wizardViewModel.Quit();
                }
            }, _ => true);

            // Back, labelled Exit, quits without setting RestartConfirmed. It is enabled only when
            // a restart is required, so the user can leave without confirming the restart.
            PreviousPageCommand = new ExecuteCommands(_ =>
            {
                wizardViewModel.Quit();
            }, _ => restartRequired);

            CanCancel = false;
            CanGoToPreviousPage = restartRequired;
            CanGoToNextPage = true;

            // The shortcut is written every time this view model is constructed.
            if (IsHttpsServerConnection)
            {
                CreateShortcut(WebClientSSLIpAndPortUrl);
            }
            else
            {
                CreateShortcut(WebClientIpAndPortUrl);
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Writes a minimal [InternetShortcut] file named RenmeMex.url to the current user's
        /// desktop. StreamWriter overwrites an existing file at that path, so reruns replace the
        /// old shortcut.
        /// </summary>
        private void CreateShortcut(string link)
        {
            string shortcutFileName = "RenmeMex.url";
            using (var writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + shortcutFileName))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=" + link);
            }
        }

        #endregion
        #region Properties

        public Visibility ServerStackPanelVisibility
        {
            get
            {
                // The server panel shows only for an Install run whose type has the Server flag.
                // For example, Client|Server shows this panel and hides the client one.
                if (WizardViewModel.ExecutedAction == LaunchAction.Install &&
                    WizardViewModel.PackageCombinationConfiguration.InstallationType.HasFlag(InstallationType.Server))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public Visibility ClientStackPanelVisibility
        {
            get
            {
                // The client panel needs Client without Server, so the two panels are never
                // visible together.
                if (WizardViewModel.ExecutedAction == LaunchAction.Install &&
                    WizardViewModel.PackageCombinationConfiguration.InstallationType.HasFlag(InstallationType.Client)
                    && !WizardViewModel.PackageCombinationConfiguration.InstallationType.HasFlag(InstallationType.Server))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public string WebClientSSLIpAndPortUrl => "https://" +
                                                  (string.IsNullOrEmpty(WizardViewModel.PackageCombinationConfiguration
                                                       .AppPoolCustomSslSettingsDomain) ?
                                                      WizardViewModel.PackageCombinationConfiguration.SubDomain +
                                                  WizardViewModel.PackageCombinationConfiguration.DomainName :
                                                      WizardViewModel.PackageCombinationConfiguration
                                                          .AppPoolCustomSslSettingsDomain) + ":" +
                                                  WizardViewModel.PackageCombinationConfiguration.ClientSSLPort;

        public string WebClientIpAndPortUrl => "http://" +
                                               WizardViewModel.PackageCombinationConfiguration.AppPoolSettingsDomain +
                                               ":" + WizardViewModel.PackageCombinationConfiguration.ClientPort;

        /// <summary>
        /// Uses the machine's DNS host name instead of a configured domain.
        /// </summary>
        public string WebClientHostNamePortUrl => "http://" + Dns.GetHostName() + ":" +
                                                  WizardViewModel.PackageCombinationConfiguration.ClientPort;

        public string UserEmail => WizardViewModel.PackageCombinationConfiguration.UserEmailHelper;

        public string UserPassword => WizardViewModel.PackageCombinationConfiguration.UserPasswordHelper;

        public bool IsHttpsServerConnection => WizardViewModel.PackageCombinationConfiguration.IsHttpsServerConnection;

        public override ICommand NextPageCommand { get; }
        public override ICommand PreviousPageCommand { get; }

        #endregion
    }
}
